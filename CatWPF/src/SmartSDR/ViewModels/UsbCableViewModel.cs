using System;
using System.Collections.Generic;
using System.Linq;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.Windows.Input;
using Flex.UiWpfFramework.Services.Interfaces;
using System.IO;
using SmartSDR.Applications;
using SmartSDR.Utils;
using System.Collections.Immutable;
using System.Runtime;
using SmartSDR.Utils.Wpf;

namespace SmartSDR.ViewModels
{
    /* A MiroLix has a collection USB cable.  These are the outside interface to various station
     * Peripherals that the user may want to glue onto their radio.  It was created so a General Purpose
     * USB port could be supported that would be able to handle digital data comms.  It also can control
     * The MiroLixs CAT IO Box accessory. 
     * 
     * The most basic implementation of this is a USB connnection that will show up as a  virtual COM port 
     * to a PC. From there, your logging software can be configured to use a real or virtual COM port to 
     * gather the information it needs from the Radio. 
     * 
     * Currently the model supports the following types of USB Cables: 
     * CAT (CAT Interface Box)
     * Bit (General PassThrough)
     * BCD (With 3 Wire Band Switch Cable)
     * LDPA (LDPA Band Switch Cable)
     * Passthrough
     */
    public abstract class UsbCableViewModel : ObservableObject
    {
        /// <summary>
        /// The limit is read on each message. Lowering it does not trim lines already held.
        /// </summary>
        public int LogMaxNumberOfLines
        {
            get { return _logMaxNumberOfLines; }
            set { _logMaxNumberOfLines = value; }
        }

        private IUsbCable _usbCable;
        private int _logMaxNumberOfLines = 1000;
        private int _logLineCount;

        /// <summary>
        /// Creates a new UsbCableViewModel and wires handlers to the USB cable object
        /// methods.
        /// </summary>
        /// <param name="cable">Cable object provided by the busses.</param>
        public UsbCableViewModel(IUsbCable cable)
        {
            // The fields must be filled before the Update* calls below, which read _type, _name,
            // _serial and _loggingEnabled.
            _usbCable = cable;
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

            _usbCable.PropertyChanged += _usbCable_PropertyChanged;
            _usbCable.LogTextReceived += _usbCable_LogTextReceived;
        }

        private void _usbCable_LogTextReceived(object sender, LogMessageEventArgs e)
        {
            // Don't recognize the sender, get out of dodge
            var sendingCable = sender as IUsbCable;
            if (sendingCable == null)
            {
                return;
            }

            AddMessageToLog(e.Message, _logMaxNumberOfLines);
        }

        private void AddMessageToLog(string message, int maxNumberOfLines)
        {
            // An empty log always takes the message. With a limit of 0 the count never rises, so
            // the log then rolls and holds a single line.
            if (string.IsNullOrEmpty(_allLoggingText) || _logLineCount < maxNumberOfLines)
            {
                AllLoggingText = _allLoggingText + message + "\n";
            }
            else
            {
                // Every entry ends in "\n", so this is the start of the second line. With a limit
                // of 3, "a\nb\nc\n" plus "d" gives "b\nc\nd\n".
                var firstLineIndex = _allLoggingText.IndexOf('\n') + 1;
                AllLoggingText = _allLoggingText.Substring(firstLineIndex, _allLoggingText.Length - firstLineIndex) + message + "\n";
            }

            // Once the count reaches the limit it stops growing, and each new message then
            // replaces the oldest line.
            if (_logLineCount < maxNumberOfLines)
            {
                _logLineCount++;
            }
        }

        /// <summary>
        /// Fields are written directly here rather than through setters, so values coming from the
        /// cable are not sent back to it.
        /// </summary>
        private void _usbCable_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Chack if this is the IUsbCable object
            IUsbCable _tmp = sender as IUsbCable;
            if (_tmp == null)
            {
                // Did not recognize, get out 
                return;
            }

            // Update the properties in the model from the underlying object
            switch (e.PropertyName)
            {
                case "Name":
                    _name = _tmp.Name;
                    UpdateCableDescription();
                    RaisePropertyChanged("Name");
                    break;

                case "Enabled":
                    _isEnabled = _tmp.Enabled;
                    RaisePropertyChanged("IsEnabled");
                    break;

                // If the cable was disconneted, show the system in standby
                case "Present":
                    IsPresent = _tmp.Present;
                    break;

                // If the cable Type was physically changed, inform the UI
                case "CableType":
                    // _selectedType is set on the field, not through SelectedType, so this change
                    // is not written back to the cable as a new type.
                    _type = _tmp.CableType;
                    _selectedType = CableTypeToString(_type);
                    UpdateCableDescription();
                    UpdateIsCableChangingAllowed();
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("SelectedType");
                    break;

                case "LoggingEnabled":
                    // This goes through the setter, which writes the same value back to the cable
                    // and refreshes the description text.
                    LoggingEnabled = _tmp.LoggingEnabled;
                    break;
            }
        }

        #region Properties

