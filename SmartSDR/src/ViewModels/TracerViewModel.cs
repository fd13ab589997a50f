/*
 * Shows two trace logs and lets the user save or clear them: a local debug trace handled by a
 * DebugTraceListener created in Init, and a telnet trace kept by the Radio and mirrored here as
 * one newline-joined string. Init must run before the local-trace commands do anything, since the
 * listener field stays null until then. Init also subscribes to the radio's PropertyChanged so
 * TelnetTraceOutput follows the radio, and Dispose removes that subscription. The Trace* flags add
 * or remove named telnet trace topics on the radio, and the HFDL and SELCAL flags also send a
 * subscription command when switched on.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Utils.Wpf;

namespace SmartSDR.ViewModels
{
    public class TracerViewModel : ObservableObject, IDisposable
    {
        #region Private Variables
        private Radio _radio;
        private DebugTraceListener _debugTraceListener;
        private const string _debugTraceSettingsLabel = "Local Log Trace (TRACE level only)";

        private ICommand _saveLocalTraceCommand;
        private ICommand _clearLocalTraceCommand;
        private ICommand _saveTelnetTraceCommand;
        private ICommand _clearTelnetTraceCommand;
        private string _telnetTraceOutput;

        /// <summary>
        /// Format string for the subscription sent when HFDL or SELCAL tracing is turned on; with
        /// HFDL_TOPIC it yields "sub hfdl all".
        /// </summary>
        private const string SUB_COMMAND = "sub {0} all";

        private const string ALE_TOPIC = "ale";
        private bool _traceALE;

        private const string RAPIDM_TOPIC = "rapidm";
        private bool _traceRapidM;

        private const string HFDL_TOPIC = "hfdl";
        private bool _traceHFDL;

        private const string SLICE_TOPIC = "slice";
        private bool _traceSlice = false;

        private const string SELCAL_TOPIC = "selcal";
        private bool _traceSELCAL = false;

        private string _localDebugTraceOutput = string.Empty;
        #endregion Private Variables

        #region Constructors
        public TracerViewModel(Radio radio)
        {
            _radio = radio;
        }
        #endregion Constructors

        #region Public Methods
        public void Init()
        {
            // The listener is created even without a radio, so the local trace can run when _radio
            // is null; only the radio subscription is skipped.
            _debugTraceListener = DebugTraceListener.Init(this);
            if (_radio == null) return;
            _radio.PropertyChanged += _radio_PropertyChanged;
        }

        public void Dispose()
        {
            // With no radio there is nothing to unsubscribe, and the method returns before
            // GC.SuppressFinalize.
            if (_radio == null) return;
            _radio.PropertyChanged -= _radio_PropertyChanged;
            GC.SuppressFinalize(this);
        }
        #endregion Public Methods

        #region Event Handlers
        private void _radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_radio == null) return;
            // Only the radio's TelnetTraceOutput change is handled; any other property name is
            // ignored.
            switch (e.PropertyName)
            {
                case "TelnetTraceOutput":
                    // The radio's trace lines are joined with "\n" into one string, so lines "a"
                    // and "b" become "a\nb"; the whole text is rebuilt on every change, and the
                    // setter drops it if it equals the current text.
                    TelnetTraceOutput = string.Join("\n", _radio.TelnetTraceOutput);
                    break;
            }
        }
        #endregion Event Handlers

        #region Public Properties

        public string DebugTraceSettingsLabel => _debugTraceSettingsLabel;

        public string LocalDebugTraceOutput
        {
            get => _localDebugTraceOutput;
            set
            {
                // Skips equal strings so bindings are notified only on a real change.
                if (value == _localDebugTraceOutput) return;
                _localDebugTraceOutput = value;
                RaisePropertyChanged("LocalDebugTraceOutput");
            }
        }
        #endregion Public Properties

        #region Commands

        #region Local Trace Commands
        public ICommand SaveLocalTraceCommand
        {
            get
            {
                // Created once on first read and cached; the setter can replace it. Before Init
                // the listener is null and the command does nothing.
                if (_saveLocalTraceCommand == null)
                    _saveLocalTraceCommand = new RelayCommand<object>((param) =>
                    {
                        _debugTraceListener?.TrySave();
                    });
                return _saveLocalTraceCommand;
            }
            set => _saveLocalTraceCommand = value;
        }

        public ICommand ClearLocalTraceCommand
        {
            get
            {
                if (_clearLocalTraceCommand == null)
                    _clearLocalTraceCommand = new RelayCommand<object>((param) =>
                    {
                        ClearLocalTrace();
                    });
                return _clearLocalTraceCommand;
            }
            set => _clearLocalTraceCommand = value;
        }

        public void ClearLocalTrace()
        {
            _debugTraceListener?.Clear();
        }
        #endregion Local Trace Commands

        #region Telnet Trace Command
        public ICommand SaveTelnetTraceCommand
        {
            get
            {
                if (_saveTelnetTraceCommand == null)
                    _saveTelnetTraceCommand = new AsyncCommand<object>(async (param) =>
                    {
                        // A null or empty path, as from a cancelled dialog, ends the command
                        // without writing.
                        var filePath = FileOperations.GetFilePathFromDialog();
                        if (string.IsNullOrEmpty(filePath)) { return; }
                        // A StreamWriter given only a path creates the file or overwrites an
                        // existing one.
                        using (StreamWriter writer = new StreamWriter(filePath))
                        {
                            // The text is captured before the displayed trace is cleared, so the
                            // file gets what was shown at save time; a later TelnetTraceOutput
                            // change from the radio rebuilds the text from the radio's full list.
                            var trace = TelnetTraceOutput;
                            TelnetTraceOutput = string.Empty;
                            await writer.WriteAsync(trace);
                        }
                    });
                return _saveTelnetTraceCommand;
            }
            set => _saveTelnetTraceCommand = value;
        }

        public ICommand ClearTelnetTraceCommand
        {
            get
            {
                if (_clearTelnetTraceCommand == null)
                    _clearTelnetTraceCommand = new RelayCommand<object>((param) =>
                    {
                        // Acts on the radio's buffer only; the text shown here changes through
                        // _radio_PropertyChanged when the radio reports TelnetTraceOutput.
                        _radio.ClearTelnetTraceOutput();
                    });
                return _clearTelnetTraceCommand;
            }
            set => _clearTelnetTraceCommand = value;
        }

        public void ClearTelnetTrace()
        {
        }

        public string TelnetTraceOutput
        {
            get => _telnetTraceOutput;
            set
            {
                if (value == _telnetTraceOutput) return;
                _telnetTraceOutput = value;
                RaisePropertyChanged("TelnetTraceOutput");
            }
        }
        #endregion Telnet Trace Commands

        #region Selective Trace Settings

        public bool TraceALE
        {
            get => _traceALE;
            set
            {
                // Equal values return early, so repeated sets never add or remove the same topic
                // twice; the flag changes and notifies even when _radio is null.
                if (value == _traceALE) return;
                _traceALE = value;
                if (value)
                {
                    _radio?.AddTelnetTraceTopic(ALE_TOPIC);
                }
                else
                {
                    _radio?.RemoveTelnetTraceTopic(ALE_TOPIC);
                }
                RaisePropertyChanged(nameof(TraceALE));
            }
        }

        public bool TraceRapidM
        {
            get => _traceRapidM;
            set
            {
                if (value == _traceRapidM) return;
                _traceRapidM = value;
                if (value)
                {
                    _radio?.AddTelnetTraceTopic(RAPIDM_TOPIC);
                }
                else
                {
                    _radio?.RemoveTelnetTraceTopic(RAPIDM_TOPIC);
                }
                RaisePropertyChanged(nameof(TraceRapidM));
            }
        }

        public bool TraceHFDL
        {
            get => _traceHFDL;
            set
            {
                if (value == _traceHFDL) return;
                _traceHFDL = value;
                if (value)
                {
                    // Turning HFDL on first sends "sub hfdl all" without waiting for the reply,
                    // then adds the trace topic; turning it off only removes the topic and sends
                    // no command.
                    _radio?.SendCommandAsync(string.Format(SUB_COMMAND, HFDL_TOPIC)).SafeFireAndForget();
                    _radio?.AddTelnetTraceTopic(HFDL_TOPIC);
                }
                else
                {
                    _radio?.RemoveTelnetTraceTopic(HFDL_TOPIC);
                }
                RaisePropertyChanged(nameof(TraceHFDL));
            }
        }

        public bool TraceSlice
        {
            get => _traceSlice;
            set
            {
                if (value == _traceSlice) return;
                _traceSlice = value;
                if (value)
                {
                    _radio?.AddTelnetTraceTopic(SLICE_TOPIC);
                }
                else
                {
                    _radio?.RemoveTelnetTraceTopic(SLICE_TOPIC);
                }
                RaisePropertyChanged(nameof(TraceSlice));
            }
        }

        public bool TraceSELCAL
        {
            get => _traceSELCAL;
            set
            {
                if (value == _traceSELCAL) return;
                _traceSELCAL = value;
                if (value)
                {
                    // As with HFDL: on sends "sub selcal all" without awaiting it and adds the
                    // topic, off only removes the topic.
                    _radio?.SendCommandAsync(string.Format(SUB_COMMAND, SELCAL_TOPIC)).SafeFireAndForget();
                    _radio?.AddTelnetTraceTopic(SELCAL_TOPIC);
                }
                else
                {
                    _radio?.RemoveTelnetTraceTopic(SELCAL_TOPIC);
                }
                RaisePropertyChanged(nameof(TraceSELCAL));
            }
        }
        #endregion Selective Trace Settings
        #endregion Commands
    }
}
