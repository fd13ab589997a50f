/*
 * Wraps a FlexLib Radio as a bindable WPF view model. It copies the radio's state into backing
 * fields and raises change notifications, and it sends user edits back to the radio. Assigning the
 * Radio property subscribes to the radio's PropertyChanged, meter and GUI-client events and seeds
 * every field from the radio's current values. After that, Radio_PropertyChanged copies each
 * reported property into its field, and many setters derive display strings, meter widths,
 * tooltips, flags and visibility from that shared state. GUI-client events are marshalled to the
 * application dispatcher to keep GuiClients and SelectedGuiClient in step, and a placeholder entry
 * is left when the bound client goes away. Assigning null unsubscribes the same handlers and drops
 * the radio reference.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AsyncAwaitBestPractices;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;
using SmartSDR.ViewModels;

namespace CatWPF.ViewModels
{
    /// <summary>
    /// This method is the ViewModel for the Radio.  It encapsulates much of the business logic about the Radio that is 
    /// not in the FlexLib.  
    /// </summary>
    public class RadioViewModel : ObservableObject, IRadioViewModelMinimum
    {
        #region Private Fields
        private Radio _radio;
        /// <summary>
        /// Last quality level reported by the radio. UpdateRemoteNetworkBars turns it into the
        /// number and color of lit bars and into NetworkQualityString.
        /// </summary>
        private NetworkQuality _remoteNetworkQuality;
        /// <summary>
        /// Starts as " Off" with a leading space. This text shows until the first
        /// RemoteNetworkQuality event, after which UpdateRemoteNetworkBars writes the values from
        /// its own table, such as "Off".
        /// </summary>
        private string _networkQualityString = " Off";
        /// <summary>
        /// Is -1 until the radio reports a ping. The NetworkPing case in Radio_PropertyChanged
        /// shows -1 as "--" and never lets it raise the maximum.
        /// </summary>
        private int _networkPing = -1;
        /// <summary>
        /// Highest ping seen since the last ResetNetworkPingMax. It starts at 0 and only grows in
        /// the NetworkPing event case.
        /// </summary>
        private int _networkPingMax;
        private string _networkPingString;
        private string _networkPingMaxString;
        private string _latencyString;
        /// <summary>
        /// Created with exactly NUMBER_OF_NETWORK_BARS blank entries by whichever runs first, the
        /// NetworkBarColors getter or RenderRemoteNetworkBars. Afterwards it is edited in place and
        /// never replaced.
        /// </summary>
        private ObservableCollection<System.Windows.Media.Color> _networkBarColors;
        /// <summary>
        /// Bar palette. Very good uses the same green as excellent, and fair uses the same yellow
        /// as good, so within each pair only the number of lit bars differs.
        /// </summary>
        private Color NETWORK_BAR_BLANK_COLOR = System.Windows.Media.Colors.DarkGray;
        private Color NETWORK_BAR_EXCELLENT_COLOR = System.Windows.Media.Color.FromArgb(0xff, 0x26, 0xd4, 0x26);
        private Color NETWORK_BAR_VERY_GOOD_COLOR = System.Windows.Media.Color.FromArgb(0xff, 0x26, 0xd4, 0x26);
        private Color NETWORK_BAR_GOOD_COLOR = System.Windows.Media.Colors.Yellow;
        private Color NETWORK_BAR_FAIR_COLOR = System.Windows.Media.Colors.Yellow;
        private Color NETWORK_BAR_POOR_COLOR = System.Windows.Media.Colors.Red;
        /// <summary>
        /// Connection state text as reported by the radio. UpdateConnectInfo may overwrite it with
        /// "In Use" or "Available", so it does not always hold the radio's raw value.
        /// </summary>
        private string _connectedState;
        private bool _connected;
        private string _model;
        private string _serial;
        private string _displayName;
        private string _nickname;
        private string _callsign;
        private string _status;
        private string _connectedStateStr;
        private string _inUseIPsCsv;
        private string _inUseHostsCsv;
        private bool _connectEnabled;
        private Visibility _connectVisibility;
        private Visibility _updateVisibility;
        private ScreensaverMode _screensaver;
        private string _branch_name;
        private IPAddress _ip;
        private string _ipStr;
        private bool _isWan;
        private IPAddress _subnetMask;
        private string _subnetMaskStr;
        /// <summary>
        /// Packed firmware version, compared against FlexVersion.Parse results. It stays 0 until
        /// UpdateVersion runs.
        /// </summary>
        private ulong _version;
        private string _versionStr;
        private string _radioOptions;
        /// <summary>
        /// Held in minutes for the view. The radio works in milliseconds, so reads divide by 60000
        /// and writes multiply by 60000.
        /// </summary>
        private int _interlockTimeout;
        /// <summary>
        /// Holds the three TX request modes in the order InitTXReqModeList adds them.
        /// UpdateTXReqMode indexes entries 0, 1 and 2 directly, so that order must hold.
        /// </summary>
        private ObservableCollection<TXReqMode> _txreqModeList = new ObservableCollection<TXReqMode>();
        /// <summary>
        /// Current RCA mode object. UpdateTXReqMode always points it at one of the list entries,
        /// and the view can select another entry through TXReqRCAMode.
        /// </summary>
        private TXReqMode _txreqRCAMode;
        private bool _txreqRCAEnabled;
        private bool _txreqRCAPolarity;
        private TXReqMode _txreqACCMode;
        private bool _txreqACCEnabled;
        private bool _txreqACCPolarity;
        private InterlockState _interlockState;
        private bool _tx;
        private string _txStateStr;
        private string _pttSourceStr;
        private PTTSource _pttSource;
        private string _interlockStr;
        private string _tuneTooltip;
        private string _moxTooltip;
        private string _atuTooltip;
        private string _bypTooltip;
        /// <summary>
        /// Text shown as the Tune, MOX and ATU tooltips while transmit is not allowed. It is set by
        /// UpdateInterlockStr and by the stuck and not-selected interlock states, and it is null
        /// until one of them runs.
        /// </summary>
        private string _txInhibitedTooltip;
        private InterlockReason _interlockReason;
        private bool _tx1Enabled;
        private bool _tx2Enabled;
        private bool _tx3Enabled;
        private bool _txACCEnabled;
        private int _tx1Delay;
        private int _tx2Delay;
        private int _tx3Delay;
        private int _txACCDelay;
        private int _delayTX;
        private bool _remoteOnEnabled;
        private bool _allowNewSlice;
        private int _slicesRemaining;
        private bool _allowNewPanadapter;
        private int _panadaptersRemaining;
        private int _rfPower;
        private int _tunePower;
        private int _maxPowerLevel;
        private int _micLevel;
        private int _txFilterLow;
        private int _txFilterHigh;
        private bool _txFilterChangesAllowed;
        private bool _txRFPowerChangesAllowed;
        private bool _txTune;
        private bool _txMonitor;
        private int _txCWMonitorGain;
        private int _txSBMonitorGain;
        private int _txCWMonitorPan;
        private int _txSBMonitorPan;
        private bool _atu;
        private bool _atuPresent;
        private bool _atuEnabled;
        private bool _atuBypass;
        private bool _atuUsingMemory;
        private bool _atuMemoriesEnabled;
        private bool _atuResultSuccess;
        private bool _atuResultFail;
        private bool _atuResultAbort;
        /// <summary>
        /// Starts in standby, so the UpdateATUStatus call in the Radio setter gives the ATU flags a
        /// defined all-off baseline before the radio reports any status.
        /// </summary>
        private ATUTuneStatus _atuTuneStatus = ATUTuneStatus.ATR_STATE_STANDBY;
        private bool _mox;
        private bool _txRawIQEnabled;
        private bool _txMonAvailable;
        private bool _txInhibit;
        private bool _txAllowed;
        /// <summary>
        /// Starts true, matching the initial state the view shows before the radio reports SyncCWX.
        /// </summary>
        private bool _syncCWX = true;
        /// <summary>
        /// Meter packet counters are copied from the radio without raising notifications. Readers
        /// get them through MeterPacketTotalCount and MeterPacketErrorCount.
        /// </summary>
        private int _meterPacketTotalCount;
        private int _meterPacketErrorCount;
        private bool _met_in_rx;
        private int _cwPitch;
        private int _cwSpeed;
        private int _cwDelay;
        private bool _cwBreakIn;
        private bool _cwSidetone;
        private bool _cwIambic;
        private bool _cwIambicModeA;
        private bool _cwIambicModeB;
        private bool _cwu;
        private bool _cwl;
        private bool _cwSwapPaddles;
        private bool _apfMode;
        private double _apfQFactor;
        private double _apfGain;
        private int _lineoutGain;
        private bool _lineoutMute;
        private Visibility _lineoutAudioControlsVisibility;
        private int _headphoneGain;
        private bool _headphoneMute;
        private float _forwardPower;
        private double _forwardPowerMeterWidth;
        private float _reflectedPower;
        private float _swr;
        private double _swrMeterWidth;
        private float _paTemp;
        private float _mic;
        private float _micPeak;
        /// <summary>
        /// The mic PC values start at -40 instead of 0. Only their own setters change them, and
        /// those setters round to 0.1.
        /// </summary>
        private float _micPC = -40;
        private float _micPCPeak = -40;
        private float _compPeak;
        private float _hwAlc;
        private System.Windows.Media.SolidColorBrush _rectFill;
        /// <summary>
        /// One-shot timer started by UpdateHWAlcMeterState when the ALC meter stays in HOLD with a
        /// non-negative reading. Its callback, Timer_Elapsed, returns the state machine to IDLE
        /// after 5000 ms.
        /// </summary>
        private System.Threading.Timer hw_alc_timer;
        /// <summary>
        /// Starts true until the radio reports ShowTxInWaterfall.
        /// </summary>
        private bool _showTxInWaterfall = true;
        private Thickness _micMeterPeakMargin;
        private double _micMeterWidth;
        private double _compMeterWidth;
        private double _hwAlcMeterWidth;
        private bool _micBias;
        private bool _micBoost;
        private bool _hwalcEnabled;
        private string _txMode;
        /// <summary>
        /// An opacity of 1 draws the EQ/compander controls fully. EqCompEnable switches the value
        /// between 1 and 0.6, and DEXPOpacity follows DEXPEnabled the same way.
        /// </summary>
        private double _eqCompOpacity = 1;
        private double _dexpOpacity = 1;
        private bool _eqCompEnable = true;
        private bool _companderOn;
        private bool _dexpEnabled;
        private int _companderLevel;
        /// <summary>
        /// State of the hardware ALC meter display: IDLE hides the bar, ACTIVE shows live readings,
        /// and HOLD keeps the bar visible until the 5 s timer expires.
        /// </summary>
        private HWAlcState hw_alc_state = HWAlcState.IDLE;
        private TXViewVisualState _txViewVisualState;
        private TXViewVisualStateMeter _txViewVisualStateMeter;
        private ObservableCollection<string> _micInputList = new ObservableCollection<string>();
        private string _profileMicSelection;
        private string _profileCWSelection;
        private ObservableCollection<string> _profileMicList = new ObservableCollection<string>();
        private ObservableCollection<string> _profileTXList = new ObservableCollection<string>();
        /// <summary>
        /// Filled by _generateProfileTXManagerList with the TX profile names that contain no "*".
        /// </summary>
        public ObservableCollection<string> _profileManagerTXList = new ObservableCollection<string>();
        private string _profileTXSelection;
        private ObservableCollection<string> _mainProfilesMenuList = new ObservableCollection<string>();
        private ObservableCollection<string> _profileGlobalList = new ObservableCollection<string>();
        private string _profileGlobalSelection;
        private ObservableCollection<string> _profileDisplayList = new ObservableCollection<string>();
        private string _profileDisplaySelection;
        private bool _accOn;
        private bool _daxOn;
        private string _databaseExportException;
        private bool _databaseExportComplete;
        private bool _databaseImportComplete;
        /// <summary>
        /// The import and export buttons start enabled, with their idle captions. The
        /// DatabaseImportComplete and DatabaseExportComplete setters switch them between their idle
        /// and busy captions.
        /// </summary>
        private bool _databaseImportButtonEnabled = true;
        private string _databaseImportButtonContent = "Import";
        private bool _databaseExportButtonEnabled = true;
        private string _databaseExportButtonContent = "Export";
        private bool _accEnabled = true;
        private bool _simpleVOXEnable;
        private int _simpleVOXLevel;
        private int _simpleVOXDelay;
        private bool _speechProcessorEnable;
        private uint _speechProcessorLevel;
        private bool _flexControlEnable = true;
        private string _regionCode;
        private int _amCarrierLevel;
        /// <summary>
        /// TX controls start hidden. Only the TXVisibility setter changes this value, although the
        /// Model setter re-announces it.
        /// </summary>
        private Visibility _txVisibility = Visibility.Hidden;
        private bool _binauralRX;
        private bool _startOffsetEnabled = true;
        private int _freqErrorPPB;
        private Visibility _freqErrorPPBVisibility;
        private double _calFreq;
        private bool _tnfEnabled;
        private bool _fullDuplexEnabled;
        private bool _gpsInstalled;
        private Visibility _gpsInstalledVisibility = Visibility.Hidden;
        /// <summary>
        /// The literal "Not Present" is compared by the GPSInstalled and GPSStatus setters to
        /// decide whether the GPS panel or the frequency-error control is shown.
        /// </summary>
        private string _gpsStatus = "Not Present";
        private string _gpsLatitude;
        private string _gpsLongitude;
        private string _gpsGrid;
        private string _gpsAltitude;
        private string _gpsSatellitesTracked;
        private string _gpsSatellitesVisible;
        private string _gpsSpeed;
        private string _gpsFreqError;
        private string _gpsUtcTime;
        private string _timeStr;
        private string _dateStr;
        private bool _shouldConnect;
        private string _radioLicenseId;
        private string _maxLicensedVersion;
        private bool _isWanConnectedInDiscovery;
        private bool _isInternetConnected;
        private bool _hasUnknownRadioLicense;
        private string _frontPanelMacAddress;
        #endregion

        #region Constructor

        /// <summary>
        /// Parameterless construction leaves Radio unset. Only the TX request modes are prepared,
        /// so with all flags false both the RCA mode and the ACC mode start as the "Disabled"
        /// entry.
        /// </summary>
        public RadioViewModel()
        {
            InitTXReqModeList();
        }

        /// <summary>
        /// InitTXReqModeList runs before Radio is assigned, so the RCA and ACC modes already point
        /// into the list when the setter copies the rest of the state. MaxLicensedVersion,
        /// HasUnknownRadioLicense and RadioLicenseId are also written by the Radio setter, so those
        /// assignments here repeat the same radio values.
        /// </summary>
        public RadioViewModel(Radio r)
        {
            InitTXReqModeList();
            Radio = r;
            // IsWan is read only here. The ports and the port-forward flag can be refreshed later
            // by SyncWanNetworkSettingsWithRadio, and the ports also by radio property events.
            IsWan = r.IsWan;
            PublicTlsPort = r.PublicTlsPort;
            PublicUdpPort = r.PublicUdpPort;
            IsPortForwardOn = r.IsPortForwardOn;
            MaxLicensedVersion = r.MaxLicensedVersion;
            HasUnknownRadioLicense = r.HasUnknownRadioLicense;
            RadioLicenseId = r.RadioLicenseId;

            // Any add to or removal from GuiClients can change which of the three
            // BindingErrorMessage texts applies. This handler is hooked only by this constructor,
            // not by the parameterless one.
            GuiClients.CollectionChanged += GuiClientsChanged;
        }

        /// <summary>
        /// Re-announces BindingErrorMessage on every GuiClients change so the view re-reads the
        /// computed text.
        /// </summary>
        private void GuiClientsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            RaisePropertyChanged("BindingErrorMessage");
        }

        /// <summary>
        /// Rebuilds the three fixed modes in the order UpdateTXReqMode indexes them: disabled
        /// first, then the two enabled variants that differ in polarity. It then maps the current
        /// flags onto them.
        /// </summary>
        private void InitTXReqModeList()
        {
            _txreqModeList.Clear();
            _txreqModeList.Add(new TXReqMode("Disabled", false, false));
            _txreqModeList.Add(new TXReqMode("Active Low", true, false));
            _txreqModeList.Add(new TXReqMode("Active High", true, true));
            UpdateTXReqMode();
        }

        /// <summary>
        /// Maps each connector's enabled and polarity flags onto one list entry. Disabled wins
        /// whatever the polarity; otherwise polarity false picks entry 1 and polarity true picks
        /// entry 2. For example, RCA enabled with polarity true gives _txreqModeList[2]. Only the
        /// fields are written, so callers must announce TXReqRCAMode or TXReqACCMode themselves.
        /// </summary>
        private void UpdateTXReqMode()
        {
            if (!_txreqRCAEnabled)
            {
                _txreqRCAMode = _txreqModeList[0];
            }
            else if (!_txreqRCAPolarity)
            {
                _txreqRCAMode = _txreqModeList[1];
            }
            else
            {
                _txreqRCAMode = _txreqModeList[2];
            }

            if (!_txreqACCEnabled)
            {
                _txreqACCMode = _txreqModeList[0];
            }
            else if (!_txreqACCPolarity)
            {
                _txreqACCMode = _txreqModeList[1];
            }
            else
            {
                _txreqACCMode = _txreqModeList[2];
            }
        }

        #endregion

        #region Radio Properties

        /// <summary>
        /// Attaching and detaching both happen here. A non-null value subscribes all handlers,
        /// seeds GuiClients and copies the radio's current state, so the view is filled before any
        /// event arrives. Null unsubscribes from the current radio and clears the reference.
        /// </summary>
        public Radio Radio
        {
            get => _radio;
            set
            {
                if (value != null)
                {
                    _radio = value;
                    _radio.PropertyChanged += Radio_PropertyChanged;
                    _radio.ForwardPowerDataReady += ForwardPower_DataReady;
                    _radio.ReflectedPowerDataReady += ReflectedPower_DataReady;
                    _radio.SWRDataReady += SWR_DataReady;
                    _radio.PATempDataReady += PATemp_DataReady;
                    _radio.MicDataReady += MIC_DataReady;
                    _radio.MicPeakDataReady += MICPeak_DataReady;
                    _radio.CompPeakDataReady += COMPPeak_DataReady;
                    _radio.HWAlcDataReady += HWAlc_DataReady;

                    _radio.GUIClientAdded += _radio_GUIClientAdded;
                    _radio.GUIClientRemoved += _radio_GUIClientRemoved;
                    _radio.GUIClientUpdated += _radio_GUIClientUpdated;

                    ImmutableList<GUIClient> guiClients;
                    // The radio's client list is copied into an immutable snapshot while its lock
                    // is held, so the loop below does not enumerate a list that FlexLib may change
                    // at the same time.
                    lock (_radio.GuiClientsLockObj)
                    {
                        guiClients = _radio.GuiClients.ToImmutableList();
                    }

                    foreach (var guiClient in guiClients)
                    {
                        // Each add is posted to the dispatcher and not awaited, which keeps the
                        // setter synchronous. SafeFireAndForget handles exceptions from the task
                        // instead of leaving them unobserved.
                        AddGuiClientAndUpdateLastUsedPlaceHolderIfNeeded(guiClient).SafeFireAndForget();
                    }

                    // Applies the current _atuTuneStatus so the ATU flags and tooltips have values
                    // before the first ATUTuneStatus event.
                    UpdateATUStatus(_atuTuneStatus);
                    IP = _radio.IP;
                    BranchName = _radio.BranchName;
                    Model = _radio.Model;
                    // Several values are written straight to fields with an explicit notification.
                    // The Nickname and Callsign setters would send the value back to the radio,
                    // and Serial, ConnectedState and Status have no setter.
                    _serial = _radio.Serial;
                    RaisePropertyChanged("Serial");
                    _connectedState = _radio.ConnectedState;
                    RaisePropertyChanged("ConnectedState");
                    UpdateVersion(_radio.Version);
                    _nickname = _radio.Nickname;
                    RaisePropertyChanged("Nickname");
                    _callsign = _radio.Callsign;
                    RaisePropertyChanged("Callsign");
                    _status = _radio.Status;
                    RaisePropertyChanged("Status");
                    _inUseIPsCsv = _radio.GuiClientIPs;
                    RaisePropertyChanged("InUseIPsCsv");
                    _inUseHostsCsv = _radio.GuiClientHosts;
                    RaisePropertyChanged("InUseHostsCsv");
                    _maxLicensedVersion = _radio.MaxLicensedVersion;
                    RaisePropertyChanged("MaxLicensedVersion");
                    // Derives IsWanConnectedInDiscovery from the discovery protocol version, which
                    // the DiscoveryProtocolVersion event keeps current afterwards.
                    UpdateDiscoveryHasWanConnected(_radio.DiscoveryProtocolVersion);
                    IsInternetConnected = _radio.IsInternetConnected;
                    _hasUnknownRadioLicense = _radio.HasUnknownRadioLicense;
                    RaisePropertyChanged("HasUnknownRadioLicense");
                    _radioLicenseId = _radio.RadioLicenseId;
                    RaisePropertyChanged("RadioLicenseId");
                    // UpdateConnectInfo reads _connectedState, _hasUnknownRadioLicense and
                    // _version, and UpdateDisplayName reads _nickname and _serial. All of them are
                    // set above, so these two calls come last.
                    UpdateConnectInfo();
                    UpdateDisplayName();
                    UpdateVisibility = Visibility.Collapsed;
                }
                else
                {
                    // Detaching does something only when a radio is attached. It removes the same
                    // handlers that attaching added, so no further radio event reaches this
                    // object. GuiClients and SelectedGuiClient keep their contents.
                    if (_radio != null)
                    {
                        _radio.PropertyChanged -= Radio_PropertyChanged;
                        _radio.ForwardPowerDataReady -= ForwardPower_DataReady;
                        _radio.ReflectedPowerDataReady -= ReflectedPower_DataReady;
                        _radio.SWRDataReady -= SWR_DataReady;
                        _radio.PATempDataReady -= PATemp_DataReady;
                        _radio.MicDataReady -= MIC_DataReady;
                        _radio.MicPeakDataReady -= MICPeak_DataReady;
                        _radio.CompPeakDataReady -= COMPPeak_DataReady;
                        _radio.HWAlcDataReady -= HWAlc_DataReady;

                        _radio.GUIClientAdded -= _radio_GUIClientAdded;
                        _radio.GUIClientUpdated -= _radio_GUIClientUpdated;
                        _radio.GUIClientRemoved -= _radio_GUIClientRemoved;

                        _radio = null;
                    }
                }
            }
        }

        /// <summary>
        /// Picks one of three messages. A selected but unavailable station is named first.
        /// Otherwise, if every listed client is unavailable, the no-stations text is shown;
        /// otherwise the generic prompt. All() returns true for an empty list, so with no clients
        /// at all the second message appears.
        /// </summary>
        public string BindingErrorMessage
        {
            get
            {
                if (SelectedGuiClient?.IsAvailable == false)
                {
                    return $"Station {SelectedGuiClient.Station} is not connected. Start {SelectedGuiClient.Station} or " +
                        $"choose another station from the list.";
                }
                else if (GuiClients?.All(station => station.IsAvailable == false) == true)
                {
                    return "No stations are online. Start a client and then choose a station from the list.";
                }
                else
                {
                    return "No station is connected, please choose a station from the list.";
                }

            }
        }

        private GUIClient _lastBoundGuiClient;
        // Place holder for the last GUI Client to which the radio is bounded which is not available anymore 
        // but should still be displayed.
        public GUIClient LastBoundGuiClient
        {
            // Setting a new non-null client appends it to GuiClients and selects it, which binds
            // the radio to its ClientID through SelectedGuiClient. Setting null only clears the
            // field and leaves the list and the selection alone. A repeated value is ignored, so
            // the same placeholder is never added twice.
            get => _lastBoundGuiClient;
            set
            {
                if (_lastBoundGuiClient == value)
                {
                    return;
                }

                _lastBoundGuiClient = value;
                if (_lastBoundGuiClient == null)
                {
                    return;
                }

                GuiClients?.Add(_lastBoundGuiClient);
                SelectedGuiClient = _lastBoundGuiClient;
            }
        }

        private GUIClient _selectedGuiClient;
        /// <summary>
        /// Selecting a client binds the radio to that client's ClientID. With no radio attached,
        /// the field still changes but the setter returns before raising any notification. Setting
        /// null leaves the radio's binding as it was and only refreshes SelectedGuiClient and
        /// BindingErrorMessage.
        /// </summary>
        public GUIClient SelectedGuiClient
        {
            get => _selectedGuiClient;
            set
            {
                if (_selectedGuiClient == value)
                {
                    return;
                }
                _selectedGuiClient = value;
                if (_selectedGuiClient != null)
                {
                    if (_radio == null)
                    {
                        return;
                    }
                    _radio.BoundClientID = _selectedGuiClient.ClientID;
                }

                RaisePropertyChanged(nameof(SelectedGuiClient));
                RaisePropertyChanged(nameof(BindingErrorMessage));
            }
        }

        /// <summary>
        /// The async void handler for radio events. It forwards to the same add routine the Radio
        /// setter uses for clients that already exist.
        /// </summary>
        private async void _radio_GUIClientAdded(GUIClient newGuiClient)
        {
            await AddGuiClientAndUpdateLastUsedPlaceHolderIfNeeded(newGuiClient);
        }

        /// <summary>
        /// Adds on the UI dispatcher because GuiClients and SelectedGuiClient are bound to the
        /// view. If the selected client has the same ClientID as the new one, such as a placeholder
        /// left by _radio_GUIClientRemoved, the selection moves to the new object and the old one
        /// is removed. Example: with a placeholder for ClientID "A" selected, a new client "A" is
        /// added, becomes SelectedGuiClient, and the placeholder leaves the list.
        /// </summary>
        private async Task AddGuiClientAndUpdateLastUsedPlaceHolderIfNeeded(GUIClient newGuiClient)
        {
            var application = Application.Current;
            // Without a running WPF Application there is no dispatcher to post to, so the client
            // is not added.
            if (application == null)
            {
                return;
            }
            await application.Dispatcher.InvokeAsync(() =>
            {
                if (newGuiClient == null)
                {
                    return;
                }

                // The new client is added before the selection logic runs, so it is already in the
                // list when it becomes the selection.
                GuiClients?.Add(newGuiClient);

                if (SelectedGuiClient == null)
                {
                    return;
                }

                if (SelectedGuiClient?.ClientID != newGuiClient.ClientID)
                {
                    return;
                }

                // Selecting first and removing second means the selection never refers to an item
                // that has already left GuiClients.
                var oldSelectedGuiClient = SelectedGuiClient;
                SelectedGuiClient = newGuiClient;
                GuiClients?.Remove(oldSelectedGuiClient);
            });
        }

        /// <summary>
        /// On the dispatcher, a live selected client with the same ClientHandle gets its
        /// notifications re-raised so the view reads the new field values. Then an unavailable
        /// entry with the same ClientID is retired: if it is selected, the selection moves to the
        /// updated client before removal, otherwise it is simply removed. Only the first such entry
        /// is handled per update.
        /// </summary>
        private async void _radio_GUIClientUpdated(GUIClient updatedGuiClient)
        {
            var application = Application.Current;
            if (application == null)
            {
                return;
            }
            await application.Dispatcher.InvokeAsync(() =>
            {
                if (updatedGuiClient == null)
                {
                    return;
                }

                if (SelectedGuiClient is { IsAvailable: true } && SelectedGuiClient.ClientHandle == updatedGuiClient.ClientHandle)
                {
                    RaisePropertyChanged(nameof(SelectedGuiClient));
                    RaisePropertyChanged(nameof(BindingErrorMessage));
                }

                // A stale entry is found by ClientID and IsAvailable == false. ClientHandle is not
                // used here because it can differ between the old entry and the new one.
                var lastUsedPlaceHolder =
                    GuiClients?.FirstOrDefault(c => c.IsAvailable == false && c.ClientID == updatedGuiClient.ClientID);

                if (lastUsedPlaceHolder == null)
                {
                    return;
                }

                if (SelectedGuiClient == lastUsedPlaceHolder)
                {
                    var oldSelectedGuiClient = SelectedGuiClient;
                    SelectedGuiClient = updatedGuiClient;
                    GuiClients?.Remove(oldSelectedGuiClient);
                }
                else
                {
                    GuiClients?.Remove(lastUsedPlaceHolder);
                }
            });
        }

        /// <summary>
        /// If the removed client is the selected one and is still flagged available, a placeholder
        /// copy is added and selected so the station stays visible in the list. The removed object
        /// is then taken out of GuiClients in every case. A selected client with an empty or null
        /// ClientID never gets a placeholder.
        /// </summary>
        private async void _radio_GUIClientRemoved(GUIClient removedGuiClient)
        {
            var application = Application.Current;
            if (application == null)
            {
                return;
            }
            await application.Dispatcher.InvokeAsync(() =>
            {
                if (removedGuiClient == null)
                {
                    return;
                }

                // The field is read once into a local, so both ClientID checks compare against the
                // same selected client.
                var selectedGuiClient = _selectedGuiClient;

                if (!string.IsNullOrEmpty(selectedGuiClient?.ClientID))
                {
                    if (removedGuiClient?.ClientID == selectedGuiClient?.ClientID)
                    {
                        // this code will happen if the client is still open.  In that case we want to put a placeholder GUI Client
                        // in the list that either connects to a nicer looking combo bax.
                        if (removedGuiClient?.IsAvailable ?? false)
                        {
                            // The copy keeps the ClientID, Program and Station of the removed
                            // client. That ClientID is what _radio_GUIClientUpdated and the add
                            // routine match later, when they swap the placeholder for the
                            // returning live client.
                            var lastUsedPlaceHolder = new GUIClient(0, removedGuiClient.ClientID, removedGuiClient.Program, removedGuiClient.Station, false, false);
                            GuiClients?.Add(lastUsedPlaceHolder);
                            SelectedGuiClient = lastUsedPlaceHolder;
                        }
                    }
                }

                // Removal comes after the placeholder is selected, so the selection moves to an
                // item that is in the list before the old one leaves it.
                GuiClients?.Remove(removedGuiClient);
            });
        }

        public bool IsPortForwardOn
        {
            // Has no equality check, so every assignment notifies, including assignments that
            // repeat the radio's current value.
            get => _isPortForwardOn;
            set
            {
                _isPortForwardOn = value;
                RaisePropertyChanged("IsPortForwardOn");
            }
        }

        private bool _isPortForwardOn;

        /// <summary>
        /// Written by the constructor, by SyncWanNetworkSettingsWithRadio and by the PublicTlsPort
        /// radio event. It is not sent to the radio from here.
        /// </summary>
        public int PublicTlsPort
        {
            get => _publicTlsPort;
            set
            {
                _publicTlsPort = value;
                RaisePropertyChanged("PublicTlsPort");
            }
        }

        private int _publicTlsPort;

        /// <summary>
        /// Written by the constructor, by SyncWanNetworkSettingsWithRadio and by the PublicUdpPort
        /// radio event, and only read from the radio.
        /// </summary>
        public int PublicUdpPort
        {
            get => _publicUdpPort;
            set
            {
                _publicUdpPort = value;
                RaisePropertyChanged("PublicUdpPort");
            }
        }

        private int _publicUdpPort;

        /// <summary>
        /// Kept locally even without a radio and forwarded only when one is attached. The Radio
        /// setter does not push it, so a radio attached later gets this value only on the next
        /// change.
        /// </summary>
        public bool LowBandwidthConnect
        {
            get => _lowBandwidthConnect;
            set
            {
                if (_lowBandwidthConnect == value)
                {
                    return;
                }
                _lowBandwidthConnect = value;

                if (_radio is { } radio)
                {
                    radio.LowBandwidthConnect = _lowBandwidthConnect;
                }

                RaisePropertyChanged("LowBandwidthConnect");
            }
        }


        private bool _lowBandwidthConnect;

        /// <summary>
        /// Pulls the three WAN port settings from the attached radio, refreshing the values the
        /// constructor copied. It does nothing when no radio is attached, and IsWan is not
        /// refreshed here.
        /// </summary>
        public void SyncWanNetworkSettingsWithRadio()
        {
            if (!(_radio is { } r))
            {
                return;
            }

            IsPortForwardOn = r.IsPortForwardOn;
            PublicTlsPort = r.PublicTlsPort;
            PublicUdpPort = r.PublicUdpPort;
        }

        public NetworkQuality RemoteNetworkQuality => _remoteNetworkQuality;

        /// <summary>
        /// Written by UpdateRemoteNetworkBars. Repeated values are ignored so the label does not
        /// flicker on identical quality reports.
        /// </summary>
        public string NetworkQualityString
        {
            get => _networkQualityString;
            set
            {
                if (_networkQualityString == value)
                {
                    return;
                }

                _networkQualityString = value;
                RaisePropertyChanged(nameof(NetworkQualityString));
            }
        }

        public int NetworkPing => _networkPing;

        public string NetworkPingString => _networkPingString;

        public int NetworkPingMax => _networkPingMax;

        private const int NUMBER_OF_NETWORK_BARS = 5;

        /// <summary>
        /// Normally the NetworkPing event and ResetNetworkPingMax write the field directly. This
        /// internal setter lets other code in the assembly replace the text with a change check.
        /// </summary>
        public string NetworkPingMaxString
        {
            get => _networkPingMaxString;
            internal set
            {
                if (_networkPingMaxString == value)
                {
                    return;
                }

                _networkPingMaxString = value;
                RaisePropertyChanged(nameof(NetworkPingMaxString));
            }
        }

        /// <summary>
        /// Restarts tracking from the current ping instead of from zero, so the maximum never shows
        /// less than the live value. Example: ping 35 with a maximum of 120 leaves a maximum of 35,
        /// shown as "35". A current ping of 0 shows "&lt; 1".
        /// </summary>
        public void ResetNetworkPingMax()
        {
            _networkPingMax = _networkPing;
            if (_networkPingMax == 0)
            {
                _networkPingMaxString = "< 1";
            }
            else
            {
                _networkPingMaxString = _networkPingMax.ToString();
            }
            RaisePropertyChanged("NetworkPingMaxString");
        }

        /// <summary>
        /// Clears the radio's counters and the local copies; the Connected event calls it so each
        /// connection starts from zero. It requires an attached radio, because _radio is
        /// dereferenced directly.
        /// </summary>
        public void ResetMeterNetworkStatistics()
        {
            _radio.ResetMeterPacketStatistics();
            MeterPacketErrorCount = 0;
            MeterPacketTotalCount = 0;
        }

        public string LatencyString
        {
            get { return _latencyString; }
            set
            {
                if (_latencyString == value)
                {
                    return;
                }

                _latencyString = value;
                RaisePropertyChanged(nameof(LatencyString));
            }
        }

        /// <summary>
        /// Lazily filled with five blank colors. The view binds to this one collection, which
        /// RenderRemoteNetworkBars later edits slot by slot.
        /// </summary>
        public ObservableCollection<Color> NetworkBarColors
        {
            get
            {
                if (_networkBarColors == null)
                {
                    _networkBarColors = new ObservableCollection<Color>();
                    for (int i = 0; i < NUMBER_OF_NETWORK_BARS; i++)
                        _networkBarColors.Add(NETWORK_BAR_BLANK_COLOR);
                }
                return _networkBarColors;
            }
        }

        /// <summary>
        /// Maps quality to lit bars and color: Excellent 5 green, VeryGood 4 green, Good 3 yellow,
        /// Fair 2 yellow, Poor 1 red. Off paints all five blank. Example: Good turns bars 0–2
        /// yellow and leaves bars 3–4 blank. A value not listed leaves both the bars and the text
        /// unchanged.
        /// </summary>
        private void UpdateRemoteNetworkBars()
        {
            switch (_remoteNetworkQuality)
            {
                case NetworkQuality.Off:
                    RenderRemoteNetworkBars(5, NETWORK_BAR_BLANK_COLOR);
                    NetworkQualityString = "Off";
                    break;
                case NetworkQuality.Excellent:
                    NetworkQualityString = "Excellent";
                    RenderRemoteNetworkBars(5, NETWORK_BAR_EXCELLENT_COLOR);
                    break;
                case NetworkQuality.VeryGood:
                    NetworkQualityString = "Very Good";
                    RenderRemoteNetworkBars(4, NETWORK_BAR_VERY_GOOD_COLOR);
                    break;
                case NetworkQuality.Good:
                    NetworkQualityString = "Good";
                    RenderRemoteNetworkBars(3, NETWORK_BAR_GOOD_COLOR);
                    break;
                case NetworkQuality.Fair:
                    NetworkQualityString = "Fair";
                    RenderRemoteNetworkBars(2, NETWORK_BAR_FAIR_COLOR);
                    break;
                case NetworkQuality.Poor:
                    NetworkQualityString = "Poor";
                    RenderRemoteNetworkBars(1, NETWORK_BAR_POOR_COLOR);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes each of the five slots by index instead of replacing the collection, so the bound
        /// view gets one replace notification per bar. It repeats the lazy creation from
        /// NetworkBarColors in case the getter has not run yet.
        /// </summary>
        private void RenderRemoteNetworkBars(int number_of_bars_to_color, Color color_of_bars)
        {
            if (_networkBarColors == null)
            {
                _networkBarColors = new ObservableCollection<System.Windows.Media.Color>();
                for (int i = 0; i < NUMBER_OF_NETWORK_BARS; i++)
                    _networkBarColors.Add(NETWORK_BAR_BLANK_COLOR);
            }

            // Bars below the count take the given color and the rest go blank. Example: a count of
            // 2 gives color, color, blank, blank, blank.
            for (int i = 0; i < NUMBER_OF_NETWORK_BARS; i++)
            {
                if (i < number_of_bars_to_color)
                {
                    _networkBarColors[i] = color_of_bars;
                }
                else
                {
                    _networkBarColors[i] = NETWORK_BAR_BLANK_COLOR;
                }
            }
        }

        /// <summary>
        /// Stations known to the radio plus any placeholder entry. The client handlers change it
        /// only on the dispatcher, and the Radio setter adds its initial entries the same way.
        /// </summary>
        public SafeObservableCollection<GUIClient> GuiClients { get; } = new SafeObservableCollection<GUIClient>();
        #endregion

        #region Meter DataReady Event Handlers

        /// <summary>
        /// Meter handlers drop NaN samples. NaN never compares equal, so the setters' change checks
        /// would treat every NaN as new, and the rounding and width arithmetic would carry NaN into
        /// the meter widths.
        /// </summary>
        private void ForwardPower_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            ForwardPower = data;
        }

        private void ReflectedPower_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            ReflectedPower = data;
        }

        private void SWR_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            SWR = data;
        }

        private void PATemp_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            PATemp = data;
        }

        private void MIC_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            Mic = data;
        }

        private void MICPeak_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            MicPeak = data;
        }

        private void COMPPeak_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            CompPeak = data;
        }

        /// <summary>
        /// Hardware ALC samples drive both the meter width and the IDLE/ACTIVE/HOLD state machine
        /// through the HWAlc setter.
        /// </summary>
        private void HWAlc_DataReady(float data)
        {
            if (float.IsNaN(data)) return;
            HWAlc = data;
        }
        #endregion
        #region Radio PropertyChanged Methods
        /// <summary>
        /// Dispatches on the property name the radio reports. Most cases copy the radio value into
        /// the backing field and announce it directly, so the change is not sent back to the radio
        /// by a setter. Cases that assign a property do so to reuse that setter's derived updates:
        /// interlock strings, ATU flags, GPS visibility, and the slice and panadapter flags. Names
        /// not listed are ignored.
        /// </summary>
        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The radio is read into a local once, so every case uses the same instance even if
            // Radio is set to null while the handler runs.
            if (!(_radio is { } r))
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "ACCOn":
                    _accOn = r.ACCOn;
                    RaisePropertyChanged("ACCOn");
                    break;
                case "AMCarrierLevel":
                    _amCarrierLevel = r.AMCarrierLevel;
                    RaisePropertyChanged("AMCarrierLevel");
                    break;
                case "APFGain":
                    _apfGain = r.APFGain;
                    RaisePropertyChanged("APFGain");
                    break;
                case "APFMode":
                    _apfMode = r.APFMode;
                    RaisePropertyChanged("APFMode");
                    break;
                case "APFQFactor":
                    _apfQFactor = r.APFQFactor;
                    RaisePropertyChanged("APFQFactor");
                    break;
                // ATU presence and enablement change which ATU tooltip applies, so the tooltips
                // are rebuilt before the flag is announced.
                case "ATUPresent":
                    _atuPresent = r.ATUPresent;
                    UpdateTXTooltips();
                    RaisePropertyChanged("ATUPresent");
                    break;
                case "ATUEnabled":
                    _atuEnabled = r.ATUEnabled;
                    UpdateTXTooltips();
                    RaisePropertyChanged("ATUEnabled");
                    break;
                case "ATUMemoriesEnabled":
                    _atuMemoriesEnabled = r.ATUMemoriesEnabled;
                    RaisePropertyChanged("ATUMemoriesEnabled");
                    break;
                case "ATUUsingMemory":
                    _atuUsingMemory = r.ATUUsingMemory;
                    RaisePropertyChanged("ATUUsingMemory");
                    break;
                case "ATUTuneStatus":
                    // Goes through the setter, which raises its own notification and runs
                    // UpdateATUStatus to set the ATU, bypass and result flags.
                    ATUTuneStatus = r.ATUTuneStatus;
                    break;
                case "CalFreq":
                    CalFreq = r.CalFreq;
                    RaisePropertyChanged("CalFreq");
                    break;
                case "Callsign":
                    _callsign = r.Callsign;
                    RaisePropertyChanged("Callsign");
                    break;
                case "CompanderLevel":
                    _companderLevel = r.CompanderLevel;
                    RaisePropertyChanged("CompanderLevel");
                    break;
                case "CompanderOn":
                    _companderOn = r.CompanderOn;
                    RaisePropertyChanged("CompanderOn");
                    break;
                // A change in connection also zeroes the meter packet counters, on the radio and
                // here.
                case "Connected":
                    _connected = r.Connected;
                    ResetMeterNetworkStatistics();
                    RaisePropertyChanged("Connected");
                    break;
                // A new connection state changes what the connect button offers, so
                // UpdateConnectInfo runs after the raw value is stored and announced.
                case "ConnectedState":
                    _connectedState = r.ConnectedState;
                    RaisePropertyChanged("ConnectedState");
                    UpdateConnectInfo();
                    break;
                case "CWBreakIn":
                    _cwBreakIn = r.CWBreakIn;
                    RaisePropertyChanged("CWBreakIn");
                    break;
                case "CWDelay":
                    _cwDelay = r.CWDelay;
                    RaisePropertyChanged("CWDelay");
                    break;
                case "CWIambic":
                    _cwIambic = r.CWIambic;
                    RaisePropertyChanged("CWIambic");
                    break;
                case "CWIambicModeA":
                    _cwIambicModeA = r.CWIambicModeA;
                    // Iambic A and B are kept as complements. Whichever one the radio reports, the
                    // other field is set to its inverse, and both are announced without writing
                    // back to the radio.
                    _cwIambicModeB = !_cwIambicModeA;
                    RaisePropertyChanged("CWIambicModeA");
                    RaisePropertyChanged("CWIambicModeB");
                    break;
                case "CWIambicModeB":
                    _cwIambicModeB = r.CWIambicModeB;
                    _cwIambicModeA = !_cwIambicModeB;
                    RaisePropertyChanged("CWIambicModeB");
                    RaisePropertyChanged("CWIambicModeA");
                    break;
                // The radio exposes only one CWL_Enabled flag. CWU is derived as its inverse, so
                // both CW sideband properties are announced.
                case "CWL_Enabled":
                    _cwl = r.CWL_Enabled;
                    _cwu = !_cwl;
                    RaisePropertyChanged("CWL");
                    RaisePropertyChanged("CWU");
                    break;
                case "CWPitch":
                    _cwPitch = r.CWPitch;
                    RaisePropertyChanged("CWPitch");
                    break;
                case "CWSidetone":
                    _cwSidetone = r.CWSidetone;
                    RaisePropertyChanged("CWSidetone");
                    break;
                case "CWSpeed":
                    _cwSpeed = r.CWSpeed;
                    RaisePropertyChanged("CWSpeed");
                    break;
                case "CWSwapPaddles":
                    _cwSwapPaddles = r.CWSwapPaddles;
                    RaisePropertyChanged("CWSwapPaddles");
                    break;
                case "DatabaseExportException":
                    _databaseExportException = r.DatabaseExportException;
                    RaisePropertyChanged("DatabaseExportException");
                    break;
                case "DatabaseExportComplete":
                    // The export and import flags go through their setters, which switch the
                    // button's enabled state and caption.
                    DatabaseExportComplete = r.DatabaseExportComplete;
                    break;
                case "DatabaseImportComplete":
                    DatabaseImportComplete = r.DatabaseImportComplete;
                    break;
                case "DAXOn":
                    // Announces only a real change, unlike most cases, which announce every
                    // report.
                    if (_daxOn != r.DAXOn)
                    {
                        _daxOn = r.DAXOn;
                        RaisePropertyChanged("DAXOn");
                    }
                    break;
                // Uses nameof for the radio's property name. WAN-in-discovery is derived from the
                // version and announced by its own setter.
                case nameof(Radio.DiscoveryProtocolVersion):
                    UpdateDiscoveryHasWanConnected(r.DiscoveryProtocolVersion);
                    break;
                case "DelayTX":
                    _delayTX = r.DelayTX;
                    RaisePropertyChanged("DelayTX");
                    break;
                case "FreqErrorPPB":
                    FreqErrorPPB = r.FreqErrorPPB;
                    RaisePropertyChanged("FreqErrorPPB");
                    break;
                case "FullDuplexEnabled":
                    _fullDuplexEnabled = r.FullDuplexEnabled;
                    RaisePropertyChanged("FullDuplexEnabled");
                    break;
                case "GPSAltitude":
                    GPSAltitude = r.GPSAltitude;
                    break;
                case "GPSFreqError":
                    GPSFreqError = r.GPSFreqError;
                    break;
                case "GPSGrid":
                    GPSGrid = r.GPSGrid;
                    break;
                case "GPSInstalled":
                    // The GPS cases assign properties so the GPSInstalled and GPSStatus setters
                    // can switch between the GPS panel and the frequency-error control.
                    GPSInstalled = r.GPSInstalled;
                    break;
                case "GPSLatitude":
                    GPSLatitude = r.GPSLatitude;
                    break;
                case "GPSLongitude":
                    GPSLongitude = r.GPSLongitude;
                    break;
                case "GPSSatellitesTracked":
                    GPSSatellitesTracked = r.GPSSatellitesTracked;
                    break;
                case "GPSSatellitesVisible":
                    GPSSatellitesVisible = r.GPSSatellitesVisible;
                    break;
                case "GPSSpeed":
                    GPSSpeed = r.GPSSpeed;
                    break;
                case "GPSStatus":
                    GPSStatus = r.GPSStatus;
                    break;
                case "GPSUtcTime":
                    GPSUtcTime = r.GPSUtcTime;
                    break;
                // An unknown license overrides the normal connect text, so UpdateConnectInfo runs
                // after the flag changes.
                case nameof(Radio.HasUnknownRadioLicense):
                    HasUnknownRadioLicense = r.HasUnknownRadioLicense;
                    RaisePropertyChanged(nameof(HasUnknownRadioLicense));
                    UpdateConnectInfo();
                    break;
                case "HeadphoneGain":
                    _headphoneGain = r.HeadphoneGain;
                    RaisePropertyChanged("HeadphoneGain");
                    break;
                case "HeadphoneMute":
                    _headphoneMute = r.HeadphoneMute;
                    RaisePropertyChanged("HeadphoneMute");
                    break;
                // The field is written directly, so the state machine is not reset to IDLE as the
                // public setter does on disable with a radio attached. The meter view is then
                // recomputed from the current hw_alc_state.
                case "HWAlcEnabled":
                    _hwalcEnabled = r.HWAlcEnabled;
                    UpdateTXViewVisualStateMeter();
                    RaisePropertyChanged("HWAlcEnabled");
                    break;
                case "InterlockReason":
                    // Both interlock cases go through setters. Each one rebuilds the TX state, PTT
                    // and inhibit strings and the tooltips.
                    InterlockReason = r.InterlockReason;
                    break;
                case "InterlockState":
                    InterlockState = r.InterlockState;
                    break;
                case "InterlockTimeout":
                    // The radio reports milliseconds, and integer division truncates to whole
                    // minutes. For example, 90000 ms becomes 1 and 30000 ms becomes 0.
                    _interlockTimeout = r.InterlockTimeout / 60000;
                    RaisePropertyChanged("InterlockTimeout");
                    break;
                // The hosts field is written directly and UpdateConnectInfo runs every time. IPs
                // go through the private setter, which does the same only when the text changed.
                case nameof(Radio.GuiClientHosts):
                    _inUseHostsCsv = r.GuiClientHosts;
                    RaisePropertyChanged("InUseHostsCsv");
                    UpdateConnectInfo();
                    break;
                case "GuiClientIPs":
                    InUseIPsCsv = r.GuiClientIPs;
                    break;
                case "IP":
                    // The IP setter also rebuilds IPStr from the new address.
                    IP = r.IP;
                    break;
                case "LineoutGain":
                    _lineoutGain = r.LineoutGain;
                    RaisePropertyChanged("LineoutGain");
                    break;
                case "LineoutMute":
                    _lineoutMute = r.LineoutMute;
                    RaisePropertyChanged("LineoutMute");
                    break;
                case "MaxLicensedVersion":
                    _maxLicensedVersion = r.MaxLicensedVersion;
                    RaisePropertyChanged("MaxLicensedVersion");
                    break;
                case "MeterPacketTotalCount":
                    // The packet counters are stored without notification, and readers pull them
                    // when they need them.
                    _meterPacketTotalCount = r.MeterPacketTotalCount;
                    break;
                case "MeterPacketErrorCount":
                    _meterPacketErrorCount = r.MeterPacketErrorCount;
                    break;
                case "MetInRX":
                    _met_in_rx = r.MetInRX;
                    RaisePropertyChanged("MetInRX");
                    break;
                case "MicBias":
                    _micBias = r.MicBias;
                    RaisePropertyChanged("MicBias");
                    break;
                case "MicBoost":
                    _micBoost = r.MicBoost;
                    RaisePropertyChanged("MicBoost");
                    break;
                case "MicLevel":
                    _micLevel = r.MicLevel;
                    RaisePropertyChanged("MicLevel");
                    break;
                case "Model":
                    _model = r.Model;
                    RaisePropertyChanged("Model");
                    break;
                case "Mox":
                    _mox = r.Mox;
                    RaisePropertyChanged("Mox");
                    break;
                // Formats the ping for display: 0 as "< 1", above 9999 as ">9999", -1 as "--",
                // otherwise the number itself. The maximum only grows here; for example, pings of
                // 20, 80 and 40 leave a maximum of 80, shown as "80". Because -1 is below every
                // stored maximum, it never raises it.
                case "NetworkPing":
                    _networkPing = r.NetworkPing;
                    if (_networkPing == 0)
                    {
                        _networkPingString = "< 1";
                    }
                    else if (_networkPing > 9999)
                    {
                        _networkPingString = ">9999";
                    }
                    else if (_networkPing == -1)
                    {
                        _networkPingString = @"--";
                    }
                    else
                    {
                        _networkPingString = _networkPing.ToString();
                    }
                    if (_networkPing > _networkPingMax) _networkPingMax = _networkPing;
                    if (_networkPingMax == 0)
                    {
                        _networkPingMaxString = "< 1";
                    }
                    else if (_networkPingMax > 9999)
                    {
                        _networkPingMaxString = ">9999";
                    }
                    else
                    {
                        _networkPingMaxString = _networkPingMax.ToString();
                    }
                    // Built from the formatted ping, so with a 42 ms ping the text reads "Latency
                    // (RTT):  42 ms", with two spaces after the colon.
                    LatencyString = "Latency (RTT):  " + _networkPingString + " ms";
                    RaisePropertyChanged("NetworkPingString");
                    RaisePropertyChanged("NetworkPingMaxString");
                    break;
                case "Nickname":
                    _nickname = r.Nickname;
                    RaisePropertyChanged("Nickname");
                    // Nickname feeds DisplayName, so the display name is recomputed after every
                    // nickname report.
                    UpdateDisplayName();
                    break;
                case "PanadaptersRemaining":
                    // Goes through the setter so AllowNewPanadapter is derived from the remaining
                    // count.
                    PanadaptersRemaining = r.PanadaptersRemaining;
                    break;
                case "PTTSource":
                    // Goes through the setter, which re-applies the current InterlockState so the
                    // PTT text shows the new source.
                    PTTSource = r.PTTSource;
                    break;
                case "PublicUdpPort":
                    PublicUdpPort = r.PublicUdpPort;
                    break;
                case "PublicTlsPort":
                    PublicTlsPort = r.PublicTlsPort;
                    break;
                case nameof(Radio.RadioLicenseId):
                    _radioLicenseId = r.RadioLicenseId;
                    RaisePropertyChanged(nameof(RadioLicenseId));
                    break;
                case "RadioOptions":
                    _radioOptions = r.RadioOptions;
                    RaisePropertyChanged("RadioOptions");
                    break;
                case "RFPower":
                    _rfPower = r.RFPower;
                    RaisePropertyChanged("RFPower");
                    break;
                case "RegionCode":
                    RegionCode = r.RegionCode;
                    break;
                case "RemoteNetworkQuality":
                    // The quality is stored and the bars and label are repainted at once from the
                    // new level.
                    _remoteNetworkQuality = r.RemoteNetworkQuality;
                    UpdateRemoteNetworkBars();
                    break;
                case "RemoteOnEnabled":
                    _remoteOnEnabled = r.RemoteOnEnabled;
                    RaisePropertyChanged("RemoteOnEnabled");
                    break;
                case "Screensaver":
                    _screensaver = r.Screensaver;
                    RaisePropertyChanged("Screensaver");
                    break;
                case "Serial":
                    _serial = r.Serial;
                    RaisePropertyChanged("Serial");
                    break;
                case "ShowTxInWaterfall":
                    _showTxInWaterfall = r.ShowTxInWaterfall;
                    RaisePropertyChanged("ShowTxInWaterfall");
                    break;
                case "SlicesRemaining":
                    // Goes through the setter so AllowNewSlice follows the remaining count.
                    SlicesRemaining = r.SlicesRemaining;
                    break;
                case "SimpleVOXDelay":
                    _simpleVOXDelay = r.SimpleVOXDelay;
                    RaisePropertyChanged("SimpleVOXDelay");
                    break;
                case "SimpleVOXEnable":
                    _simpleVOXEnable = r.SimpleVOXEnable;
                    RaisePropertyChanged("SimpleVOXEnable");
                    break;
                case "SimpleVOXLevel":
                    _simpleVOXLevel = r.SimpleVOXLevel;
                    RaisePropertyChanged("SimpleVOXLevel");
                    break;
                case "BinauralRX":
                    _binauralRX = r.BinauralRX;
                    RaisePropertyChanged("BinauralRX");
                    break;
                case "SpeechProcessorEnable":
                    _speechProcessorEnable = r.SpeechProcessorEnable;
                    RaisePropertyChanged("SpeechProcessorEnable");
                    break;
                case "SpeechProcessorLevel":
                    _speechProcessorLevel = r.SpeechProcessorLevel;
                    RaisePropertyChanged("SpeechProcessorLevel");
                    break;
                case "StartOffsetEnabled":
                    StartOffsetEnabled = r.StartOffsetEnabled;
                    RaisePropertyChanged("StartOffsetEnabled");
                    break;
                case "Status":
                    _status = r.Status;
                    // A status change can change the connect text, so UpdateConnectInfo runs
                    // first.
                    UpdateConnectInfo();
                    RaisePropertyChanged("Status");
                    break;
                case "SubnetMask":
                    SubnetMask = r.SubnetMask;
                    RaisePropertyChanged("SubnetMask");
                    break;
                case "SyncCWX":
                    _syncCWX = r.SyncCWX;
                    RaisePropertyChanged("SyncCWX");
                    break;
                case "TNFEnabled":
                    TNFEnabled = r.TNFEnabled;
                    RaisePropertyChanged("TNFEnabled");
                    break;
                case "TunePower":
                    _tunePower = r.TunePower;
                    RaisePropertyChanged("TunePower");
                    break;
                case "MaxPowerLevel":
                    _maxPowerLevel = r.MaxPowerLevel;
                    RaisePropertyChanged("MaxPowerLevel");
                    break;
                case "TXAllowed":
                    // Transmit permission decides which tooltip texts apply, so the tooltips are
                    // rebuilt before TXAllowed is announced.
                    _txAllowed = r.TXAllowed;
                    UpdateTXTooltips();
                    RaisePropertyChanged("TXAllowed");
                    break;
                case "TX1Delay":
                    _tx1Delay = r.TX1Delay;
                    RaisePropertyChanged("TX1Delay");
                    break;
                case "TX1Enabled":
                    _tx1Enabled = r.TX1Enabled;
                    RaisePropertyChanged("TX1Enabled");
                    break;
                case "TX2Delay":
                    _tx2Delay = r.TX2Delay;
                    RaisePropertyChanged("TX2Delay");
                    break;
                case "TX2Enabled":
                    _tx2Enabled = r.TX2Enabled;
                    RaisePropertyChanged("TX2Enabled");
                    break;
                case "TX3Delay":
                    _tx3Delay = r.TX3Delay;
                    RaisePropertyChanged("TX3Delay");
                    break;
                case "TX3Enabled":
                    _tx3Enabled = r.TX3Enabled;
                    RaisePropertyChanged("TX3Enabled");
                    break;
                case "TXACCDelay":
                    _txACCDelay = r.TXACCDelay;
                    RaisePropertyChanged("TXACCDelay");
                    break;
                case "TXACCEnabled":
                    _txACCEnabled = r.TXACCEnabled;
                    RaisePropertyChanged("TXACCEnabled");
                    break;
                case "TXFilterChangesAllowed":
                    _txFilterChangesAllowed = r.TXFilterChangesAllowed;
                    RaisePropertyChanged("TXFilterChangesAllowed");
                    break;
                case "TXFilterHigh":
                    _txFilterHigh = r.TXFilterHigh;
                    RaisePropertyChanged("TXFilterHigh");
                    break;
                case "TXFilterLow":
                    _txFilterLow = r.TXFilterLow;
                    RaisePropertyChanged("TXFilterLow");
                    break;
                case "TXCWMonitorGain":
                    _txCWMonitorGain = r.TXCWMonitorGain;
                    RaisePropertyChanged("TXCWMonitorGain");
                    break;
                case "TXCWMonitorPan":
                    _txCWMonitorPan = r.TXCWMonitorPan;
                    RaisePropertyChanged("TXCWMonitorPan");
                    break;
                case "TXInhibit":
                    _txInhibit = r.TXInhibit;
                    RaisePropertyChanged("TXInhibit");
                    break;
                case "TxMonAvailable":
                    _txMonAvailable = r.TxMonAvailable;
                    RaisePropertyChanged("TxMonAvailable");
                    break;
                case "TXMonitor":
                    _txMonitor = r.TXMonitor;
                    RaisePropertyChanged("TXMonitor");
                    break;
                case "TXRawIQEnabled":
                    _txRawIQEnabled = r.TXRawIQEnabled;
                    RaisePropertyChanged("TXRawIQEnabled");
                    break;
                // Each change to a TX request flag remaps that connector's mode, and the mode,
                // which the mode selector binds to, is announced so the selection follows the
                // radio.
                case "TXReqACCEnabled":
                    _txreqACCEnabled = r.TXReqACCEnabled;
                    UpdateTXReqMode();
                    RaisePropertyChanged("TXReqACCMode");
                    break;
                case "TXReqACCPolarity":
                    _txreqACCPolarity = r.TXReqACCPolarity;
                    UpdateTXReqMode();
                    RaisePropertyChanged("TXReqACCMode");
                    break;
                case "TXReqRCAEnabled":
                    _txreqRCAEnabled = r.TXReqRCAEnabled;
                    UpdateTXReqMode();
                    RaisePropertyChanged("TXReqRCAMode");
                    break;
                case "TXReqRCAPolarity":
                    _txreqRCAPolarity = r.TXReqRCAPolarity;
                    UpdateTXReqMode();
                    RaisePropertyChanged("TXReqRCAMode");
                    break;
                case "TXRFPowerChangesAllowed":
                    _txRFPowerChangesAllowed = r.TXRFPowerChangesAllowed;
                    RaisePropertyChanged("TXRFPowerChangesAllowed");
                    break;
                case "TXSBMonitorGain":
                    _txSBMonitorGain = r.TXSBMonitorGain;
                    RaisePropertyChanged("TXSBMonitorGain");
                    break;
                case "TXSBMonitorPan":
                    _txSBMonitorPan = r.TXSBMonitorPan;
                    RaisePropertyChanged("TXSBMonitorPan");
                    break;
                case "TXTune":
                    _txTune = r.TXTune;
                    RaisePropertyChanged("TXTune");
                    break;
                case "Version":
                    // UpdateVersion ignores repeats and announces both Version and VersionStr when
                    // the value changes.
                    UpdateVersion(r.Version);
                    break;
            }
        }
        #endregion
        #region Radio Accessors

        public string ConnectedState
        {
            get { return _connectedState; }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        public string Model
        {
            get { return _model; }
            // Model drives TXVisibility, DiversityIsAllowed and ImageSource, so all of them are
            // announced together. A repeated value announces nothing.
            private set
            {
                if (value == _model)
                {
                    return;
                }

                _model = value;

                RaisePropertyChanged("Model");
                RaisePropertyChanged("TXVisibility");
                RaisePropertyChanged("DiversityIsAllowed");
                RaisePropertyChanged("ImageSource");
            }
        }

        /// <summary>
        /// Looked up in ModelInfo from the current Model on every read; nothing is cached here.
        /// </summary>
        public bool DiversityIsAllowed => ModelInfo.GetModelInfoForModel(Model).IsDiversityAllowed;

        public string ImageSource => ModelInfo.GetModelInfoForModel(Model).ImageSource;

        public string Serial
        {
            get { return _serial; }
        }

        /// <summary>
        /// A nickname that is only whitespace counts as empty, so "  " falls back to the serial.
        /// Any other nickname is shown as is, untrimmed.
        /// </summary>
        private void UpdateDisplayName()
        {
            if (_nickname != null && _nickname.Trim() != "")
            {
                DisplayName = _nickname;
            }
            else
            {
                DisplayName = _serial;
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    RaisePropertyChanged("DisplayName");
                }
            }
        }

        /// <summary>
        /// A local change is stored, sent to the attached radio and announced, and then the display
        /// name is recomputed.
        /// </summary>
        public string Nickname
        {
            get { return _nickname; }
            set
            {
                if (_nickname != value)
                {
                    _nickname = value;
                    if (_radio != null)
                    {
                        _radio.Nickname = _nickname;
                    }
                    RaisePropertyChanged("Nickname");
                    UpdateDisplayName();
                }
            }
        }
        /// <summary>
        /// Stored, sent to the attached radio and announced. The radio's own Callsign report writes
        /// only the field.
        /// </summary>
        public string Callsign
        {
            get { return _callsign; }
            set
            {
                if (_callsign != value)
                {
                    _callsign = value;
                    if (_radio != null)
                    {
                        _radio.Callsign = _callsign;
                    }
                    RaisePropertyChanged("Callsign");
                }
            }
        }
        public string Status
        {
            get { return _status; }
        }

        private void UpdateConnectInfo()
        {
            if (_version < FlexVersion.Parse("2.0.0.0"))
            {
                ConnectEnabled = false;
                ConnectVisibility = Visibility.Collapsed;
                _connectedState = "In Use";
                ConnectedStateStr = "Radio is running older version";
                RaisePropertyChanged("ConnectedState");
                // make a connected state of "In Use"
                return;
            }

            if (_hasUnknownRadioLicense)
            {
                ConnectedStateStr = "Unknown License Version - Contact Help Desk";
                ConnectVisibility = Visibility.Collapsed;
                return;
            }

            // While the radio is updating, connecting is disabled, but the button's visibility is
            // left as it was.
            if (_connectedState == "Updating")
            {
                ConnectedStateStr = "Updating...";
                ConnectEnabled = false;
                return;
            }

            ConnectEnabled = true;

            // In the normal path, both "Update" and "In Use" are shown as "Available", and
            // ConnectedState is re-announced with that value.
            if (_connectedState == "Update" || _connectedState == "In Use")
            {
                _connectedState = "Available";
                RaisePropertyChanged("ConnectedState");
            }

            ConnectedStateStr = _connectedState;
        }

        /// <summary>
        /// Only UpdateConnectInfo writes this text. Repeated values announce nothing.
        /// </summary>
        public string ConnectedStateStr
        {
            get => _connectedStateStr;
            private set
            {
                if (_connectedStateStr != value)
                {
                    _connectedStateStr = value;
                    RaisePropertyChanged("ConnectedStateStr");
                }
            }
        }

        /// <summary>
        /// The radio event assigns it through this setter, and a change re-runs UpdateConnectInfo.
        /// The Radio setter writes the field directly instead.
        /// </summary>
        public string InUseIPsCsv
        {
            get => _inUseIPsCsv;
            private set
            {
                if (_inUseIPsCsv != value)
                {
                    _inUseIPsCsv = value;
                    RaisePropertyChanged("InUseIPsCsv");
                    UpdateConnectInfo();
                }
            }
        }

        public string InUseHostsCsv
        {
            get => _inUseHostsCsv;
            private set
            {
                if (_inUseHostsCsv != value)
                {
                    _inUseHostsCsv = value;
                    RaisePropertyChanged("InUseHostsCsv");
                    UpdateConnectInfo();
                }
            }
        }

        /// <summary>
        /// Written only by UpdateConnectInfo, and announced only on a real change.
        /// </summary>
        public bool ConnectEnabled
        {
            get => _connectEnabled;
            private set
            {
                if (_connectEnabled != value)
                {
                    _connectEnabled = value;

                    RaisePropertyChanged("ConnectEnabled");
                }
            }
        }
        public Visibility ConnectVisibility
        {
            get => _connectVisibility;
            set
            {
                if (_connectVisibility != value)
                {
                    _connectVisibility = value;
                    RaisePropertyChanged("ConnectVisibility");
                }
            }
        }
        /// <summary>
        /// The Radio setter collapses it when a radio is attached, and nothing here makes it
        /// visible again.
        /// </summary>
        public Visibility UpdateVisibility
        {
            get => _updateVisibility;
            set
            {
                if (_updateVisibility != value)
                {
                    _updateVisibility = value;
                    RaisePropertyChanged("UpdateVisibility");
                }
            }
        }
        /// <summary>
        /// Stored, sent to the attached radio and announced on a change. The radio's own report
        /// writes only the field.
        /// </summary>
        public ScreensaverMode Screensaver
        {
            get { return _screensaver; }
            set
            {
                if (_screensaver != value)
                {
                    _screensaver = value;
                    if (_radio != null)
                    {
                        _radio.Screensaver = _screensaver;
                    }
                    RaisePropertyChanged("Screensaver");
                }
            }
        }
        public string BranchName
        {
            // A plain field with no change notification. The Radio setter writes it once from the
            // radio.
            get { return _branch_name; }
            set { _branch_name = value; }
        }
        /// <summary>
        /// Refreshes IPStr, which CopyInfoToClipBoard reads, whenever the address changes. It
        /// expects a non-null address, because the new value's ToString is called directly.
        /// </summary>
        public IPAddress IP
        {
            get => _ip;
            set
            {
                if (_ip == value)
                {
                    return;
                }
                _ip = value;
                RaisePropertyChanged("IP");
                IPStr = _ip.ToString();
            }
        }

        public string IPStr
        {
            get => _ipStr;
            set
            {
                if (_ipStr != value)
                {
                    _ipStr = value;
                    RaisePropertyChanged("IPStr");
                }
            }
        }

        public bool IsWan
        {
            get => _isWan;
            set
            {
                _isWan = value;
                RaisePropertyChanged("IsWan");
            }
        }

        /// <summary>
        /// Like IP, a new mask refreshes its text form. The value must be non-null for the same
        /// reason.
        /// </summary>
        public IPAddress SubnetMask
        {
            get => _subnetMask;
            set
            {
                if (_subnetMask == value)
                {
                    return;
                }
                _subnetMask = value;
                RaisePropertyChanged("SubnetMask");
                SubnetMaskStr = _subnetMask.ToString();
            }
        }

        public string SubnetMaskStr
        {
            get => _subnetMaskStr;
            set
            {
                if (_subnetMaskStr != value)
                {
                    _subnetMaskStr = value;
                    RaisePropertyChanged("SubnetMaskStr");
                }
            }
        }

        /// <summary>
        /// Repeats are ignored. The display string is "v" followed by FlexVersion's text form of
        /// the packed value, and both forms are announced. VersionStr also goes into the clipboard
        /// text.
        /// </summary>
        private void UpdateVersion(ulong new_version)
        {
            if (_version == new_version) return;
            _version = new_version;
            _versionStr = "v" + FlexVersion.ToString(_version);
            RaisePropertyChanged("Version");
            RaisePropertyChanged("VersionStr");
        }

        public ulong Version
        {
            get { return _version; }
        }

        public string VersionStr
        {
            get { return _versionStr; }
        }
        public string RadioOptions
        {
            get { return _radioOptions; }
        }
        /// <summary>
        /// Minutes in the view, milliseconds on the radio; for example, 3 minutes is sent as
        /// 180000. Values read from the radio have already lost any part below a whole minute.
        /// </summary>
        public int InterlockTimeout
        {
            get { return _interlockTimeout; }
            set
            {
                if (_interlockTimeout != value)
                {
                    _interlockTimeout = value;
                    if (_radio != null)
                    {
                        _radio.InterlockTimeout = _interlockTimeout * 60000;
                    }
                    RaisePropertyChanged("InterlockTimeout");
                }
            }
        }
        /// <summary>
        /// Replacing the list announces it but does not remap the modes. UpdateTXReqMode indexes
        /// whatever list is current, so any replacement needs at least three entries in the same
        /// order.
        /// </summary>
        public ObservableCollection<TXReqMode> TXReqModeList
        {
            get => _txreqModeList;
            set
            {
                _txreqModeList = value;
                RaisePropertyChanged("TXReqModeList");
            }
        }
        /// <summary>
        /// Selecting a mode splits it into the two radio flags through their setters, and each flag
        /// is written to the radio only if it changed. Example: the active-high entry sets
        /// TXReqRCAEnabled true and TXReqRCAPolarity true. Choosing the same list object again does
        /// nothing, and the mode must not be null.
        /// </summary>
        public TXReqMode TXReqRCAMode
        {
            get { return _txreqRCAMode; }
            set
            {
                if (_txreqRCAMode != value)
                {
                    _txreqRCAMode = value;
                    RaisePropertyChanged("TXReqRCAMode");
                    TXReqRCAEnabled = _txreqRCAMode.Enabled;
                    TXReqRCAPolarity = _txreqRCAMode.Polarity;
                }
            }
        }
        public bool TXReqRCAEnabled
        {
            get { return _txreqRCAEnabled; }
            set
            {
                if (_txreqRCAEnabled != value)
                {
                    _txreqRCAEnabled = value;
                    if (_radio != null)
                    {
                        _radio.TXReqRCAEnabled = _txreqRCAEnabled;
                    }
                    RaisePropertyChanged("TXReqRCAEnabled");
                }
            }
        }
        public bool TXReqRCAPolarity
        {
            get { return _txreqRCAPolarity; }
            set
            {
                if (_txreqRCAPolarity != value)
                {
                    _txreqRCAPolarity = value;
                    if (_radio != null)
                    {
                        _radio.TXReqRCAPolarity = _txreqRCAPolarity;
                    }
                    RaisePropertyChanged("TXReqRCAPolarity");
                }
            }
        }
        /// <summary>
        /// Works like the RCA mode, except that polarity is pushed before enabled.
        /// </summary>
        public TXReqMode TXReqACCMode
        {
            get { return _txreqACCMode; }
            set
            {
                if (_txreqACCMode != value)
                {
                    _txreqACCMode = value;
                    RaisePropertyChanged("TXReqACCMode");
                    TXReqACCPolarity = _txreqACCMode.Polarity;
                    TXReqACCEnabled = _txreqACCMode.Enabled;
                }
            }
        }
        public bool TXReqACCEnabled
        {
            get { return _txreqACCEnabled; }
            set
            {
                if (_txreqACCEnabled != value)
                {
                    _txreqACCEnabled = value;
                    if (_radio != null)
                    {
                        _radio.TXReqACCEnabled = _txreqACCEnabled;
                    }
                    RaisePropertyChanged("TXReqACCEnabled");
                }
            }
        }

        public bool TXReqACCPolarity
        {
            get { return _txreqACCPolarity; }
            set
            {
                if (_txreqACCPolarity != value)
                {
                    _txreqACCPolarity = value;
                    if (_radio != null)
                    {
                        _radio.TXReqACCPolarity = _txreqACCPolarity;
                    }
                    RaisePropertyChanged("TXReqACCPolarity");
                }
            }
        }
        /// <summary>
        /// Has no equality check, so PTTSource and InterlockReason can reassign the current state
        /// to re-render the strings and tooltips. Each state sets TX, TXStateStr and the PTT and
        /// inhibit texts. READY and NOT_SELECTED show bare labels, while the other listed states
        /// read the PTT source and, where listed, the interlock reason. States not listed, such as
        /// UNKEY_REQUESTED, update only the notification and the tooltips.
        /// </summary>
        public InterlockState InterlockState
        {
            get { return _interlockState; }
            set
            {
                _interlockState = value;
                RaisePropertyChanged("InterlockState");
                switch (_interlockState)
                {
                    case InterlockState.NOT_READY:
                        TX = false;
                        TXStateStr = "Not Ready";
                        UpdatePTTSourceStr();
                        UpdateInterlockStr();
                        break;
                    case InterlockState.READY:
                        TX = false;
                        TXStateStr = "Ready";
                        PTTSourceStr = "PTT:";
                        InterlockStr = "Inhibit:";
                        break;
                    case InterlockState.PTT_REQUESTED:
                        TX = false;
                        TXStateStr = "PTT Requested";
                        UpdatePTTSourceStr();
                        UpdateInterlockStr();
                        break;
                    case InterlockState.TRANSMITTING:
                        // TRANSMITTING is the only state that sets TX true. It clears the state
                        // text and shows the bare inhibit label.
                        TX = true;
                        TXStateStr = "";
                        UpdatePTTSourceStr();
                        InterlockStr = "Inhibit:";
                        break;
                    case InterlockState.TX_FAULT:
                        TX = false;
                        TXStateStr = "TX Fault";
                        UpdatePTTSourceStr();
                        UpdateInterlockStr();
                        break;
                    case InterlockState.TIMEOUT:
                        TX = false;
                        TXStateStr = "Timeout";
                        UpdatePTTSourceStr();
                        InterlockStr = "Inhibit: Timeout";
                        break;
                    case InterlockState.STUCK_INTERLOCK:
                        TX = false;
                        TXStateStr = "Stuck";
                        UpdatePTTSourceStr();
                        InterlockStr = "Inhibit: Stuck";
                        // A stuck interlock has no matching reason text, so the inhibit tooltip is
                        // set directly here.
                        _txInhibitedTooltip = "TX Inhibit: Interlock error (stuck)";
                        break;
                    case InterlockState.NOT_SELECTED:
                        TX = false;
                        TXStateStr = "Not Selected";
                        PTTSourceStr = "PTT:";
                        InterlockStr = "Inhibit: No TX";
                        _txInhibitedTooltip = "TX Inhibit: Transmit Slice not selected";
                        break;
                }
                // Runs last so the tooltips see any inhibit text the case above just set.
                UpdateTXTooltips();
            }
        }
        /// <summary>
        /// Turns the PTT source into its label. A source not listed leaves the previous label in
        /// place.
        /// </summary>
        private void UpdatePTTSourceStr()
        {
            switch (_pttSource)
            {
                case PTTSource.SOFTWARE:
                    PTTSourceStr = "PTT: Software";
                    break;
                case PTTSource.MIC:
                    PTTSourceStr = "PTT: Microphone";
                    break;
                case PTTSource.ACC:
                    PTTSourceStr = "PTT: Accessory";
                    break;
                case PTTSource.RCA:
                    PTTSourceStr = "PTT: RCA";
                    break;
                case PTTSource.VOX:
                    PTTSourceStr = "PTT: VOX";
                    break;
                case PTTSource.NONE:
                    PTTSourceStr = "PTT: None";
                    break;
            }
        }
        /// <summary>
        /// Three out-of-band reasons share one text. A reason not listed leaves both InterlockStr
        /// and the inhibit tooltip at their previous values.
        /// </summary>
        private void UpdateInterlockStr()
        {
            switch (_interlockReason)
            {
                case InterlockReason.RCA_TXREQ:
                    InterlockStr = "Inhibit: RCA TXREQ";
                    _txInhibitedTooltip = "TX Inhibit: RCA TXREQ";
                    break;
                case InterlockReason.ACC_TXREQ:
                    InterlockStr = "Inhibit: ACC TXREQ";
                    _txInhibitedTooltip = "TX Inhibit: ACC TXREQ";
                    break;
                case InterlockReason.INVALID_ANTENNA:
                    InterlockStr = "Inhibit: Inv Ant";
                    _txInhibitedTooltip = "TX Inhibit: Invalid antenna selected";
                    break;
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
                case InterlockReason.RX_ONLY:
                    InterlockStr = "Inhibit: XVTR RX Only";
                    _txInhibitedTooltip = "TX Inhibit: XVTR RX Only";
                    break;
            }
        }
        public bool TX
        {
            get { return _tx; }
            set
            {
                if (_tx != value)
                {
                    _tx = value;
                    RaisePropertyChanged("TX");
                }
            }
        }
        public string TXStateStr
        {
            get { return _txStateStr; }
            set
            {
                if (_txStateStr != value)
                {
                    _txStateStr = value;
                    RaisePropertyChanged("TXStateStr");
                }
            }
        }
        public string PTTSourceStr
        {
            get { return _pttSourceStr; }
            set
            {
                if (_pttSourceStr != value)
                {
                    _pttSourceStr = value;
                    RaisePropertyChanged("PTTSourceStr");
                }
            }
        }
        /// <summary>
        /// A change re-applies the current interlock state so the PTT label is rebuilt from the new
        /// source.
        /// </summary>
        public PTTSource PTTSource
        {
            get { return _pttSource; }
            set
            {
                if (_pttSource != value)
                {
                    _pttSource = value;
                    RaisePropertyChanged("PTTSource");
                    InterlockState = _interlockState;
                }
            }
        }
        public string InterlockStr
        {
            get { return _interlockStr; }
            set
            {
                if (_interlockStr != value)
                {
                    _interlockStr = value;
                    RaisePropertyChanged("InterlockStr");
                }
            }
        }

        public string TuneTooltip
        {
            get { return _tuneTooltip; }
            set
            {
                if (_tuneTooltip == value)
                {
                    return;
                }
                _tuneTooltip = value;
                RaisePropertyChanged("TuneTooltip");
            }
        }

        public string MoxTooltip
        {
            get { return _moxTooltip; }
            set
            {
                if (_moxTooltip == value)
                {
                    return;
                }
                _moxTooltip = value;
                RaisePropertyChanged("MoxTooltip");
            }
        }

        public string AtuTooltip
        {
            get { return _atuTooltip; }
            set
            {
                if (_atuTooltip == value)
                {
                    return;
                }

                _atuTooltip = value;
                RaisePropertyChanged("AtuTooltip");
            }
        }

        public string BypTooltip
        {
            get { return _bypTooltip; }
            set
            {
                if (_bypTooltip == value)
                {
                    return;
                }

                _bypTooltip = value;
                RaisePropertyChanged("BypTooltip");
            }
        }

        /// <summary>
        /// ATU text: a missing ATU comes first. With transmit allowed and the ATU enabled, the text
        /// offers the opposite of the current bypass state; allowed but disabled gives the
        /// cannot-use text; otherwise the inhibit text, which may be null, is used. Example: ATU
        /// present, transmit allowed, enabled and bypassed gives "Initiate ATU tuning". Tune and
        /// MOX use their own texts only while transmit is allowed.
        /// </summary>
        private void UpdateTXTooltips()
        {
            if (!_atuPresent)
            {
                AtuTooltip = "An ATU is not installed";
            }
            else if (_txAllowed && _atuEnabled)
            {
                if (_atuBypass)
                {
                    AtuTooltip = "Initiate ATU tuning";
                }
                else
                {
                    AtuTooltip = "Bypass the ATU";
                }
            }
            else if (_txAllowed && !_atuEnabled)
            {
                AtuTooltip = "Unable to use the ATU in current state";
            }
            else
            {
                AtuTooltip = _txInhibitedTooltip;
            }

            if (_txAllowed)
            {
                TuneTooltip = "Transmit a carrier for tuning";
                MoxTooltip = "Key and unkey the transmitter";
            }
            else
            {
                TuneTooltip = _txInhibitedTooltip;
                MoxTooltip = _txInhibitedTooltip;
            }
        }

        /// <summary>
        /// A changed reason re-applies the current interlock state, so the inhibit text and tooltip
        /// follow the new reason.
        /// </summary>
        public InterlockReason InterlockReason
        {
            get { return _interlockReason; }
            set
            {
                if (_interlockReason != value)
                {
                    _interlockReason = value;
                    RaisePropertyChanged("InterlockReason");
                    InterlockState = _interlockState;
                }
            }
        }

        /// <summary>
        /// The TX delay, enable and audio settings below follow one pattern: ignore repeats, store,
        /// forward to the radio if one is attached, then announce. Without a radio the value is
        /// kept only here.
        /// </summary>
        public bool TX1Enabled
        {
            get { return _tx1Enabled; }
            set
            {
                if (_tx1Enabled != value)
                {
                    _tx1Enabled = value;
                    if (_radio != null)
                    {
                        _radio.TX1Enabled = _tx1Enabled;
                    }
                    RaisePropertyChanged("TX1Enabled");
                }
            }
        }
        public bool TX2Enabled
        {
            get { return _tx2Enabled; }
            set
            {
                if (_tx2Enabled != value)
                {
                    _tx2Enabled = value;
                    if (_radio != null)
                    {
                        _radio.TX2Enabled = _tx2Enabled;
                    }
                    RaisePropertyChanged("TX2Enabled");
                }
            }
        }
        public bool TX3Enabled
        {
            get { return _tx3Enabled; }
            set
            {
                if (_tx3Enabled != value)
                {
                    _tx3Enabled = value;
                    if (_radio != null)
                    {
                        _radio.TX3Enabled = _tx3Enabled;
                    }
                    RaisePropertyChanged("TX3Enabled");
                }
            }
        }

        public bool TXACCEnabled
        {
            get { return _txACCEnabled; }
            set
            {
                if (_txACCEnabled != value)
                {
                    _txACCEnabled = value;
                    if (_radio != null)
                    {
                        _radio.TXACCEnabled = _txACCEnabled;
                    }
                    RaisePropertyChanged("TXACCEnabled");
                }
            }
        }
        public int TX1Delay
        {
            get { return _tx1Delay; }
            set
            {
                if (_tx1Delay != value)
                {
                    _tx1Delay = value;
                    if (_radio != null)
                    {
                        _radio.TX1Delay = _tx1Delay;
                    }
                    RaisePropertyChanged("TX1Delay");
                }
            }
        }
        public int TX2Delay
        {
            get { return _tx2Delay; }
            set
            {
                if (_tx2Delay != value)
                {
                    _tx2Delay = value;
                    if (_radio != null)
                    {
                        _radio.TX2Delay = _tx2Delay;
                    }
                    RaisePropertyChanged("TX2Delay");
                }
            }
        }
        public int TX3Delay
        {
            get { return _tx3Delay; }
            set
            {
                if (_tx3Delay != value)
                {
                    _tx3Delay = value;
                    if (_radio != null)
                    {
                        _radio.TX3Delay = _tx3Delay;
                    }
                    RaisePropertyChanged("TX3Delay");
                }
            }
        }
        public int TXACCDelay
        {
            get { return _txACCDelay; }
            set
            {
                if (_txACCDelay != value)
                {
                    _txACCDelay = value;
                    if (_radio != null)
                    {
                        _radio.TXACCDelay = _txACCDelay;
                    }
                    RaisePropertyChanged("TXACCDelay");
                }
            }
        }
        public int DelayTX
        {
            get { return _delayTX; }
            set
            {
                if (_delayTX != value)
                {
                    _delayTX = value;
                    if (_radio != null)
                    {
                        _radio.DelayTX = _delayTX;
                    }
                    RaisePropertyChanged("DelayTX");
                }
            }
        }

        public bool RemoteOnEnabled
        {
            get { return _remoteOnEnabled; }
            set
            {
                if (_remoteOnEnabled != value)
                {
                    _remoteOnEnabled = value;
                    if (_radio != null)
                    {
                        _radio.RemoteOnEnabled = _remoteOnEnabled;
                    }
                    RaisePropertyChanged("RemoteOnEnabled");
                }
            }
        }

        /// <summary>
        /// Derived by SlicesRemaining; it is not sent to the radio.
        /// </summary>
        public bool AllowNewSlice
        {
            get { return _allowNewSlice; }
            set
            {
                if (_allowNewSlice != value)
                {
                    _allowNewSlice = value;
                    RaisePropertyChanged("AllowNewSlice");
                }
            }
        }
        /// <summary>
        /// The count drives AllowNewSlice: any positive count allows a new slice, and 0 or a
        /// negative count does not.
        /// </summary>
        public int SlicesRemaining
        {
            get { return _slicesRemaining; }
            set
            {
                if (_slicesRemaining != value)
                {
                    _slicesRemaining = value;
                    RaisePropertyChanged("SlicesRemaining");
                    AllowNewSlice = _slicesRemaining > 0;
                }
            }
        }
        public bool AllowNewPanadapter
        {
            get { return _allowNewPanadapter; }
            set
            {
                if (_allowNewPanadapter != value)
                {
                    _allowNewPanadapter = value;
                    RaisePropertyChanged("AllowNewPanadapter");
                }
            }
        }
        /// <summary>
        /// The count drives AllowNewPanadapter in the same way, so 0 remaining disables adding
        /// panadapters.
        /// </summary>
        public int PanadaptersRemaining
        {
            get { return _panadaptersRemaining; }
            set
            {
                if (_panadaptersRemaining != value)
                {
                    _panadaptersRemaining = value;
                    RaisePropertyChanged("PanadaptersRemaining");
                    AllowNewPanadapter = _panadaptersRemaining > 0;
                }
            }
        }
        public int RFPower
        {
            get { return _rfPower; }
            set
            {
                if (_rfPower != value)
                {
                    _rfPower = value;
                    if (_radio != null)
                    {
                        _radio.RFPower = _rfPower;
                    }
                    RaisePropertyChanged("RFPower");
                }
            }
        }
        public int TunePower
        {
            get { return _tunePower; }
            set
            {
                if (_tunePower != value)
                {
                    _tunePower = value;
                    if (_radio != null)
                    {
                        _radio.TunePower = _tunePower;
                    }
                    RaisePropertyChanged("TunePower");
                }
            }
        }

        public int MaxPowerLevel
        {
            get { return _maxPowerLevel; }
            set
            {
                if (_maxPowerLevel != value)
                {
                    _maxPowerLevel = value;
                    if (_radio != null)
                    {
                        _radio.MaxPowerLevel = _maxPowerLevel;
                    }
                    RaisePropertyChanged("MaxPowerLevel");
                }
            }
        }
        public int MicLevel
        {
            get { return _micLevel; }
            set
            {
                if (_micLevel != value)
                {
                    _micLevel = value;
                    if (_radio != null)
                    {
                        _radio.MicLevel = _micLevel;
                    }
                    RaisePropertyChanged("MicLevel");
                }
            }
        }
        public int TXFilterLow
        {
            get { return _txFilterLow; }
            set
            {
                if (_txFilterLow != value)
                {
                    _txFilterLow = value;
                    if (_radio != null)
                    {
                        _radio.TXFilterLow = _txFilterLow;
                    }
                    RaisePropertyChanged("TXFilterLow");
                }
            }
        }
        public int TXFilterHigh
        {
            get { return _txFilterHigh; }
            set
            {
                if (_txFilterHigh != value)
                {
                    _txFilterHigh = value;
                    if (_radio != null)
                    {
                        _radio.TXFilterHigh = _txFilterHigh;
                    }
                    RaisePropertyChanged("TXFilterHigh");
                }
            }
        }
        /// <summary>
        /// A view-side flag with no write to the radio. The radio event writes the field directly.
        /// </summary>
        public bool TXFilterChangesAllowed
        {
            get { return _txFilterChangesAllowed; }
            set
            {
                if (_txFilterChangesAllowed == value)
                {
                    return;
                }

                _txFilterChangesAllowed = value;
                RaisePropertyChanged("TXFilterChangesAllowed");
            }
        }

        public bool TXRFPowerChangesAllowed
        {
            get { return _txRFPowerChangesAllowed; }
            set
            {
                if (_txRFPowerChangesAllowed == value)
                {
                    return;
                }

                _txRFPowerChangesAllowed = value;
                RaisePropertyChanged("TXRFPowerChangesAllowed");
            }
        }
        public bool TXTune
        {
            get { return _txTune; }
            set
            {
                if (_txTune != value)
                {
                    _txTune = value;
                    if (_radio != null)
                    {
                        _radio.TXTune = _txTune;
                    }
                    RaisePropertyChanged("TXTune");
                }
            }
        }
        public bool TXMonitor
        {
            get { return _txMonitor; }
            set
            {
                if (_txMonitor != value)
                {
                    _txMonitor = value;
                    if (_radio != null)
                    {
                        _radio.TXMonitor = _txMonitor;
                    }
                    RaisePropertyChanged("TXMonitor");
                }
            }
        }
        public int TXCWMonitorGain
        {
            get { return _txCWMonitorGain; }
            set
            {
                if (_txCWMonitorGain != value)
                {
                    _txCWMonitorGain = value;
                    if (_radio != null)
                    {
                        _radio.TXCWMonitorGain = _txCWMonitorGain;
                    }
                    RaisePropertyChanged("TXCWMonitorGain");
                }
            }
        }
        public int TXSBMonitorGain
        {
            get { return _txSBMonitorGain; }
            set
            {
                if (_txSBMonitorGain != value)
                {
                    _txSBMonitorGain = value;
                    if (_radio != null)
                    {
                        _radio.TXSBMonitorGain = _txSBMonitorGain;
                    }
                    RaisePropertyChanged("TXSBMonitorGain");
                }
            }
        }
        public int TXCWMonitorPan
        {
            get { return _txCWMonitorPan; }
            set
            {
                if (_txCWMonitorPan != value)
                {
                    _txCWMonitorPan = value;
                    if (_radio != null)
                    {
                        _radio.TXCWMonitorPan = _txCWMonitorPan;
                    }
                    RaisePropertyChanged("TXCWMonitorPan");
                }
            }
        }
        public int TXSBMonitorPan
        {
            get { return _txSBMonitorPan; }
            set
            {
                if (_txSBMonitorPan != value)
                {
                    _txSBMonitorPan = value;
                    if (_radio != null)
                    {
                        _radio.TXSBMonitorPan = _txSBMonitorPan;
                    }
                    RaisePropertyChanged("TXSBMonitorPan");
                }
            }
        }

        /// <summary>
        /// Asks the attached radio to start an ATU tune. Without a radio the call does nothing.
        /// </summary>
        public void ATUTuneStart()
        {
            if (!(_radio is { } r))
            {
                return;
            }

            r.ATUTuneStart();
        }

        /// <summary>
        /// Asks the attached radio to bypass the ATU. Without a radio the call does nothing.
        /// </summary>
        public void ATUTuneBypass()
        {
            if (!(_radio is { } r))
            {
                return;
            }

            r.ATUTuneBypass();
        }

        /// <summary>
        /// Written only by UpdateATUStatus from the tune status; it is not sent to the radio.
        /// </summary>
        public bool ATU
        {
            get { return _atu; }
            set
            {
                if (_atu != value)
                {
                    _atu = value;
                    RaisePropertyChanged("ATU");
                }
            }
        }

        public bool ATUPresent
        {
            get { return _atuPresent; }
        }

        /// <summary>
        /// Has no equality check and is not forwarded to the radio. Unlike the radio event case, it
        /// does not rebuild the tooltips.
        /// </summary>
        public bool ATUEnabled
        {
            get { return _atuEnabled; }
            set
            {
                _atuEnabled = value;
                RaisePropertyChanged("ATUEnabled");
            }
        }

        public bool ATUBypass
        {
            get { return _atuBypass; }
            set
            {
                if (_atuBypass != value)
                {
                    _atuBypass = value;
                    RaisePropertyChanged("ATUBypass");
                }
            }
        }

        /// <summary>
        /// A new status is announced and translated by UpdateATUStatus into the ATU, bypass and
        /// result flags and the tooltips.
        /// </summary>
        public ATUTuneStatus ATUTuneStatus
        {
            get { return _atuTuneStatus; }
            set
            {
                if (_atuTuneStatus != value)
                {
                    _atuTuneStatus = value;
                    RaisePropertyChanged("ATUTuneStatus");
                    UpdateATUStatus(_atuTuneStatus);
                }
            }
        }

        public bool ATUUsingMemory
        {
            get { return _atuUsingMemory; }
            set
            {
                if (_atuUsingMemory == value) return;
                _atuUsingMemory = value;
                RaisePropertyChanged("ATUUsingMemory");
            }
        }

        /// <summary>
        /// Requires an attached radio, because here _radio is written without a null check.
        /// </summary>
        public bool ATUMemoriesEnabled
        {
            get { return _atuMemoriesEnabled; }
            set
            {
                if (_atuMemoriesEnabled == value) return;
                _atuMemoriesEnabled = value;
                _radio.ATUMemoriesEnabled = _atuMemoriesEnabled;
                RaisePropertyChanged("ATUMemoriesEnabled");
            }
        }

        /// <summary>
        /// Translates the tune status into ATU, ATUBypass and at most one result flag. Example:
        /// ATU_TUNE_SUCCESSFUL gives ATU true, bypass false and success true, while
        /// ATU_TUNE_ABORTED gives bypass true and abort true. Statuses not listed leave the flags
        /// as they were. The tooltips are rebuilt afterwards because their ATU text depends on
        /// ATUBypass.
        /// </summary>
        private void UpdateATUStatus(ATUTuneStatus status)
        {
            switch (status)
            {
                case ATUTuneStatus.ATR_STATE_STANDBY:
                    ATU = false;
                    ATUBypass = false;
                    ATUResultSuccess = false;
                    ATUResultFail = false;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATR_STATE_BYPASS:
                    ATU = false;
                    ATUBypass = true;
                    ATUResultSuccess = false;
                    ATUResultFail = false;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATU_TUNE_DEFER_TO_MEM:
                    ATU = true;
                    ATUBypass = false;
                    ATUResultSuccess = false;
                    ATUResultFail = false;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATR_TUNE_BYPASS_SUCCESSFUL:
                    ATU = false;
                    ATUBypass = true;
                    ATUResultSuccess = true;
                    ATUResultFail = false;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATU_TUNE_SUCCESSFUL:
                    ATU = true;
                    ATUBypass = false;
                    ATUResultSuccess = true;
                    ATUResultFail = false;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATU_TUNE_IN_PROGRESS:
                    ATU = true;
                    ATUBypass = false;
                    ATUResultSuccess = false;
                    ATUResultFail = true;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATU_TUNE_FAILED:
                    ATU = false;
                    ATUBypass = true;
                    ATUResultSuccess = false;
                    ATUResultFail = true;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATU_FAULT:
                    ATU = true;
                    ATUBypass = false;
                    ATUResultSuccess = false;
                    ATUResultFail = true;
                    ATUResultAbort = false;
                    break;
                case ATUTuneStatus.ATU_TUNE_ABORTED:
                    ATU = false;
                    ATUBypass = true;
                    ATUResultSuccess = false;
                    ATUResultFail = false;
                    ATUResultAbort = true;
                    break;
                case ATUTuneStatus.INVALID:
                    ATU = false;
                    ATUBypass = true;
                    ATUResultSuccess = false;
                    ATUResultFail = false;
                    ATUResultAbort = false;
                    break;
            }
            UpdateTXTooltips();

        }

        public bool ATUResultSuccess
        {
            get { return _atuResultSuccess; }
            set
            {
                if (_atuResultSuccess != value)
                {
                    _atuResultSuccess = value;
                    RaisePropertyChanged("ATUResultSuccess");
                }
            }
        }
        public bool ATUResultFail
        {
            get { return _atuResultFail; }
            set
            {
                if (_atuResultFail != value)
                {
                    _atuResultFail = value;
                    RaisePropertyChanged("ATUResultFail");
                }
            }
        }
        public bool ATUResultAbort
        {
            get { return _atuResultAbort; }
            set
            {
                if (_atuResultAbort != value)
                {
                    _atuResultAbort = value;
                    RaisePropertyChanged("ATUResultAbort");
                }
            }
        }
            /// <summary>
            /// When MOX is cleared on a radio, the setter blocks its thread in 50 ms sleeps while
            /// the interlock still reads TRANSMITTING or UNKEY_REQUESTED. The post-increment test
            /// breaks once loop_count reaches 21, so the wait lasts at most 21 sleeps, about 1050
            /// ms. It ends early only if the interlock state changes on another thread while this
            /// one sleeps. Mox is announced after the wait.
            /// </summary>
            public bool Mox
            {
                get { return _mox; }
                set
                {
                    if (_mox != value)
                    {
                        _mox = value;
                        if (_radio != null)
                        {
                            _radio.Mox = _mox;
                        }

                        if (_radio is { Mox: false })
                        {
                            var loop_count = 0;
                            while (_interlockState == InterlockState.TRANSMITTING || InterlockState == InterlockState.UNKEY_REQUESTED)
                            {
                                if ((loop_count++ * 50) > 1000) break;
                                System.Threading.Thread.Sleep(50);
                            }
                        }
                        RaisePropertyChanged("Mox");
                    }
                }
            }
        /// <summary>
        /// Read-only here. Only the radio event writes it.
        /// </summary>
        public bool TXRawIQEnabled
        {
            get { return _txRawIQEnabled; }
        }
        public bool TxMonAvailable
        {
            get { return _txMonAvailable; }
        }
        /// <summary>
        /// Stored, sent to the attached radio and announced. This is the software inhibit the user
        /// sets, separate from the TXAllowed state the radio reports.
        /// </summary>
        public bool TXInhibit
        {
            get { return _txInhibit; }
            set
            {
                if (_txInhibit != value)
                {
                    _txInhibit = value;
                    if (_radio != null)
                    {
                        _radio.TXInhibit = _txInhibit;
                    }
                    RaisePropertyChanged("TXInhibit");
                }
            }
        }

        /// <summary>
        /// Changing it locally only announces it; unlike the radio event path, this setter does not
        /// rebuild the tooltips.
        /// </summary>
        public bool TXAllowed
        {
            get { return _txAllowed; }
            set
            {
                if (_txAllowed == value)
                {
                    return;
                }

                _txAllowed = value;
                RaisePropertyChanged("TXAllowed");
            }
        }
        /// <summary>
        /// Counters with no notification. ResetMeterNetworkStatistics zeroes them and the radio
        /// events overwrite them.
        /// </summary>
        public int MeterPacketTotalCount
        {
            get { return _meterPacketTotalCount; }
            set
            {
                if (_meterPacketTotalCount != value)
                {
                    _meterPacketTotalCount = value;
                }
            }
        }

        public int MeterPacketErrorCount
        {
            get { return _meterPacketErrorCount; }
            set
            {
                if (_meterPacketErrorCount != value)
                {
                    _meterPacketErrorCount = value;
                }
            }
        }
        public bool MetInRX
        {
            get { return _met_in_rx; }
            set
            {
                if (_met_in_rx != value)
                {
                    _met_in_rx = value;
                    if (_radio != null)
                    {
                        _radio.MetInRX = _met_in_rx;
                    }
                    RaisePropertyChanged("MetInRX");
                }
            }
        }
        /// <summary>
        /// Clamps the pitch to 100–6000 before comparing. For example, 50 becomes 100 and 7000
        /// becomes 6000. If the clamped value equals the stored one but the request was out of
        /// range, CWPitch is still announced so a bound control snaps back to the allowed value.
        /// </summary>
        public int CWPitch
        {
            get { return _cwPitch; }
            set
            {
                int temp = value;
                if (temp < 100) temp = 100;
                if (temp > 6000) temp = 6000;
                if (_cwPitch != temp)
                {
                    _cwPitch = temp;
                    if (_radio != null)
                    {
                        _radio.CWPitch = _cwPitch;
                    }
                    RaisePropertyChanged("CWPitch");
                }
                else if (temp != value) RaisePropertyChanged("CWPitch"); // keep the UI consistent with what is allowed
            }
        }
        public int CWSpeed
        {
            get { return _cwSpeed; }
            set
            {
                if (_cwSpeed != value)
                {
                    _cwSpeed = value;
                    if (_radio != null)
                    {
                        _radio.CWSpeed = _cwSpeed;
                    }
                    RaisePropertyChanged("CWSpeed");
                }
            }
        }
        public int CWDelay
        {
            get { return _cwDelay; }
            set
            {
                if (_cwDelay != value)
                {
                    _cwDelay = value;
                    if (_radio != null)
                    {
                        _radio.CWDelay = _cwDelay;
                    }
                    RaisePropertyChanged("CWDelay");
                }
            }
        }

        public bool CWBreakIn
        {
            get { return _cwBreakIn; }
            set
            {
                if (_cwBreakIn != value)
                {
                    _cwBreakIn = value;
                    if (_radio != null)
                    {
                        _radio.CWBreakIn = _cwBreakIn;
                    }
                    RaisePropertyChanged("CWBreakIn");
                }
            }
        }

        public bool CWSidetone
        {
            get { return _cwSidetone; }
            set
            {
                if (_cwSidetone != value)
                {
                    _cwSidetone = value;
                    if (_radio != null)
                    {
                        _radio.CWSidetone = _cwSidetone;
                    }
                    RaisePropertyChanged("CWSidetone");
                }
            }
        }

        public bool CWIambic
        {
            get { return _cwIambic; }
            set
            {
                if (_cwIambic != value)
                {
                    _cwIambic = value;
                    if (_radio != null)
                    {
                        _radio.CWIambic = _cwIambic;
                    }
                    RaisePropertyChanged("CWIambic");
                }
            }
        }

        /// <summary>
        /// Setting one iambic mode writes the other as its complement. The second setter calls
        /// back, finds the value unchanged and stops, so the pair settles after one round, with
        /// both values sent to the radio.
        /// </summary>
        public bool CWIambicModeA
        {
            get { return _cwIambicModeA; }
            set
            {
                if (_cwIambicModeA != value)
                {
                    _cwIambicModeA = value;
                    if (_radio != null)
                    {
                        _radio.CWIambicModeA = _cwIambicModeA;
                    }
                    RaisePropertyChanged("CWIambicModeA");
                    CWIambicModeB = !_cwIambicModeA;
                }

            }
        }
        public bool CWIambicModeB
        {
            get { return _cwIambicModeB; }
            set
            {
                if (_cwIambicModeB != value)
                {
                    _cwIambicModeB = value;
                    if (_radio != null)
                    {
                        _radio.CWIambicModeB = _cwIambicModeB;
                    }
                    RaisePropertyChanged("CWIambicModeB");
                    CWIambicModeA = !_cwIambicModeB;
                }

            }
        }

        /// <summary>
        /// Both CWU and CWL write the radio's single CWL_Enabled flag. Setting CWU true sends
        /// CWL_Enabled false; the CWL setter then sends false again before the chain stops on an
        /// unchanged CWU.
        /// </summary>
        public bool CWU
        {
            get { return _cwu; }
            set
            {
                if (_cwu != value)
                {
                    _cwu = value;
                    if (_radio != null)
                    {
                        _radio.CWL_Enabled = !_cwu;
                    }
                    RaisePropertyChanged("CWU");
                    CWL = !_cwu;
                }
            }
        }

        public bool CWL
        {
            get { return _cwl; }
            set
            {
                if (_cwl != value)
                {
                    _cwl = value;
                    if (_radio != null)
                    {
                        _radio.CWL_Enabled = _cwl;
                    }
                    RaisePropertyChanged("CWL");
                    CWU = !_cwl;
                }
            }
        }
        public bool CWSwapPaddles
        {
            get { return _cwSwapPaddles; }
            set
            {
                if (_cwSwapPaddles != value)
                {
                    _cwSwapPaddles = value;
                    if (_radio != null)
                    {
                        _radio.CWSwapPaddles = _cwSwapPaddles;
                    }
                    RaisePropertyChanged("CWSwapPaddles");
                }
            }
        }
        /// <summary>
        /// Stored, sent to the attached radio and announced on a change. It starts true until the
        /// radio reports otherwise.
        /// </summary>
        public bool SyncCWX
        {
            get { return _syncCWX; }
            set
            {
                if (_syncCWX != value)
                {
                    _syncCWX = value;
                    if (_radio != null)
                    {
                        _radio.SyncCWX = _syncCWX;
                    }
                    RaisePropertyChanged("SyncCWX");
                }
            }
        }

        public bool APFMode
        {
            get { return _apfMode; }
            set
            {
                if (_apfMode != value)
                {
                    _apfMode = value;
                    if (_radio != null)
                    {
                        _radio.APFMode = _apfMode;
                    }
                    RaisePropertyChanged("APFMode");
                }
            }
        }
        public double APFQFactor
        {
            get { return _apfQFactor; }
            set
            {
                if (_apfQFactor != value)
                {
                    _apfQFactor = value;
                    if (_radio != null)
                    {
                        _radio.APFQFactor = _apfQFactor;
                    }
                    RaisePropertyChanged("APFQFactor");
                }
            }
        }
        public double APFGain
        {
            get { return _apfGain; }
            set
            {
                if (_apfGain != value)
                {
                    _apfGain = value;
                    if (_radio != null)
                    {
                        _radio.APFGain = _apfGain;
                    }
                    RaisePropertyChanged("APFGain");
                }
            }
        }
        public int LineoutGain
        {
            get { return _lineoutGain; }
            set
            {
                if (_lineoutGain != value)
                {
                    _lineoutGain = value;
                    if (_radio != null)
                    {
                        _radio.LineoutGain = _lineoutGain;
                    }
                    RaisePropertyChanged("LineoutGain");
                }
            }
        }

        public bool LineoutMute
        {
            get { return _lineoutMute; }
            set
            {
                if (_lineoutMute != value)
                {
                    _lineoutMute = value;
                    if (_radio != null)
                    {
                        _radio.LineoutMute = _lineoutMute;
                    }
                    RaisePropertyChanged("LineoutMute");
                }
            }
        }

        /// <summary>
        /// Only view state; it is not forwarded to the radio.
        /// </summary>
        public Visibility LineoutAudioControlsVisibility
        {
            get => _lineoutAudioControlsVisibility;
            set
            {
                if (_lineoutAudioControlsVisibility != value)
                {
                    _lineoutAudioControlsVisibility = value;
                    RaisePropertyChanged("LineoutAudioControlsVisibility");
                }
            }
        }

        public int HeadphoneGain
        {
            get { return _headphoneGain; }
            set
            {
                if (_headphoneGain != value)
                {
                    _headphoneGain = value;
                    if (_radio != null)
                    {
                        _radio.HeadphoneGain = _headphoneGain;
                    }
                    RaisePropertyChanged("HeadphoneGain");
                }
            }
        }

        public bool HeadphoneMute
        {
            get { return _headphoneMute; }
            set
            {
                if (_headphoneMute != value)
                {
                    _headphoneMute = value;
                    if (_radio != null)
                    {
                        _radio.HeadphoneMute = _headphoneMute;
                    }
                    RaisePropertyChanged("HeadphoneMute");
                }
            }
        }

        /// <summary>
        /// Treats the sample as dBm, converts it to watts with 10^((dBm−30)/10) and rounds to 0.1.
        /// For example, 50 dBm becomes 100 W and 40 dBm becomes 10 W. Repeats after rounding are
        /// ignored, and a change reaches the view through ForwardPowerMeterWidth.
        /// </summary>
        public float ForwardPower
        {
            get { return _forwardPower; }
            set
            {
                float data_test = (float)Math.Round(Math.Pow(10, (value - 30.0) / 10.0), 1);
                if (data_test == _forwardPower)
                    return;
                else
                {
                    _forwardPower = data_test;
                    UpdateForwardPowerMeter();
                }
            }
        }

        /// <summary>
        /// Scales watts to pixels so that 120 W fills 243. For example, 60 W gives 121.5. Results
        /// are clamped to 0–243.
        /// </summary>
        private void UpdateForwardPowerMeter()
        {
            double width = _forwardPower * 243.0 / 120.0;

            if (width > 243)
                width = 243;
            else if (width < 0)
            {
                width = 0;
            }

            ForwardPowerMeterWidth = width;
        }

        public double ForwardPowerMeterWidth
        {
            get => _forwardPowerMeterWidth;
            set
            {
                if (_forwardPowerMeterWidth != value)
                {
                    _forwardPowerMeterWidth = value;
                    RaisePropertyChanged("ForwardPowerMeterWidth");
                }
            }
        }

        /// <summary>
        /// Uses the same dBm-to-watts conversion and 0.1 rounding as ForwardPower; for example, 30
        /// dBm becomes 1 W. This value is announced directly rather than through a meter width.
        /// </summary>
        public float ReflectedPower
        {
            get { return _reflectedPower; }
            set
            {
                float data_test = (float)Math.Round(Math.Pow(10, (value - 30.0) / 10.0), 1);
                if (_reflectedPower != data_test)
                {
                    _reflectedPower = data_test;
                    RaisePropertyChanged("ReflectedPower");
                }
            }
        }

        /// <summary>
        /// Rounds to two decimals before comparing, so tiny jitter does not redraw the meter.
        /// </summary>
        public float SWR
        {
            get { return _swr; }
            set
            {
                var sWRValue = (float)Math.Round(value, 2);
                if (_swr != sWRValue)
                {
                    _swr = sWRValue;
                    UpdateSWRMeter();
                }
            }
        }

        /// <summary>
        /// Maps SWR 1–3 linearly onto 0–240 pixels. For example, 2.0 gives 120 and 1.5 gives 60.
        /// Values of 3 and above clamp to 240, and values below 1 clamp to 0.
        /// </summary>
        private void UpdateSWRMeter()
        {
            double min_swr = 1;
            double max_swr = 3;

            double width = ((_swr - min_swr) / (max_swr - min_swr)) * 240;

            if (width > 240)
                width = 240;
            else if (width < 0)
            {
                width = 0;
            }

            SWRMeterWidth = width;
        }

        public double SWRMeterWidth
        {
            get => _swrMeterWidth;
            set
            {
                if (_swrMeterWidth != value)
                {
                    _swrMeterWidth = value;
                    RaisePropertyChanged("SWRMeterWidth");
                }
            }
        }

        /// <summary>
        /// Rounds to 0.1 before comparing and announces only a changed rounded value.
        /// </summary>
        public float PATemp
        {
            get { return _paTemp; }
            set
            {
                var pATemp = (float)Math.Round(value, 1);
                if (_paTemp != pATemp)
                {
                    _paTemp = pATemp;
                    RaisePropertyChanged("PATemp");
                }
            }
        }

        /// <summary>
        /// The mic values store the rounded sample only and raise no notification here.
        /// </summary>
        public float Mic
        {
            get { return _mic; }
            set
            {
                var mic = (float)Math.Round(value, 1);
                if (_mic != mic)
                {
                    _mic = mic;
                }
            }
        }

        public float MicPeak
        {
            get { return _micPeak; }
            set
            {
                var micPeak = (float)Math.Round(value, 1);
                if (_micPeak != micPeak)
                {
                    _micPeak = micPeak;
                }
            }
        }

        public float MicPC
        {
            get { return _micPC; }
            set
            {
                var micPC = (float)Math.Round(value, 1);
                if (_micPC != micPC)
                {
                    _micPC = micPC;
                }
            }
        }

        public float MicPCPeak
        {
            get { return _micPCPeak; }
            set
            {
                var micPCPeak = (float)Math.Round(value, 1);
                if (_micPCPeak != micPCPeak)
                {
                    _micPCPeak = micPCPeak;
                }
            }
        }

        /// <summary>
        /// A changed rounded peak recomputes the compression meter width.
        /// </summary>
        public float CompPeak
        {
            get { return _compPeak; }
            set
            {
                var compPeak = (float)Math.Round(value, 1);
                if (_compPeak != compPeak)
                {
                    _compPeak = compPeak;
                    UpdateCompMeter();
                }             
            }
        }

        /// <summary>
        /// A changed rounded reading advances the ALC state machine and recomputes the meter width.
        /// </summary>
        public float HWAlc
        {
            get { return _hwAlc; }
            set
            {
                var hwAlc = (float)Math.Round(value, 1);
                if (_hwAlc != hwAlc)
                {
                    _hwAlc = hwAlc;
                    UpdateHWAlcMeter();
                }
            }
        }

        public bool ShowTxInWaterfall
        {
            get { return _showTxInWaterfall; }
            set
            {
                if (_showTxInWaterfall != value)
                {
                    _showTxInWaterfall = value;
                    if (_radio != null)
                    {
                        _radio.ShowTxInWaterfall = _showTxInWaterfall;
                    }
                    RaisePropertyChanged("ShowTxInWaterfall");
                }
            }
        }

        public System.Windows.Media.SolidColorBrush RectFill
        {
            get { return _rectFill; }
            set
            {
                if (_rectFill != value)
                {
                    _rectFill = value;
                    RaisePropertyChanged("RectFill");
                }
            }
        }

        /// <summary>
        /// Maps a compression peak in dB onto 0–243. Dividing by −25 makes more negative readings
        /// wider: −10 dB gives 0.4 × 243 = 97.2, −30 dB clamps to 243, and positive readings clamp
        /// to 0. The bar shows only while metering in receive or while MOX is keyed without tune,
        /// and only with the speech processor on; otherwise the width is 0.
        /// </summary>
        private void UpdateCompMeter()
        {
            double min_db = -25;
            double max_db = 0;

            double width = (_compPeak / (min_db - max_db)) * 243;

            if (width > 243)
                width = 243;
            else if (width < 0)
            {
                width = 0;
            }

            if (MetInRX || (Mox && !TXTune))
            {
                if (SpeechProcessorEnable)
                {
                    CompMeterWidth = width;
                }
                else
                {
                    CompMeterWidth = 0;
                }
            }
            else
            {
                CompMeterWidth = 0;
            }
        }

        /// <summary>
        /// Maps an ALC reading in dB onto 0–243 by dividing by −4, so −2 gives 121.5 and −5 clamps
        /// to 243. The state machine is advanced first, so the width follows the new state: IDLE
        /// hides the bar, and ACTIVE and HOLD show it. With ALC disabled the width is always 0.
        /// </summary>
        private void UpdateHWAlcMeter()
        {
            double min_db = -4;
            double max_db = 0;

            double width = (_hwAlc / (min_db - max_db)) * 243;

            if (width > 243)
                width = 243;
            else if (width < 0)
            {
                width = 0;
            }

            if (_hwalcEnabled)
            {
                UpdateHWAlcMeterState();

                switch (hw_alc_state)
                {
                    case HWAlcState.IDLE:
                        HWAlcMeterWidth = 0;
                        break;
                    case HWAlcState.ACTIVE:
                    case HWAlcState.HOLD:
                        HWAlcMeterWidth = width;
                        break;
                }
            }
            else
            {
                HWAlcMeterWidth = 0;
            }
        }

        /// <summary>
        /// Steps the ALC state machine until it settles. IDLE moves to ACTIVE on a negative
        /// reading, ACTIVE moves to HOLD on exactly 0, and HOLD returns to ACTIVE on a negative
        /// reading or otherwise starts the release timer. Example: ACTIVE with reading 0 moves to
        /// HOLD, loops once more, sees 0 again, starts the timer and stops. Any other reading ends
        /// the loop in the current state.
        /// </summary>
        private void UpdateHWAlcMeterState()
        {
            var done = false;

            while (_hwalcEnabled && !done)
            {
                switch (hw_alc_state)
                {
                    case HWAlcState.IDLE:
                        if (_hwAlc < 0)
                        {
                            hw_alc_state = HWAlcState.ACTIVE;
                        }
                        else
                        {
                            done = true;
                        }
                        break;
                    case HWAlcState.ACTIVE:
                        if (_hwAlc == 0)
                        {
                            hw_alc_state = HWAlcState.HOLD;
                        }
                        else
                        {
                            done = true;
                        }
                        break;
                    case HWAlcState.HOLD:
                        if (_hwAlc < 0)
                        {
                            hw_alc_state = HWAlcState.ACTIVE;
                        }
                        else
                        {
                            // Each time a non-negative reading arrives in HOLD, a new one-shot
                            // 5000 ms timer is started and stored in hw_alc_timer.
                            hw_alc_timer = new System.Threading.Timer(Timer_Elapsed, null, 5000, System.Threading.Timeout.Infinite);
                            done = true;
                        }
                        break;
                }
            }

            // The meter selector follows the state: IDLE selects the SWR meter, and ACTIVE or HOLD
            // selects ALC.
            UpdateTXViewVisualStateMeter();
        }

        /// <summary>
        /// Runs on a thread-pool thread, as System.Threading.Timer callbacks do. It forces IDLE and
        /// recomputes the width. If the stored reading is still negative, the state machine moves
        /// straight back to ACTIVE and the bar stays visible.
        /// </summary>
        private void Timer_Elapsed(Object state)
        {
            hw_alc_state = HWAlcState.IDLE;
            UpdateHWAlcMeter();
        }

        public Thickness MicMeterPeakMargin
        {
            get { return _micMeterPeakMargin; }
            set
            {
                if (_micMeterPeakMargin != value)
                {
                    _micMeterPeakMargin = value;
                    RaisePropertyChanged("MicMeterPeakMargin");
                }
            }
        }

        public double MicMeterWidth
        {
            get { return _micMeterWidth; }
            set
            {
                if (_micMeterWidth != value)
                {
                    _micMeterWidth = value;
                    RaisePropertyChanged("MicMeterWidth");
                }
            }
        }

        public double CompMeterWidth
        {
            get { return _compMeterWidth; }
            set
            {
                if (_compMeterWidth != value)
                {
                    _compMeterWidth = value;
                    RaisePropertyChanged("CompMeterWidth");
                }
            }
        }

        public double HWAlcMeterWidth
        {
            get => _hwAlcMeterWidth;
            set
            {
                if (_hwAlcMeterWidth != value)
                {
                    _hwAlcMeterWidth = value;
                    RaisePropertyChanged("HWAlcMeterWidth");
                }
            }
        }

        public bool MicBias
        {
            get { return _micBias; }
            set
            {
                if (_micBias != value)
                {
                    _micBias = value;
                    if (_radio != null)
                    {
                        _radio.MicBias = _micBias;
                    }
                    RaisePropertyChanged("MicBias");
                }
            }
        }

        public bool MicBoost
        {
            get { return _micBoost; }
            set
            {
                if (_micBoost != value)
                {
                    _micBoost = value;
                    if (_radio != null)
                    {
                        _radio.MicBoost = _micBoost;
                    }
                    RaisePropertyChanged("MicBoost");
                }
            }
        }

        /// <summary>
        /// Disabling ALC with a radio attached also resets the state machine to IDLE, so the meter
        /// selector falls back to SWR.
        /// </summary>
        public bool HWAlcEnabled
        {
            get { return _hwalcEnabled; }
            set
            {
                if (_hwalcEnabled != value)
                {
                    _hwalcEnabled = value;
                    if (_radio != null)
                    {
                        _radio.HWAlcEnabled = _hwalcEnabled;

                        if (!_hwalcEnabled)
                        {
                            hw_alc_state = HWAlcState.IDLE;
                        }
                    }

                    UpdateTXViewVisualStateMeter();
                    RaisePropertyChanged("HWAlcEnabled");
                }
            }
        }

        /// <summary>
        /// Sets the TX panel layout from the mode and dims the EQ/compander controls for DIGL,
        /// DIGU, FDV and RTTY. Every other mode, including null, enables them.
        /// </summary>
        public string TXMode
        {
            get { return _txMode; }
            set
            {
                if (_txMode != value)
                {
                    _txMode = value;

                    RaisePropertyChanged("TXMode");

                    UpdateTXViewVisualState();

                    switch (_txMode)
                    {
                        case "DIGL":
                        case "DIGU":
                        case "FDV":
                        case "RTTY":
                            EqCompEnable = false;
                            break;
                        default:
                            EqCompEnable = true;
                            break;
                    }
                }
            }
        }

        public double EqCompOpacity
        {
            get { return _eqCompOpacity; }
            set
            {
                if (_eqCompOpacity != value)
                {
                    _eqCompOpacity = value;
                    RaisePropertyChanged("EqCompOpacity");
                }
            }
        }

        public double DEXPOpacity
        {
            get { return _dexpOpacity; }
            set
            {
                if (_dexpOpacity != value)
                {
                    _dexpOpacity = value;
                    RaisePropertyChanged("DEXPOpacity");
                }
            }
        }

        /// <summary>
        /// Opacity follows the flag: 1 when enabled and 0.6 when disabled. Both are announced only
        /// on a real change.
        /// </summary>
        public bool EqCompEnable
        {
            get { return _eqCompEnable; }
            set
            {
                if (_eqCompEnable != value)
                {
                    _eqCompEnable = value;

                    if (_eqCompEnable)
                        EqCompOpacity = 1;
                    else
                        EqCompOpacity = 0.6;

                    RaisePropertyChanged("EqCompEnable");
                }
            }
        }

        public bool CompanderOn
        {
            get { return _companderOn; }
            set
            {
                if (_companderOn != value)
                {
                    _companderOn = value;
                    if (_radio != null)
                    {
                        _radio.CompanderOn = _companderOn;
                    }
                    RaisePropertyChanged("CompanderOn");
                }
            }
        }

        /// <summary>
        /// Only code inside the assembly can set it. DEXPOpacity follows it: 1 when on, 0.6 when
        /// off.
        /// </summary>
        public bool DEXPEnabled
        {
            get => _dexpEnabled;
            internal set
            {
                if (_dexpEnabled != value)
                {
                    _dexpEnabled = value;

                    if (_dexpEnabled)
                        DEXPOpacity = 1;
                    else
                        DEXPOpacity = 0.6;

                    RaisePropertyChanged("DEXPEnabled");
                }
            }
        }

        public int CompanderLevel
        {
            get { return _companderLevel; }
            set
            {
                if (_companderLevel != value)
                {
                    _companderLevel = value;
                    if (_radio != null)
                    {
                        _radio.CompanderLevel = _companderLevel;
                    }
                    RaisePropertyChanged("CompanderLevel");
                }
            }
        }

        /// <summary>
        /// Only the exact mode text "CW" selects the CW layout; every other mode, including null,
        /// selects the voice layout.
        /// </summary>
        private void UpdateTXViewVisualState()
        {
            switch (_txMode)
            {
                case "CW":
                    TXViewVisualState = TXViewVisualState.CW;
                    break;
                default:
                    TXViewVisualState = TXViewVisualState.Voice;
                    break;
            }
        }

        /// <summary>
        /// Chooses between the SWR and ALC meters from the ALC state alone; whether ALC is enabled
        /// is checked by the callers.
        /// </summary>
        private void UpdateTXViewVisualStateMeter()
        {
            switch (hw_alc_state)
            {
                case HWAlcState.IDLE:
                    TXViewVisualStateMeter = TXViewVisualStateMeter.SWR;
                    break;
                case HWAlcState.ACTIVE:
                case HWAlcState.HOLD:
                    TXViewVisualStateMeter = TXViewVisualStateMeter.ALC;
                    break;
            }
        }        

        public TXViewVisualState TXViewVisualState
        {
            get => _txViewVisualState;
            set
            {
                if (_txViewVisualState != value)
                {
                    _txViewVisualState = value;
                    RaisePropertyChanged("TXViewVisualState");
                }
            }
        }

        public TXViewVisualStateMeter TXViewVisualStateMeter
        {
            get => _txViewVisualStateMeter;
            set
            {
                if (_txViewVisualStateMeter != value)
                {
                    _txViewVisualStateMeter = value;
                    RaisePropertyChanged("TXViewVisualStateMeter");
                }
            }
        }

        public ObservableCollection<string> MicInputList
        {
            get => _micInputList;
            set
            {
                _micInputList = value;
                RaisePropertyChanged("MicInputList");
            }
        }

        public ObservableCollection<string> ProfileMicList
        {
            get => _profileMicList;
            set
            {
                _profileMicList = value;
                RaisePropertyChanged("ProfileMicList");
            }
        }

        /// <summary>
        /// Stored, sent to the radio's microphone profile selection and announced on a change.
        /// </summary>
        public string ProfileMicSelection
        {
            get { return _profileMicSelection; }
            set
            {
                if (_profileMicSelection != value)
                {
                    _profileMicSelection = value;
                    if (_radio != null)
                    {
                        _radio.ProfileMICSelection = _profileMicSelection;
                    }
                    RaisePropertyChanged("ProfileMicSelection");
                }
            }
        }
        public string ProfileCWSelection
        {
            get { return _profileCWSelection; }
            set
            {
                if (_profileCWSelection != value)
                {
                    _profileCWSelection = value;
                    if (_radio != null)
                    {
                        _radio.ProfileCWSelection = _profileCWSelection;
                    }
                    RaisePropertyChanged("ProfileCWSelection");
                }
            }
        }

        public ObservableCollection<string> ProfileTXList
        {
            get => _profileTXList;
            set
            {
                _profileTXList = value;
                RaisePropertyChanged("ProfileTXList");
            }
        }

        public ObservableCollection<string> ProfileManagerTXList
        {
            get => _profileManagerTXList;
            set
            {
                _profileManagerTXList = value;
                RaisePropertyChanged("ProfileManagerTXList");
            }
        }

        /// <summary>
        /// Null is ignored, so a view clearing its selection does not clear the radio's TX profile.
        /// There is no repeat check, so choosing the same name again sends it to the radio again.
        /// </summary>
        public string ProfileTXSelection
        {
            get { return _profileTXSelection; }
            set
            {
                if (value != null)
                {
                    _profileTXSelection = value;
                    if (_radio != null)
                    {
                        _radio.ProfileTXSelection = _profileTXSelection;
                    }

                    RaisePropertyChanged("ProfileTXSelection");
                }
            }
        }

        /// <summary>
        /// Builds a fresh collection and assigns it whole, so the view gets one property change
        /// instead of many item events. The list holds two save entries, a null, two manager
        /// entries, a null, then each global profile. Underscores are doubled because WPF menu
        /// headers read a single underscore as an access-key marker; for example, "My_Rig" becomes
        /// "My__Rig".
        /// </summary>
        private void updateMainProfilesMenuList()
        {
            ObservableCollection<string> newMainProfileslMenuList = new ObservableCollection<string>();
            newMainProfileslMenuList.Add("Save Global Profile");
            newMainProfileslMenuList.Add("Save Transmit Profile");
            newMainProfileslMenuList.Add(null);
            newMainProfileslMenuList.Add("Profile Manager...");
            newMainProfileslMenuList.Add("Import/Export Profiles...");
            newMainProfileslMenuList.Add(null);
            foreach (string profile in ProfileGlobalList)
            {
                newMainProfileslMenuList.Add(profile.Replace("_", "__"));
            }
            MainProfilesMenuList = newMainProfileslMenuList;
        }

        public ObservableCollection<string> MainProfilesMenuList
        {
            get { return _mainProfilesMenuList; }
            set
            {
                _mainProfilesMenuList = value;
                RaisePropertyChanged("MainProfilesMenuList");
            }
        }

        public ObservableCollection<string> ProfileGlobalList
        {
            get => _profileGlobalList;
            set
            {
                _profileGlobalList = value;
                RaisePropertyChanged("ProfileGlobalList");
            }
        }
        /// <summary>
        /// Rebuilds the manager list on the UI dispatcher without waiting, leaving out TX profile
        /// names that contain "*". It uses Application.Current directly, so it needs a running WPF
        /// application.
        /// </summary>
        private void _generateProfileTXManagerList()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
            {
                _profileManagerTXList.Clear();
                foreach (string type in _profileTXList)
                {
                    if (!type.Contains("*"))
                    {
                        _profileManagerTXList.Add(type);
                    }
                }
                RaisePropertyChanged("ProfileManagerTXList");
            }));

        }

        /// <summary>
        /// Has no equality check, so every assignment is sent to the attached radio and announced,
        /// even when it repeats the current selection.
        /// </summary>
        public string ProfileGlobalSelection
        {
            get { return _profileGlobalSelection; }
            set
            {
                _profileGlobalSelection = value;
                if (_radio != null)
                {
                    _radio.ProfileGlobalSelection = _profileGlobalSelection;
                }
                RaisePropertyChanged("ProfileGlobalSelection");
            }
        }
        public ObservableCollection<string> ProfileDisplayList
        {
            get => _profileDisplayList;
            set
            {
                _profileDisplayList = value;
                RaisePropertyChanged("ProfileDisplaysList");
            }
        }
        public string ProfileDisplaySelection
        {
            get { return _profileDisplaySelection; }
            set
            {
                if (_profileDisplaySelection != value)
                {
                    _profileDisplaySelection = value;
                    if (_radio != null)
                    {
                        _radio.ProfileDisplaySelection = _profileDisplaySelection;
                    }
                    RaisePropertyChanged("ProfileDisplaySelection");
                }
            }
        }

        /// <summary>
        /// Ignores null or empty names and does nothing without a radio. The same guards apply to
        /// the save and delete-global methods below.
        /// </summary>
        public void DeleteTXProfile(string profile_name)
        {
            if (profile_name == null || profile_name == "")
            {
                return;
            }

            if (_radio != null)
            {
                _radio.DeleteTXProfile(profile_name);
            }
        }

        public void SaveGlobalProfile(string profile_name)
        {
            if (profile_name == null || profile_name == "")
            {
                return;
            }

            if (_radio != null)
            {
                _radio.SaveGlobalProfile(profile_name);
            }
        }

        public void DeleteGlobalProfile(string profile_name)
        {
            if (profile_name == null || profile_name == "")
            {
                return;
            }

            if (_radio != null)
            {
                _radio.DeleteGlobalProfile(profile_name);
            }
        }

        public bool ACCOn
        {
            get { return _accOn; }
            set
            {
                if (_accOn != value)
                {
                    _accOn = value;
                    if (_radio != null)
                    {
                        _radio.ACCOn = _accOn;
                    }
                    RaisePropertyChanged("ACCOn");
                }
            }
        }

        /// <summary>
        /// Repeats return early, so neither the radio nor the view sees a duplicate.
        /// </summary>
        public bool DAXOn
        {
            get => _daxOn;
            set
            {
                if (_daxOn == value)
                {
                    return;
                }

                _daxOn = value;
                if (_radio != null)
                {
                    _radio.DAXOn = _daxOn;
                }
                RaisePropertyChanged("DAXOn");
            }
        }

        /// <summary>
        /// Stores without notification. The radio event case writes the field and announces it
        /// itself.
        /// </summary>
        public string DatabaseExportException
        {
            get => _databaseExportException;
            set
            {
                _databaseExportException = value;
            }
        }

        /// <summary>
        /// Drives the export button: false disables it with "Exporting...", and true enables it
        /// with "Export". It has no equality check, so every report updates the button.
        /// </summary>
        public bool DatabaseExportComplete
        {
            get => _databaseExportComplete;
            set
            {
                _databaseExportComplete = value;
                DatabaseExportButtonEnabled = _databaseExportComplete;
                if (_databaseExportComplete)
                {
                    DatabaseExportButtonContent = "Export";
                }
                else
                {
                    DatabaseExportButtonContent = "Exporting...";
                }

                RaisePropertyChanged("DatabaseExportComplete");
            }
        }

        /// <summary>
        /// Same scheme for import: false disables the button with "Importing...", and true restores
        /// "Import".
        /// </summary>
        public bool DatabaseImportComplete
        {
            get => _databaseImportComplete;
            set
            {
                _databaseImportComplete = value;
                DatabaseImportButtonEnabled = _databaseImportComplete;
                if (_databaseImportComplete)
                {
                    DatabaseImportButtonContent = "Import";
                }
                else
                {
                    DatabaseImportButtonContent = "Importing...";
                }

                RaisePropertyChanged("DatabaseImportComplete");
            }
        }

        public bool DatabaseImportButtonEnabled
        {
            get => _databaseImportButtonEnabled;
            set
            {
                _databaseImportButtonEnabled = value;

                RaisePropertyChanged("DatabaseImportButtonEnabled");
            }
        }

        public string DatabaseImportButtonContent
        {
            get => _databaseImportButtonContent;
            set
            {
                _databaseImportButtonContent = value;

                RaisePropertyChanged("DatabaseImportButtonContent");
            }
        }

        public bool DatabaseExportButtonEnabled
        {
            get => _databaseExportButtonEnabled;
            set
            {
                if (_databaseExportButtonEnabled != value)
                {
                    _databaseExportButtonEnabled = value;

                    RaisePropertyChanged("DatabaseExportButtonEnabled");
                }
            }
        }

        public string DatabaseExportButtonContent
        {
            get => _databaseExportButtonContent;
            set
            {
                _databaseExportButtonContent = value;

                RaisePropertyChanged("DatabaseExportButtonContent");
            }
        }

        /// <summary>
        /// View-only flag, starting true; it is never forwarded to the radio.
        /// </summary>
        public bool ACCEnabled
        {
            get => _accEnabled;
            set
            {
                if (_accEnabled != value)
                {
                    _accEnabled = value;
                    RaisePropertyChanged("ACCEnabled");
                }
            }
        }

        public bool SimpleVOXEnable
        {
            get { return _simpleVOXEnable; }
            set
            {
                if (_simpleVOXEnable != value)
                {
                    _simpleVOXEnable = value;
                    if (_radio != null)
                    {
                        _radio.SimpleVOXEnable = _simpleVOXEnable;
                    }
                    RaisePropertyChanged("SimpleVOXEnable");
                }
            }
        }
        public int SimpleVOXLevel
        {
            get { return _simpleVOXLevel; }
            set
            {
                if (_simpleVOXLevel != value)
                {
                    _simpleVOXLevel = value;
                    if (_radio != null)
                    {
                        _radio.SimpleVOXLevel = _simpleVOXLevel;
                    }
                    RaisePropertyChanged("SimpleVOXLevel");
                }
            }
        }
        public int SimpleVOXDelay
        {
            get { return _simpleVOXDelay; }
            set
            {
                if (_simpleVOXDelay != value)
                {
                    _simpleVOXDelay = value;
                    if (_radio != null)
                    {
                        _radio.SimpleVOXDelay = _simpleVOXDelay;
                    }
                    RaisePropertyChanged("SimpleVOXDelay");
                }
            }
        }
        public bool SpeechProcessorEnable
        {
            get { return _speechProcessorEnable; }
            set
            {
                if (_speechProcessorEnable != value)
                {
                    _speechProcessorEnable = value;
                    if (_radio != null)
                    {
                        _radio.SpeechProcessorEnable = _speechProcessorEnable;
                    }
                    RaisePropertyChanged("SpeechProcessorEnable");
                }
            }
        }
        public UInt32 SpeechProcessorLevel
        {
            get { return _speechProcessorLevel; }
            set
            {
                if (_speechProcessorLevel != value)
                {
                    _speechProcessorLevel = value;
                    if (_radio != null)
                    {
                        _radio.SpeechProcessorLevel = _speechProcessorLevel;
                    }
                    RaisePropertyChanged("SpeechProcessorLevel");
                }
            }
        }
        public string RegionCode
        {
            get { return _regionCode; }
            set
            {
                if (_regionCode != value)
                {
                    _regionCode = value;
                    RaisePropertyChanged("RegionCode");
                }
            }
        }
        public bool FlexControlEnable
        {
            get => _flexControlEnable;
            set
            {
                if (_flexControlEnable != value)
                {
                    _flexControlEnable = value;
                    RaisePropertyChanged("FlexControlEnable");
                }
            }
        }
        /// <summary>
        /// Clamps the level to 0–100 before comparing; for example, 150 becomes 100 and −5 becomes
        /// 0. If the clamped value is unchanged but the request was out of range, the property is
        /// announced anyway so a bound control snaps back.
        /// </summary>
        public int AMCarrierLevel
        {
            get { return _amCarrierLevel; }
            set
            {
                int temp = value;
                if (temp < 0) temp = 0;
                if (temp > 100) temp = 100;
                if (_amCarrierLevel != temp)
                {
                    _amCarrierLevel = temp;
                    if (_radio != null)
                    {
                        _radio.AMCarrierLevel = _amCarrierLevel;
                    }
                    RaisePropertyChanged("AMCarrierLevel");
                }
                else if (temp != value) RaisePropertyChanged("AMCarrierLevel"); // keep the UI consistent with what is allowed
            }
        }
        public Visibility TXVisibility
        {
            get { return _txVisibility; }
            set
            {
                if (_txVisibility != value)
                {
                    _txVisibility = value;
                    RaisePropertyChanged("TXVisibility");
                }
            }
        }

        public bool BinauralRX
        {
            get { return _binauralRX; }
            set
            {
                if (_binauralRX != value)
                {
                    _binauralRX = value;
                    if (_radio != null)
                    {
                        _radio.BinauralRX = _binauralRX;
                    }
                    RaisePropertyChanged("BinauralRX");
                }
            }
        }
        public bool StartOffsetEnabled
        {
            get => _startOffsetEnabled;
            set
            {
                if (_startOffsetEnabled != value)
                {
                    _startOffsetEnabled = value;
                    if (_radio != null)
                    {
                        _radio.StartOffsetEnabled = _startOffsetEnabled;
                    }
                    RaisePropertyChanged("StartOffsetEnabled");
                }
            }
        }
        public int FreqErrorPPB
        {
            get { return _freqErrorPPB; }
            set
            {
                if (_freqErrorPPB != value)
                {
                    _freqErrorPPB = value;
                    if (_radio != null)
                    {
                        _radio.FreqErrorPPB = _freqErrorPPB;
                    }
                    RaisePropertyChanged("FreqErrorPPB");
                }
            }
        }

        public Visibility FreqErrorPPBVisibility
        {
            get { return _freqErrorPPBVisibility; }
            set
            {
                if (_freqErrorPPBVisibility != value)
                {
                    _freqErrorPPBVisibility = value;
                    RaisePropertyChanged("FreqErrorPPBVisibility");
                }
            }
        }

        public double CalFreq
        {
            get { return _calFreq; }
            set
            {
                if (_calFreq != value)
                {
                    _calFreq = value;
                    if (_radio != null)
                    {
                        _radio.CalFreq = _calFreq;
                    }
                    RaisePropertyChanged("CalFreq");
                }
            }
        }

        public bool TNFEnabled
        {
            get { return _tnfEnabled; }
            set
            {
                if (_tnfEnabled != value)
                {
                    _tnfEnabled = value;
                    if (_radio != null)
                    {
                        _radio.TNFEnabled = _tnfEnabled;
                    }
                    RaisePropertyChanged("TNFEnabled");
                }
            }
        }

        public bool FullDuplexEnabled
        {
            get { return _fullDuplexEnabled; }
            set
            {
                if (_fullDuplexEnabled != value)
                {
                    _fullDuplexEnabled = value;
                    if (_radio != null)
                    {
                        _radio.FullDuplexEnabled = _fullDuplexEnabled;
                    }
                    RaisePropertyChanged("FullDuplexEnabled");
                }
            }
        }

        public Visibility GPSInstalledVisibility
        {
            get { return _gpsInstalledVisibility; }
            set
            {
                if (_gpsInstalledVisibility != value)
                {
                    _gpsInstalledVisibility = value;
                    RaisePropertyChanged("GPSInstalledVisibility");
                }
            }
        }

        /// <summary>
        /// The GPS panel shows only when GPS is installed and the status is not "Not Present";
        /// otherwise the frequency-error control shows instead. GPSStatus applies the same switch
        /// from the status alone, so whichever setter runs last decides.
        /// </summary>
        public bool GPSInstalled
        {
            get { return _gpsInstalled; }
            set
            {
                if (_gpsInstalled != value)
                {
                    _gpsInstalled = value;
                    RaisePropertyChanged("GPSInstalled");

                    if (_gpsInstalled && (_gpsStatus != "Not Present"))
                    {
                        GPSInstalledVisibility = Visibility.Visible;
                        FreqErrorPPBVisibility = Visibility.Hidden;
                    }
                    else
                    {
                        GPSInstalledVisibility = Visibility.Hidden;
                        FreqErrorPPBVisibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the radio to install GPS. GPSInstalled changes only when the radio later reports
        /// it.
        /// </summary>
        public void GPSInstall()
        {
            if (_radio == null) return;
            _radio.GPSInstall();
        }

        /// <summary>
        /// Asks the radio to uninstall GPS and clears GPSInstalled locally at once, which hides the
        /// GPS panel without waiting for a report.
        /// </summary>
        public void GPSUninstall()
        {
            if (_radio == null) return;
            _radio.GPSUninstall();
            GPSInstalled = false;
        }

        public string GPSLatitude
        {
            get => _gpsLatitude;
            set
            {
                if (_gpsLatitude != value)
                {
                    _gpsLatitude = value;
                    RaisePropertyChanged("GPSLatitude");
                }
            }
        }

        public string GPSLongitude
        {
            get => _gpsLongitude;
            set
            {
                if (_gpsLongitude != value)
                {
                    _gpsLongitude = value;
                    RaisePropertyChanged("GPSLongitude");
                }
            }
        }

        public string GPSGrid
        {
            get => _gpsGrid;
            set
            {
                if (_gpsGrid != value)
                {
                    _gpsGrid = value;
                    RaisePropertyChanged("GPSGrid");
                }
            }
        }

        public string GPSAltitude
        {
            get => _gpsAltitude;
            set
            {
                if (_gpsAltitude != value)
                {
                    _gpsAltitude = value;
                    RaisePropertyChanged("GPSAltitude");
                }
            }
        }

        public string GPSSatellitesTracked
        {
            get => _gpsSatellitesTracked;
            set
            {
                if (_gpsSatellitesTracked != value)
                {
                    _gpsSatellitesTracked = value;
                    RaisePropertyChanged("GPSSatellitesTracked");
                }
            }
        }

        public string GPSSatellitesVisible
        {
            get => _gpsSatellitesVisible;
            set
            {
                if (_gpsSatellitesVisible != value)
                {
                    _gpsSatellitesVisible = value;
                    RaisePropertyChanged("GPSSatellitesVisible");
                }
            }
        }

        public string GPSSpeed
        {
            get => _gpsSpeed;
            set
            {
                if (_gpsSpeed != value)
                {
                    _gpsSpeed = value;
                    RaisePropertyChanged("GPSSpeed");
                }
            }
        }

        public string GPSFreqError
        {
            get => _gpsFreqError;
            set
            {
                if (_gpsFreqError != value)
                {
                    _gpsFreqError = value;
                    RaisePropertyChanged("GPSFreqError");
                }
            }
        }

        /// <summary>
        /// Any status other than "Not Present" shows the GPS panel and hides the frequency-error
        /// control, even if GPSInstalled is false.
        /// </summary>
        public string GPSStatus
        {
            get { return _gpsStatus; }
            set
            {
                if (_gpsStatus != value)
                {
                    _gpsStatus = value;
                    RaisePropertyChanged("GPSStatus");

                    if (_gpsStatus != "Not Present")
                    {
                        GPSInstalledVisibility = Visibility.Visible;
                        FreqErrorPPBVisibility = Visibility.Hidden;
                    }
                    else
                    {
                        GPSInstalledVisibility = Visibility.Hidden;
                        FreqErrorPPBVisibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// The GPS time is copied into TimeStr only while GPS is installed. Otherwise TimeStr keeps
        /// whatever was last set.
        /// </summary>
        public string GPSUtcTime
        {
            get { return _gpsUtcTime; }
            set
            {
                if (_gpsUtcTime != value)
                {
                    _gpsUtcTime = value;
                    RaisePropertyChanged("GPSUtcTime");
                    if (_gpsInstalled)
                    {
                        TimeStr = _gpsUtcTime;
                    }
                }
            }
        }

        public string TimeStr
        {
            get { return _timeStr; }
            set
            {
                if (_timeStr != value)
                {
                    _timeStr = value;
                    RaisePropertyChanged("TimeStr");
                }
            }
        }

        public string DateStr
        {
            get { return _dateStr; }

            set
            {
                if (_dateStr != value)
                {
                    _dateStr = value;
                    RaisePropertyChanged("DateStr");
                }
            }
        }

        /// <summary>
        /// Has no equality check, so every assignment notifies.
        /// </summary>
        public bool ShouldConnect
        {
            get => _shouldConnect;
            set
            {
                _shouldConnect = value;

                RaisePropertyChanged("ShouldConnect");
            }
        }

        #endregion
        public WanSettingsViewModel WanSettingsViewModel { get; set; }

        /// <summary>
        /// Written by the constructor, the Radio setter and the radio event, and included in the
        /// clipboard text.
        /// </summary>
        public string RadioLicenseId
        {
            get => _radioLicenseId;
            set
            {
                if (_radioLicenseId != value)
                {
                    _radioLicenseId = value;
                    RaisePropertyChanged("RadioLicenseId");
                }
            }
        }

        public string MaxLicensedVersion
        {
            get => _maxLicensedVersion;
            set
            {
                if (_maxLicensedVersion != value)
                {
                    _maxLicensedVersion = value;
                    RaisePropertyChanged("MaxLicensedVersion");
                }
            }
        }

        private void UpdateDiscoveryHasWanConnected(ulong discoveryProtocolVersion)
        {
            IsWanConnectedInDiscovery = discoveryProtocolVersion >= FlexVersion.Parse("2.0.0.3");
        }

        /// <summary>
        /// Has no equality check, so every discovery version report re-announces it.
        /// </summary>
        public bool IsWanConnectedInDiscovery
        {
            get => _isWanConnectedInDiscovery;
            set
            {
                _isWanConnectedInDiscovery = value;
                RaisePropertyChanged(nameof(IsWanConnectedInDiscovery));
            }
        }

        public bool IsInternetConnected
        {
            get => _isInternetConnected;
            set
            {
                if (_isInternetConnected != value)
                {
                    _isInternetConnected = value;
                    RaisePropertyChanged("IsInternetConnected");
                }
            }
        }

        /// <summary>
        /// Only code inside the assembly can set it. The radio event case also calls
        /// UpdateConnectInfo, which gives this flag priority over the normal connect text.
        /// </summary>
        public bool HasUnknownRadioLicense
        {
            get => _hasUnknownRadioLicense;
            internal set
            {
                if (_hasUnknownRadioLicense != value)
                {
                    _hasUnknownRadioLicense = value;
                    RaisePropertyChanged("HasUnknownRadioLicense");
                }
            }
        }

        /// <summary>
        /// Written only through the private setter, with no change notification.
        /// </summary>
        public string FrontPanelMacAddress
        {
            get => _frontPanelMacAddress;
            private set => _frontPanelMacAddress = value;
        }

        private ICommand _copyInfoToClipboardCommand;

        /// <summary>
        /// The command is created on first read and kept. Assigning a command replaces it.
        /// </summary>
        public ICommand CopyInfoToClipboardCommand
        {
            get => _copyInfoToClipboardCommand ?? (_copyInfoToClipboardCommand =
                       new RelayCommand<object>((param) =>
                       {
                           CopyInfoToClipBoard();
                       }));
            set => _copyInfoToClipboardCommand = value;
        }

        /// <summary>
        /// Copies one summary line to the clipboard, built from the stored fields, so it reflects
        /// the last values this object received. Internet access shows as "Available" or "NOT
        /// Available".
        /// </summary>
        private void CopyInfoToClipBoard()
        {
            string internetString = _isInternetConnected ? "Available" : "NOT Available";
            System.Windows.Clipboard.SetDataObject($"Serial: {_serial}, Max Licensed Version: {_maxLicensedVersion}, Radio ID: {_radioLicenseId}, Radio IP: {_ipStr}, Radio Internet: {internetString}, Radio Firmware: {_versionStr}");
        }

        /// <summary>
        /// Passes the key state straight to the attached radio. Without a radio the call does
        /// nothing.
        /// </summary>
        public void CWKeyImmediate(bool state)
        {
            if (!(_radio is { } radio))
            {
                return;
            }
            radio.CWKeyImmediate(state);
        }

    }
}
