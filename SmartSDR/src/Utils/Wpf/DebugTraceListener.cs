using SmartSDR.ViewModels;
using System.Diagnostics;
using System.IO;

namespace SmartSDR.Utils.Wpf
{
    /// <summary>
    /// Single listener that appends all Trace output to one view model's debug text. It can only be
    /// created through Init.
    /// </summary>
    public sealed class DebugTraceListener : TraceListener
    {
        private TracerViewModel _tvm;
        private static DebugTraceListener _instance;
        public string SaveFileName;

        private DebugTraceListener() { }

        /// <summary>
        /// Initialize the singleton with a TracerViewModel to log to
        /// </summary>
        /// <param name="tvm"></param>
        /// <returns></returns>
        public static DebugTraceListener Init(TracerViewModel tvm)
        {
            // A null view model never creates the listener. It returns the current instance, which
            // is null before the first real Init.
            if (tvm == null)
                return _instance;

            if (_instance == null)
            {
                _instance = new DebugTraceListener();
                Trace.Listeners.Add(_instance);
                // The view model is set after the listener is registered. Anything traced in
                // between is dropped by the null checks in Write and WriteLine.
                _instance._tvm = tvm;
            }
            // ignore further calls to this function to preserve singleton integrity of this listener.  If we want to log to more than the debug window, add more listeners
            return _instance;
        }

        public static DebugTraceListener Get()
        {
            return _instance;
        }

        public override void WriteLine(string s)
        {
            if (_tvm == null)
                return;

            _tvm.LocalDebugTraceOutput += (s + "\n");
        }

        public override void Write(string s)
        {
            if (_tvm == null)
                return;

            _tvm.LocalDebugTraceOutput += s;
        }

        public void TrySave()
        {
            SaveFileName = FileOperations.GetFilePathFromDialog();

            if (string.IsNullOrEmpty(SaveFileName))
                return;

            string path = SaveFileName;
            // The text is captured before Clear, so the file gets what was on screen and the view
            // starts empty again.
            string output = _tvm.LocalDebugTraceOutput;
            Clear();
            using (StreamWriter sw = new StreamWriter(path))
                sw.Write(output);
        }

        public void Clear()
        {
            if (_tvm == null)
                return;

            _tvm.LocalDebugTraceOutput = string.Empty;
        }
    }
}
