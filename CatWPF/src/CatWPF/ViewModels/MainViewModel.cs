/*
 * Finds and connects to a radio, either directly or over SmartLink through WanServer, and keeps
 * that radio's Slices and USB passthrough cables. It builds Slice view models only for the Slices
 * of the selected GUI client and raises SliceViewModelListChanged so that ports look their Slices
 * up again by letter. It also owns the list of ports: it creates and removes them, saves them to
 * Settings.Ports, and keeps the lists of serial port names free for VSP pairs or already present.
 * Per-port log windows are tracked here too. The RadioViewModel setter sets the order for a radio
 * change: it unhooks the old radio, clears its data, hooks the new one, copies its Slices and then
 * rebuilds the Slice view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;

using CatWPF.Ports;
using CatWPF.VSP;
using SmartSDR;
using SmartSDR.ViewModels;

namespace CatWPF.ViewModels
{
    public class MainViewModel : ObservableObject, IMainViewModel
    {
        #region Variables

        /// <summary>
        /// COM1 up to COM255 are the names offered for new VSP pairs.
        /// </summary>
        private const int MAX_COM_PORT_NUMBER = 255;
        private const int VSP_SERVER_PORT_OFFSET = 100;    // the server side of a VSP pair is the client port + 100
        /// <summary>
        /// First TCP port number tried by GetNextDefaultTCPPort.
        /// </summary>
        private const ushort DEFAULT_TCP_PORT = 60000;
        private const ushort DEFAULT_UDP_PORT = 12060;     // N1MM Logger spot broadcast port

        private IVirtualSerialPortAPI _vspAPI;
        private ILog _log;

        private WanServer _wanServer;
        private WanSettingsViewModel _wanSettingsViewModel;
        private RadioListViewModel _radioListViewModel;
        private RadioViewModel _radioViewModel;

        private ObservableCollection<PortViewModel> _ports = new ObservableCollection<PortViewModel>();
        private Dictionary<PortViewModel, LogWindow> _logWindows = new Dictionary<PortViewModel, LogWindow>();

        /// <summary>
        /// Every Slice of the connected radio, whichever client owns it, guarded by locking the
        /// list itself; _svmList holds view models only for the selected client's Slices.
        /// </summary>
        private List<Slice> _sliceList = new List<Slice>();
        private SafeObservableCollection<SliceViewModel> _svmList = new SafeObservableCollection<SliceViewModel>();
        /// <summary>
        /// Keyed by cable serial number and guarded by locking the dictionary.
        /// </summary>
        private Dictionary<string, UsbPassthroughCable> _usbPassthroughCableList = new Dictionary<string, UsbPassthroughCable>();

        private SortedObservableCollection<string> _existingSerialPorts = new SortedObservableCollection<string>();
        private SortedObservableCollection<string> _availableSerialPorts = new SortedObservableCollection<string>();

        /// <summary>
        /// Thread-pool timer; its callback works on a copy of the port list taken under lock.
        /// </summary>
        private Timer _processNameTimer;

        private string _selectedRadioSerial = "";
        private string _lastConnectedRadioSerial;
        private bool _lastConnectedRadioWasSmartLink;

        #endregion

        #region Constructor

        public MainViewModel(IVirtualSerialPortAPI vspAPI, ILog log)
        {
            _vspAPI = vspAPI;
            _log = log;

            _lastConnectedRadioSerial = Settings.Default.LastConnectedRadioSerial;
            _lastConnectedRadioWasSmartLink = Settings.Default.LastConnectedRadioWasSmartLink;

            // The first call builds the name lists from the system before any port exists. The
            // second one, after the saved ports are restored, removes the names their VSP pairs
            // now hold.
            UpdateSerialPortLists();
            if (!string.IsNullOrEmpty(Settings.Default.Ports))
            {
                PortManager.RestorePortsFromString(this, Settings.Default.Ports);
            }
            UpdateSerialPortLists();

            _radioListViewModel = new RadioListViewModel();
            // Each radio that is discovered may trigger the automatic reconnect in
            // DiscoveredRadios_CollectionChanged.
            _radioListViewModel.DiscoveredRadios.CollectionChanged += DiscoveredRadios_CollectionChanged;

            // keep the name of the program that holds the client side of each VSP pair up to date
            _processNameTimer = new Timer(UpdateClientSerialProcessNames, null, 1000, 1000);
        }

        #endregion

        #region Radio, SmartLink

        public async Task InitWan(WanServer wanServer)
        {
            //Here we are using our own ClientId and Domain. This is what designates which SmartLink users can connect to CAT.
            Auth0Client auth0 = new Auth0Client("auth-tenant.example", "YOUR_AUTH0_CLIENT_ID");
            Auth0LoginViewModel auth0LoginVM = new Auth0LoginViewModel(auth0);

            _wanServer = wanServer;
            // Subscribed before the login starts, so a connect-ready message that arrives during
            // or after Init reaches TryRadioConnect's continuation.
            _wanServer.WanRadioConnectReady += _wanServer_WanRadioConnectReady;

            _wanSettingsViewModel = new WanSettingsViewModel(_wanServer, auth0LoginVM, _radioListViewModel, "CAT");
            await auth0LoginVM.Init();
        }

        private void _wanServer_WanRadioConnectReady(string wan_connectionhandle, string serial)
        {
            // Only the radio currently chosen, with a matching serial, takes the handle. A late
            // answer for a radio that has since been replaced is ignored.
            Radio radio = _radioViewModel?.Radio;
            if (radio == null || radio.Serial != serial)
                return;

            radio.WANConnectionHandle = wan_connectionhandle;
            _radioViewModel.ShouldConnect = true;
        }

        public WanSettingsViewModel WanSettingsViewModel
        {
            get { return _wanSettingsViewModel; }
        }

        /// <summary>
        /// This is a list of all the radios that we were able to discover
        /// </summary>
        public RadioListViewModel RadioListViewModel
        {
            get { return _radioListViewModel; }
            set { _radioListViewModel = value; }
        }

        /// <summary>
        /// This is the selected Radio (ie this is who we are connected to)
        /// </summary>
        public RadioViewModel RadioViewModel
        {
            get { return _radioViewModel; }
            set
            {
                // Returning on the same value keeps the radio's event handlers from being added
                // twice.
                if (_radioViewModel == value)
                    return;

                if (_radioViewModel != null)
                {
                    _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;
                    if (_radioViewModel.Radio != null)
                    {
                        _radioViewModel.Radio.SliceAdded -= Radio_SliceAdded;
                        _radioViewModel.Radio.SliceRemoved -= Radio_SliceRemoved;
                        _radioViewModel.Radio.UsbCableAdded -= Radio_UsbCableAdded;
                        _radioViewModel.Radio.UsbCableRemoved -= Radio_UsbCableRemoved;
                    }
                }

                // The Slice and cable lists are cleared before switching, so nothing from the
                // previous radio is kept or matched by letter or serial later.
                lock (_sliceList)
                {
                    _sliceList.Clear();
                }
                lock (_usbPassthroughCableList)
                {
                    _usbPassthroughCableList.Clear();
                }

                _radioViewModel = value;

                if (_radioViewModel != null)
                {
                    _radioViewModel.PropertyChanged += RadioViewModel_PropertyChanged;

                    // The last bound GUI client is rebuilt from Settings with handle 0, using only
                    // the saved ID, program and station names.
                    if (!string.IsNullOrEmpty(Settings.Default.LastBoundGuiClientID))
                        _radioViewModel.LastBoundGuiClient = new GUIClient(0, Settings.Default.LastBoundGuiClientID, Settings.Default.LastBoundProgramName, Settings.Default.LastBoundStationName, false, false);

                    Radio radio = _radioViewModel.Radio;
                    if (radio != null)
                    {
                        radio.SliceAdded += Radio_SliceAdded;
                        radio.SliceRemoved += Radio_SliceRemoved;
                        radio.UsbCableAdded += Radio_UsbCableAdded;
                        radio.UsbCableRemoved += Radio_UsbCableRemoved;

                        // Slices that the radio already has are copied under its own lock, since
                        // SliceAdded is only raised for Slices added afterwards.
                        lock (radio.SliceList)
                        {
                            foreach (Slice slc in radio.SliceList)
                                AddSlice(slc);
                        }
                    }
                }

                // The Slice view models are rebuilt and the cable listeners told last, once the
                // new radio and its Slices are in place; with a null value both lists end up
                // empty.
                UpdateBoundGuiResources();
                OnUsbPassthroughCableListChanged();

                RaisePropertyChanged("RadioViewModel");
            }
        }

        private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the selected GUI client matters here, because it decides which
            // Slices are exposed to the ports.
            if (e.PropertyName != "SelectedGuiClient")
                return;

            GUIClient client = _radioViewModel?.SelectedGuiClient;
            // Only an available client is saved, so the last good binding stays in Settings when
            // the selection becomes unavailable or null.
            if (client != null && client.IsAvailable)
            {
                Settings.Default.LastBoundGuiClientID = client.ClientID;
                Settings.Default.LastBoundStationName = client.Station;
                Settings.Default.LastBoundProgramName = client.Program;
                Settings.Default.Save();
            }

            // the slices we work with are those of the station we are bound to
            UpdateBoundGuiResources();
        }

        internal void SetChosenRadio(IRadioViewModelMinimum rvm)
        {
            // A null choice forgets the saved radio, so no automatic reconnect follows, and
            // returns without connecting.
            if (rvm == null)
            {
                LastConnectedRadioSerial = "";
                LastConnectedRadioWasSmartLink = false;
                return;
            }

            // Choosing a different radio first disconnects the current one, since TryRadioConnect
            // refuses to connect while a radio is connected.
            if (rvm.Serial != _selectedRadioSerial)
            {
                if ((_radioViewModel != null) && _radioViewModel.Connected)
                {
                    _radioViewModel.Radio.Disconnect();
                }
            }

            if (Settings.Default.AutoConnect)
            {
                // The choice is saved for reconnecting only with AutoConnect on, and for a
                // SmartLink radio only if AutoConnectSmartLink is on too.
                if ((!rvm.IsWan) || Settings.Default.AutoConnectSmartLink)
                {
                    LastConnectedRadioSerial = rvm.Serial;
                    LastConnectedRadioWasSmartLink = rvm.IsWan;
                }
            }

            _selectedRadioSerial = rvm.Serial;
            TryRadioConnect();
        }

        private bool TryRadioConnect()
        {
            // Locked so that a discovery event and a user choice cannot both set RadioViewModel
            // and start a connection at the same time.
            lock (this)
            {
                if ((_radioViewModel != null) && (_radioViewModel.Connected))
                    return false;

                if ((!_radioListViewModel.SmoothlakeDevFileExists) && (_selectedRadioSerial == ""))
                    return false;

                // The selected serial must be among the radios discovered so far; otherwise
                // nothing happens until a later discovery calls this again.
                RadioViewModel rvm = _radioListViewModel.DiscoveredRadios.SafeGetCopy().FirstOrDefault(r => r.Serial == _selectedRadioSerial) as RadioViewModel;
                if (rvm == null)
                    return false;

                if (rvm.Version < FlexVersion.Parse("2.0.0.0"))
                    return false;

                // RadioViewModel is set before connecting, so its radio's Slice and cable events
                // are hooked when the connection is made.
                RadioViewModel = rvm;
                if (rvm.IsWan)
                {
                    // The hole punch port is picked from 25000 to 64999, since Random.Next
                    // excludes its upper bound.
                    Random rand = new Random();
                    if (rvm.Radio.RequiresHolePunch)
                        rvm.Radio.NegotiatedHolePunchPort = rand.Next(25000, 65000);

                    //send connect message to the radio
                    _wanServer.SendConnectMessageToRadio(rvm.Serial, rvm.Radio.NegotiatedHolePunchPort);
                    return true; // From here, _wanServer_WanRadioConnectReady() takes over and Radio.ShouldConnect = true
                }

                rvm.ShouldConnect = true;
                return true;
            }
        }

        private void DiscoveredRadios_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions count. Because TryRadioConnect returns early while a radio is
            // connected, later discoveries do not reconnect.
            if ((e.Action == NotifyCollectionChangedAction.Add) && ShouldAutoConnect())
            {
                _selectedRadioSerial = _lastConnectedRadioSerial;
                TryRadioConnect();
            }
        }

        private bool ShouldAutoConnect()
        {
            // A reconnect needs AutoConnect, a saved serial and that radio among the discovered
            // ones.
            if (!Settings.Default.AutoConnect || string.IsNullOrEmpty(_lastConnectedRadioSerial))
                return false;

            IRadioViewModelMinimum rvm = _radioListViewModel.DiscoveredRadios.SafeGetCopy().FirstOrDefault(r => r.Serial == _lastConnectedRadioSerial);
            if (rvm == null)
                return false;

            // A SmartLink radio is only reconnected if it was last reached over SmartLink and
            // AutoConnectSmartLink is on.
            if (rvm.IsWan && (!_lastConnectedRadioWasSmartLink || !Settings.Default.AutoConnectSmartLink))
                return false;

            return true;
        }

        /// <summary>
        /// Write-only: the field and the setting are kept in step and saved at once, so the choice
        /// outlives the program.
        /// </summary>
        private string LastConnectedRadioSerial
        {
            set
            {
                _lastConnectedRadioSerial = value;
                Settings.Default.LastConnectedRadioSerial = value;
                Settings.Default.Save();
            }
        }

        private bool LastConnectedRadioWasSmartLink
        {
            set
            {
                _lastConnectedRadioWasSmartLink = value;
                Settings.Default.LastConnectedRadioWasSmartLink = value;
                Settings.Default.Save();
            }
        }

        public void Close()
        {
            // The timer is stopped first, so it no longer walks the ports while they are closed.
            _processNameTimer.Dispose();

            // Ports are saved before they are closed, and they are closed from a copy of the list.
            UpdateSavedPorts();

            foreach (PortViewModel pvm in _ports.ToList())
            {
                pvm.Port?.Close();
            }

            _radioListViewModel.DisconnectSession();
        }

        #endregion

        #region Slices

        public delegate void SliceViewModelListChangedEventHandler();
        public event SliceViewModelListChangedEventHandler SliceViewModelListChanged;

        /// <summary>
        /// Ports such as CATPort answer this by looking up their Slice view models again by letter.
        /// </summary>
        private void OnSliceViewModelListChanged()
        {
            if (SliceViewModelListChanged != null)
                SliceViewModelListChanged();
        }

        private void Radio_SliceAdded(Slice slc)
        {
            // Every Slice goes into _sliceList, but a view model is made only when the Slice's
            // client handle matches the selected GUI client.
            if (slc == null) return;

            AddSlice(slc);

            GUIClient client = _radioViewModel?.SelectedGuiClient;
            if (client == null || slc.ClientHandle != client.ClientHandle) return;   // Slice is for a different GUI client

            AddSliceViewModel(new SliceViewModel(slc));
        }

        private void Radio_SliceRemoved(Slice slc)
        {
            if (slc == null) return;

            // Removed from both lists; the view model, if any, is disposed and the listeners told.
            RemoveSlice(slc);

            SliceViewModel svm = GetSliceViewModelBySlice(slc);
            if (svm != null)
                RemoveSliceViewModel(svm);
        }

        /// <summary>
        /// Rebuild the Slice view models from the Slices of the GUI client we are bound to
        /// </summary>
        private void UpdateBoundGuiResources()
        {
            // All existing view models are removed and disposed before new ones are built. Ports
            // still holding an old one swap it when OnSliceViewModelListChanged fires at the end.
            foreach (SliceViewModel svm in _svmList.SafeGetCopy())
            {
                _svmList.Remove(svm);
                svm.Dispose();
            }

            GUIClient client = _radioViewModel?.SelectedGuiClient;
            // With no selected client no view model is built, so every port's Slice lookup gives
            // null.
            if (client != null)
            {
                Slice[] slices;
                lock (_sliceList)
                {
                    // A snapshot is taken under the lock, so view models are built without holding
                    // it.
                    slices = _sliceList.ToArray();
                }

                foreach (Slice slc in slices)
                {
                    if (slc.ClientHandle == client.ClientHandle)
                        _svmList.Add(new SliceViewModel(slc));
                }
            }

            OnSliceViewModelListChanged();
        }

        public void AddSlice(Slice slc)
        {
            lock (_sliceList)
            {
                // A Slice already in the list is not added again, which matters because the
                // RadioViewModel setter and SliceAdded can both report the same Slice.
                if (!_sliceList.Contains(slc))
                    _sliceList.Add(slc);
            }
        }

        public void RemoveSlice(Slice slc)
        {
            lock (_sliceList)
            {
                _sliceList.Remove(slc);
            }
        }

        public bool ContainsSlice(Slice slc)
        {
            lock (_sliceList)
            {
                return _sliceList.Contains(slc);
            }
        }

        public void AddSliceViewModel(SliceViewModel svm)
        {
            // The event is raised on every call, so ports look up their Slices again once per
            // added view model.
            _svmList.Add(svm);
            OnSliceViewModelListChanged();
        }

        public void RemoveSliceViewModel(SliceViewModel svm)
        {
            _svmList.Remove(svm);
            // The view model is disposed here, so callers must not use it afterwards.
            svm.Dispose();
            OnSliceViewModelListChanged();
        }

        public int GetSliceViewModelCount()
        {
            return _svmList.SafeCount;
        }

        /// <summary>
        /// Get the Slice view model by its letter (A, B, ...)
        /// </summary>
        public SliceViewModel GetSliceViewModelByIndex(string index)
        {
            // Returns the first view model with that letter, or null when there is none or the
            // letter is unknown.
            return _svmList.SafeGetCopy().FirstOrDefault(svm => svm.Letter == index);
        }

        public SliceViewModel GetSliceViewModelBySlice(Slice slc)
        {
            return _svmList.SafeGetCopy().FirstOrDefault(svm => svm.Slice == slc);
        }

        /// <summary>
        /// Create a new Slice that is a copy of the given one.
        /// </summary>
        /// <returns>The letter of the new Slice, or null if none was created</returns>
        public string CreateSlice(SliceViewModel clone_svm)
        {
            // Returns null without a connected radio object or a Slice to copy.
            Radio radio = _radioViewModel?.Radio;
            if (radio == null || clone_svm == null) return null;

            // Blocks until the radio answers the clone request; the returned letter becomes
            // CATPort's VFO B letter.
            Slice slc = radio.RequestCloneSliceBlocking(clone_svm.Slice);
            return slc?.Letter;
        }

        #endregion

        #region USB Passthrough Cables

        public delegate void UsbPassthroughCableListChangedEventHandler();
        public event UsbPassthroughCableListChangedEventHandler UsbPassthroughCableListChanged;

        private void OnUsbPassthroughCableListChanged()
        {
            // Raises both the bound property and the plain event, so views and ports alike learn
            // of the change.
            RaisePropertyChanged("UsbPassthroughCableList");

            if (UsbPassthroughCableListChanged != null)
                UsbPassthroughCableListChanged();
        }

        /// <summary>
        /// The radio's USB passthrough cables by serial number
        /// </summary>
        public Dictionary<string, UsbPassthroughCable> UsbPassthroughCableList
        {
            get { return _usbPassthroughCableList; }
        }

        private void Radio_UsbCableAdded(UsbCable cable)
        {
            // Only passthrough cables are kept; other cable kinds are ignored in both handlers.
            UsbPassthroughCable ptCable = cable as UsbPassthroughCable;
            if (ptCable == null) return;

            lock (_usbPassthroughCableList)
            {
                // Indexed by serial, so a cable reported twice replaces its entry instead of
                // throwing.
                _usbPassthroughCableList[ptCable.SerialNumber] = ptCable;
            }
            OnUsbPassthroughCableListChanged();
        }

        private void Radio_UsbCableRemoved(UsbCable cable)
        {
            if (!(cable is UsbPassthroughCable)) return;

            lock (_usbPassthroughCableList)
            {
                _usbPassthroughCableList.Remove(cable.SerialNumber);
            }
            OnUsbPassthroughCableListChanged();
        }

        public UsbPassthroughCable GetUsbPassthroughCableBySerial(string serial)
        {
            // A null serial or an unknown one gives null.
            if (serial == null) return null;

            lock (_usbPassthroughCableList)
            {
                _usbPassthroughCableList.TryGetValue(serial, out UsbPassthroughCable cable);
                return cable;
            }
        }

        #endregion

        #region Serial, Virtual Port Functions

        /// <summary>
        /// Serial ports of this computer that are not part of our VSP pairs
        /// </summary>
        public SortedObservableCollection<string> ExistingSerialPorts
        {
            get { return _existingSerialPorts; }
        }

        /// <summary>
        /// Port names that are free to be used for a new VSP pair
        /// </summary>
        public SortedObservableCollection<string> AvailableSerialPorts
        {
            get { return _availableSerialPorts; }
        }

        public void UpdateSerialPortLists()
        {
            // System names are made distinct and both names of every VSP pair are collected, so
            // the lists below leave out names held by this program's own ports. Example: system
            // ports COM1 and COM3, with a pair COM3/COM103, give Existing {COM1} and Available
            // COM2, COM4 to COM102 and COM104 to COM255.
            List<string> systemPorts = SerialPort.GetPortNames().Distinct().ToList();
            List<string> vspPorts = new List<string>();

            foreach (PortViewModel pvm in _ports)
            {
                IPortCommunication comm = pvm.Port?.PortComm;
                if (comm != null && comm.PortCommType == PortCommunicationType.Serial && comm.SerialPortType == SerialPortType.FlexVSP)
                {
                    vspPorts.Add(comm.ServerSerialPortName);
                    vspPorts.Add(comm.ClientSerialPortName);
                }
            }

            _existingSerialPorts.Clear();
            foreach (string name in systemPorts.Where(p => !vspPorts.Contains(p)))
                _existingSerialPorts.Add(name);

            _availableSerialPorts.Clear();
            for (int i = 1; i <= MAX_COM_PORT_NUMBER; i++)
            {
                string name = "COM" + i.ToString();
                if (!systemPorts.Contains(name) && !vspPorts.Contains(name))
                    _availableSerialPorts.Add(name);
            }
        }

        /// <summary>
        /// Add the port names that the edited port already holds, so that they can be chosen again
        /// </summary>
        public void AddSerialPortsForEdit(IPortCommunication port_comm)
        {
            // UpdateSerialPortLists leaves out the names the edited port holds, so they are added
            // back here to let that port keep them. Names already listed are not added twice.
            if (port_comm == null) return;

            if (port_comm.SerialPortType == SerialPortType.FlexVSP)
            {
                if (port_comm.ClientSerialPortName != null && !_availableSerialPorts.Contains(port_comm.ClientSerialPortName))
                    _availableSerialPorts.Add(port_comm.ClientSerialPortName);
                if (port_comm.ServerSerialPortName != null && !_availableSerialPorts.Contains(port_comm.ServerSerialPortName))
                    _availableSerialPorts.Add(port_comm.ServerSerialPortName);
            }
            else if (port_comm.SerialPortType == SerialPortType.Existing)
            {
                if (port_comm.ExistingSerialPortName != null && !_existingSerialPorts.Contains(port_comm.ExistingSerialPortName))
                    _existingSerialPorts.Add(port_comm.ExistingSerialPortName);
            }
        }

        public void UpdateFlexControlList()
        {
            // SmartSDR CAT keeps no FlexControl knobs; the serial port lists are refreshed by UpdateSerialPortLists
        }

        public int GetNextDefaultClientCOM()
        {
            // Looks for the lowest client number i whose server COM(i+100) is free too, with i
            // from 1 to 155. Example: if COM1 is free but COM101 is taken, COM2 and COM102 are
            // tried next. When no pair is free, 1 is returned anyway.
            for (int i = 1; i + VSP_SERVER_PORT_OFFSET <= MAX_COM_PORT_NUMBER; i++)
            {
                if (_availableSerialPorts.Contains("COM" + i.ToString()) &&
                    _availableSerialPorts.Contains("COM" + (i + VSP_SERVER_PORT_OFFSET).ToString()))
                    return i;
            }

            return 1;
        }

        public int GetNextDefaultTCPPort()
        {
            // Counts up from 60000 past the numbers used by this program's TCP ports; ports used
            // by other programs are not checked.
            int port = DEFAULT_TCP_PORT;
            while (_ports.Any(pvm => pvm.Port?.PortComm != null && pvm.Port.PortComm.PortCommType == PortCommunicationType.TCP && pvm.Port.PortComm.TCPPortNumber == port))
                port++;

            return port;
        }

        public int GetNextDefaultUDPPort()
        {
            int port = DEFAULT_UDP_PORT;
            // Same search as for TCP, starting from DEFAULT_UDP_PORT among this program's UDP
            // ports.
            while (_ports.Any(pvm => pvm.Port?.PortComm != null && pvm.Port.PortComm.PortCommType == PortCommunicationType.UDP && pvm.Port.PortComm.UDPPortNumber == port))
                port++;

            return port;
        }

        public bool AddVSPPair(string port1_name, string port2_name)
        {
            return _vspAPI.CreatePair(port1_name, port2_name);
        }

        public bool RemoveVSPPair(string port1_name, string port2_name)
        {
            return _vspAPI.RemovePair(port1_name, port2_name);
        }

        public string GetVSPPortProcess(string port_name)
        {
            if (port_name == null) return "";

            // A null process name from the VSP API becomes an empty string, so the shown name is
            // never null.
            return _vspAPI.GetProcess(port_name) ?? "";
        }

        private void UpdateClientSerialProcessNames(object state)
        {
            // Runs on the timer thread once a second and refreshes the process name on the client
            // side of each VSP pair.
            foreach (PortViewModel pvm in GetPortsCopy())
            {
                IPortCommunication comm = pvm.Port?.PortComm;
                if (comm != null && comm.PortCommType == PortCommunicationType.Serial && comm.SerialPortType == SerialPortType.FlexVSP)
                {
                    comm.ClientSerialProcessName = GetVSPPortProcess(comm.ClientSerialPortName);
                }
            }
        }

        #endregion

        #region Port Communication Creation Routines

        public PortCommunication CreateSerialPortComm(SerialPortType serial_port_type, string server_com_port,
            int baudrate = 9600, int databits = 8, Parity parity = Parity.None, StopBits stopbits = StopBits.One, Handshake flowcontrol = Handshake.None)
        {
            // An empty or null port name gives no communication at all.
            if (string.IsNullOrEmpty(server_com_port)) return null;

            if (serial_port_type == SerialPortType.FlexVSP)
            {
                // For a VSP pair the client name comes from the VSP API, and the serial line
                // settings are not used.
                return new PortCommunication(PortCommunicationType.Serial, serial_port_type, server_com_port, _vspAPI.GetPairName(server_com_port));
            }

            return new PortCommunication(PortCommunicationType.Serial, serial_port_type, server_com_port, baudrate, databits, parity, stopbits, flowcontrol);
        }

        public PortCommunication CreateTCPPortComm(ushort tcp_port)
        {
            return new PortCommunication(PortCommunicationType.TCP, tcp_port);
        }

        public PortCommunication CreateUDPPortComm(ushort udp_port)
        {
            return new PortCommunication(PortCommunicationType.UDP, udp_port);
        }

        #endregion

        #region Ports

        /// <summary>
        /// The ports shown in the main window
        /// </summary>
        public ObservableCollection<PortViewModel> Ports
        {
            get { return _ports; }
        }

        private List<PortViewModel> GetPortsCopy()
        {
            lock (_ports)
            {
                return _ports.ToList();
            }
        }

        private bool AddPort(IPort port)
        {
            // the port follows the state of the communication it was created with
            IPortCommunication comm = port.PortComm;
            // The port starts with the communication's Disabled state and keeps following it. The
            // handler checks that the port still uses this communication, so a replaced one stops
            // affecting the port.
            if (comm != null)
            {
                port.Disabled = comm.Disabled;
                comm.PropertyChanged += (s, e) => { if (e.PropertyName == "Disabled" && port.PortComm == comm) port.Disabled = comm.Disabled; };
            }

            PortViewModel pvm = new PortViewModel(this, port);
            lock (_ports)
            {
                _ports.Add(pvm);
            }
            // Always returns true; the ports list is locked because the timer reads it from
            // another thread.
            return true;
        }

        public bool AddCATPort(PortCommunication port_comm, string slice_index,
            bool auto_switch_tx_slice, bool auto_remove_split_slice, string name = "")
        {
            return AddPort(new CATPort(slice_index, port_comm, this, _log, auto_switch_tx_slice, auto_remove_split_slice, name));
        }

        public bool AddOTRSPPort(PortCommunication port_comm, string slice_index1, string slice_index2, string name = "")
        {
            return AddPort(new OTRSPPort(slice_index1, slice_index2, port_comm, this, _log, name));
        }

        public bool AddPTTPort(PortCommunication port_comm, string slice_index, bool use_rts, bool use_dtr, bool active_low, bool auto_switch_tx_slice, string name = "")
        {
            // The pin settings are put on the communication before the port is created with it.
            if (port_comm != null)
            {
                port_comm.SerialUsePins = true;
                port_comm.SerialUseRTS = use_rts;
                port_comm.SerialUseDTR = use_dtr;
                port_comm.SerialPinActiveLow = active_low;
            }

            PTTPort port = new PTTPort(slice_index, port_comm, this, _log, name);
            port.AutoSwitchTXSlice = auto_switch_tx_slice;
            return AddPort(port);
        }

        public bool AddWinkeyerPort(PortCommunication port_comm, string name = "")
        {
            return AddPort(new WinkeyerPort(port_comm, this, _log, name));
        }

        public bool AddN1MMSpotPort(PortCommunication port_comm, int lifetimeSeconds, string name = "")
        {
            return AddPort(new N1MMSpotPort(port_comm, this, _log, lifetimeSeconds, name));
        }

        public bool AddPassthroughPort(PortCommunication port_comm, string usb_cable_serial, string name = "")
        {
            return AddPort(new PassthroughPort(usb_cable_serial, port_comm, this, _log, name));
        }

        public void RemovePort(PortViewModel pvm)
        {
            if (pvm == null) return;

            // The log window is closed first, while the port view model can still be found in
            // _logWindows.
            GetLogWindow(pvm)?.Close();

            IPort port = pvm.Port;
            // The view model is disposed and cut off from the port before the port is shut down,
            // so the UI stops using a port that is closing.
            pvm.Dispose();
            pvm.Port = null;

            if (port != null)
            {
                lock (pvm.PortLockObj)
                {
                    port.PortComm = null;   // closes the port and removes its VSP pair
                }
                // Closed after its communication is detached, then disposed if it supports it.
                port.Close();
                (port as IDisposable)?.Dispose();
            }

            lock (_ports)
            {
                _ports.Remove(pvm);
            }

            // The saved list is rewritten, so the removed port is not restored at the next start.
            UpdateSavedPorts();
        }

        /// <summary>
        /// Find the port that was saved with the given settings
        /// </summary>
        public IPort FindPort(PortSettings port_settings)
        {
            if (port_settings == null) return null;

            foreach (PortViewModel pvm in GetPortsCopy())
            {
                // Ports are compared by their saved settings, and the first match wins. Only
                // protocol, connection kind and port numbers or names count, so names and Slices
                // are ignored; ports that give no settings are skipped.
                PortSettings ps = PortManager.PortToSavedPortSettings(pvm.Port);
                if (ps == null) continue;

                if (ps.Protocol == port_settings.Protocol &&
                    ps.PortCommType == port_settings.PortCommType &&
                    ps.SerialPortType == port_settings.SerialPortType &&
                    ps.TCPPortNumber == port_settings.TCPPortNumber &&
                    ps.UDPPortNumber == port_settings.UDPPortNumber &&
                    ps.ExistingSerialPortName == port_settings.ExistingSerialPortName &&
                    ps.ServerSerialPortName == port_settings.ServerSerialPortName &&
                    ps.ClientSerialPortName == port_settings.ClientSerialPortName)
                    return pvm.Port;
            }

            return null;
        }

        public void UpdateSavedPorts()
        {
            // A copy of the list is serialized, so a port added or removed on another thread does
            // not change the list while it is written.
            Settings.Default.Ports = PortManager.PortsToString(new ObservableCollection<PortViewModel>(GetPortsCopy()));
            Settings.Default.Save();
        }

        #endregion

        #region Log Windows

        public LogWindow GetLogWindow(PortViewModel pvm)
        {
            lock (_logWindows)
            {
                _logWindows.TryGetValue(pvm, out LogWindow logWindow);
                return logWindow;
            }
        }

        public void AddLogWindow(PortViewModel pvm, LogWindow logWindow)
        {
            lock (_logWindows)
            {
                // One window per port; adding another one for the same port replaces the entry.
                _logWindows[pvm] = logWindow;
            }
        }

        public void RemoveLogWindow(PortViewModel pvm)
        {
            lock (_logWindows)
            {
                // Removing a port with no window does nothing.
                _logWindows.Remove(pvm);
            }
        }

        #endregion
    }
}