        protected string _name;
        /// <summary>
        ///  The Name of the Cable
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // The cable description is not refreshed here. It updates when the cable raises
                // "Name".
                if (_name == value)
                    return;
                _name = value;
                _usbCable.Name = _name;     // Tell object to update name
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// The Enable state flag
        /// </summary>
        protected bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value)
                    return;
                _isEnabled = value;
                _usbCable.Enabled = _isEnabled;     // Tell object to performe setting
                RaisePropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Unchangeable unique serial # for the Cable
        /// </summary>

        protected string _serial;

        public string Serial
        {
            get { return _serial; }
            set
            {
                // Serial is kept only in the view model. It is not sent to the cable and does not
                // refresh CableDescription.
                if (_serial == value)
                    return;
                _serial = value;
                RaisePropertyChanged("Serial");
            }
        }

        private bool _isCableChangingAllowed;

        private void UpdateIsCableChangingAllowed()
        {
            // Don't allow cable type to be changed in 'None' mode
            if (_type == UsbCableType.None)
            {
                IsCableChangingAllowed = false;
            }
            else
            {
                IsCableChangingAllowed = true;
            }

        }

        /// <summary>
        /// The flag determining if the cable can be changed.
        /// </summary>
        public bool IsCableChangingAllowed
        {
            get { return _isCableChangingAllowed; }
            set
            {
                if (_isCableChangingAllowed == value)
                    return;
                _isCableChangingAllowed = value;
                RaisePropertyChanged("IsCableChangingAllowed");
            }
        }

        private string _selectedType;
         public string SelectedType
        {
            get { return _selectedType; }
            set
            {
                // Only the cable is updated here. _type, the description and
                // IsCableChangingAllowed follow when the cable raises "CableType".
                if (value == _selectedType)
                    return;
                // Set to new value and send down to API
                _selectedType = value;
                // Parse string into type object
                _usbCable.CableType = StringToCableType(_selectedType);
                RaisePropertyChanged("SelectedType");
            }
        }

        /// <summary>
        /// Used to populate the select combo box for the user to select the type of
        /// cable desired.  This map's types to user-facing strings that make the
        /// UI a little clearer. 
        /// </summary>
        public readonly static Flex.UiWpfFramework.Mvvm.SafeObservableCollection<UsbCableSource> UsbCableSourceList = new Flex.UiWpfFramework.Mvvm.SafeObservableCollection<UsbCableSource>
        { new UsbCableSource() {UnderlyingEnumValue = UsbCableFreqSource.None, Name = "None", HasRxAntList = false, HasTxAntList = false},
          new UsbCableSource(){UnderlyingEnumValue = UsbCableFreqSource.ActiveSlice, Name = "Active Slice", HasRxAntList = false, HasTxAntList = false, HasSliceList = false},
          new UsbCableSource(){UnderlyingEnumValue = UsbCableFreqSource.TxPan, Name = "TX Panadapter", HasRxAntList = false, HasTxAntList = false, HasSliceList = false},
          new UsbCableSource(){UnderlyingEnumValue = UsbCableFreqSource.TxSlice, Name = "TX Slice", HasRxAntList = false, HasTxAntList = false, HasSliceList = false},
          new UsbCableSource(){UnderlyingEnumValue = UsbCableFreqSource.TxAnt, Name = "TX Antenna", HasRxAntList = false, HasTxAntList = true, HasSliceList = false},
          new UsbCableSource(){UnderlyingEnumValue = UsbCableFreqSource.RxAnt, Name = "RX Antenna", HasRxAntList = true, HasTxAntList = false, HasSliceList = false},
          new UsbCableSource(){UnderlyingEnumValue = UsbCableFreqSource.Slice, Name = "Slice", HasRxAntList = false, HasTxAntList = false, HasSliceList = true},          
        };
    

        /// <summary>
        /// Converts user string input in @typeStr to an actual USB cable 
        /// type.  The native library doesn't expose a useful string parser
        /// method for this, so this translation has to be made.
        /// </summary>
        /// <param name="typeStr"></param>
        /// <returns></returns>
        private UsbCableType StringToCableType(string typeStr)
        {
            // Any string not listed, including "Invalid", maps to None.
            UsbCableType new_type = UsbCableType.None;

            // Parse the string into a type object
            switch (typeStr)
            {
                case "CAT":
                    new_type = UsbCableType.CAT;
                    break;

                case "Bit":
                    new_type = UsbCableType.Bit;
                    break;

                case "BCD":
                    new_type = UsbCableType.BCD;
                    break;

                case "LDPA":
                    new_type = UsbCableType.LDPA;
                    break;

                case "Passthrough":
                    new_type = UsbCableType.Passthrough;
                    break;
            }
            return new_type;
        }


        /// <summary>
        /// Converts current underlying cable type into a usable string for UI purposes
        /// </summary>
        /// <returns></returns>
        private string CableTypeToString(UsbCableType cable_type)
        {
            // None and any unlisted type give "Invalid", which StringToCableType maps back to
            // None.
            string cable_type_str = "Invalid";

            // Map the type object to its string
            switch (cable_type)
            {
                case UsbCableType.CAT:
                    cable_type_str = "CAT";
                    break;

                case UsbCableType.Bit:
                    cable_type_str = "Bit";
                    break;

                case UsbCableType.BCD:
                    cable_type_str = "BCD";
                    break;

                case UsbCableType.LDPA:
                    cable_type_str = "LDPA";
                    break;

                case UsbCableType.Passthrough:
                    cable_type_str = "Passthrough";
                    break;
            }
            return cable_type_str;
        }


        /// <summary>
        /// These entries must match the strings in StringToCableType and CableTypeToString exactly.
        /// </summary>
        private ImmutableList<string> _validTypeList = ImmutableList.Create(new[]
        {
            "CAT",
            "Bit",
            "BCD",
            "LDPA",
            "Passthrough"
        });

        public ImmutableList<string> ValidTypeList 
        { 
            get{return _validTypeList;} 
        }

        /// <summary>
        /// This is the actual protocol that the cable object (either on the PC or on
        /// the radio itself) will use to send data between each other (or not).
        /// Use the SelectedType if you are changing the underlying type for the user.
        /// </summary>
        protected UsbCableType _type;
        public UsbCableType Type
        {
            get { return _type; }
            set
            {
                if (_type == value)
                    return;
                // Unlike SelectedType, this refreshes the description at once. _selectedType and
                // IsCableChangingAllowed change only when the cable raises "CableType".
                _type = value;
                _usbCable.CableType = _type;        // Tell object to update cable type
                UpdateCableDescription();
                RaisePropertyChanged("Type");
            }

        }

        /// <summary>
        /// Lets a person know if the cable is actually connected.  Settings stay in place
        /// for cables even if they are not active
        /// </summary>

        protected bool _isPresent;
        public bool IsPresent
        {
            get { return _isPresent; }
            set
            {
                if (_isPresent == value)
                    return;
                _isPresent = value;
                RaisePropertyChanged("IsPresent");
            }
        }

        /// <summary>
        /// Identifies if the individual cable has logging enabled or not. For debugging.
        /// </summary>
        private bool _loggingEnabled;
        public bool LoggingEnabled
        {
            get { return _loggingEnabled; }
            set
            {
                if (_loggingEnabled == value)
                    return;
                _loggingEnabled = value;
                _usbCable.LoggingEnabled = _loggingEnabled;
                UpdateLoggingStateDescription();
                RaisePropertyChanged("LoggingEnabled");
            }
        }

        private string _allLoggingText;
        public string AllLoggingText
        {
            get { return _allLoggingText; }
            set
            {
                if (_allLoggingText == value)
                    return;
                _allLoggingText = value;

                RaisePropertyChanged("AllLoggingText");
            }
        }

        private bool _showLogging;
        public bool ShowLogging
        {
            get { return _showLogging; }
            set
            {
                if (_showLogging == value)
                    return;
                _showLogging = value;
                RaisePropertyChanged("ShowLogging");
            }
        }

        private string _loggingStateDescription;

        private void UpdateLoggingStateDescription()
        {
            LoggingStateDescription = (_loggingEnabled == true) ? "Enabled" : "Disabled";
        }

        // User Exposed Property
        public string LoggingStateDescription
        {
            get { return _loggingStateDescription; }
            set
            {
                if (_loggingStateDescription == value)
                    return;
                _loggingStateDescription = value;
                RaisePropertyChanged("LoggingStateDescription");
            }
        }

        private string _cableDescription;

        private void UpdateCableDescription()
        {
            // Uses the enum name, e.g. "USB CAT Cable Shack (12345)" for type CAT, name "Shack"
            // and serial "12345".
            CableDescription = "USB " + _type.ToString() + " Cable " + _name + " (" + _serial + ")";
        }

        public string CableDescription
        {
            get { return _cableDescription; }
            set
            {
                if (_cableDescription == value)
                    return;
                _cableDescription = value;
                RaisePropertyChanged("CableDescription");
            }
        }

        private string _cableTypeString;
        public string CableTypeString
        {
            get { return _cableTypeString; }
            set
            {
                if (_cableTypeString == value)
                    return;
                _cableTypeString = value;
                RaisePropertyChanged("CableTypeString");
            }
        }

        /// <summary>
        /// RelayCommand for removing the cable from the radio.
        /// </summary>
        private ICommand _removeCableCommand;
        public ICommand RemoveCableCommand
        {
            // Created on first read. Remove asks for confirmation before acting.
            get { return _removeCableCommand ?? (_removeCableCommand = new RelayCommand<object>((param) => Remove())); }
            set { _removeCableCommand = value; }
        }

        #endregion

        /// <summary>
        /// Acts as the interface to the cable object.  This allows an actual radio to remove
        /// a cable from the hardware or allows a user to configure this program for those hardware
        /// removed cables. 
        /// </summary>
        public void Remove()
        {
            // First ask 'are you sure'?
            if (App.Me.DialogService.ShowWarningYesNoBox("Are you sure you want to remove this cable?", "Warning") == System.Windows.MessageBoxResult.Yes)
            {
                _usbCable.Remove();
            }
        }

    }
}
