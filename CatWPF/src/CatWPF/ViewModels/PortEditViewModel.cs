/*
 * Backs a dialog for adding or editing a port: it holds a PortSettings object and exposes choice
 * lists for protocol, slice, polarity, SO2R/SO2V and serial parameters. The slice list depends on
 * the connected radio's model. The constructor subscribes to MainViewModel.PropertyChanged so the
 * slice list is rebuilt when RadioViewModel changes, and Dispose removes that subscription.
 * InitAdd and InitEdit both write into whatever object PortSettings currently holds. Default COM
 * names, TCP/UDP port numbers, existing serial ports and passthrough cable serials all come from
 * MainViewModel.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using CatWPF.Ports;

namespace CatWPF.ViewModels
{
    /// <summary>
    /// Every settable property below compares against the stored value first and raises
    /// PropertyChanged only on an actual change, so reassigning the same value does not notify
    /// bindings.
    /// </summary>
    public class PortEditViewModel : ObservableObject, IDisposable
    {
        #region Private Member Variables
        /// <summary>
        /// Source of the radio model, default port numbers and port and cable lists; also the event
        /// source that Dispose unsubscribes from.
        /// </summary>
        private MainViewModel _mainViewModel;

        private string _title;

        private ObservableCollection<string> _protocolList;

        /// <summary>
        /// Starts true; InitAdd sets it true and InitEdit sets it false, so the protocol can only
        /// be chosen when adding a port.
        /// </summary>
        private bool _protocolEnabled = true;

        private ObservableCollection<string> _sliceList;

        private ObservableCollection<string> _polarityList;

        private ObservableCollection<string> _so2rSo2vList;

        /// <summary>
        /// These serial choice lists are filled at field initialization and are not changed
        /// anywhere in this class.
        /// </summary>
        private ObservableCollection<int> _serialPortSpeedList = new ObservableCollection<int>() { 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

        private ObservableCollection<int> _serialPortDataBitsList = new ObservableCollection<int>() { 5, 6, 7, 8 };

        /// <summary>
        /// Stop bits are kept as strings because "1.5" is not an integer.
        /// </summary>
        private ObservableCollection<string> _serialPortStopBitsList = new ObservableCollection<string>() { "1", "1.5", "2" };

        private ObservableCollection<string> _serialPortFlowControlList = new ObservableCollection<string>() { "None", "RTS", "XON/XOFF", "RTS & XON/XOFF" };

        private PortSettings _portSettings;

        private bool _advanced;
        #endregion Private Member Variables

        public PortEditViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            // This handler keeps this instance reachable from the main view model until Dispose is
            // called.
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
            // All lists are built before PortSettings is assigned, so they already exist when the
            // PortSettings change notification fires.
            InitProtocolList();
            InitSliceList();
            InitPolarityList();
            InitSo2rSo2vList();
            PortSettings = new PortSettings();
        }

        private void _mainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a RadioViewModel change triggers a rebuild, because the slice list depends only
            // on the radio's model string.
            if (e.PropertyName == "RadioViewModel")
            {
                InitSliceList();
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            _mainViewModel.PropertyChanged -= _mainViewModel_PropertyChanged;
        }
        #endregion IDisposable Support

        #region Public Locator Properties

        public MainViewModel MainViewModel
        {
            get { return _mainViewModel; }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        public ObservableCollection<string> ProtocolList
        {
            get { return _protocolList; }
        }
        private void InitProtocolList()
        {
            _protocolList = new ObservableCollection<string>();

            _protocolList.Add("CAT");
            _protocolList.Add("OTRSP");
            _protocolList.Add("PTT");
            _protocolList.Add("Winkeyer");
            _protocolList.Add("N1MMSpot");
            _protocolList.Add("Passthrough");
        }

        public ObservableCollection<string> SliceList
        {
            get { return _sliceList; }
        }
        private void InitSliceList()
        {
            // A new collection replaces the old one instead of being cleared, so the SliceList
            // notification at the end of this method is what makes bindings pick up the new
            // instance.
            _sliceList = new ObservableCollection<string>();

            // Used when there is no main view model or no radio view model, for example before any
            // radio is connected.
            string model = "FLEX-6700"; // default to 6700

            if (_mainViewModel != null && _mainViewModel.RadioViewModel != null)
            {
                model = _mainViewModel.RadioViewModel.Model;
            }

            // The model string, whether read from the radio or the fallback, selects which slice
            // names are offered.
            ModelInfo modelInfo = ModelInfo.GetModelInfoForModel(model);
            foreach (var item in modelInfo.SliceList)
            {
                _sliceList.Add(item);
            }
            RaisePropertyChanged("SliceList");
        }



        public ObservableCollection<string> PolarityList
        {
            get { return _polarityList; }
        }
        private void InitPolarityList()
        {
            _polarityList = new ObservableCollection<string>();

            _polarityList.Add("Active Low");
            _polarityList.Add("Active High");
        }

        public ObservableCollection<string> So2rSo2vList
        {
            get { return _so2rSo2vList; }
        }
        private void InitSo2rSo2vList()
        {
            _so2rSo2vList = new ObservableCollection<string>();

            _so2rSo2vList.Add("SO2R (normal)");
            _so2rSo2vList.Add("SO2V");
        }

        public ObservableCollection<int> SerialPortSpeedList
        {
            get { return _serialPortSpeedList; }
        }

        public ObservableCollection<int> SerialPortDataBitsList
        {
            get { return _serialPortDataBitsList; }
        }

        public ObservableCollection<string> SerialPortStopBitsList
        {
            get { return _serialPortStopBitsList; }
        }

        public ObservableCollection<string> SerialPortFlowControlList
        {
            get { return _serialPortFlowControlList; }
        }

        public PortSettings PortSettings
        {
            get => _portSettings;
            set
            {
                if (_portSettings != value)
                {
                    _portSettings = value;
                    RaisePropertyChanged("PortSettings");
                }
            }
        }
        #endregion Public Locator Properties

        #region Public Methods
        public void InitAdd()
        {
            Title = "Add Port";
            ProtocolEnabled = true;

            // New ports start as CAT over a FlexVSP serial port.
            _portSettings.Protocol = "CAT";
            _portSettings.PortCommType = PortCommunicationType.Serial;
            _portSettings.SerialPortType = SerialPortType.FlexVSP;
            int nextClientCom = _mainViewModel.GetNextDefaultClientCOM();
            // The server COM number is always the client number plus 100. For example, if the next
            // client COM is 5, the names are COM5 and COM105.
            _portSettings.ClientSerialPortName = "COM" + nextClientCom.ToString();
            _portSettings.ServerSerialPortName = "COM" + (nextClientCom + 100).ToString();
            // If no existing serial ports are listed, ExistingSerialPortName keeps whatever value
            // it had.
            if (_mainViewModel.ExistingSerialPorts.Count > 0)
            {
                _portSettings.ExistingSerialPortName = _mainViewModel.ExistingSerialPorts[0];
            }
            _portSettings.PassthroughCableSerial = _mainViewModel.UsbPassthroughCableList.Keys.FirstOrDefault(); // returns the first key of UsbPassthroughCableList, or null if the list is empty
            // Port numbers from MainViewModel are narrowed to ushort, the 0–65535 range used for
            // TCP and UDP ports.
            _portSettings.TCPPortNumber = (ushort)_mainViewModel.GetNextDefaultTCPPort();
            _portSettings.UDPPortNumber = (ushort)_mainViewModel.GetNextDefaultUDPPort();
            _portSettings.SliceIndex = "A";
            _portSettings.SliceIndex2 = "B";
            // 3600 seconds is one hour.
            _portSettings.LifetimeSeconds = 3600;
            _portSettings.Name = "";
            // PassthroughCableSerial is set several times in this method; the value left when it
            // returns is the first cable key, or null when there are no cables.
            _portSettings.PassthroughCableSerial = "";
            // PTT bit bang defaults
            _portSettings.SerialPinActiveLow = true;
            _portSettings.SerialUseRTS = true; // RTS is the default tx pin
            _portSettings.SerialUseDTR = false;
            _portSettings.AutoSwitchTXSlice = true;
            _portSettings.PassthroughCableSerial = _mainViewModel.UsbPassthroughCableList.Keys.FirstOrDefault(); // returns the first key of UsbPassthroughCableList, or null if the list is empty
        }

        public void InitEdit()
        {
            // The title reflects the stored protocol, for example "Edit OTRSP Port".
            Title = "Edit " + _portSettings.Protocol + " Port";

            // Locks the protocol selector so an edited port keeps its protocol.
            ProtocolEnabled = false;

            // we don't want to change settings that are not in use, so we only update the default com port / tcp port settings
            // we modify all the ranges so that if the user changes the communication option pulldown, we don't change their ports
            if (_portSettings.PortCommType == PortCommunicationType.TCP) // if it's TCP,              check the serial com numbers and existing serial port
            {
                // In the TCP case both serial names, the existing port name and the UDP port are
                // refreshed, while the TCP port number in use is left unchanged.
                int nextClientCom = _mainViewModel.GetNextDefaultClientCOM();
                _portSettings.ClientSerialPortName = "COM" + nextClientCom.ToString();
                _portSettings.ServerSerialPortName = "COM" + (nextClientCom + 100).ToString();
                if (_mainViewModel.ExistingSerialPorts.Count > 0)
                {
                    _portSettings.ExistingSerialPortName = _mainViewModel.ExistingSerialPorts[0];
                }
                _portSettings.UDPPortNumber = (ushort)_mainViewModel.GetNextDefaultUDPPort();
            }
            else if (_portSettings.PortCommType == PortCommunicationType.Serial) // if it's Serial, check the tcp ports and/or the other serial ports (existing / 2 new com ports)
            {
                // A serial port never uses the TCP port, so it is always refreshed here.
                _portSettings.TCPPortNumber = (ushort)_mainViewModel.GetNextDefaultTCPPort();
                // For FlexVSP the client and server COM names are in use and kept, so only the
                // existing port name is refreshed.
                if (_portSettings.SerialPortType == SerialPortType.FlexVSP)
                {
                    if (_mainViewModel.ExistingSerialPorts.Count > 0)
                    {
                        _portSettings.ExistingSerialPortName = _mainViewModel.ExistingSerialPorts[0];
                    }
                }
                else if (_portSettings.SerialPortType == SerialPortType.Existing) // if it existing, then we check the client / server com port list
                {
                    // For an existing port, the existing name is in use and kept, so only the
                    // client and server COM names are refreshed.
                    int nextClientCom = _mainViewModel.GetNextDefaultClientCOM();
                    _portSettings.ClientSerialPortName = "COM" + nextClientCom.ToString();
                    _portSettings.ServerSerialPortName = "COM" + (nextClientCom + 100).ToString();
                }
                _portSettings.UDPPortNumber = (ushort)_mainViewModel.GetNextDefaultUDPPort();
            }
            else if (_portSettings.PortCommType == PortCommunicationType.UDP) // if it's UDP, check the serial com numbers and existing serial port
            {
                // In the UDP case the UDP port number is kept, and the serial names and TCP port
                // are refreshed.
                int nextClientCom = _mainViewModel.GetNextDefaultClientCOM();
                _portSettings.ClientSerialPortName = "COM" + nextClientCom.ToString();
                _portSettings.ServerSerialPortName = "COM" + (nextClientCom + 100).ToString();
                if (_mainViewModel.ExistingSerialPorts.Count > 0)
                {
                    _portSettings.ExistingSerialPortName = _mainViewModel.ExistingSerialPorts[0];
                }
                _portSettings.TCPPortNumber = (ushort)_mainViewModel.GetNextDefaultTCPPort();
            }
            // now we reset the protocol specific properties that are not in use (ie: the 2nd slice for anything but OTRSP)
            if (_portSettings.Protocol != "OTRSP") { _portSettings.SliceIndex2 = "B"; }

            // Non-PTT ports get the same pin defaults as InitAdd: active low, using RTS, not DTR.
            if (_portSettings.Protocol != "PTT")
            {
                _portSettings.SerialPinActiveLow = true;
                _portSettings.SerialUseRTS = true;
                _portSettings.SerialUseDTR = false;
            }

            // Non-passthrough ports get the first cable key, or null when UsbPassthroughCableList
            // is empty.
            if (_portSettings.Protocol != "Passthrough") { _portSettings.PassthroughCableSerial = _mainViewModel.UsbPassthroughCableList.Keys.FirstOrDefault(); }
        }
        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// Bound to the enabled state of the protocol selector.
        /// </summary>
        public bool ProtocolEnabled
        {
            get => _protocolEnabled;
            set
            {
                if (_protocolEnabled != value)
                {
                    _protocolEnabled = value;
                    RaisePropertyChanged("ProtocolEnabled");
                }
            }
        }

        /// <summary>
        /// Changes raise PropertyChanged for the view; nothing else in this class reads this value.
        /// </summary>
        public bool Advanced
        {
            get => _advanced;
            set
            {
                if (_advanced != value)
                {
                    _advanced = value;
                    RaisePropertyChanged("Advanced");
                }
            }
        }
        #endregion Public Properties
    }
}
