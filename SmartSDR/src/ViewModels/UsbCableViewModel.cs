/*
 * Presents one USB cable model as a bindable view model that subclasses extend with settings for
 * each cable type. The constructor copies the cable's name, serial, enabled flag, type, presence
 * and logging flag into fields and computes the derived display strings. It then subscribes to the
 * cable's property and log events. Setters write user edits to the cable and raise notifications.
 * The property handler copies changes made on the cable side back into the fields, usually without
 * writing them to the cable again. Incoming log messages are kept in AllLoggingText as a rolling
 * window whose line count is capped by LogMaxNumberOfLines.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Applications;
using SmartSDR.Utils.Wpf;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;

namespace SmartSDR.ViewModels
{
    public abstract class UsbCableViewModel : ObservableObject
    {

        #region Data Members


        /// <summary>
        /// The cable being mirrored. The Name, IsEnabled, SelectedType, Type and LoggingEnabled
        /// setters write to it, and both event handlers are attached to it.
        /// </summary>
        private readonly IUsbCable _usbCable;

        private int _logMaxNumberOfLines = 1000;
        /// <summary>
        /// Lines counted into AllLoggingText. It grows by one per message until it reaches the cap,
        /// then stays there while old lines roll off.
        /// </summary>
        private int _logLineCount;

        protected string _name;

        protected bool _isEnabled;

        protected string _serial;

        private bool _isCableChangingAllowed;

        private string _selectedType;
        /// <summary>
        /// Choices offered for SelectedType. Each entry matches a case in StringToCableType, so
        /// picking any of them maps to a real cable type rather than None.
        /// </summary>
        private readonly ImmutableList<string> _validTypeList =
            ImmutableList.Create("CAT", "Bit", "BCD", "LDPA", "Passthrough");

        protected UsbCableType _type;

        protected bool _isPresent;

        private bool _loggingEnabled;

        private string _allLoggingText;

        private bool _showLogging;

        private string _loggingStateDescription;

        private string _cableDescription;

        private string _cableTypeString;

        /// <summary>
        /// Shared by every instance; UsbCatCableViewModel uses this same list as its source
        /// choices. Each entry pairs a frequency-source enum value with a display name and flags
        /// saying whether the RX antenna, TX antenna or slice list applies.
        /// </summary>
        public readonly static SafeObservableCollection<UsbCableSource> UsbCableSourceList = new SafeObservableCollection<UsbCableSource>
        {
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.None, Name = "None", HasRxAntList = false, HasTxAntList = false },
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.ActiveSlice, Name = "Active Slice", HasRxAntList = false, HasTxAntList = false, HasSliceList = false },
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.TxPanadapter, Name = "TX Panadapter", HasRxAntList = false, HasTxAntList = false, HasSliceList = false },
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.TxSlice, Name = "TX Slice", HasRxAntList = false, HasTxAntList = false, HasSliceList = false },
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.TxAntenna, Name = "TX Antenna", HasRxAntList = false, HasTxAntList = true, HasSliceList = false },
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.RxAntenna, Name = "RX Antenna", HasRxAntList = true, HasTxAntList = false, HasSliceList = false },
            new UsbCableSource { UnderlyingEnumValue = UsbCableFreqSource.SpecifiedSlice, Name = "Slice", HasRxAntList = false, HasTxAntList = false, HasSliceList = true }
        };

        #endregion Data Members

        #region Constructors

        public UsbCableViewModel(IUsbCable cable)
        {
            _usbCable = cable;

            // The fields are filled before the Update calls below, because UpdateCableDescription
            // reads _type, _name and _serial, and UpdateIsCableChangingAllowed reads _type.
            _name = _usbCable.Name;
            _serial = _usbCable.SerialNumber;
            _isEnabled = _usbCable.Enabled;
            _type = _usbCable.CableType;
            _selectedType = CableTypeToString(_type);
            _isPresent = _usbCable.Present;
            _loggingEnabled = _usbCable.LoggingEnabled;

            UpdateLoggingStateDescription();
            UpdateCableDescription();
            UpdateIsCableChangingAllowed();

            // The handlers are attached only after every field is initialised, so a handler never
            // runs against a half-built instance.
            _usbCable.PropertyChanged += _usbCable_PropertyChanged;
            _usbCable.LogTextReceived += _usbCable_LogTextReceived;
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Read again on every incoming message, so a change takes effect with the next message.
        /// Text already stored is not trimmed when the value changes.
        /// </summary>
        public int LogMaxNumberOfLines
        {
            get => _logMaxNumberOfLines;
            set => _logMaxNumberOfLines = value;
        }

        private void _usbCable_LogTextReceived(object sender, LogMessageEventArgs e)
        {
            // The message is dropped if the sender is not an IUsbCable; the code does not check
            // which cable the sender is.
            if (!(sender is IUsbCable _))
                return;

            AddMessageToLog(e.Message, _logMaxNumberOfLines);
        }

        /// <summary>
        /// While the line count is below the cap (or the text is empty), the message is appended.
        /// Once the cap is reached, the oldest line is cut and the new one appended. Example with a
        /// cap of 3: "a\nb\nc\n" plus "d" becomes "b\nc\nd\n". With a cap of 0, the first message
        /// is appended because the text is empty, and every later one replaces it, so one line
        /// remains.
        /// </summary>
        private void AddMessageToLog(string message, int maxNumberOfLines)
        {
            if (string.IsNullOrEmpty(_allLoggingText) || _logLineCount < maxNumberOfLines)
            {
                AllLoggingText += message + "\n";
            }
            else
            {
                // Every append ends with "\n", so a newline is always found here. The +1 skips
                // past it, so the first line is dropped along with its terminator.
                int firstNewlinePos = _allLoggingText.IndexOf('\n') + 1;
                AllLoggingText = _allLoggingText.Substring(firstNewlinePos, _allLoggingText.Length - firstNewlinePos) + message + "\n";
            }

            if (_logLineCount < maxNumberOfLines)
            {
                _logLineCount++;
            }
        }

        /// <summary>
        /// Copies changes made on the cable into this view model. Most cases set the field directly
        /// and raise the notification, so the value is not written back to the cable.
        /// </summary>
        private void _usbCable_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is IUsbCable usbCable))
                return;

            switch (e.PropertyName)
            {
                case "LoggingEnabled":
                    // This case goes through the setter so that LoggingStateDescription is
                    // refreshed as well.
                    LoggingEnabled = usbCable.LoggingEnabled;
                    break;

                case "Name":
                    _name = usbCable.Name;
                    UpdateCableDescription();
                    RaisePropertyChanged("Name");
                    break;

                case "Enabled":
                    _isEnabled = usbCable.Enabled;
                    RaisePropertyChanged("IsEnabled");
                    break;

                case "Present":
                    // IsPresent's setter only raises a notification, so routing through it does
                    // not touch the cable.
                    IsPresent = usbCable.Present;
                    break;

                case "CableType":
                    // Mirrors everything the SelectedType setter updates, except that nothing is
                    // written back to the cable.
                    _type = usbCable.CableType;
                    _selectedType = CableTypeToString(_type);
                    UpdateCableDescription();
                    UpdateIsCableChangingAllowed();
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("SelectedType");
                    break;
            }
        }
        public string Name
        {
            get => _name;
            set
            {
                // Setting the same value does nothing, so the cable is not written to and no
                // notification is raised. The cable description is not rebuilt here; the handler's
                // Name case does that.
                if (_name != value)
                {
                    _name = value;
                    _usbCable.Name = _name;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    _usbCable.Enabled = _isEnabled;
                    RaisePropertyChanged("IsEnabled");
                }
            }
        }

        public string Serial
        {
            get => _serial;
            // Only the local copy changes. Nothing is sent to the cable.
            set
            {
                if (_serial != value)
                {
                    _serial = value;
                    RaisePropertyChanged("Serial");
                }
            }
        }

        /// <summary>
        /// False only for UsbCableType.None. That is what StringToCableType returns for any
        /// unrecognised string.
        /// </summary>
        void UpdateIsCableChangingAllowed()
        {
            if (_type == UsbCableType.None)
                IsCableChangingAllowed = false;
            else
                IsCableChangingAllowed = true;
        }
        public bool IsCableChangingAllowed
        {
            get => _isCableChangingAllowed;
            set
            {
                if (_isCableChangingAllowed != value)
                {
                    _isCableChangingAllowed = value;
                    RaisePropertyChanged("IsCableChangingAllowed");
                }
            }
        }

        public string SelectedType
        {
            get => _selectedType;
            set
            {
                // The string is converted to a cable type and written to the cable. The
                // description and the changing-allowed flag are then refreshed, and both Type and
                // SelectedType are raised because both views of the value changed.
                if (_selectedType != value)
                {
                    _selectedType = value;
                    _type = StringToCableType(_selectedType);
                    _usbCable.CableType = _type;
                    UpdateCableDescription();
                    UpdateIsCableChangingAllowed();
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("SelectedType");
                }
            }
        }

        /// <summary>
        /// Unknown strings, including null, fall to the default and give UsbCableType.None.
        /// </summary>
        private UsbCableType StringToCableType(string typeStr)
        {
            UsbCableType returnValue;
            switch (typeStr)
            {
                case "CAT": returnValue = UsbCableType.CAT; break;
                case "Bit": returnValue = UsbCableType.Bit; break;
                case "BCD": returnValue = UsbCableType.BCD; break;
                case "LDPA": returnValue = UsbCableType.LDPA; break;
                case "Passthrough": returnValue = UsbCableType.Passthrough; break;
                default: returnValue = UsbCableType.None; break;
            }
            return returnValue;
        }

        /// <summary>
        /// None and any other unlisted value become "Invalid". That string is not in ValidTypeList
        /// and maps back to None.
        /// </summary>
        private string CableTypeToString(UsbCableType cable_type)
        {
            string cableTypeString;
            switch (cable_type)
            {
                case UsbCableType.CAT: cableTypeString = "CAT"; break;
                case UsbCableType.Bit: cableTypeString = "Bit"; break;
                case UsbCableType.BCD: cableTypeString = "BCD"; break;
                case UsbCableType.LDPA: cableTypeString = "LDPA"; break;
                case UsbCableType.Passthrough: cableTypeString = "Passthrough"; break;
                default: cableTypeString = "Invalid"; break;
            }
            return cableTypeString;
        }

        public ImmutableList<string> ValidTypeList => _validTypeList;

        public UsbCableType Type
        {
            get => _type;
            // Refreshes only the cable description. _selectedType and IsCableChangingAllowed are
            // updated by the SelectedType setter or the CableType handler, not here.
            set
            {
                if (_type != value)
                {
                    _type = value;
                    _usbCable.CableType = _type;
                    UpdateCableDescription();
                    RaisePropertyChanged("Type");
                }
            }
        }

        public bool IsPresent
        {
            get => _isPresent;
            // Local only; presence is read from the cable and never written to it.
            set
            {
                if (_isPresent != value)
                {
                    _isPresent = value;
                    RaisePropertyChanged("IsPresent");
                }
            }
        }

        public bool LoggingEnabled
        {
            get => _loggingEnabled;
            set
            {
                // Writes to the cable and keeps LoggingStateDescription ("Enabled"/"Disabled") in
                // step with the flag.
                if (_loggingEnabled != value)
                {
                    _loggingEnabled = value;
                    _usbCable.LoggingEnabled = _loggingEnabled;
                    UpdateLoggingStateDescription();
                    RaisePropertyChanged("LoggingEnabled");
                }
            }
        }

        public string AllLoggingText
        {
            get => _allLoggingText;
            // Set by AddMessageToLog; the notification lets a bound log view refresh after each
            // message.
            set
            {
                if (_allLoggingText != value)
                {
                    _allLoggingText = value;
                    RaisePropertyChanged("AllLoggingText");
                }
            }
        }

        public bool ShowLogging
        {
            get => _showLogging;
            // Local UI flag; nothing is sent to the cable.
            set
            {
                if (_showLogging != value)
                {
                    _showLogging = value;
                    RaisePropertyChanged("ShowLogging");
                }
            }
        }

        void UpdateLoggingStateDescription()
        {
            LoggingStateDescription = _loggingEnabled ? "Enabled" : "Disabled";
        }
        public string LoggingStateDescription
        {
            get => _loggingStateDescription;
            set
            {
                if (_loggingStateDescription != value)
                {
                    _loggingStateDescription = value;
                    RaisePropertyChanged("LoggingStateDescription");
                }
            }
        }

        /// <summary>
        /// Uses the enum's name for the type. Example: type CAT, name "Radio", serial "A1" gives
        /// "USB CAT Cable Radio (A1)".
        /// </summary>
        void UpdateCableDescription()
        {
            CableDescription = "USB " + _type + " Cable " + _name + " (" + _serial + ")";
        }
        public string CableDescription
        {
            get => _cableDescription;
            set
            {
                if (_cableDescription != value)
                {
                    _cableDescription = value;
                    RaisePropertyChanged("CableDescription");
                }
            }
        }
        public string CableTypeString
        {
            get => _cableTypeString;
            set
            {
                if (_cableTypeString != value)
                {
                    _cableTypeString = value;
                    RaisePropertyChanged("CableTypeString");
                }
            }
        }
        #endregion

        #region General Methods
        private ICommand _removeCableCommand;
        /// <summary>
        /// The command is created on first read and reused afterwards. Its parameter is ignored.
        /// </summary>
        public ICommand RemoveCableCommand
        {
            get
            {
                _removeCableCommand ??= new RelayCommand<object>(param => Remove());
                return _removeCableCommand;
            }
            set => _removeCableCommand = value;
        }

        /// <summary>
        /// The cable is removed only when the user answers Yes in the warning dialog; any other
        /// answer leaves it in place.
        /// </summary>
        public void Remove()
        {
            if (App.Me.DialogService.ShowWarningYesNoBox("Are you sure you want to remove this cable?", "Warning") == MessageBoxResult.Yes)
            {
                _usbCable.Remove();
            }
        }
        #endregion
    }
}
