/*
 * Mirrors the radio's settings as bindable properties and sends a view's change back to the radio.
 * Most writable properties go through SetField, which stores a changed value, runs an optional
 * write to the radio, raises the change and reports whether anything changed, so setters can chain
 * follow-up updates such as connect state, interlock texts and tooltips. The Radio setter hooks
 * the radio's events, copies the lists the radio already holds and replays the discovery
 * properties. Client, transverter and memory events are posted to the WPF dispatcher. Child view
 * models are built once in the constructor, and the waveform install and uninstall flags clear
 * themselves on a cancellable timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// The view model of the radio: it mirrors the radio's state for the views (values come in through
    /// Radio_PropertyChanged, a view's change goes out to the radio) and owns the view models of the radio's parts.
    /// </summary>
    public partial class RadioViewModel : ObservableObject, IRadioViewModelMinimum
    {
        #region Fields
        /// <summary>
        /// The MicInput setter ignores a selection of PC_DISABLED_INPUT_STRING, and
        /// UpdateMicInputTooltip gives PC_INPUT_STRING its own remote TX tooltip.
        /// </summary>
        private const string PC_INPUT_STRING = "PC";
        private const string PC_DISABLED_INPUT_STRING = "PC (Disabled)";
        /// <summary>
        /// Count of bars in NetworkBarColors; RenderRemoteNetworkBars colours the first N of them
        /// and greys the rest.
        /// </summary>
        private const int NUMBER_OF_NETWORK_BARS = 5;
        /// <summary>
        /// How long IsInstallingWaveform or IsUninstallingWaveform stays true after a start call,
        /// unless it is cancelled or restarted first.
        /// </summary>
        private static readonly TimeSpan WAVEFORM_INSTALL_TIMEOUT = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan WAVEFORM_UNINSTALL_TIMEOUT = TimeSpan.FromMinutes(1);

        // Properties the radio reports before a client connects (shown by the radio chooser)
        private static readonly string[] DISCOVERY_PROPERTIES = { "IP", "Model", "Serial", "ConnectedState", "Version", "Nickname",
            "Callsign", "Status", "GuiClientIPs", "GuiClientHosts", "GuiClientStations", "MaxLicensedVersion", "DiscoveryProtocolVersion",
            "IsInternetConnected", "HasUnknownRadioLicense", "RadioLicenseId" };

        private Radio _radio;
        private readonly OpusStreamViewModel _opusStreamViewModel;
        private bool _persistenceLoaded;

        private string _serial, _status, _connectedState, _connectedStateStr, _nickname, _callsign, _model, _radioOptions, _regionCode, _guiClientID;
        private bool _connected, _connectEnabled, _shouldConnect, _isWan, _isPortForwardOn, _lowBandwidthConnect, _holePunchNotRequired;
        private bool _isInternetConnected, _isWanConnectedInDiscovery, _hasUnknownRadioLicense, _isLicensedForMultiFlex, _isSystemModel, _isAlphaLicensed;
        private bool _enforcePrivateIPConnections, _hasStaticIP;
        private string _staticIP, _staticGateway, _staticNetmask, _inUseIPsCsv, _inUseHostsCsv, _inUseStationsCsv, _radioLicenseId, _maxLicensedVersion;
        private Visibility _connectVisibility;
        private int _publicTlsPort, _publicUdpPort, _panadaptersRemaining;
        private IPAddress _ip, _subnetMask;
        private ulong _version;
        private string _versionStr;
        private ScreensaverMode _screensaver;
        private int _backlight;

        private NetworkQuality _remoteNetworkQuality;
        private string _networkQualityString = "Off", _networkPingString, _networkPingMaxString, _latencyString;
        private int _networkPing = -1, _networkPingMax, _meterPacketTotalCount, _meterPacketErrorCount;
        private ObservableCollection<Color> _networkBarColors;
        private double _avgRXCommandkbps, _avgTXCommandkbps, _avgMeterkbps, _avgRXOpuskbps, _avgTXOpuskbps, _avgTXNetCWkbps,
            _avgWaterfallkbps, _avgDAXkbps, _avgFFTkbps, _avgRXTotalkbps, _avgTXTotalkbps;

        private bool _mox, _txTune, _txAllowed, _tx, _txMonitor, _txMonAvailable, _txFilterChangesAllowed, _txRFPowerChangesAllowed;
        private bool _tx1Enabled, _tx2Enabled, _tx3Enabled, _remoteOnEnabled, _hwalcEnabled, _fullDuplexEnabled, _showTxInWaterfall;
        private bool _externalPortLink, _externalPaAllowed, _christmasTreeMode;
        private int _rfPower, _tunePower, _maxPowerLevel, _maxInternalPaPowerWatts, _txFilterLow, _txFilterHigh, _interlockTimeout;
        private int _tx1Delay, _tx2Delay, _tx3Delay, _txACCDelay, _delayTX;
        private int _txCWMonitorGain, _txCWMonitorPan, _txSBMonitorGain, _txSBMonitorPan;
        private string _txreqACCPolarity, _txReqRCAPolarity, _tuneMode, _einterlockAmplifierHandlesCsv, _otherTxStation;
        private string _txStateStr, _pttSourceStr, _interlockStr, _tuneTooltip, _moxTooltip, _atuTooltip, _txInhibitedTooltip;
        private InterlockState _interlockState;
        private InterlockReason _interlockReason;
        private PTTSource _pttSource;
        private Slice _transmitSlice;
        /// <summary>
        /// Drives TXViewVisualStateMeter: IDLE shows the SWR meter and any other state shows ALC.
        /// It starts IDLE and is forced back to IDLE when HWAlcEnabled is turned off.
        /// </summary>
        private HWAlcState hw_alc_state = HWAlcState.IDLE;
        private TXViewVisualStateMeter _txViewVisualStateMeter;

        private bool _atuBypass, _atuPresent, _atuEnabled, _atuUsingMemory, _atuMemoriesEnabled;
        /// <summary>
        /// Starts at standby, so _atuBypass stays false until the ATUTuneStatus setter sees a
        /// different status.
        /// </summary>
        private ATUTuneStatus _atuTuneStatus = ATUTuneStatus.ATR_STATE_STANDBY;

        private int _cwPitch, _cwSpeed, _cwDelay, _rttyMarkDefault;
        /// <summary>
        /// _syncCWX starts true, so the radio is only written when SyncCWX is set to a value
        /// different from the stored one.
        /// </summary>
        private bool _cwBreakIn, _cwSidetone, _cwIambic, _cwIambicModeA, _cwIambicModeB, _cwl, _cwu, _cwSwapPaddles, _syncCWX = true;
        private bool _apfMode;
        private double _apfQFactor, _apfGain;

        private int _lineoutGain, _headphoneGain, _micLevel, _companderLevel, _simpleVOXLevel, _simpleVOXDelay, _amCarrierLevel;
        /// <summary>
        /// _frontSpeakerMute starts from the saved user setting, not from the radio.
        /// </summary>
        private bool _lineoutMute, _headphoneMute, _frontSpeakerMute = Settings.Default.FrontSpeakerMute, _micBias, _micBoost, _met_in_rx;
        private bool _companderOn, _dexpEnabled, _eqCompEnable = true, _speechProcessorEnable, _simpleVOXEnable, _pttMicOverride, _isMicInputOverridden;
        private bool _accOn, _daxOn, _binauralRX, _isMuteLocalAudioWhenRemoteOn, _lowLatencyDigitalModes;
        private uint _speechProcessorLevel;
        private string _micInput, _micInputTooltip;
        private SafeObservableCollection<string> _micInputList = new SafeObservableCollection<string>();
        private Visibility _lineoutAudioControlsVisibility = Visibility.Visible;

        private bool _tnfEnabled, _startOffsetEnabled = true;
        private int _freqErrorPPB;
        private double _calFreq;
        private int _filterSharpnessVoice, _filterSharpnessCW, _filterSharpnessDigital;
        private bool _filterSharpnessVoiceAuto, _filterSharpnessCWAuto, _filterSharpnessDigitalAuto;

        private bool _gpsInstalled, _isGnssPresent, _isOscillatorLocked;
        /// <summary>
        /// _gpsStatus starts as "Not Present", the same text that UpdateGPSOscillatorIsReady treats
        /// as no GPS.
        /// </summary>
        private string _gpsStatus = "Not Present", _gpsLatitude, _gpsLongitude, _gpsGrid, _gpsAltitude, _gpsSatellitesTracked,
            _gpsSatellitesVisible, _gpsSpeed, _gpsFreqError, _gpsUtcTime, _timeStr, _dateStr, _oscillatorState;
        private OscillatorItem _selectedOscillatorVM;

        private bool _profileAutoSave, _unsavedProfileChangesTX, _unsavedProfileChangesMIC, _unsavedProfileChangesCW;
        private SafeObservableCollection<string> _profileGlobalList = new SafeObservableCollection<string>();
        private SafeObservableCollection<string> _profileTXList = new SafeObservableCollection<string>();
        private SafeObservableCollection<string> _profileMICList = new SafeObservableCollection<string>();
        private SafeObservableCollection<string> _profileCWList = new SafeObservableCollection<string>();
        private IEnumerable<string> _profileDisplayList = new List<string>();
        private string _profileGlobalSelection, _profileTXSelection, _profileMICSelection, _profileCWSelection, _profileDisplaySelection;
        private bool _databaseExportComplete, _databaseImportComplete;
        private string _databaseExportException;

        private SafeObservableCollection<Waveform> _waveformsInstalledList = new SafeObservableCollection<Waveform>();
        private string _activeWaveformName, _uninstallingWaveformName;
        private bool _isInstallingWaveform, _isUninstallingWaveform;
        /// <summary>
        /// Each timer gets its own token, and cancelling the current token stops its timeout from
        /// clearing the flag.
        /// </summary>
        private CancellationTokenSource _installTimeoutCts, _uninstallTimeoutCts;

        private IEnumerable<LogModule> _logModules;
        private Memory _lastAddedMemory;
        #endregion

        #region Constructor
        /// <summary>
        /// r must not be null, because its properties are read at once. Radio is set first, so the
        /// radio's events are hooked and its existing clients, memories and transverters are copied
        /// before the child view models are built. The WAN values are copied here because they are
        /// not among the discovery properties that the Radio setter replays.
        /// </summary>
        public RadioViewModel(Radio r)
        {
            Radio = r;
            IsWan = r.IsWan;
            PublicTlsPort = r.PublicTlsPort;
            PublicUdpPort = r.PublicUdpPort;
            IsPortForwardOn = r.IsPortForwardOn;

            _opusStreamViewModel = new OpusStreamViewModel(r);
            _opusStreamViewModel.PropertyChanged += OpusStreamViewModel_PropertyChanged;

            FeatureLicenseViewModel = new FeatureLicenseViewModel(r, r.FeatureLicense);
            FeatureLicenseViewModel.PropertyChanged += FeatureLicenseViewModel_PropertyChanged;
            // AutoDXAvailable and AutoDXVisibility are computed from the license and have no
            // backing field to raise from. This handler raises both whenever LicenseFeatAutoDX
            // changes.
            FeatureLicenseViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(FeatureLicenseViewModel.LicenseFeatAutoDX)) return;
                RaisePropertyChanged(nameof(AutoDXAvailable));
                RaisePropertyChanged(nameof(AutoDXVisibility));
            };

            ALE2GViewModel = new ALE2GViewModel { ALE2G = r.ALE2G };
            ALE3GViewModel = new ALE3GViewModel { ALE3G = r.ALE3G };
            ALE4GViewModel = new ALE4GViewModel { ALE4G = r.ALE4G };
            ALECompositeViewModel = new ALECompositeViewModel { ALEComposite = r.ALEComposite };
            RapidMViewModel = new RapidMViewModel(r);
            DVKViewModel = new DVKViewModel(r, r.DVK);
            NAVTEXViewModel = new NAVTEXViewModel(r, r.NAVTEX);
            APDViewModel = new APDViewModel(r, r.APD);
            HAAPIViewModel = new HAAPIViewModel(r, r.HAAPI);
            LQAViewModel = new LQAViewModel(r.ALE2G, r.ALE3G, r.ALE4G);
            LoggingViewModel = new LoggingViewModel(r);
            FilterPresetMenuViewModel = new FilterPresetMenuViewModel(r);
            BandPlanViewModel = new BandPlanViewModel(r);
            BandPlanViewModel.SetBandPlanFromClientPersistence();
            TracerViewModel = new TracerViewModel(r);
            TracerViewModel.Init();
            // Builds the menu from whatever _profileGlobalList holds at this point, so
            // MainProfilesMenuList starts with its fixed entries even before any profile names
            // arrive.
            updateMainProfilesMenuList();
        }
        #endregion

        #region Radio and the view models it owns
        /// <summary>
        /// Setting the same radio again does nothing. Otherwise every handler is taken off the old
        /// radio before the new one is hooked, so a replaced radio no longer updates this view
        /// model. A null value stops after unhooking and raises no change for Radio.
        /// </summary>
        public Radio Radio
        {
            get => _radio;
            set
            {
                if (_radio == value) return;
                if (_radio != null)
                {
                    _radio.PropertyChanged -= Radio_PropertyChanged;
                    _radio.GUIClientAdded -= Radio_GUIClientAdded;
                    _radio.GUIClientRemoved -= Radio_GUIClientRemoved;
                    _radio.MemoryAdded -= Radio_MemoryAdded;
                    _radio.MemoryRemoved -= Radio_MemoryRemoved;
                    _radio.ForwardPowerDataReady -= ForwardPower_DataReady;
                    _radio.SWRDataReady -= SWR_DataReady;
                    _radio.MicPeakDataReady -= MicPeak_DataReady;
                    _radio.CompPeakDataReady -= CompPeak_DataReady;
                    _radio.UsbCableAdded -= Radio_UsbCableAdded;
                    _radio.UsbCableRemoved -= Radio_UsbCableRemoved;
                    _radio.XvtrAdded -= Radio_XvtrAdded;
                    _radio.XvtrRemoved -= Radio_XvtrRemoved;
                    _radio.MicDataReady -= Mic_DataReady;
                }

                _radio = value;
                if (_radio == null) return;

                _radio.PropertyChanged += Radio_PropertyChanged;
                _radio.GUIClientAdded += Radio_GUIClientAdded;
                _radio.GUIClientRemoved += Radio_GUIClientRemoved;
                _radio.MemoryAdded += Radio_MemoryAdded;
                _radio.MemoryRemoved += Radio_MemoryRemoved;
                _radio.ForwardPowerDataReady += ForwardPower_DataReady;
                _radio.SWRDataReady += SWR_DataReady;
                _radio.MicPeakDataReady += MicPeak_DataReady;
                _radio.CompPeakDataReady += CompPeak_DataReady;
                _radio.UsbCableAdded += Radio_UsbCableAdded;
                _radio.UsbCableRemoved += Radio_UsbCableRemoved;
                _radio.XvtrAdded += Radio_XvtrAdded;
                _radio.XvtrRemoved += Radio_XvtrRemoved;
                _radio.MicDataReady += Mic_DataReady;

                // Clients, memories and transverters that already exist raise no Added event, so
                // they are appended here under the locks the radio uses for those lists.
                lock (_radio.GuiClientsLockObj)
                    foreach (GUIClient client in _radio.GuiClients) GuiClients.Add(client);
                lock (_radio.MemoryList)
                    foreach (Memory memory in _radio.MemoryList) MemoryList.Add(memory);
                lock (_radio.XvtrList)
                    foreach (Xvtr xvtr in _radio.XvtrList) XvtrList.Add(new XvtrViewModel(xvtr));

                // These values were set before this view model started listening, so each name is
                // replayed through Radio_PropertyChanged as if the radio had just reported it.
                foreach (string name in DISCOVERY_PROPERTIES)
                    Radio_PropertyChanged(_radio, new PropertyChangedEventArgs(name));
                RaisePropertyChanged(nameof(Radio));
            }
        }

        public OpusStreamViewModel OpusStreamViewModel => _opusStreamViewModel;
        public FeatureLicenseViewModel FeatureLicenseViewModel { get; }
        public ALE2GViewModel ALE2GViewModel { get; }
        public ALE3GViewModel ALE3GViewModel { get; }
        public ALE4GViewModel ALE4GViewModel { get; }
        public ALECompositeViewModel ALECompositeViewModel { get; }
        public RapidMViewModel RapidMViewModel { get; }
        public DVKViewModel DVKViewModel { get; }
        public NAVTEXViewModel NAVTEXViewModel { get; }
        public APDViewModel APDViewModel { get; }
        public HAAPIViewModel HAAPIViewModel { get; }
        public LQAViewModel LQAViewModel { get; }
        public LoggingViewModel LoggingViewModel { get; }
        public FilterPresetMenuViewModel FilterPresetMenuViewModel { get; }
        public BandPlanViewModel BandPlanViewModel { get; }
        public TracerViewModel TracerViewModel { get; }
        public AmplifierViewModel ActiveAmplifierViewModel { get; private set; }
        public TunerViewModel ActiveTunerViewModel { get; private set; }
        public WanSettingsViewModel WanSettingsViewModel { get; set; }

        private void UpdateActiveAmplifierViewModel(Amplifier amplifier)
        {
            // Each call builds a new AmplifierViewModel, even for the same amplifier, and null
            // clears it. The change is raised by hand because the property is an auto property.
            ActiveAmplifierViewModel = amplifier == null ? null : new AmplifierViewModel(amplifier);
            RaisePropertyChanged(nameof(ActiveAmplifierViewModel));
        }

        private void UpdateActiveTunerViewModel(Tuner tuner)
        {
            ActiveTunerViewModel = tuner == null ? null : new TunerViewModel(tuner);
            RaisePropertyChanged(nameof(ActiveTunerViewModel));
        }

        // Stores a value, hands it to the radio and raises PropertyChanged when it changed
        private bool SetField<T>(ref T field, T value, string propertyName, Action<Radio> toRadio = null)
        {
            // Returns false and does nothing, not even the radio write, when the new value equals
            // the stored one under the default comparer; for strings this means equal text counts
            // as no change. Otherwise the field is stored, toRadio runs only if a radio is
            // attached, and the change is raised. Without a radio the value is kept locally and
            // only raised. Callers use the result so follow-up updates run only on real changes.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            if (toRadio != null && _radio != null) toRadio(_radio);
            RaisePropertyChanged(propertyName);
            return true;
        }
        #endregion

        #region Identity and connection
        public string Serial => _serial;
        public string Status => _status;
        public bool Connected => _connected;
        public string ConnectedState => _connectedState;
        public string ConnectedStateStr { get => _connectedStateStr; private set => SetField(ref _connectedStateStr, value, nameof(ConnectedStateStr)); }
        public bool ConnectEnabled { get => _connectEnabled; private set => SetField(ref _connectEnabled, value, nameof(ConnectEnabled)); }
        /// <summary>
        /// UpdateConnectInfo also writes this. It collapses the control for old firmware or an
        /// unknown license and never sets it back to Visible.
        /// </summary>
        public Visibility ConnectVisibility { get => _connectVisibility; set => SetField(ref _connectVisibility, value, nameof(ConnectVisibility)); }
        /// <summary>
        /// Raises a change on every set, even when the value is the same.
        /// </summary>
        public bool ShouldConnect { get => _shouldConnect; set { _shouldConnect = value; RaisePropertyChanged(nameof(ShouldConnect)); } }
        public string FrontPanelMacAddress { get; private set; }
        public string RadioOptions => _radioOptions;
        public bool IsSystemModel => _isSystemModel;
        public bool IsAlphaLicensed { get => _isAlphaLicensed; private set => SetField(ref _isAlphaLicensed, value, nameof(IsAlphaLicensed)); }
        public string GUIClientID { get => _guiClientID; private set => SetField(ref _guiClientID, value, nameof(GUIClientID)); }
        public string Model { get => _model; private set => SetField(ref _model, value, nameof(Model)); }
        public string Nickname { get => _nickname; set => SetField(ref _nickname, value, nameof(Nickname), r => r.Nickname = value); }
        public string Callsign { get => _callsign; set => SetField(ref _callsign, value, nameof(Callsign), r => r.Callsign = value); }
        public string RegionCode { get => _regionCode; private set => SetField(ref _regionCode, value, nameof(RegionCode)); }
        public ScreensaverMode Screensaver { get => _screensaver; set => SetField(ref _screensaver, value, nameof(Screensaver), r => r.Screensaver = value); }
        public int Backlight { get => _backlight; set => SetField(ref _backlight, value, nameof(Backlight), r => r.Backlight = value); }
        /// <summary>
        /// Only a real change of the in-use client IPs re-evaluates the connect state through
        /// UpdateConnectInfo.
        /// </summary>
        public string InUseIPsCsv { get => _inUseIPsCsv; private set { if (SetField(ref _inUseIPsCsv, value, nameof(InUseIPsCsv))) UpdateConnectInfo(); } }
        public string InUseHostsCsv => _inUseHostsCsv;
        public string InUseStationsCsv => _inUseStationsCsv;
        public int PanadaptersRemaining
        {
            get => _panadaptersRemaining;
            // AllowNewPanadapter is computed from this count, so it is raised along with it. For
            // example, going from 1 to 0 turns AllowNewPanadapter false.
            private set { if (SetField(ref _panadaptersRemaining, value, nameof(PanadaptersRemaining))) RaisePropertyChanged(nameof(AllowNewPanadapter)); }
        }
        public bool AllowNewPanadapter => _panadaptersRemaining > 0;

        public ulong Version => _version;
        public string VersionStr => _versionStr;

        private void UpdateVersion(ulong new_version)
        {
            // An unchanged version returns early, so neither property is raised. VersionStr is "v"
            // followed by FlexVersion's text for the packed number.
            if (_version == new_version) return;
            _version = new_version;
            _versionStr = "v" + FlexVersion.ToString(_version);
            RaisePropertyChanged(nameof(Version));
            RaisePropertyChanged(nameof(VersionStr));
        }

        private void UpdateConnectInfo()
        {
            if (_version < FlexVersion.Parse("2.0.0.0"))
            {
                ConnectEnabled = false;
                ConnectVisibility = Visibility.Collapsed;
                _connectedState = "In Use";
                ConnectedStateStr = "Radio is running older version";
                RaisePropertyChanged(nameof(ConnectedState));
                return;
            }

            // This branch changes only the text and the visibility. ConnectEnabled and
            // _connectedState stay as they were.
            if (_hasUnknownRadioLicense)
            {
                ConnectedStateStr = "Unknown License Version - Contact Help Desk";
                ConnectVisibility = Visibility.Collapsed;
                return;
            }

            if (_connectedState == "Updating")
            {
                ConnectedStateStr = "Updating...";
                ConnectEnabled = false;
                return;
            }

            ConnectEnabled = true;
            // Both "Update" and "In Use" are shown as "Available" once the version and license
            // checks pass. Other states pass through unchanged into ConnectedStateStr.
            if (_connectedState == "Update" || _connectedState == "In Use")
            {
                _connectedState = "Available";
                RaisePropertyChanged(nameof(ConnectedState));
            }
            ConnectedStateStr = _connectedState;
        }

        public string RadioLicenseId { get => _radioLicenseId; set => SetField(ref _radioLicenseId, value, nameof(RadioLicenseId)); }
        public string MaxLicensedVersion { get => _maxLicensedVersion; set => SetField(ref _maxLicensedVersion, value, nameof(MaxLicensedVersion)); }
        public bool HasUnknownRadioLicense => _hasUnknownRadioLicense;

        /// <summary>multiFLEX needs a license for the major version the radio runs.</summary>
        public bool IsLicensedForMultiFlex => _isLicensedForMultiFlex;

        private void UpdateIsLicensedForMultiFlex()
        {
            // MaxLicensedVersion is read as text: a leading 'v' or 'V' is dropped and the part
            // before the first '.' is parsed, so "v3.2" gives 3. That number must be at least the
            // top 16 bits of _version. An unknown license, a null or unparsable
            // MaxLicensedVersion, or a version of 0 each give false.
            bool licensed = !_hasUnknownRadioLicense && int.TryParse(_maxLicensedVersion?.TrimStart('v', 'V').Split('.')[0], out int maxMajor)
                && _version != 0 && maxMajor >= (int)(_version >> 48);
            SetField(ref _isLicensedForMultiFlex, licensed, nameof(IsLicensedForMultiFlex));
        }

        private void UpdateDiscoveryHasWanConnected(ulong discoveryProtocolVersion)
        {
            SetField(ref _isWanConnectedInDiscovery, discoveryProtocolVersion >= FlexVersion.Parse("2.0.0.3"), nameof(IsWanConnectedInDiscovery));
        }

        public bool IsWanConnectedInDiscovery => _isWanConnectedInDiscovery;
        #endregion

        #region Network
        /// <summary>
        /// These four raise a change on every set, equal or not, and never write to the radio. The
        /// constructor and SyncWanNetworkSettingsWithRadio fill them from the radio.
        /// </summary>
        public bool IsWan { get => _isWan; set { _isWan = value; RaisePropertyChanged(nameof(IsWan)); } }
        public bool IsPortForwardOn { get => _isPortForwardOn; set { _isPortForwardOn = value; RaisePropertyChanged(nameof(IsPortForwardOn)); } }
        public int PublicTlsPort { get => _publicTlsPort; set { _publicTlsPort = value; RaisePropertyChanged(nameof(PublicTlsPort)); } }
        public int PublicUdpPort { get => _publicUdpPort; set { _publicUdpPort = value; RaisePropertyChanged(nameof(PublicUdpPort)); } }
        public bool LowBandwidthConnect { get => _lowBandwidthConnect; set => SetField(ref _lowBandwidthConnect, value, nameof(LowBandwidthConnect), r => r.LowBandwidthConnect = value); }
        public bool HolePunchNotRequired => _holePunchNotRequired;
        public bool IsInternetConnected { get => _isInternetConnected; set => SetField(ref _isInternetConnected, value, nameof(IsInternetConnected)); }
        public bool EnforcePrivateIPConnections
        {
            get => _enforcePrivateIPConnections;
            set => SetField(ref _enforcePrivateIPConnections, value, nameof(EnforcePrivateIPConnections), r => r.EnforcePrivateIPConnections = value);
        }

        public void SyncWanNetworkSettingsWithRadio()
        {
            // Without a radio the values stay as they are. IsWan is not refreshed here.
            if (!(_radio is { } r)) return;

            IsPortForwardOn = r.IsPortForwardOn;
            PublicTlsPort = r.PublicTlsPort;
            PublicUdpPort = r.PublicUdpPort;
        }

        public IPAddress IP { get => _ip; private set => SetField(ref _ip, value, nameof(IP)); }
        public IPAddress SubnetMask { get => _subnetMask; private set => SetField(ref _subnetMask, value, nameof(SubnetMask)); }
        public string StaticIP => _staticIP;
        public string StaticGateway => _staticGateway;
        public string StaticNetmask => _staticNetmask;
        public bool HasStaticIP => _hasStaticIP;

        private void UpdateHasStaticIP()
        {
            SetField(ref _hasStaticIP, !string.IsNullOrEmpty(_staticIP) && _staticIP != "0.0.0.0", nameof(HasStaticIP));
        }

        public NetworkQuality RemoteNetworkQuality => _remoteNetworkQuality;
        public string NetworkQualityString { get => _networkQualityString; set => SetField(ref _networkQualityString, value, nameof(NetworkQualityString)); }
        public string NetworkPingString => _networkPingString;
        public string NetworkPingMaxString => _networkPingMaxString;
        public string LatencyString { get => _latencyString; set => SetField(ref _latencyString, value, nameof(LatencyString)); }
        public int MeterPacketTotalCount => _meterPacketTotalCount;
        public int MeterPacketErrorCount => _meterPacketErrorCount;

        public void ResetMeterNetworkStatistics()
        {
            // The radio's own counters are reset first, when a radio is attached. The local copies
            // are then zeroed and raised directly, without going through SetField.
            _radio?.ResetMeterPacketStatistics();
            _meterPacketErrorCount = 0;
            _meterPacketTotalCount = 0;
            RaisePropertyChanged(nameof(MeterPacketErrorCount));
            RaisePropertyChanged(nameof(MeterPacketTotalCount));
        }

        public ObservableCollection<Color> NetworkBarColors
        {
            get
            {
                // Built on first read with NUMBER_OF_NETWORK_BARS dark grey entries. After that
                // the same collection is kept and only its items are replaced, so bound views see
                // item replacements rather than a new collection.
                if (_networkBarColors == null)
                    _networkBarColors = new ObservableCollection<Color>(Enumerable.Repeat(Colors.DarkGray, NUMBER_OF_NETWORK_BARS));
                return _networkBarColors;
            }
        }

        private void UpdateRemoteNetworkBars()
        {
            // Each quality level sets its label and how many bars are lit. Good lights 3 of the 5
            // bars in yellow and greys the other 2, and Off greys all 5. A value outside these
            // cases changes neither the label nor the bars.
            switch (_remoteNetworkQuality)
            {
                case NetworkQuality.Off: NetworkQualityString = "Off"; RenderRemoteNetworkBars(5, Colors.DarkGray); break;
                case NetworkQuality.Excellent: NetworkQualityString = "Excellent"; RenderRemoteNetworkBars(5, Color.FromArgb(0xff, 0x26, 0xd4, 0x26)); break;
                case NetworkQuality.VeryGood: NetworkQualityString = "Very Good"; RenderRemoteNetworkBars(4, Color.FromArgb(0xff, 0x26, 0xd4, 0x26)); break;
                case NetworkQuality.Good: NetworkQualityString = "Good"; RenderRemoteNetworkBars(3, Colors.Yellow); break;
                case NetworkQuality.Fair: NetworkQualityString = "Fair"; RenderRemoteNetworkBars(2, Colors.Yellow); break;
                case NetworkQuality.Poor: NetworkQualityString = "Poor"; RenderRemoteNetworkBars(1, Colors.Red); break;
            }
        }

        private void RenderRemoteNetworkBars(int number_of_bars_to_color, Color color_of_bars)
        {
            // Index order is bar order. For example, Fair lights 2 bars: indices 0 and 1 are
            // coloured and 2 to 4 go back to dark grey, so a drop in quality also clears bars that
            // were lit before.
            for (int i = 0; i < NUMBER_OF_NETWORK_BARS; i++)
                NetworkBarColors[i] = i < number_of_bars_to_color ? color_of_bars : Colors.DarkGray;
        }

        /// <summary>
        /// The traffic averages have private setters and no radio write, so views can only read
        /// them.
        /// </summary>
        public double AvgRXCommandkbps { get => _avgRXCommandkbps; private set => SetField(ref _avgRXCommandkbps, value, nameof(AvgRXCommandkbps)); }
        public double AvgTXCommandkbps { get => _avgTXCommandkbps; private set => SetField(ref _avgTXCommandkbps, value, nameof(AvgTXCommandkbps)); }
        public double AvgMeterkbps { get => _avgMeterkbps; private set => SetField(ref _avgMeterkbps, value, nameof(AvgMeterkbps)); }
        public double AvgRXOpuskbps { get => _avgRXOpuskbps; private set => SetField(ref _avgRXOpuskbps, value, nameof(AvgRXOpuskbps)); }
        public double AvgTXOpuskbps { get => _avgTXOpuskbps; private set => SetField(ref _avgTXOpuskbps, value, nameof(AvgTXOpuskbps)); }
        public double AvgTXNetCWkbps { get => _avgTXNetCWkbps; private set => SetField(ref _avgTXNetCWkbps, value, nameof(AvgTXNetCWkbps)); }
        public double AvgWaterfallkbps { get => _avgWaterfallkbps; private set => SetField(ref _avgWaterfallkbps, value, nameof(AvgWaterfallkbps)); }
        public double AvgDAXkbps { get => _avgDAXkbps; private set => SetField(ref _avgDAXkbps, value, nameof(AvgDAXkbps)); }
        public double AvgFFTkbps { get => _avgFFTkbps; private set => SetField(ref _avgFFTkbps, value, nameof(AvgFFTkbps)); }
        public double AvgRXTotalkbps { get => _avgRXTotalkbps; private set => SetField(ref _avgRXTotalkbps, value, nameof(AvgRXTotalkbps)); }
        public double AvgTXTotalkbps { get => _avgTXTotalkbps; private set => SetField(ref _avgTXTotalkbps, value, nameof(AvgTXTotalkbps)); }
        #endregion

        #region GUI clients (multiFLEX)
        public SafeObservableCollection<GUIClient> GuiClients { get; } = new SafeObservableCollection<GUIClient>();

        private GUIClient _selectedGuiClient;
        public GUIClient SelectedGuiClient { get => _selectedGuiClient; set => SetField(ref _selectedGuiClient, value, nameof(SelectedGuiClient)); }

        private GUIClient _selectedGUIClientToDisconnect;
        public GUIClient SelectedGUIClientToDisconnect
        {
            get => _selectedGUIClientToDisconnect;
            set => SetField(ref _selectedGUIClientToDisconnect, value, nameof(SelectedGUIClientToDisconnect));
        }

        /// <summary>
        /// The change is posted to the WPF dispatcher. The Contains check stops a client that the
        /// Radio setter already copied from being listed twice. With no running Application the
        /// event is dropped.
        /// </summary>
        private void Radio_GUIClientAdded(GUIClient client) =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => { if (!GuiClients.Contains(client)) GuiClients.Add(client); }));

        private void Radio_GUIClientRemoved(GUIClient client) =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => GuiClients.Remove(client)));

        /// <summary>The station of the other client that holds the transmitter, null when it is this client or none.</summary>
        public string OtherTxStation => _otherTxStation;
        public bool IsTxOnOtherStation => _otherTxStation != null;

        private void UpdateOtherTxStationProperties(uint txClientHandle)
        {
            // A handle of 0, no radio, or this client's own handle means no other station holds
            // the transmitter. Otherwise the first listed client with that handle is used, and a
            // handle not found in GuiClients also gives null. IsTxOnOtherStation is raised only
            // when the station text actually changes.
            GUIClient client = txClientHandle == 0 || _radio == null || txClientHandle == _radio.ClientHandle
                ? null
                : GuiClients.SafeGetList().FirstOrDefault(c => c.ClientHandle == txClientHandle);
            if (SetField(ref _otherTxStation, client?.Station, nameof(OtherTxStation)))
                RaisePropertyChanged(nameof(IsTxOnOtherStation));
        }
        #endregion

        #region Transmit meters
        /// <summary>
        /// Latest meter readings. Each handler below ignores NaN, so a bad sample leaves the
        /// previous value shown.
        /// </summary>
        private float _forwardPower, _swr, _mic, _micPeak, _compPeak;

        // Forward power in watts (the radio reports dBm)
        public float ForwardPower { get => _forwardPower; private set => SetField(ref _forwardPower, (float)Math.Round(Math.Pow(10, (value - 30.0) / 10.0), 1), nameof(ForwardPower)); }
        public float SWR { get => _swr; private set => SetField(ref _swr, value, nameof(SWR)); }
        public float Mic { get => _mic; private set => SetField(ref _mic, value, nameof(Mic)); }
        public float MicPeak { get => _micPeak; private set => SetField(ref _micPeak, value, nameof(MicPeak)); }
        public float CompPeak { get => _compPeak; private set => SetField(ref _compPeak, value, nameof(CompPeak)); }

        /// <summary>
        /// ForwardPower's setter converts before comparing. 50 dBm gives 10^((50-30)/10) = 100 W,
        /// and 37 dBm gives 10^0.7, about 5.0 W after rounding to one decimal. Two readings that
        /// round to the same value raise no change.
        /// </summary>
        private void ForwardPower_DataReady(float data) { if (!float.IsNaN(data)) ForwardPower = data; }
        private void SWR_DataReady(float data) { if (!float.IsNaN(data)) SWR = data; }
        private void Mic_DataReady(float data) { if (!float.IsNaN(data)) Mic = data; }
        private void MicPeak_DataReady(float data) { if (!float.IsNaN(data)) MicPeak = data; }
        private void CompPeak_DataReady(float data) { if (!float.IsNaN(data)) CompPeak = data; }
        #endregion

        #region Transmit
        /// <summary>
        /// Mox does not use SetField, because after writing the radio it may wait, and it must also
        /// raise the two meter gates that are computed from _mox.
        /// </summary>
        public bool Mox
        {
            get => _mox;
            set
            {
                if (_mox == value) return;
                _mox = value;
                if (_radio != null) _radio.Mox = _mox;

                // This poll runs only when the radio ends up unkeyed. It checks the interlock
                // state every 50 ms until it leaves TRANSMITTING or UNKEY_REQUESTED. The limit
                // breaks on the pass where loop_count*50 first exceeds 1000, which is loop_count
                // 21, after 21 sleeps of 50 ms (about 1.05 s). The loop never changes
                // _interlockState itself, so it ends early only when another thread updates it.
                // The calling thread is blocked for the whole wait.
                if (_radio is { Mox: false })
                {
                    var loop_count = 0;
                    while (_interlockState == InterlockState.TRANSMITTING || _interlockState == InterlockState.UNKEY_REQUESTED)
                    {
                        if ((loop_count++ * 50) > 1000) break;
                        Thread.Sleep(50);
                    }
                }
                // Raised only after the wait, so views see Mox off once the interlock has left
                // transmit or the wait has run out.
                RaisePropertyChanged(nameof(Mox));
                RaisePropertyChanged(nameof(CompMeterAllowUpdates));
                RaisePropertyChanged(nameof(MicMeterAllowUpdates));
            }
        }

        public bool TXTune { get => _txTune; set => SetField(ref _txTune, value, nameof(TXTune), r => r.TXTune = value); }
        public bool TXAllowed => _txAllowed;
        /// <summary>
        /// The InterlockState setter sets this true only in TRANSMITTING.
        /// </summary>
        public bool TX { get => _tx; private set => SetField(ref _tx, value, nameof(TX)); }
        public int RFPower { get => _rfPower; set => SetField(ref _rfPower, value, nameof(RFPower), r => r.RFPower = value); }
        public int TunePower { get => _tunePower; set => SetField(ref _tunePower, value, nameof(TunePower), r => r.TunePower = value); }
        public int MaxPowerLevel { get => _maxPowerLevel; set => SetField(ref _maxPowerLevel, value, nameof(MaxPowerLevel), r => r.MaxPowerLevel = value); }
        public int MaxInternalPaPowerWatts { get => _maxInternalPaPowerWatts; private set => SetField(ref _maxInternalPaPowerWatts, value, nameof(MaxInternalPaPowerWatts)); }
        public int TXFilterLow { get => _txFilterLow; set => SetField(ref _txFilterLow, value, nameof(TXFilterLow), r => r.TXFilterLow = value); }
        public int TXFilterHigh { get => _txFilterHigh; set => SetField(ref _txFilterHigh, value, nameof(TXFilterHigh), r => r.TXFilterHigh = value); }
        public bool TXFilterChangesAllowed => _txFilterChangesAllowed;
        public bool TXRFPowerChangesAllowed => _txRFPowerChangesAllowed;
        public bool TXMonitor { get => _txMonitor; set => SetField(ref _txMonitor, value, nameof(TXMonitor), r => r.TXMonitor = value); }
        public bool TxMonAvailable => _txMonAvailable;
        public int TXCWMonitorGain { get => _txCWMonitorGain; set => SetField(ref _txCWMonitorGain, value, nameof(TXCWMonitorGain), r => r.TXCWMonitorGain = value); }
        public int TXCWMonitorPan { get => _txCWMonitorPan; set => SetField(ref _txCWMonitorPan, value, nameof(TXCWMonitorPan), r => r.TXCWMonitorPan = value); }
        public int TXSBMonitorGain { get => _txSBMonitorGain; set => SetField(ref _txSBMonitorGain, value, nameof(TXSBMonitorGain), r => r.TXSBMonitorGain = value); }
        public int TXSBMonitorPan { get => _txSBMonitorPan; set => SetField(ref _txSBMonitorPan, value, nameof(TXSBMonitorPan), r => r.TXSBMonitorPan = value); }
        public bool TX1Enabled { get => _tx1Enabled; set => SetField(ref _tx1Enabled, value, nameof(TX1Enabled), r => r.TX1Enabled = value); }
        public bool TX2Enabled { get => _tx2Enabled; set => SetField(ref _tx2Enabled, value, nameof(TX2Enabled), r => r.TX2Enabled = value); }
        public bool TX3Enabled { get => _tx3Enabled; set => SetField(ref _tx3Enabled, value, nameof(TX3Enabled), r => r.TX3Enabled = value); }
        public int TX1Delay { get => _tx1Delay; set => SetField(ref _tx1Delay, value, nameof(TX1Delay), r => r.TX1Delay = value); }
        public int TX2Delay { get => _tx2Delay; set => SetField(ref _tx2Delay, value, nameof(TX2Delay), r => r.TX2Delay = value); }
        public int TX3Delay { get => _tx3Delay; set => SetField(ref _tx3Delay, value, nameof(TX3Delay), r => r.TX3Delay = value); }
        public int TXACCDelay { get => _txACCDelay; set => SetField(ref _txACCDelay, value, nameof(TXACCDelay), r => r.TXACCDelay = value); }
        public int DelayTX { get => _delayTX; set => SetField(ref _delayTX, value, nameof(DelayTX), r => r.DelayTX = value); }
        public bool RemoteOnEnabled { get => _remoteOnEnabled; set => SetField(ref _remoteOnEnabled, value, nameof(RemoteOnEnabled), r => r.RemoteOnEnabled = value); }
        public bool FullDuplexEnabled { get => _fullDuplexEnabled; set => SetField(ref _fullDuplexEnabled, value, nameof(FullDuplexEnabled), r => r.FullDuplexEnabled = value); }
        public bool ShowTxInWaterfall { get => _showTxInWaterfall; set => SetField(ref _showTxInWaterfall, value, nameof(ShowTxInWaterfall), r => r.ShowTxInWaterfall = value); }
        public string TuneMode { get => _tuneMode; set => SetField(ref _tuneMode, value, nameof(TuneMode), r => r.TuneMode = value); }
        public bool ChristmasTreeMode { get => _christmasTreeMode; private set => SetField(ref _christmasTreeMode, value, nameof(ChristmasTreeMode)); }
        public Slice TransmitSlice { get => _transmitSlice; private set => SetField(ref _transmitSlice, value, nameof(TransmitSlice)); }
        public bool ExternalPortLink { get => _externalPortLink; set => SetField(ref _externalPortLink, value, nameof(ExternalPortLink), r => r.ExternalPortLink = value); }
        public bool ExternalPaAllowed { get => _externalPaAllowed; private set => SetField(ref _externalPaAllowed, value, nameof(ExternalPaAllowed)); }
        public string EinterlockAmplifierHandlesCsv
        {
            get => _einterlockAmplifierHandlesCsv;
            private set => SetField(ref _einterlockAmplifierHandlesCsv, value, nameof(EinterlockAmplifierHandlesCsv));
        }

        public int InterlockTimeout
        {
            get => _interlockTimeout;
            // The radio receives the value times 60000, so 5 becomes 300000. This property keeps
            // the unscaled number.
            set => SetField(ref _interlockTimeout, value, nameof(InterlockTimeout), r => r.InterlockTimeout = value * 60000);
        }

        /// <summary>"Active High" or "Active Low"</summary>
        public string TXReqACCPolarity
        {
            get => _txreqACCPolarity;
            // Only the exact text "Active High" sends true. "Active Low" or any other string,
            // including null, sends false.
            set => SetField(ref _txreqACCPolarity, value, nameof(TXReqACCPolarity), r => r.TXReqACCPolarity = value == "Active High");
        }

        /// <summary>"Active High" or "Active Low"</summary>
        public string TXReqRCAPolarity
        {
            get => _txReqRCAPolarity;
            set => SetField(ref _txReqRCAPolarity, value, nameof(TXReqRCAPolarity), r => r.TXReqRCAPolarity = value == "Active High");
        }

        public InterlockState InterlockState
        {
            get => _interlockState;
            private set
            {
                // There is no equality check because the setter also serves as a refresh. The
                // InterlockReason and PTTSource setters assign the current state back to rebuild
                // the status strings.
                _interlockState = value;
                RaisePropertyChanged(nameof(InterlockState));
                TX = _interlockState == InterlockState.TRANSMITTING;
                // READY and NOT_SELECTED reset the PTT text to "PTT:". NOT_READY, PTT_REQUESTED
                // and TX_FAULT show both the PTT source and the inhibit reason, and TRANSMITTING
                // shows the source but no reason. STUCK_INTERLOCK and NOT_SELECTED set
                // _txInhibitedTooltip themselves; the other states leave it to UpdateInterlockStr
                // or as it was. A state not listed here changes no strings.
                switch (_interlockState)
                {
                    case InterlockState.NOT_READY: TXStateStr = "Not Ready"; UpdatePTTSourceStr(); UpdateInterlockStr(); break;
                    case InterlockState.READY: TXStateStr = "Ready"; PTTSourceStr = "PTT:"; InterlockStr = "Inhibit:"; break;
                    case InterlockState.PTT_REQUESTED: TXStateStr = "PTT Requested"; UpdatePTTSourceStr(); UpdateInterlockStr(); break;
                    case InterlockState.TRANSMITTING: TXStateStr = ""; UpdatePTTSourceStr(); InterlockStr = "Inhibit:"; break;
                    case InterlockState.TX_FAULT: TXStateStr = "TX Fault"; UpdatePTTSourceStr(); UpdateInterlockStr(); break;
                    case InterlockState.TIMEOUT: TXStateStr = "Timeout"; UpdatePTTSourceStr(); InterlockStr = "Inhibit: Timeout"; break;
                    case InterlockState.STUCK_INTERLOCK:
                        TXStateStr = "Stuck";
                        UpdatePTTSourceStr();
                        InterlockStr = "Inhibit: Stuck";
                        _txInhibitedTooltip = "TX Inhibit: Interlock error (stuck)";
                        break;
                    case InterlockState.NOT_SELECTED:
                        TXStateStr = "Not Selected";
                        PTTSourceStr = "PTT:";
                        InterlockStr = "Inhibit: No TX";
                        _txInhibitedTooltip = "TX Inhibit: Transmit Slice not selected";
                        break;
                }
                // Tooltips come last because they read _txInhibitedTooltip, which the switch may
                // have just set.
                UpdateTXTooltips();
            }
        }

        public InterlockReason InterlockReason
        {
            get => _interlockReason;
            // Assigning the current state back re-runs the InterlockState switch, so InterlockStr
            // shows the new reason. This happens only when the reason actually changed.
            private set { if (SetField(ref _interlockReason, value, nameof(InterlockReason))) InterlockState = _interlockState; }
        }

        public PTTSource PTTSource
        {
            get => _pttSource;
            // Re-runs the InterlockState switch so PTTSourceStr shows the new source, but only on
            // a real change.
            private set { if (SetField(ref _pttSource, value, nameof(PTTSource))) InterlockState = _interlockState; }
        }

        public string TXStateStr { get => _txStateStr; private set => SetField(ref _txStateStr, value, nameof(TXStateStr)); }
        public string PTTSourceStr { get => _pttSourceStr; private set => SetField(ref _pttSourceStr, value, nameof(PTTSourceStr)); }
        public string InterlockStr { get => _interlockStr; private set => SetField(ref _interlockStr, value, nameof(InterlockStr)); }

        private void UpdatePTTSourceStr()
        {
            // A PTT source not listed here leaves PTTSourceStr unchanged.
            switch (_pttSource)
            {
                case PTTSource.SOFTWARE: PTTSourceStr = "PTT: Software"; break;
                case PTTSource.MIC: PTTSourceStr = "PTT: Microphone"; break;
                case PTTSource.ACC: PTTSourceStr = "PTT: Accessory"; break;
                case PTTSource.RCA: PTTSourceStr = "PTT: RCA"; break;
                case PTTSource.VOX: PTTSourceStr = "PTT: VOX"; break;
                case PTTSource.NONE: PTTSourceStr = "PTT: None"; break;
            }
        }

        private void UpdateInterlockStr()
        {
            // Also sets _txInhibitedTooltip, a plain field that UpdateTXTooltips reads. The three
            // out-of-band reasons share one text. A reason not listed here leaves both strings as
            // they were.
            switch (_interlockReason)
            {
                case InterlockReason.RCA_TXREQ: InterlockStr = "Inhibit: RCA TXREQ"; _txInhibitedTooltip = "TX Inhibit: RCA TXREQ"; break;
                case InterlockReason.ACC_TXREQ: InterlockStr = "Inhibit: ACC TXREQ"; _txInhibitedTooltip = "TX Inhibit: ACC TXREQ"; break;
                case InterlockReason.INVALID_ANTENNA: InterlockStr = "Inhibit: Inv Ant"; _txInhibitedTooltip = "TX Inhibit: Invalid antenna selected"; break;
                case InterlockReason.OUT_OF_BAND:
                case InterlockReason.OUT_OF_BAND_TRUE:
                case InterlockReason.USER_OUT_OF_BAND:
                    InterlockStr = "Inhibit: Out-of-band";
                    _txInhibitedTooltip = "TX Inhibit: The transmit frequency is out-of-band";
                    break;
                case InterlockReason.USER_SET_INTERLOCK:
                    InterlockStr = "Inhibit: Software";
                    _txInhibitedTooltip = "TX Inhibit: SmartSDR TX inhibit is set (Settings --> Radio Setup --> Transmit Tab)";
                    break;
                case InterlockReason.RX_ONLY: InterlockStr = "Inhibit: XVTR RX Only"; _txInhibitedTooltip = "TX Inhibit: XVTR RX Only"; break;
            }
        }

        public string TuneTooltip { get => _tuneTooltip; private set => SetField(ref _tuneTooltip, value, nameof(TuneTooltip)); }
        public string MoxTooltip { get => _moxTooltip; private set => SetField(ref _moxTooltip, value, nameof(MoxTooltip)); }
        public string AtuTooltip { get => _atuTooltip; private set => SetField(ref _atuTooltip, value, nameof(AtuTooltip)); }

        /// <summary>
        /// The ATU tooltip takes the first case that holds: no ATU; TX allowed with the internal
        /// ATU usable (when bypassed the button starts tuning, otherwise it bypasses); TX allowed
        /// but the ATU not usable; otherwise the inhibit text.
        /// </summary>
        private void UpdateTXTooltips()
        {
            if (!_atuPresent)
                AtuTooltip = "An ATU is not installed";
            else if (_txAllowed && ATUEnabled)
                AtuTooltip = _atuBypass ? "Initiate ATU tuning" : "Bypass the ATU";
            else if (_txAllowed)
                AtuTooltip = "Unable to use the ATU in current state";
            else
                AtuTooltip = _txInhibitedTooltip;

            // When transmitting is not allowed, Tune and MOX show the same inhibit text as the
            // ATU.
            TuneTooltip = _txAllowed ? "Transmit a carrier for tuning" : _txInhibitedTooltip;
            MoxTooltip = _txAllowed ? "Key and unkey the transmitter" : _txInhibitedTooltip;
        }

        public bool HWAlcEnabled
        {
            get => _hwalcEnabled;
            set
            {
                // Nothing more happens unless the value changed. Turning HW ALC off forces
                // hw_alc_state back to IDLE, so the TX view returns to the SWR meter.
                if (!SetField(ref _hwalcEnabled, value, nameof(HWAlcEnabled), r => r.HWAlcEnabled = value)) return;
                if (!_hwalcEnabled) hw_alc_state = HWAlcState.IDLE;
                UpdateTXViewVisualStateMeter();
            }
        }

        public TXViewVisualStateMeter TXViewVisualStateMeter
        {
            get => _txViewVisualStateMeter;
            private set => SetField(ref _txViewVisualStateMeter, value, nameof(TXViewVisualStateMeter));
        }

        private void UpdateTXViewVisualStateMeter()
        {
            // Any HW ALC state other than IDLE selects the ALC meter.
            TXViewVisualStateMeter = hw_alc_state == HWAlcState.IDLE ? TXViewVisualStateMeter.SWR : TXViewVisualStateMeter.ALC;
        }
        #endregion

        #region ATU
        public bool ATUPresent => _atuPresent;
        /// <summary>
        /// False when there is no radio, so ATUEnabled then depends only on _atuEnabled.
        /// </summary>
        public bool ShouldUseExternalTuner => _radio?.ShouldUseExternalTuner == true;
        /// <summary>The internal ATU is usable when it is enabled and no external tuner takes its place.</summary>
        public bool ATUEnabled => _atuEnabled && !ShouldUseExternalTuner;
        public bool ATUUsingMemory => _atuUsingMemory;
        public bool ATUMemoriesEnabled
        {
            get => _atuMemoriesEnabled;
            set => SetField(ref _atuMemoriesEnabled, value, nameof(ATUMemoriesEnabled), r => r.ATUMemoriesEnabled = value);
        }

        public ATUTuneStatus ATUTuneStatus
        {
            get => _atuTuneStatus;
            private set
            {
                // The bypass flag is derived from the status. Bypass states and failed, aborted or
                // invalid tunes count as bypassed; every other status counts as not bypassed. The
                // ATU tooltip is then rebuilt from it.
                if (!SetField(ref _atuTuneStatus, value, nameof(ATUTuneStatus))) return;
                _atuBypass = value is ATUTuneStatus.ATR_STATE_BYPASS or ATUTuneStatus.ATR_TUNE_BYPASS_SUCCESSFUL or ATUTuneStatus.ATU_TUNE_FAILED
                    or ATUTuneStatus.ATU_TUNE_ABORTED or ATUTuneStatus.INVALID;
                UpdateTXTooltips();
            }
        }

        /// <summary>
        /// Both do nothing when there is no radio.
        /// </summary>
        public void ATUTuneStart() => _radio?.ATUTuneStart();
        public void ATUTuneBypass() => _radio?.ATUTuneBypass();
        #endregion

        #region CW
        public int CWPitch
        {
            get => _cwPitch;
            set
            {
                // The pitch is clamped to 100..6000 before it is stored. If the clamped value
                // equals the stored one, SetField raises nothing, so the extra raise makes a
                // control that showed 50 snap back to 100. A value that is already in range and
                // unchanged raises nothing.
                int pitch = Math.Max(100, Math.Min(6000, value));
                if (!SetField(ref _cwPitch, pitch, nameof(CWPitch), r => r.CWPitch = pitch) && pitch != value)
                    RaisePropertyChanged(nameof(CWPitch)); // keep the UI consistent with what is allowed
            }
        }

        public int CWSpeed { get => _cwSpeed; set => SetField(ref _cwSpeed, value, nameof(CWSpeed), r => r.CWSpeed = value); }
        public int CWDelay { get => _cwDelay; set => SetField(ref _cwDelay, value, nameof(CWDelay), r => r.CWDelay = value); }
        public bool CWBreakIn { get => _cwBreakIn; set => SetField(ref _cwBreakIn, value, nameof(CWBreakIn), r => r.CWBreakIn = value); }
        public bool CWSidetone { get => _cwSidetone; set => SetField(ref _cwSidetone, value, nameof(CWSidetone), r => r.CWSidetone = value); }
        public bool CWIambic { get => _cwIambic; set => SetField(ref _cwIambic, value, nameof(CWIambic), r => r.CWIambic = value); }
        public bool CWIambicModeA
        {
            get => _cwIambicModeA;
            // Modes A and B are kept opposite. Setting A true stores and sends it, then sets B
            // false. B's setter sends B and tries to set A true again, which equals the stored
            // value, so SetField returns false and the recursion stops.
            set { if (SetField(ref _cwIambicModeA, value, nameof(CWIambicModeA), r => r.CWIambicModeA = value)) CWIambicModeB = !value; }
        }
        public bool CWIambicModeB
        {
            get => _cwIambicModeB;
            set { if (SetField(ref _cwIambicModeB, value, nameof(CWIambicModeB), r => r.CWIambicModeB = value)) CWIambicModeA = !value; }
        }
        /// <summary>
        /// CWL and CWU are kept opposite and both write the radio's single CWL_Enabled flag, with
        /// CWU sending its inverse. If CWL was true, setting CWU true sends false, then CWL false
        /// sends false again, and CWU true is already stored, which ends the chain.
        /// </summary>
        public bool CWL { get => _cwl; set { if (SetField(ref _cwl, value, nameof(CWL), r => r.CWL_Enabled = value)) CWU = !value; } }
        public bool CWU { get => _cwu; set { if (SetField(ref _cwu, value, nameof(CWU), r => r.CWL_Enabled = !value)) CWL = !value; } }
        public bool CWSwapPaddles { get => _cwSwapPaddles; set => SetField(ref _cwSwapPaddles, value, nameof(CWSwapPaddles), r => r.CWSwapPaddles = value); }
        public bool SyncCWX { get => _syncCWX; set => SetField(ref _syncCWX, value, nameof(SyncCWX), r => r.SyncCWX = value); }
        public bool APFMode { get => _apfMode; set => SetField(ref _apfMode, value, nameof(APFMode), r => r.APFMode = value); }
        public double APFQFactor { get => _apfQFactor; set => SetField(ref _apfQFactor, value, nameof(APFQFactor), r => r.APFQFactor = value); }
        public double APFGain { get => _apfGain; set => SetField(ref _apfGain, value, nameof(APFGain), r => r.APFGain = value); }
        public int RTTYMarkDefault { get => _rttyMarkDefault; set => SetField(ref _rttyMarkDefault, value, nameof(RTTYMarkDefault), r => r.RTTYMarkDefault = value); }

        private NAudio.Wave.WasapiOut _cwSidetonePlayer;

        // While the radio's audio plays on this PC (remote audio), the CW keyed from here is heard through a local sidetone
        private void UpdateCwSidetonePlayer()
        {
            // Returns when the player already matches the remote RX state; a player exists exactly
            // while RemoteRxOn is true. Turning on opens a shared-mode WASAPI output with 20 ms
            // latency, fed by a CwSidetoneWaveProvider built on this view model. Turning off
            // disposes it and clears the field, so the next switch-on builds a new one.
            if (_opusStreamViewModel.RemoteRxOn == (_cwSidetonePlayer != null)) return;
            if (_opusStreamViewModel.RemoteRxOn)
            {
                _cwSidetonePlayer = new NAudio.Wave.WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 20);
                _cwSidetonePlayer.Init(new CwSidetoneWaveProvider(this));
                _cwSidetonePlayer.Play();
            }
            else
            {
                _cwSidetonePlayer.Dispose();
                _cwSidetonePlayer = null;
            }
        }

        /// <summary>
        /// False without a radio. AutoDXAvailable also needs the license feature, and
        /// AutoDXVisibility collapses the control unless both hold.
        /// </summary>
        public bool AutoDXAvailableReported => _radio?.CWDecodeAvailable == true;
        /// <summary>AutoDX needs the radio's CW decoder and the AutoDX license feature.</summary>
        public bool AutoDXAvailable => AutoDXAvailableReported && FeatureLicenseViewModel?.LicenseFeatAutoDX?.FeatureEnabled == true;
        public Visibility AutoDXVisibility => AutoDXAvailable ? Visibility.Visible : Visibility.Collapsed;
        #endregion

        #region Audio
        public int LineoutGain { get => _lineoutGain; set => SetField(ref _lineoutGain, value, nameof(LineoutGain), r => r.LineoutGain = value); }
        public bool LineoutMute { get => _lineoutMute; set => SetField(ref _lineoutMute, value, nameof(LineoutMute), r => r.LineoutMute = value); }
        public Visibility LineoutAudioControlsVisibility
        {
            get => _lineoutAudioControlsVisibility;
            set => SetField(ref _lineoutAudioControlsVisibility, value, nameof(LineoutAudioControlsVisibility));
        }
        public int HeadphoneGain { get => _headphoneGain; set => SetField(ref _headphoneGain, value, nameof(HeadphoneGain), r => r.HeadphoneGain = value); }
        public bool HeadphoneMute { get => _headphoneMute; set => SetField(ref _headphoneMute, value, nameof(HeadphoneMute), r => r.HeadphoneMute = value); }

        /// <summary>This client's choice, given back to the radio once the radio has loaded its persistence.</summary>
        public bool FrontSpeakerMute
        {
            get => _frontSpeakerMute;
            set
            {
                // On a real change the value also goes to the radio, when one is attached, and
                // into the user settings. The settings are saved at once, so the field's
                // initializer reads the value back on the next start.
                if (!SetField(ref _frontSpeakerMute, value, nameof(FrontSpeakerMute), r => r.FrontSpeakerMute = value)) return;
                Settings.Default.FrontSpeakerMute = value;
                Settings.Default.Save();
            }
        }

        public int MicLevel { get => _micLevel; set => SetField(ref _micLevel, value, nameof(MicLevel), r => r.MicLevel = value); }
        public bool MicBias { get => _micBias; set => SetField(ref _micBias, value, nameof(MicBias), r => r.MicBias = value); }
        public bool MicBoost { get => _micBoost; set => SetField(ref _micBoost, value, nameof(MicBoost), r => r.MicBoost = value); }
        public bool MetInRX
        {
            get => _met_in_rx;
            set { if (SetField(ref _met_in_rx, value, nameof(MetInRX), r => r.MetInRX = value)) RaisePropertyChanged(nameof(MicMeterAllowUpdates)); }
        }
        /// <summary>
        /// The mic meter updates while keyed or while metering in receive is on; the compressor
        /// meter updates only while keyed. These gates are computed, so Mox and MetInRX raise them.
        /// </summary>
        public bool MicMeterAllowUpdates => _mox || _met_in_rx;
        public bool CompMeterAllowUpdates => _mox;

        public SafeObservableCollection<string> MicInputList => _micInputList;
        public string MicInput
        {
            get => _micInput;
            set
            {
                // The disabled PC entry can appear in the list but cannot be chosen. Selecting it
                // returns before anything is stored or sent.
                if (value == PC_DISABLED_INPUT_STRING) return;
                if (!SetField(ref _micInput, value, nameof(MicInput), r => r.MicInput = value)) return;
                UpdateMicInputTooltip();
                // Both follow-ups run only on a real change. The override flag depends on the
                // selected input, so it is re-evaluated here.
                UpdateRadioMicOverride();
            }
        }
        public string MicInputTooltip => _micInputTooltip;

        private void UpdateMicInputTooltip()
        {
            // For example, "MIC" gives "MIC input on the radio". Only PC_INPUT_STRING gets the
            // remote TX text.
            SetField(ref _micInputTooltip, _micInput == PC_INPUT_STRING ? "PC audio input (Remote TX)" : $"{_micInput} input on the radio", nameof(MicInputTooltip));
        }

        public bool PTTMicOverride { get => _pttMicOverride; set => SetField(ref _pttMicOverride, value, nameof(PTTMicOverride), r => r.PTTMicOverride = value); }

        /// <summary>True while the radio transmits from its microphone instead of the selected input because of the PTT mic override.</summary>
        public bool IsMicInputOverridden => _isMicInputOverridden;

        private void UpdateRadioMicOverride()
        {
            // True only when all of these hold: the PTT mic override is on, MOX is on, the
            // selected input is not "MIC", and the input list contains "MIC". For example, input
            // "PC" with MOX keyed and the override on gives true; unkeyed, it gives false.
            SetField(ref _isMicInputOverridden, _pttMicOverride && _mox && _micInput != "MIC" && _micInputList.SafeContains("MIC"), nameof(IsMicInputOverridden));
        }

        public bool CompanderOn { get => _companderOn; set => SetField(ref _companderOn, value, nameof(CompanderOn), r => r.CompanderOn = value); }
        public int CompanderLevel { get => _companderLevel; set => SetField(ref _companderLevel, value, nameof(CompanderLevel), r => r.CompanderLevel = value); }
        /// <summary>
        /// Settable only from inside the assembly, and never written to the radio from here.
        /// </summary>
        public bool DEXPEnabled { get => _dexpEnabled; internal set => SetField(ref _dexpEnabled, value, nameof(DEXPEnabled)); }
        public bool SpeechProcessorEnable { get => _speechProcessorEnable; set => SetField(ref _speechProcessorEnable, value, nameof(SpeechProcessorEnable), r => r.SpeechProcessorEnable = value); }
        public uint SpeechProcessorLevel { get => _speechProcessorLevel; set => SetField(ref _speechProcessorLevel, value, nameof(SpeechProcessorLevel), r => r.SpeechProcessorLevel = value); }
        public bool SimpleVOXEnable { get => _simpleVOXEnable; set => SetField(ref _simpleVOXEnable, value, nameof(SimpleVOXEnable), r => r.SimpleVOXEnable = value); }
        public int SimpleVOXLevel { get => _simpleVOXLevel; set => SetField(ref _simpleVOXLevel, value, nameof(SimpleVOXLevel), r => r.SimpleVOXLevel = value); }
        public int SimpleVOXDelay { get => _simpleVOXDelay; set => SetField(ref _simpleVOXDelay, value, nameof(SimpleVOXDelay), r => r.SimpleVOXDelay = value); }
        public int AMCarrierLevel { get => _amCarrierLevel; set => SetField(ref _amCarrierLevel, value, nameof(AMCarrierLevel), r => r.AMCarrierLevel = value); }
        public bool BinauralRX { get => _binauralRX; set => SetField(ref _binauralRX, value, nameof(BinauralRX), r => r.BinauralRX = value); }
        public bool ACCOn { get => _accOn; set => SetField(ref _accOn, value, nameof(ACCOn), r => r.ACCOn = value); }
        public bool DAXOn { get => _daxOn; set => SetField(ref _daxOn, value, nameof(DAXOn), r => r.DAXOn = value); }
        public bool IsMuteLocalAudioWhenRemoteOn
        {
            get => _isMuteLocalAudioWhenRemoteOn;
            set => SetField(ref _isMuteLocalAudioWhenRemoteOn, value, nameof(IsMuteLocalAudioWhenRemoteOn), r => r.IsMuteLocalAudioWhenRemoteOn = value);
        }
        public bool LowLatencyDigitalModes { get => _lowLatencyDigitalModes; set => SetField(ref _lowLatencyDigitalModes, value, nameof(LowLatencyDigitalModes), r => r.LowLatencyDigitalModes = value); }
        #endregion

        #region Receive, filters, calibration
        public bool TNFEnabled { get => _tnfEnabled; set => SetField(ref _tnfEnabled, value, nameof(TNFEnabled), r => r.TNFEnabled = value); }
        public bool StartOffsetEnabled { get => _startOffsetEnabled; set => SetField(ref _startOffsetEnabled, value, nameof(StartOffsetEnabled), r => r.StartOffsetEnabled = value); }
        public int FreqErrorPPB { get => _freqErrorPPB; set => SetField(ref _freqErrorPPB, value, nameof(FreqErrorPPB), r => r.FreqErrorPPB = value); }
        public double CalFreq { get => _calFreq; set => SetField(ref _calFreq, value, nameof(CalFreq), r => r.CalFreq = value); }
        public int FilterSharpnessVoice { get => _filterSharpnessVoice; set => SetField(ref _filterSharpnessVoice, value, nameof(FilterSharpnessVoice), r => r.FilterSharpnessVoice = value); }
        public bool FilterSharpnessVoiceAuto { get => _filterSharpnessVoiceAuto; set => SetField(ref _filterSharpnessVoiceAuto, value, nameof(FilterSharpnessVoiceAuto), r => r.FilterSharpnessVoiceAuto = value); }
        public int FilterSharpnessCW { get => _filterSharpnessCW; set => SetField(ref _filterSharpnessCW, value, nameof(FilterSharpnessCW), r => r.FilterSharpnessCW = value); }
        public bool FilterSharpnessCWAuto { get => _filterSharpnessCWAuto; set => SetField(ref _filterSharpnessCWAuto, value, nameof(FilterSharpnessCWAuto), r => r.FilterSharpnessCWAuto = value); }
        public int FilterSharpnessDigital { get => _filterSharpnessDigital; set => SetField(ref _filterSharpnessDigital, value, nameof(FilterSharpnessDigital), r => r.FilterSharpnessDigital = value); }
        public bool FilterSharpnessDigitalAuto { get => _filterSharpnessDigitalAuto; set => SetField(ref _filterSharpnessDigitalAuto, value, nameof(FilterSharpnessDigitalAuto), r => r.FilterSharpnessDigitalAuto = value); }

        /// <summary>The TX filter on the panadapter is a licensed feature.</summary>
        public bool ShowTxFilter => FeatureLicenseViewModel?.LicenseFeatPanadapterVisuals?.FeatureEnabled == true;

        public bool SnapTune
        {
            // Stored in the user settings rather than on the radio, and saved on each change.
            get => Settings.Default.SnapTune;
            set
            {
                if (Settings.Default.SnapTune == value) return;
                Settings.Default.SnapTune = value;
                Settings.Default.Save();
                RaisePropertyChanged(nameof(SnapTune));
            }
        }
        #endregion

        #region GPS and oscillator
        public bool GPSInstalled { get => _gpsInstalled; private set => SetField(ref _gpsInstalled, value, nameof(GPSInstalled)); }
        public string GPSStatus { get => _gpsStatus; private set => SetField(ref _gpsStatus, value, nameof(GPSStatus)); }
        public string GPSLatitude { get => _gpsLatitude; private set => SetField(ref _gpsLatitude, value, nameof(GPSLatitude)); }
        public string GPSLongitude { get => _gpsLongitude; private set => SetField(ref _gpsLongitude, value, nameof(GPSLongitude)); }
        public string GPSGrid { get => _gpsGrid; private set => SetField(ref _gpsGrid, value, nameof(GPSGrid)); }
        public string GPSAltitude { get => _gpsAltitude; private set => SetField(ref _gpsAltitude, value, nameof(GPSAltitude)); }
        public string GPSSatellitesTracked { get => _gpsSatellitesTracked; private set => SetField(ref _gpsSatellitesTracked, value, nameof(GPSSatellitesTracked)); }
        public string GPSSatellitesVisible { get => _gpsSatellitesVisible; private set => SetField(ref _gpsSatellitesVisible, value, nameof(GPSSatellitesVisible)); }
        public string GPSSpeed { get => _gpsSpeed; private set => SetField(ref _gpsSpeed, value, nameof(GPSSpeed)); }
        public string GPSFreqError { get => _gpsFreqError; private set => SetField(ref _gpsFreqError, value, nameof(GPSFreqError)); }
        public string GPSUtcTime
        {
            get => _gpsUtcTime;
            // With GPS installed, each change of the GPS time is copied to TimeStr. Without GPS,
            // TimeStr is left alone here.
            private set { if (SetField(ref _gpsUtcTime, value, nameof(GPSUtcTime)) && _gpsInstalled) TimeStr = _gpsUtcTime; }
        }
        public string TimeStr { get => _timeStr; set => SetField(ref _timeStr, value, nameof(TimeStr)); }
        public string DateStr { get => _dateStr; set => SetField(ref _dateStr, value, nameof(DateStr)); }

        /// <summary>
        /// Does nothing without a radio. Unlike GPSUninstall, it leaves GPSInstalled as it is.
        /// </summary>
        public void GPSInstall() => _radio?.GPSInstall();

        /// <summary>
        /// GPSInstalled is cleared locally right after the request.
        /// </summary>
        public void GPSUninstall()
        {
            if (_radio == null) return;
            _radio.GPSUninstall();
            GPSInstalled = false;
        }

        /// <summary>An oscillator the radio can take its reference from, and whether it can be used now.</summary>
        public class OscillatorItem : ObservableObject
        {
            private string _friendlyName;
            private bool _isReady;

            public OscillatorItem(Oscillator oscillator, string friendlyName)
            {
                Oscillator = oscillator;
                _friendlyName = friendlyName;
            }

            public Oscillator Oscillator { get; }
            /// <summary>
            /// Name is the enum's own text, which GetFriendlyNameFromRadioOscillatorState matches
            /// against the radio's state. FriendlyName is the label the UI shows and can be
            /// renamed.
            /// </summary>
            public string Name => Oscillator.ToString();
            public string FriendlyName { get => _friendlyName; set { if (_friendlyName != value) { _friendlyName = value; RaisePropertyChanged(nameof(FriendlyName)); } } }
            public bool IsReady { get => _isReady; set { if (_isReady != value) { _isReady = value; RaisePropertyChanged(nameof(IsReady)); } } }
        }

        /// <summary>
        /// Auto starts ready. The other three stay not ready until SetIsReadyForOscillator marks
        /// them.
        /// </summary>
        public SafeObservableCollection<OscillatorItem> OscillatorList { get; } = new SafeObservableCollection<OscillatorItem>
        {
            new OscillatorItem(Oscillator.Auto, "Auto") { IsReady = true },
            new OscillatorItem(Oscillator.ExternalReference, "External"),
            new OscillatorItem(Oscillator.GpsDisciplinedOscillator, "GPSDO"),
            new OscillatorItem(Oscillator.TempCompControlledXtal, "TCXO"),
        };

        public OscillatorItem SelectedOscillatorVM
        {
            get => _selectedOscillatorVM;
            // A null selection is ignored, so the radio's oscillator choice is never sent as empty
            // from here.
            set { if (value != null) SetField(ref _selectedOscillatorVM, value, nameof(SelectedOscillatorVM), r => r.SelectedOscillator = value.Oscillator); }
        }

        public string OscillatorState { get => _oscillatorState; private set => SetField(ref _oscillatorState, value, nameof(OscillatorState)); }
        public bool IsOscillatorLocked { get => _isOscillatorLocked; private set => SetField(ref _isOscillatorLocked, value, nameof(IsOscillatorLocked)); }
        public bool IsGnssPresent { get => _isGnssPresent; private set => SetField(ref _isGnssPresent, value, nameof(IsGnssPresent)); }

        private void SetIsReadyForOscillator(Oscillator oscillator, bool isReady)
        {
            // Looks the item up by its enum value. An oscillator that is not in OscillatorList is
            // ignored.
            OscillatorItem item = OscillatorList.SafeGetList().FirstOrDefault(x => x.Oscillator == oscillator);
            if (item != null) item.IsReady = isReady;
        }

        /// <summary>
        /// The GPS entry is ready only when a GNSS receiver is present and the GPS status is not
        /// the initial "Not Present".
        /// </summary>
        private void UpdateGPSOscillatorIsReady() => SetIsReadyForOscillator(Oscillator.GpsDisciplinedOscillator, _isGnssPresent && _gpsStatus != "Not Present");

        private void UpdateGPSOscillatorFriendlyName()
        {
            OscillatorItem item = OscillatorList.SafeGetList().FirstOrDefault(x => x.Oscillator == Oscillator.GpsDisciplinedOscillator);
            // The same entry is labelled "GPSDO" or "GNSS" depending on what the radio reports.
            // Nothing changes without a radio.
            if (item != null && _radio != null) item.FriendlyName = _radio.IsGpsdoPresent ? "GPSDO" : "GNSS";
        }

        /// <summary>
        /// Matches the radio's state text to an entry's enum name, ignoring case, so
        /// "tempcompcontrolledxtal" gives "TCXO". Text that matches no entry, including null, is
        /// returned as it came.
        /// </summary>
        private string GetFriendlyNameFromRadioOscillatorState(string state) =>
            OscillatorList.SafeGetList().FirstOrDefault(x => string.Equals(x.Name, state, StringComparison.OrdinalIgnoreCase))?.FriendlyName ?? state;
        #endregion

        #region Profiles
        public SafeObservableCollection<string> ProfileGlobalList => _profileGlobalList;
        public SafeObservableCollection<string> ProfileTXList => _profileTXList;
        public SafeObservableCollection<string> ProfileMICList => _profileMICList;
        public SafeObservableCollection<string> ProfileCWList => _profileCWList;
        public IEnumerable<string> ProfileDisplayList => _profileDisplayList;
        public string ProfileGlobalSelection { get => _profileGlobalSelection; set => SetField(ref _profileGlobalSelection, value, nameof(ProfileGlobalSelection), r => r.ProfileGlobalSelection = value); }
        /// <summary>
        /// A null selection is ignored here, unlike the other profile selections.
        /// </summary>
        public string ProfileTXSelection { get => _profileTXSelection; set { if (value != null) SetField(ref _profileTXSelection, value, nameof(ProfileTXSelection), r => r.ProfileTXSelection = value); } }
        public string ProfileMICSelection { get => _profileMICSelection; set => SetField(ref _profileMICSelection, value, nameof(ProfileMICSelection), r => r.ProfileMICSelection = value); }
        public string ProfileCWSelection { get => _profileCWSelection; set => SetField(ref _profileCWSelection, value, nameof(ProfileCWSelection), r => r.ProfileCWSelection = value); }
        public string ProfileDisplaySelection { get => _profileDisplaySelection; set => SetField(ref _profileDisplaySelection, value, nameof(ProfileDisplaySelection), r => r.ProfileDisplaySelection = value); }
        public bool ProfileAutoSave { get => _profileAutoSave; set => SetField(ref _profileAutoSave, value, nameof(ProfileAutoSave), r => r.ProfileAutoSave = value); }
        public bool UnsavedProfileChangesTX => _unsavedProfileChangesTX;
        public bool UnsavedProfileChangesMIC => _unsavedProfileChangesMIC;
        public bool UnsavedProfileChangesCW => _unsavedProfileChangesCW;

        // Profile Manager lists: the profiles the user may save over or delete (the radio marks its built-in ones with '*')
        public SafeObservableCollection<string> ProfileManagerTXList { get; } = new SafeObservableCollection<string>();
        public SafeObservableCollection<string> ProfileManagerMICList { get; } = new SafeObservableCollection<string>();
        public SafeObservableCollection<string> ProfileManagerCWList { get; } = new SafeObservableCollection<string>();

        private void _generateProfileTXManagerList() => GenerateProfileManagerList(_profileTXList, ProfileManagerTXList, nameof(ProfileManagerTXList));
        private void _generateProfileMICManagerList() => GenerateProfileManagerList(_profileMICList, ProfileManagerMICList, nameof(ProfileManagerMICList));
        private void _generateProfileCWManagerList() => GenerateProfileManagerList(_profileCWList, ProfileManagerCWList, nameof(ProfileManagerCWList));

        private void GenerateProfileManagerList(SafeObservableCollection<string> profiles, SafeObservableCollection<string> managerList, string propertyName)
        {
            // Runs later on the UI thread, and the source list is read at that time, so it
            // reflects the profiles as they are then. The list is cleared and refilled without any
            // name that contains '*', so "Default*" and "Contest" leave only "Contest". The
            // property is raised even though the collection object stays the same.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                managerList.Clear();
                foreach (string profile in profiles.SafeGetList().Where(p => !p.Contains("*")))
                    managerList.Add(profile);
                RaisePropertyChanged(propertyName);
            }));
        }

        // Import/Export lists: each profile with whether the user picked it for export
        public SafeObservableCollection<ProfileItemViewModel> ExportGlobalProfileList { get; } = new SafeObservableCollection<ProfileItemViewModel>();
        public SafeObservableCollection<ProfileItemViewModel> ExportTXProfileList { get; } = new SafeObservableCollection<ProfileItemViewModel>();
        public SafeObservableCollection<ProfileItemViewModel> ExportMICProfileList { get; } = new SafeObservableCollection<ProfileItemViewModel>();
        public SafeObservableCollection<ProfileItemViewModel> ExportCWProfileList { get; } = new SafeObservableCollection<ProfileItemViewModel>();

        private void _syncExportGlobalList() => SyncExportList(_profileGlobalList, ExportGlobalProfileList);
        private void _syncExportTXProfileList() => SyncExportList(_profileTXList, ExportTXProfileList);
        private void _syncExportMICProfileList() => SyncExportList(_profileMICList, ExportMICProfileList);
        private void _syncExportCWProfileList() => SyncExportList(_profileCWList, ExportCWProfileList);

        private static void SyncExportList(SafeObservableCollection<string> profiles, SafeObservableCollection<ProfileItemViewModel> exportList)
        {
            // Names are taken now, before the dispatch. On the UI thread, entries whose name is
            // gone are removed and new names are added unticked, while an entry that stays keeps
            // its tick. For example, names {A, B} and entries {A ticked, C} end as {A ticked, B
            // unticked}.
            List<string> names = profiles.SafeGetList();
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (ProfileItemViewModel item in exportList.SafeGetList().Where(i => !names.Contains(i.ProfileName)))
                    exportList.Remove(item);
                foreach (string name in names.Where(n => exportList.SafeGetList().All(i => i.ProfileName != n)))
                    exportList.Add(new ProfileItemViewModel(name, false));
            }));
        }

        public SafeObservableCollection<string> MainProfilesMenuList { get; private set; } = new SafeObservableCollection<string>();

        private void updateMainProfilesMenuList()
        {
            // Fixed commands and null entries come first, then every global profile. Each
            // underscore is doubled because a WPF menu header treats a single '_' as an access-key
            // marker, so "My_Set" is written as "My__Set" to show as typed. A new collection
            // replaces the old one each time, so the change is raised for the property.
            var menu = new SafeObservableCollection<string> { "Save Global Profile", "Save Transmit Profile", null, "Profile Manager...", "Import/Export Profiles...", null };
            foreach (string profile in _profileGlobalList.SafeGetList())
                menu.Add(profile.Replace("_", "__"));
            MainProfilesMenuList = menu;
            RaisePropertyChanged(nameof(MainProfilesMenuList));
        }

        /// <summary>
        /// Each save and delete below ignores a null or empty name and does nothing without a
        /// radio.
        /// </summary>
        public void SaveGlobalProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.SaveGlobalProfile(profile_name);
        }

        public void DeleteGlobalProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.DeleteGlobalProfile(profile_name);
        }

        public void DeleteTXProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.DeleteTXProfile(profile_name);
        }

        public void SaveTXProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.SaveTXProfile(profile_name);
        }

        public void SaveMICProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.SaveMICProfile(profile_name);
        }

        public void DeleteMICProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.DeleteMICProfile(profile_name);
        }

        public void SaveCWProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.SaveCWProfile(profile_name);
        }

        public void DeleteCWProfile(string profile_name)
        {
            if (string.IsNullOrEmpty(profile_name)) return;
            _radio?.DeleteCWProfile(profile_name);
        }

        public string DatabaseExportException => _databaseExportException;
        public bool DatabaseExportComplete { get => _databaseExportComplete; private set => SetField(ref _databaseExportComplete, value, nameof(DatabaseExportComplete)); }
        public bool DatabaseImportComplete { get => _databaseImportComplete; private set => SetField(ref _databaseImportComplete, value, nameof(DatabaseImportComplete)); }
        #endregion

        #region USB cables
        /// <summary>
        /// Entries are added by Radio_UsbCableAdded and removed by serial number in
        /// Radio_UsbCableRemoved.
        /// </summary>
        public SafeObservableCollection<UsbCableViewModel> UsbCables { get; } = new SafeObservableCollection<UsbCableViewModel>();

        // Each cable the radio reports gets the view model of its kind
        private void Radio_UsbCableAdded(UsbCable cable)
        {
            // A radio must be attached: the antenna, band and slice lists handed to the cable's
            // view model come from it and from the information for its model.
            List<string> rxAnts = _radio.RXAntList.ToList(), txAnts = _radio.TXAntList.ToList();
            ImmutableList<string> slices = ModelInfo.GetModelInfoForModel(_radio.Model).SliceList.ToImmutableList();
            // Arms are tried in order and the first matching interface wins, so the specific cable
            // kinds must stay before the general IUsbCable arm. A cable that matches none of them
            // is not added.
            UsbCableViewModel vm = cable switch
            {
                IUsbCatCable cat => new UsbCatCableViewModel(cat, rxAnts, txAnts, slices),
                IUsbBitCable bit => new UsbBitCableViewModel(bit, rxAnts, txAnts, _radio.BandList.ToList(), slices),
                IUsbBcdCable bcd => new UsbBcdCableViewModel(bcd, rxAnts, txAnts, slices),
                IUsbLdpaCable ldpa => new UsbLdpaCableViewModel(ldpa),
                IUsbPassthroughCable passthrough => new UsbPassthroughCableViewModel(passthrough),
                IUsbCable other => new UsbOtherCableViewModel(other),
                _ => null
            };
            if (vm != null) UsbCables.Add(vm);
        }

        private void Radio_UsbCableRemoved(UsbCable cable)
        {
            // Matched by serial number; an unknown serial changes nothing.
            UsbCableViewModel vm = UsbCables.SafeGetList().FirstOrDefault(c => c.Serial == cable.SerialNumber);
            if (vm != null) UsbCables.Remove(vm);
        }
        #endregion

        #region Transverters
        public SafeObservableCollection<XvtrViewModel> XvtrList { get; } = new SafeObservableCollection<XvtrViewModel>();

        public void AddXvtr() => _radio?.RequestXvtr();

        /// <summary>
        /// Posted to the UI thread; each transverter gets a new view model.
        /// </summary>
        private void Radio_XvtrAdded(Xvtr xvtr) =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => XvtrList.Add(new XvtrViewModel(xvtr))));

        private void Radio_XvtrRemoved(Xvtr xvtr) =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Matched by Index, because the list holds view models rather than the Xvtr
                // objects.
                XvtrViewModel vm = XvtrList.SafeGetList().FirstOrDefault(x => x.Index == xvtr.Index);
                if (vm != null) XvtrList.Remove(vm);
            }));
        #endregion

        #region Memories
        public SafeObservableCollection<Memory> MemoryList { get; } = new SafeObservableCollection<Memory>();

        public Memory LastAddedMemory { get => _lastAddedMemory; private set => SetField(ref _lastAddedMemory, value, nameof(LastAddedMemory)); }

        public void AddMemory() => _radio?.RequestMemory();

        /// <summary>
        /// Posted to the UI thread. The newest memory also becomes LastAddedMemory.
        /// </summary>
        private void Radio_MemoryAdded(Memory memory) =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                MemoryList.Add(memory);
                LastAddedMemory = memory;
            }));

        private void Radio_MemoryRemoved(Memory memory) =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                MemoryList.Remove(memory);
                // LastAddedMemory is cleared only when it is the memory being removed.
                if (_lastAddedMemory == memory) LastAddedMemory = null;
            }));
        #endregion

        #region Waveforms and the waveform processor
        public SafeObservableCollection<Waveform> WaveformsInstalledList => _waveformsInstalledList;
        public SafeObservableCollection<Waveform> WaveformListForUi { get; private set; } = new SafeObservableCollection<Waveform>();

        private void RebuildWaveformListForUi()
        {
            // A new list sorted by name replaces the old one instead of being sorted in place, so
            // the property change is raised for bindings.
            WaveformListForUi = new SafeObservableCollection<Waveform>(_waveformsInstalledList.SafeGetList().OrderBy(w => w.Name));
            RaisePropertyChanged(nameof(WaveformListForUi));
        }

        /// <summary>The installed waveform the manager updates; null when it installs a new one.</summary>
        public string ActiveWaveformName { get => _activeWaveformName; set => SetField(ref _activeWaveformName, value, nameof(ActiveWaveformName)); }

        private void SwitchToNewInstallMode() => ActiveWaveformName = null;

        public bool IsInstallingWaveform { get => _isInstallingWaveform; private set => SetField(ref _isInstallingWaveform, value, nameof(IsInstallingWaveform)); }
        public bool IsUninstallingWaveform { get => _isUninstallingWaveform; private set => SetField(ref _isUninstallingWaveform, value, nameof(IsUninstallingWaveform)); }

        public void StartInstallingWaveform()
        {
            // Any earlier timer is cancelled first, so a repeated start restarts the full
            // five-minute window. The continuation runs only if the delay completes. A cancelled
            // delay skips it and leaves the flag to CancelWaveformInstall or the next start.
            _installTimeoutCts?.Cancel();
            _installTimeoutCts = new CancellationTokenSource();
            IsInstallingWaveform = true;
            Task.Delay(WAVEFORM_INSTALL_TIMEOUT, _installTimeoutCts.Token).ContinueWith(t => IsInstallingWaveform = false, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void CancelWaveformInstall()
        {
            // Cancelling stops the pending timeout from firing, and the flag is cleared here
            // directly.
            _installTimeoutCts?.Cancel();
            IsInstallingWaveform = false;
        }

        public void StartUninstallingWaveform(string name)
        {
            // Same timer pattern as installing, with a one-minute window. The name being
            // uninstalled is kept until the window ends.
            _uninstallTimeoutCts?.Cancel();
            _uninstallTimeoutCts = new CancellationTokenSource();
            _uninstallingWaveformName = name;
            IsUninstallingWaveform = true;
            Task.Delay(WAVEFORM_UNINSTALL_TIMEOUT, _uninstallTimeoutCts.Token).ContinueWith(t =>
            {
                // Runs only when the minute passes without cancellation; then both the flag and
                // the remembered name are cleared.
                IsUninstallingWaveform = false;
                _uninstallingWaveformName = null;
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void UninstallWaveform(string name, bool isContainer) => _radio?.UninstallWaveform(name, isContainer);

        public void RecreateDockerWaveform(string name) => _radio?.RecreateDockerWaveform(name);

        /// <summary>Environment for a container waveform, one KEY=VALUE a line.</summary>
        public string WaveformEnvText { get; set; }

        /// <summary>
        /// Lines without '=' are dropped, and only the first '=' splits, so any later ones stay in
        /// the value. Keys and values are trimmed, which also removes a '\r'. For example, "A =
        /// 1\nB=x=y\nnote" gives (A, 1) and (B, x=y), and null text gives no pairs.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> WaveformEnvPairs() =>
            (WaveformEnvText ?? string.Empty).Split('\n')
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(kv => kv.Length == 2)
                .Select(kv => new KeyValuePair<string, string>(kv[0].Trim(), kv[1].Trim()));

        /// <summary>
        /// These give false, false and null when there is no radio.
        /// </summary>
        public bool IsWfpPowered => _radio?.IsWfpPowered == true;
        public bool IsWfpReady => _radio?.IsWfpReady == true;
        public string WfpIPAddress => _radio?.WfpIPAddress;

        public IEnumerable<LogModule> LogModules => _logModules;
        #endregion
    }
}
