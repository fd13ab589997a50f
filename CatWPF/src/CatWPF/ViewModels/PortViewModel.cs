/*
 * Adapts one port object to a WPF view by turning its type, communication settings and slice
 * assignments into display strings, brushes and visibilities. The port type comes from the runtime
 * class name with "Port" removed, and most update methods switch on that string. The constructor
 * subscribes to change events from the main view model, the port and the port's communication
 * object, then calls Init to fill every display property once; each later event re-runs only the
 * update methods it affects. When the port is missing or disabled, a background thread retries the
 * communication object every five seconds until the port comes back or recovery is stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CatWPF.Ports;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Util;

namespace CatWPF.ViewModels
{
    public class PortViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Guards swapping _port in the Port setter and is exposed through PortLockObj for callers
        /// outside this class; the update methods read _port without it, copying it to a local
        /// first so one call sees a single port.
        /// </summary>
        private readonly Object _portLockObj = new Object();
        /// <summary>
        /// The communication object this instance is subscribed to; it is kept separately so the
        /// old object can still be unsubscribed after the port swaps in a new PortComm.
        /// </summary>
        private IPortCommunication _portCommLocal = null;

        private IMainViewModel _mainViewModel = null;
        private Dictionary<string, SolidColorBrush> _brushList = null;

        /// <summary>
        /// Shared with the UI thread: StartRecoveryThread creates or reuses the thread,
        /// StopRecoveryThread and RecoverThread itself clear _recovering, and the loop stops once
        /// it sees false.
        /// </summary>
        private Thread _recoveryThread = null;
        private bool _recovering = false;

        #region View Properties

        IPort _port = null;
        string _name;

        /// <summary>
        /// Replacing the port moves the PropertyChanged subscription from the old port to the new
        /// one under the lock, so _port_PropertyChanged is attached to only the current port; only
        /// the fill colour is refreshed afterwards.
        /// </summary>
        public IPort Port
        {
            get { return _port; }
            set
            {
                if (_port == value)
                    return;

                lock (_portLockObj)
                {
                    if (_port != null)
                    {
                        _port.PropertyChanged -= _port_PropertyChanged;
                    }

                    _port = value;

                    if (_port != null)
                    {
                        _port.PropertyChanged += _port_PropertyChanged;
                    }
                }

                // Runs after the lock is released and depends on _brushList, which Init builds in
                // the constructor.
                UpdateFillColor();
            }
        }

        public Object PortLockObj
        {
            get { return _portLockObj; }
        }


        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Like most properties below, the setter returns early on an equal value so bindings see
        /// PropertyChanged only on real changes; several Update methods write the backing field
        /// directly instead and always raise the event.
        /// </summary>
        string _portLetterIdentifier;
        public string PortLetterIdentifier
        {
            get { return _portLetterIdentifier; }
            set
            {
                if (_portLetterIdentifier == value) return;

                _portLetterIdentifier = value;
                RaisePropertyChanged("PortLetterIdentifier");
            }
        }

        string _portDescription = "PortTypeDefault";
        public string PortDescription
        {
            get { return _portDescription; }
            set
            {
                if (_portDescription == value) return;
                _portDescription = value;
                RaisePropertyChanged("PortDescription");
            }
        }

        string _sliceLabel = "Slice:";
        public string SliceLabel
        {
            get { return _sliceLabel; }
            set
            {
                if (_sliceLabel == value) return;
                _sliceLabel = value;
                RaisePropertyChanged("SliceLabel");
            }
        }

        string _sliceIndex = "SliceIndexDefault";
        public string SliceIndex
        {
            get { return _sliceIndex; }
            set
            {
                if (_sliceIndex == value) return;
                _sliceIndex = value;
                RaisePropertyChanged("SliceIndex");
            }
        }

        Visibility _sliceNotPresentVisibility = Visibility.Hidden;
        public Visibility SliceNotPresentVisibility
        {
            get { return _sliceNotPresentVisibility; }
            set
            {
                if (_sliceNotPresentVisibility == value) return;
                _sliceNotPresentVisibility = value;
                RaisePropertyChanged("SliceNotPresentVisibility");
            }
        }

        string _notPresentText = "Slice Not Present";
        public string NotPresentText
        {
            get { return _notPresentText; }
            set
            {
                if (_notPresentText == value) return;
                _notPresentText = value;
                RaisePropertyChanged("NotPresentText");
            }
        }

        string _processName = "ProcessNameDefault";
        public string ProcessName
        {
            get { return _processName; }
            set
            {
                if (_processName == value) return;
                _processName = value;
                RaisePropertyChanged("ProcessName");
            }
        }

        Visibility _processNameVisibility;
        public Visibility ProcessNameVisibility
        {
            get { return _processNameVisibility; }
            set
            {
                if (_processNameVisibility == value) return;
                _processNameVisibility = value;
                RaisePropertyChanged("ProcessNameVisibility");
            }
        }

        Visibility _portErrorVisibility = Visibility.Hidden;
        public Visibility PortErrorVisibility
        {
            get { return _portErrorVisibility; }
            set
            {
                if (_portErrorVisibility == value) return;
                _portErrorVisibility = value;
                RaisePropertyChanged("PortErrorVisibility");
            }
        }

        string _errorToolTipText;
        public string ErrorToolTipText
        {
            get { return _errorToolTipText; }
            set
            {
                if (_errorToolTipText != value)
                {
                    _errorToolTipText = value;
                    RaisePropertyChanged("ErrorToolTipText");
                }
            }
        }

        Visibility _autoSwitchTXVisibility = Visibility.Hidden;
        public Visibility AutoSwitchTXVisibility
        {
            get { return _autoSwitchTXVisibility; }
            set
            {
                if (_autoSwitchTXVisibility == value) return;
                _autoSwitchTXVisibility = value;
                RaisePropertyChanged("AutoSwitchTXVisibility");
            }
        }

        Visibility _so2vIndicatorVisibility = Visibility.Collapsed;
        public Visibility SO2VIndicatorVisibility
        {
            get { return _so2vIndicatorVisibility; }
            set
            {
                if (_so2vIndicatorVisibility == value) return;
                _so2vIndicatorVisibility = value;
                RaisePropertyChanged("SO2VIndicatorVisibility");
            }
        }

        SolidColorBrush _fillBrush;
        public SolidColorBrush FillBrush
        {
            get { return _fillBrush; }
            set
            {
                if (_fillBrush != value)
                {
                    _fillBrush = value;
                    RaisePropertyChanged("FillBrush");
                }
            }
        }

        string _portTypeToolTip;
        public string PortTypeToolTip
        {
            get { return _portTypeToolTip; }
            set
            {
                if (_portTypeToolTip != value)
                {
                    _portTypeToolTip = value;
                    RaisePropertyChanged("PortTypeToolTip");
                }
            }
        }

        #endregion

        //================================================================

        public PortViewModel(IMainViewModel mainViewModel, IPort port)
        {
            // The main view model is subscribed first because the slice indicator and the cable
            // lookups used during Init read it.
            _mainViewModel = mainViewModel;
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
            _mainViewModel.UsbPassthroughCableListChanged += _mainViewModel_UsbPassthroughCableListChanged;

            _port = port;
            if (port != null)
            {
                port.PropertyChanged += _port_PropertyChanged;
                // Subscribing to the communication object here means a change of
                // ClientSerialProcessName refreshes ProcessName without waiting for the port to
                // raise anything.
                if (port.PortComm != null)
                {
                    _portCommLocal = port.PortComm;
                    _portCommLocal.PropertyChanged += _portCommLocal_PropertyChanged;
                }
            }

            // Init must run after _port and _mainViewModel are set, since every update method
            // returns early or reads them.
            Init();
        }

        /// <summary>
        /// A change in the USB cable list only affects passthrough ports, whose not-present
        /// indicator and text depend on whether their cable is listed and enabled.
        /// </summary>
        private void _mainViewModel_UsbPassthroughCableListChanged()
        {
            if (_port == null) return;

            // The type string is the class name with every "Port" removed, so a class named
            // PassthroughPort gives "Passthrough".
            string portType = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

            if (portType != "Passthrough") return;

            UpdateSliceNotPresentIndicator();
            UpdateNotPresentText();
        }

        /// <summary>
        /// UpdateSliceNotPresentIndicator does nothing while RadioViewModel is null, so it is
        /// re-run once the main view model reports a RadioViewModel change.
        /// </summary>
        private void _mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RadioViewModel")
            {
                UpdateSliceNotPresentIndicator();
            }
        }

        /// <summary>
        /// Clears the recovery flag so a running recovery thread exits after its current sleep, up
        /// to five seconds later, then detaches the event handlers this instance added.
        /// </summary>
        public void Dispose()
        {
            StopRecoveryThread();

            if (_mainViewModel != null)
            {
                _mainViewModel.PropertyChanged -= _mainViewModel_PropertyChanged;
            }

            if (_port != null)
            {
                _port.PropertyChanged -= _port_PropertyChanged;
            }

            if (_portCommLocal != null)
            {
                _portCommLocal.PropertyChanged -= _portCommLocal_PropertyChanged;
            }
        }

        private void Init()
        {
            // Runs first so a port that is already disabled starts recovery and gets its error
            // tooltip before the other fields are filled.
            UpdatePortErrorVisibility();
            UpdatePortLetterIdentifier();
            UpdatePortDescription();
            UpdateProcessName();
            UpdateSliceNotPresentIndicator();
            UpdateNotPresentText();
            // Must come before UpdateFillColor, which indexes _brushList and would fail on a null
            // dictionary.
            InitBrushList();
            UpdateFillColor();
            UpdateSliceIndex();
            UpdateAutoSwitchTX();
            UpdateSO2VIndicatorVisibility();

            if (_port != null)
            {
                // Inserts a space before "Port", so a class named CATPort gives the tooltip "CAT
                // Port".
                PortTypeToolTip = _port.GetType().UnderlyingSystemType.Name.Replace("Port", " Port");
                Name = _port.Name;
            }
        }

        private void UpdatePortLetterIdentifier()
        {
            if (_port == null) return;


            // Takes the first character of the class name, for example "C" from CATPort; this
            // assumes the name is not empty.
            _portLetterIdentifier = _port.GetType().UnderlyingSystemType.Name.Substring(0, 1);

            RaisePropertyChanged("PortLetterIdentifier");
        }

        /// <summary>
        /// Decides whether the "not present" overlay shows: never for Winkeyer and N1MMSpot, for
        /// Passthrough when its cable is missing from the list or disabled, for OTRSP when either
        /// slice is null, and for every other type when the first slice is null.
        /// </summary>
        private void UpdateSliceNotPresentIndicator()
        { 
            if (_port == null) return;
            // Returns without touching the indicator until the radio view model exists, leaving
            // the Hidden default in place.
            if (_mainViewModel == null || _mainViewModel.RadioViewModel == null) return;

            SliceViewModel sliceViewModel1 = _port.SliceViewModel;
            SliceViewModel sliceViewModel2 = _port.SliceViewModel2;

            string portType = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

            switch (portType)
            {
                case "Winkeyer":
                case "N1MMSpot":
                    SliceNotPresentVisibility = Visibility.Collapsed;
                    break;

                case "Passthrough":

                    // Looks the cable up by the serial stored on the port; a serial with no
                    // matching cable is treated the same as a disabled cable.
                    UsbCable cable = _mainViewModel.GetUsbPassthroughCableBySerial(_port.PassthroughCableSerial);

                    if (cable == null || cable.Enabled == false)
                    {
                        SliceNotPresentVisibility = Visibility.Visible;
                    }
                    else
                    {
                        SliceNotPresentVisibility = Visibility.Collapsed;
                    }
                    break;

                default:
                    if(portType == "OTRSP")
					{
                        if(sliceViewModel1 == null || sliceViewModel2 == null)
						{
                            SliceNotPresentVisibility = Visibility.Visible;
                        }
                        else
						{
                            SliceNotPresentVisibility = Visibility.Collapsed;
                        }
					}
					else
					{
                        if (sliceViewModel1 == null)
                        {
                            SliceNotPresentVisibility = Visibility.Visible;
                        }
                        else
                        {
                            SliceNotPresentVisibility = Visibility.Collapsed;
                        }
                    }
                    break;
            }

            // Auto-switch visibility reads _sliceNotPresentVisibility, so it has to be
            // recalculated after the indicator changes; the SO2V indicator is refreshed in the
            // same step.
            UpdateAutoSwitchTX();
            UpdateSO2VIndicatorVisibility();
        }

        /// <summary>
        /// Fills the slice label and text per port type; types not listed, and CAT or PTT for the
        /// label, keep the current values, so SliceLabel stays "Slice:" for CAT and PTT.
        /// </summary>
        private void UpdateSliceIndex()
        {
            if (_port == null) return;

            string portType = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

            switch (portType)
            {
                case "CAT":

                    // With only one slice the text is the bare index; with a second slice both are
                    // joined, so "A" and "B" give "A/B".
                    if(_port.SliceIndex2 == null)
                    {
                        SliceIndex = _port.SliceIndex;
                    }
                    else
                    {
                        SliceIndex = _port.SliceIndex + "/" + _port.SliceIndex2;
                    }
                    break;

                case "PTT":

                    // A PTT port that does not follow the transmit slice shows "TX" instead of a
                    // slice index.
                    if (_port.AutoSwitchTXSlice == false)
                    {
                        SliceIndex = "TX";
                    }
                    else
                    {
                        SliceIndex = _port.SliceIndex;
                    }
                    break;

                case "OTRSP":
                    SliceLabel = "Slices:";
                    // OTRSP always shows two slices, so a null second index gives a text like "A/"
                    // rather than falling back to one index.
                    SliceIndex = _port.SliceIndex + "/" + _port.SliceIndex2;
                    break;
                case "Winkeyer":
                case "N1MMSpot":
                    SliceLabel = "";
                    SliceIndex = "";
                    break;
                case "Passthrough":
                    SliceLabel = "Cable:";
                    SliceIndex = _port.PassthroughCableSerial;
                    break;
            }
        }

        /// <summary>
        /// Only CAT and PTT ports can show the auto-switch marker, and only when auto switching is
        /// on and the slice-not-present overlay is not visible, so the two never show together.
        /// </summary>
        private void UpdateAutoSwitchTX()
        {
            if (_port == null) return;

            string portType = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

            switch (portType)
            {
                case "CAT":
                case "PTT":
                    // Reads the backing field, which holds the last value set by
                    // UpdateSliceNotPresentIndicator.
                    if (_port.AutoSwitchTXSlice == true && _sliceNotPresentVisibility != Visibility.Visible)
                    {
                        AutoSwitchTXVisibility = Visibility.Visible;
                    }
                    else
                    {
                        AutoSwitchTXVisibility = Visibility.Collapsed;
                    }
                    break;

                default:
                    AutoSwitchTXVisibility = Visibility.Collapsed;
                    break;
            }
        }


        /// <summary>
        /// The SO2V marker appears only on CAT ports and only while AutoRemoveSplitSlice is false;
        /// every other type hides it.
        /// </summary>
        private void UpdateSO2VIndicatorVisibility()
        {
            if (_port == null) return;

            string portType = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

            if (portType == "CAT")
            {
                if (_port.AutoRemoveSplitSlice == true)
                {
                    SO2VIndicatorVisibility = Visibility.Collapsed;
                }
                else
                {
                    SO2VIndicatorVisibility = Visibility.Visible;
                }
            }
            else
            {
                SO2VIndicatorVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Routes each port property change to the update methods it affects; property names not
        /// listed here are ignored.
        /// </summary>
        private void _port_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both values are read once so the whole handler works on one port even if Port is
            // replaced meanwhile.
            IPort port = _port;
            IPortCommunication portCom = _port?.PortComm;

            switch (e.PropertyName)
            {
                case "AutoSwitchTXSlice":
                    UpdateAutoSwitchTX();
                    UpdateSliceIndex();
                    break;
                case "AutoRemoveSplitSlice":
                    UpdateSO2VIndicatorVisibility();
                    break;
                // A change in Disabled starts or stops recovery and refreshes the error tooltip,
                // the slice overlay and its text.
                case "Disabled":
                    UpdateErrorToolTipText();
                    UpdatePortErrorVisibility();
                    UpdateSliceNotPresentIndicator();
                    UpdateNotPresentText();
                    break;
                case "Name":
                    if (port != null)
                    {
                        Name = port.Name;
                    }
                    break;
                case "OTRSPSliceIndex2":
                    UpdateSliceIndex();
                    break;
                case "SliceIndex2":
                    UpdateSliceIndex();
                    break;
                case "PortComm":
                    // When the port swaps in a new communication object, the handler moves from
                    // the old object to the new one so process name changes keep arriving from the
                    // current one.
                    if (port != null && portCom != _portCommLocal)
                    {
                        if (_portCommLocal != null)
                        {
                            _portCommLocal.PropertyChanged -= _portCommLocal_PropertyChanged;
                        }
                        _portCommLocal = portCom;
                        if (_portCommLocal != null)
                        {
                            _portCommLocal.PropertyChanged += _portCommLocal_PropertyChanged;
                        }
                    }
                    // The description and process name are recalculated even when the object did
                    // not change, since its settings may have.
                    UpdatePortDescription();
                    UpdateProcessName();
                    break;
                case "SliceIndex":
                    UpdateSliceIndex();
                    break;
                case "SliceViewModel":
                case "SliceViewModel2":
                    UpdateSliceNotPresentIndicator();
                    break;
                case "PassthroughCableSerial":
                    UpdateNotPresentText();
                    break;
            }
        }

        /// <summary>
        /// Only the client process name matters here; other changes on the communication object are
        /// ignored.
        /// </summary>
        private void _portCommLocal_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ClientSerialProcessName")
            {
                UpdateProcessName();
            }
        }

        /// <summary>
        /// Passthrough ports say "Not Present" for an unknown cable and "Disabled" for a disabled
        /// one; for a listed, enabled cable the text is left unchanged, which does not show because
        /// the overlay is collapsed then. Every other type always gets "Not Present".
        /// </summary>
        private void UpdateNotPresentText()
        {
            if (_port == null) return;

            string types = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

            if (types == "Passthrough")
            {
                UsbCable cable = _mainViewModel.GetUsbPassthroughCableBySerial(_port.PassthroughCableSerial);

                if(cable == null)
                {
                    NotPresentText = "Not Present";
                    return;
                } else if (cable.Enabled == false)
				{
                    NotPresentText = "Disabled";
                    return;
                }
            }
            else
            {
                NotPresentText = "Not Present";
                return;
            }
        }

        /// <summary>
        /// A missing or disabled port shows the error marker and starts recovery; an active port
        /// hides it and clears the recovery flag.
        /// </summary>
        private void UpdatePortErrorVisibility()
        {
            IPort port = _port;

            if (port == null || port.Disabled == true)
            {
                PortErrorVisibility = Visibility.Visible;
                StartRecoveryThread();
                UpdateErrorToolTipText();
            }
            else
            {
                PortErrorVisibility = Visibility.Hidden;
                StopRecoveryThread();
            }
        }

        /// <summary>
        /// Builds a one-line summary of the communication settings, for example "TCP: Port 5002" or
        /// "Serial: " plus the port name; a null port, null PortComm or the None types give an
        /// empty string.
        /// </summary>
        private void UpdatePortDescription()
        {
            string description = "";
            IPort port = _port;
            if (port != null)
            {
                IPortCommunication portCom = port.PortComm;
                if (portCom != null)
                {
                    switch (portCom.PortCommType)
                    {
                        case PortCommunicationType.None:
                            break;
                        case PortCommunicationType.Serial:
                            switch (_port.PortComm.SerialPortType)
                            {
                                case SerialPortType.None:
                                    break;
                                case SerialPortType.Existing:
                                    description = "Serial: " + portCom.ExistingSerialPortName;
                                    break;
                                case SerialPortType.FlexVSP:
                                    description = "Serial: " + portCom.ClientSerialPortName;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case PortCommunicationType.TCP:
                            description = "TCP: Port " + portCom.TCPPortNumber.ToString();
                            break;
                        case PortCommunicationType.UDP:
                            description = "UDP: Port " + portCom.UDPPortNumber.ToString();
                            break;
                        default:
                            break;
                    }
                }
            }
            
            // Writes the field and raises the event every time, so bindings refresh even when the
            // text is unchanged.
            _portDescription = description;
            RaisePropertyChanged("PortDescription");
        }

        /// <summary>
        /// The process name and its visibility apply only to serial ports of type FlexVSP; every
        /// other case collapses the field and leaves ProcessName as it was.
        /// </summary>
        private void UpdateProcessName()
		{
            IPort port = _port;
            if (port != null)
            {
                IPortCommunication portCom = port.PortComm;
                if(portCom != null)
                {
                    if (portCom.PortCommType == PortCommunicationType.Serial && portCom.SerialPortType == SerialPortType.FlexVSP)
                    {
                        // An empty client process name is shown as "(None)" so the field is never
                        // blank while visible.
                        if (portCom.ClientSerialProcessName == "")
                        {
                            ProcessName = "(None)";
                        }
                        else
                        {
                            ProcessName = portCom.ClientSerialProcessName;
                        }

                        _processNameVisibility = Visibility.Visible;
                        RaisePropertyChanged("ProcessNameVisibility");
                        return;
                    }
                }
            }

            _processNameVisibility = Visibility.Collapsed;
            RaisePropertyChanged("ProcessNameVisibility");
        }

        /// <summary>
        /// One brush per port type, keyed by the same strings the type switches use;
        /// UpdateFillColor looks the type up here.
        /// </summary>
        private void InitBrushList()
        {
            _brushList = new Dictionary<string, SolidColorBrush>();

            _brushList.Add("CAT", new SolidColorBrush(Color.FromRgb(0, 112, 255)));
            _brushList.Add("OTRSP", new SolidColorBrush(Color.FromRgb(150, 150, 150)));
            _brushList.Add("PTT", new SolidColorBrush(Color.FromRgb(41, 171, 226)));
            _brushList.Add("Winkeyer", new SolidColorBrush(Color.FromRgb(100, 109, 157)));
            _brushList.Add("N1MMSpot", new SolidColorBrush(Color.FromRgb(83, 141, 57)));
            _brushList.Add("Passthrough", new SolidColorBrush(Color.FromRgb(180, 118, 85)));
        }

        private void UpdateFillColor()
        {
            if (_port == null) return;

            string t = _port.GetType().UnderlyingSystemType.Name.Replace("Port", "");


            // A port type not in _brushList makes the dictionary indexer throw
            // KeyNotFoundException.
            FillBrush = _brushList[t];
        }

        /// <summary>
        /// Explains why the port failed to open, naming the process that holds the resource where
        /// one can be found; UDP and serial types other than FlexVSP and Existing leave the
        /// previous text unchanged.
        /// </summary>
        private void UpdateErrorToolTipText()
        {
            IPort port = _port;
            IPortCommunication portCom = port?.PortComm;

            if (port == null || portCom == null)
            {
                ErrorToolTipText = "There was an error opening the Port.  Check the settings and try again.";
                return;
            }

            if (portCom.PortCommType == PortCommunicationType.Serial)
            {
                if (portCom.SerialPortType == SerialPortType.FlexVSP)
                {
                    // For a FlexVSP port the conflict is on the server side of the virtual port,
                    // so the main view model is asked which process has that serial port open.
                    string name = _mainViewModel.GetVSPPortProcess(portCom.ServerSerialPortName);

                    // Cuts the process name at its first dot, so "logger.exe" becomes "logger"; a
                    // name with no dot is kept whole.
                    int lastIndex = name.IndexOf(".");
                    if (lastIndex >= 0)
                    {
                        name = name.Substring(0, lastIndex);
                    }

                    ErrorToolTipText = name + " has " + portCom.ServerSerialPortName + " open which is needed by this port";
                }
                else if (portCom.SerialPortType == SerialPortType.Existing)
                {
                    ErrorToolTipText = "Could not open " + portCom.ExistingSerialPortName + ".\nIs it open in another application or could the COM port have changed?";
                }
            } else if(portCom.PortCommType == PortCommunicationType.TCP)
            {
                // PortHelper returns null when no process is found holding the TCP port, and the
                // generic in-use message is shown instead.
                string procName = PortHelper.GetProcessFromTCPPort((int)portCom.TCPPortNumber);

                if(procName != null)
                {
                    ErrorToolTipText = procName + " has TCP port " + portCom.TCPPortNumber.ToString() + " open which is needed by this port";
                }
				else
                { 
                    ErrorToolTipText = "Error opening TCP port " + portCom.TCPPortNumber.ToString() + ".\nIs this port in use by another application?";
                }
            }
        }

        private void GetTCPPortProcess()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            ipGlobalProperties.GetActiveTcpListeners();

            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();

            foreach (TcpConnectionInformation c in tcpConnections)
            {
                Console.WriteLine("Local: {0}:{1}\nRemote: {2}:{3}\nState: {4}\n",
                    c.LocalEndPoint.Address, c.LocalEndPoint.Port, c.RemoteEndPoint.Address, c.RemoteEndPoint.Port, c.State.ToString());
            }
        }

        /// <summary>
        /// Sets the flag before checking the thread so that a thread still sleeping after a stop
        /// request sees true again and keeps looping; a new thread is created only when none is
        /// alive. As a background thread it does not keep the process running at exit.
        /// </summary>
        private void StartRecoveryThread()
        {
            lock (this)
            {
                _recovering = true;
                if (_recoveryThread == null || !_recoveryThread.IsAlive)
                {
                    _recoveryThread = new Thread(RecoverThread);
                    _recoveryThread.Name = "Recovery Thread";
                    _recoveryThread.IsBackground = true;
                    _recoveryThread.Priority = ThreadPriority.Normal;
                    _recoveryThread.Start();
                }
            }
        }

        /// <summary>
        /// Only clears the flag; the thread ends on its next check, after at most one five-second
        /// sleep.
        /// </summary>
        private void StopRecoveryThread()
        {
            _recovering = false;
        }

        /// <summary>
        /// Polls the current port: it stops when the port is gone or no longer disabled, otherwise
        /// asks the communication object to retry and waits five seconds. Retry is called on this
        /// background thread.
        /// </summary>
        private void RecoverThread()
        {
            while (_recovering == true)
            {
                IPort port = _port;

                if (port == null)
                {
                    return;
                }

                if (port.Disabled == false)
                {
                    // Clears the flag itself so that a later StartRecoveryThread call can create a
                    // fresh thread.
                    _recovering = false;
                    return;
                }

                if (port.PortComm != null)
                {
                    port.PortComm.Retry();
                }

                Thread.Sleep(5000);
            }
        }
    }
}
