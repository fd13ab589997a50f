/*
 * Drives the NAVTEX controls by mirroring a NAVTEX model's Status and message list through its
 * PropertyChanged events. Three commands turn user input into model calls: toggle transmission on
 * a frequency, build and send a message, and reset the radio's NAVTEX processor. Status drives
 * CanSend, the button caption and the frequency lock, and a new message list clears the typed text
 * and re-enables sending. The selectable transmitter idents and subject indicators are filled once
 * in the constructor. Frequency, serial and text inputs are validated only when a command runs,
 * and failures are shown in a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Applications;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// View model for the NAVTEX radio component
    /// </summary>
    public class NAVTEXViewModel : ObservableObject
    {
        #region Member Variables

        private Radio _radio;
        private NAVTEX _navtex;
        private NAVTEXStatus _status;
        private ObservableCollection<NAVTEXMsg> _msgs;

        private ICommand _toggleNAVTEXCommand;
        private ICommand _sendMsgCommand;
        private ICommand _resetNAVTEXCommand;

        /// <summary>
        /// Guards only the swap of the model and its event subscription in the NAVTEX setter.
        /// </summary>
        private readonly object _ntLock = new();
        private bool _canSend = true;
        private char? _selectedTxIdent;
        private SafeObservableCollection<char> _txIdents = new SafeObservableCollection<char>();
        /// <summary>
        /// Also the fallback the toggle command uses when the text is empty or cannot be parsed.
        /// </summary>
        private string _transmitFreqHzStr = "518000"; //Freq for distress
        private SafeObservableCollection<char> _subjInds = new SafeObservableCollection<char>();
        public char? _selectedSubjInd;
        private bool _useSuppliedSerial = false;
        /// <summary>
        /// Only read by the send command, and only used when UseSuppliedSerial is true.
        /// </summary>
        private string _serialString = "00";
        private string _msgText;

        #endregion

        #region Constructors

        public NAVTEXViewModel(Radio r, NAVTEX nt)
        {
            // Assigning through the property subscribes to the model's PropertyChanged before the
            // initial Status and Msgs are copied.
            this.NAVTEX = nt;
            _radio= r;

            Status = nt.Status;

            // A snapshot; later model changes reach the view by replacing this collection in the
            // event handler.
            Msgs = new ObservableCollection<NAVTEXMsg>(nt.Msgs);

            // 24 letters, A to X, the same count TimeStrToTxIdent maps times onto.
            for (char c = 'A'; c <= 'X'; c++)
            {
                _txIdents.Add(c);
            }

            // Subject indicators are A to L, T and V to Z, 18 letters in all.
            for (char c = 'A'; c <= 'L'; c++)
            {
                _subjInds.Add(c);
            }
            _subjInds.Add('T');
            for (char c = 'V'; c <= 'Z'; c++)
            {
                _subjInds.Add(c);
            }


        }


        #endregion

        #region Properties

        /// <summary>
        /// The underlying NAVTEX model object
        /// </summary>
        public NAVTEX NAVTEX
        {
            get => _navtex;
            set
            {
                lock (_ntLock)
                {
                    // Detaching from the previous model stops its events from updating this view
                    // model after it is replaced.
                    if (_navtex != null)
                        _navtex.PropertyChanged -= NAVTEX_PropertyChanged;

                    _navtex = value;

                    if (_navtex != null)
                        _navtex.PropertyChanged += NAVTEX_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// The status of the NAVTEX transmit engine
        /// </summary>
        public NAVTEXStatus Status
        {
            get => _status;
            set
            {
                // Equal values return early, so the dependent notifications and the CanSend update
                // run only on a real change.
                if (value == _status) return;

                _status = value;

                RaisePropertyChanged(nameof(Status));
                RaisePropertyChanged(nameof(ActivateBtnMsg));
                RaisePropertyChanged(nameof(TransmitFreqLocked)); //Need because Freq should only be locked when activated

                // Sending is enabled exactly when the status becomes Activated and disabled on any
                // other status.
                CanSend = NAVTEXStatus.Activated == Status;
            }
        }

        public ObservableCollection<NAVTEXMsg> Msgs
        {
            get => _msgs;
            set
            {
                // This is a reference comparison, and the event handler always passes a new
                // collection, so every model update notifies.
                if (value == _msgs) return;

                _msgs = value;

                RaisePropertyChanged(nameof(Msgs));
            }
        }

        #endregion

        #region Event Handlers


        private void NAVTEX_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // make sure a NAVTEX object raised the event
            if (sender is not NAVTEX navtex || navtex == null) return;

            switch (e.PropertyName)
            {
                case "Status":
                    Status = navtex.Status;
                    break;
                // A new message list clears the typed text and re-enables sending, whatever the
                // current Status. The text is cleared to empty because MsgText ignores null.
                case "Msgs":
                    MsgText = string.Empty;
                    CanSend = true;
                    Msgs = new ObservableCollection<NAVTEXMsg>(navtex.Msgs);
                    break;
            }
        }
        #endregion

        #region ICommands

        /// <summary>
        /// Call TryToggleNAVTEX on the NAVTEX object
        /// </summary>
        public ICommand ToggleNAVTEXCommand
        {
            get
            {
                // Created on first read and cached; the setter can replace it.
                if (_toggleNAVTEXCommand == null)
                    _toggleNAVTEXCommand = new RelayCommand<object>((param) =>
                    {
                        // TransmitFreqHzStr keeps only digits with no leading zeros, so input such
                        // as "000" arrives here empty, and digits beyond uint range fail to parse.
                        // Both cases reset the field and toggle at 518000 Hz without a range
                        // check.
                        if (string.IsNullOrEmpty(TransmitFreqHzStr) || !uint.TryParse(TransmitFreqHzStr, out uint freq))
                        {
                            TransmitFreqHzStr = "518000";
                            _navtex?.TryToggleNAVTEX(518000);//518kHz is just as good as anyother transmit freq for distress warnings but this really should not happen, bad UI.
                            return;
                        }

                        // Accepts 1 to 29,999,999 Hz. For example, "30000000" shows an error and
                        // leaves NAVTEX untouched.
                        if (freq == 0 || freq > 29_999_999 ) 
                        {
                            string err_msg = $"Supplied frequency ({TransmitFreqHzStr}Hz) is out of transmit range.";

                            Trace.WriteLine(err_msg);

                            App.Me.DialogService.ShowMessageBox(err_msg, "Invalid NAVTEX Control Settings",
                                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);

                            return;
                        }

                        _navtex?.TryToggleNAVTEX(freq);
                    });
                return _toggleNAVTEXCommand;
            }
            set => _toggleNAVTEXCommand = value;
        }

        /// <summary>
        /// Build a NAVTEX message from the inputs and send it
        /// </summary>
        public ICommand SendMsgCommand
        {
            get
            {
                if (_sendMsgCommand == null)
                    _sendMsgCommand = new RelayCommand<object>((param) =>
                    {
                        // Returns silently, with no dialog, while sending is disabled.
                        if (!CanSend) return;

                        Trace.WriteLine($"About to send NAVTEX message!");

                        string error_msg_title = "Invalid NAVTEX Message Input";

                        // Both selections are required, and their setters ignore null, so once
                        // chosen they stay set.
                        if (SelectedTXIdent is not char ident_c || SelectedSubjInd is not char subj_c)
                        {
                            string error = $"Must select TX ident and subject indicator to send NAVTEX message.";
                            Trace.WriteLine(error);
                            App.Me.DialogService.ShowMessageBox(error, error_msg_title,
                            MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                            return;
                        }

                        if (string.IsNullOrEmpty(MsgText))
                        {
                            string error = $"Message text is empty.";
                            Trace.WriteLine(error);
                            App.Me.DialogService.ShowMessageBox(error, error_msg_title,
                            MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                            return;
                        }

                        // Parsed whether or not the option is set: "07" gives 7 and "7a" gives
                        // null. The value is only used when UseSuppliedSerial is true.
                        uint? serial = uint.TryParse(SerialString, out uint val) ? val : null;
                        if (UseSuppliedSerial)
                        {
                            if (string.IsNullOrEmpty(SerialString) || serial is not uint)
                            {
                                string error_msg = $"Must provide serial if this option is selected.";
                                Trace.WriteLine(error_msg);
                                App.Me.DialogService.ShowMessageBox(error_msg, error_msg_title,
                                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                                return;
                            }
                        }

                        // Without the option the serial is passed as null, and the message starts
                        // as NotSent. This command leaves MsgText and CanSend as they are; the
                        // text is cleared only when the model reports a new message list.
                        var msg = new NAVTEXMsg
                              (
                                null,
                                null,
                                UseSuppliedSerial ? serial : null,
                                SelectedTXIdent.Value,
                                SelectedSubjInd.Value,
                                MsgText,
                                NAVTEXMsgStatus.NotSent
                              );

                        _navtex.Send(msg);
                    });
                return _sendMsgCommand;
            }
            set => _sendMsgCommand = value;
        }

        /// <summary>
        /// Reply handler for the reset command. It ignores the sequence, response code and text,
        /// and always re-sends "sub navtex all" to the radio.
        /// </summary>
        private void UpdateNAVTEXStatusAfterReset(int seq, uint resp, string s)
        {
            _radio?.SendCommandAsync($"sub navtex all");
        }

        /// <summary>
        /// Reset the NAVTEX waveform processor on the radio
        /// </summary>
        public ICommand ResetNAVTEXCommand
        {
            get
            {
                if (_resetNAVTEXCommand == null)
                    _resetNAVTEXCommand = new RelayCommand<object>((param) =>
                    {
                        Trace.WriteLine($"About to reset NAVTEX waveform processor!");
                        // Passes UpdateNAVTEXStatusAfterReset as the handler for the radio's reply
                        // to "navtex reset". Nothing happens when no radio was supplied.
                        _radio?.SendReplyCommand(UpdateNAVTEXStatusAfterReset, $"navtex reset");
                    });
                return _resetNAVTEXCommand;
            }
            set => _resetNAVTEXCommand = value;
        }


        /// <summary>
        /// Can the user send a message via the NAVTEX controls
        /// </summary>
        public bool CanSend
        {
            get => _canSend;
            set
            {
                if (value == _canSend) return;
                
                _canSend = value;

                RaisePropertyChanged(nameof(CanSend));
            }
        }

        /// <summary>
        /// String to be displayed on the activate/deactivate button
        /// </summary>
        public string ActivateBtnMsg
        {
            // Computed from Status and refreshed by the Status setter's notification.
            get => Status == NAVTEXStatus.Activated ? "Deactivate" : "Activate";
        }

        /// <summary>
        /// Whether the transmit frequency is locked (while activated)
        /// </summary>
        public bool TransmitFreqLocked
        {
            // Same source as ActivateBtnMsg, and also notified by the Status setter.
            get => Status == NAVTEXStatus.Activated;
        }

        public SafeObservableCollection<char> TXIdents => _txIdents;

        public char? SelectedTXIdent
        {
            get => _selectedTxIdent;
            set
            {
                // Null is ignored, so a binding cannot clear the selection once it is made.
                if (value == _selectedTxIdent || value == null) return;
                _selectedTxIdent = value;

                RaisePropertyChanged(nameof(SelectedTXIdent));
            }
        }

        //Funny datatype because need to store a string with partially entered frequencies
        public string TransmitFreqHzStr
        {
            get => _transmitFreqHzStr;
            set
            {
                if (value == _transmitFreqHzStr) return;

                //filter out all non-numeric chars, trim leading zeros and commit
                _transmitFreqHzStr = Regex.Replace(value, "[^0-9]", "").TrimStart('0');

                // The early return compares the raw input, so a change that filters to the stored
                // text still notifies. For example, typing "518,000" over "518000" stores "518000"
                // again and raises PropertyChanged.
                RaisePropertyChanged(nameof(TransmitFreqHzStr));
            }
        }

        public SafeObservableCollection<char> SubjInds => _subjInds;

        public char? SelectedSubjInd
        {
            get => _selectedSubjInd;
            set
            {
                // Same rule as SelectedTXIdent: null is ignored.
                if (value == _selectedSubjInd || value == null) return;
                _selectedSubjInd = value;

                RaisePropertyChanged(nameof(SelectedSubjInd));
            }
        }

        public bool UseSuppliedSerial
        {
            get => _useSuppliedSerial;
            set
            {
                // Raises no change notification; the value is only read when the send command
                // runs.
                _useSuppliedSerial = value;
            }
        }

        public string SerialString
        {
            get => _serialString;
            set
            {
                // Kept as unchecked text until the send command parses it.
                _serialString = value;
            }
        }

        public string MsgText
        {
            get => _msgText;
            set
            {
                // Null is ignored but empty is accepted, which is how the Msgs handler clears the
                // text.
                if (value == null || value == _msgText) return;

                _msgText = value;

                RaisePropertyChanged(nameof(MsgText));
            }
        }

        #endregion
    }
}
