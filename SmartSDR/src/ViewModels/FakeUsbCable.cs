/*
 * Abstract base for in-memory USB cables implementing IUsbCable. Settable properties raise change
 * notifications, while subclasses fill the protected fields behind the read-only SerialNumber and
 * Present. The constructor starts an endless background task that raises LogTextReceived with a
 * random 10-character string every second. Subclasses must supply ParseStatus.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public abstract class FakeUsbCable : ObservableObject, IUsbCable
    {
        private static Random random = new Random();

        public FakeUsbCable()
        {
            // This runs for every instance from construction onward, whether or not LoggingEnabled
            // is set or anyone has subscribed.
            Task.Factory.StartNew(() =>
            {
                while(true)
                {
                    OnLogTextReceived(new LogMessageEventArgs(GetRandomString(10)));
                    System.Threading.Thread.Sleep(1000);
                }
            });
        }
        
        private string GetRandomString(int length)
        {
            // Each character is picked at random from A–Z and 0–9.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length).Select(s => s[random.Next(s.Length)]).ToArray());
        }

        protected UsbCableType _cableType;
        public UsbCableType CableType
        {
            get { return _cableType; }
            set
            {
                _cableType = value;
                RaisePropertyChanged("CableType");
            }
        }

        protected string _serialNumber;
        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        protected bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                RaisePropertyChanged("Enabled");
            }
        }

        protected bool _present;
        /// <summary>
        /// There is no setter; subclasses change _present directly and raise the event themselves.
        /// </summary>
        public bool Present
        {
            get { return _present; }
        }

        private bool _loggingEnabled = false;
        public bool LoggingEnabled
        {
            get { return _loggingEnabled; }
            set 
            { 
                _loggingEnabled = value;
                RaisePropertyChanged("LoggingEnabled");
            }
        }

        protected string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                // Unlike the other setters, Name only raises a change when the value actually
                // differs.
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public void Remove()
        {     
            
        }

        internal abstract void ParseStatus(string s);

        public event System.EventHandler<LogMessageEventArgs> LogTextReceived;
        private void OnLogTextReceived(LogMessageEventArgs e)
        {
            // With no subscribers the null-conditional makes this a no-op.
            LogTextReceived?.Invoke(this, e);
        }
    }
}
