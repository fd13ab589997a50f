/*
 * Central view model. The constructor restores the last connected radio from Settings, creates the
 * slice, panafall and TNF managers, and watches the discovered radios so it can auto-connect.
 * Choosing a radio runs SetChosenRadio, then TryRadioConnect, then the RadioViewModel setter. A
 * local radio connects at once; a SmartLink radio finishes only when the WAN server reports it
 * ready. TryRadioConnect uses _wanServer for SmartLink radios, so InitWan has to run first. The
 * class also handles wheel tuning with panning at the edges, F-key macros and DVK playback,
 * favourite modes stored in Settings, and transverter button names kept in a fixed array.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.Util;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// The program's main view model: the chosen radio and its connection, the managers of the bound
    /// station's panadapters, slices and TNFs, the active slice, and the settings shared by the views.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        #region Private Fields
        /// <summary>
        /// This count sizes _xvtrNames and matches the Xvtr1Name through Xvtr17Name properties, so
        /// changing it means changing those properties as well.
        /// </summary>
        public const int MAX_XVTRS = 17;

        // fraction of the panadapter's width at each side where tuning moves the panadapter along
        private const double TUNE_EDGE_FRACTION = 0.05;

        private WanServer _wanServer;
        private WanSettingsViewModel _wanSettingsViewModel;
        private RadioListViewModel _radioListViewModel;
        private RadioViewModel _radioViewModel;
        private SliceViewModel _activeSlice;
        /// <summary>
        /// The serial starts empty. TryRadioConnect refuses an empty serial unless the development
        /// file exists.
        /// </summary>
        private string _selectedRadioSerial = "";
        /// <summary>
        /// These two fields mirror Settings and are written only through the private setters
        /// further down, which also save Settings.
        /// </summary>
        private string _lastConnectedRadioSerial;
        private bool _lastConnectedRadioWasSmartLink;
        private Visibility _flexControlNotDetectedVisibility = Visibility.Visible;
        private bool _isSingleClickTuneEnabled;
        private bool _isNewSliceMinimized;
        private string _txMode;
        /// <summary>
        /// This array caches the names shown on the buttons. UpdateXvtrNames compares against it so
        /// it notifies only for slots whose name changed.
        /// </summary>
        private readonly string[] _xvtrNames = new string[MAX_XVTRS];
        #endregion

        #region Ctor
        public MainViewModel()
        {
            // The remembered radio is read before DiscoveredRadios is subscribed, so
            // ShouldAutoConnect can already use it when the first radio is discovered.
            _lastConnectedRadioSerial = Settings.Default.LastConnectedRadioSerial;
            _lastConnectedRadioWasSmartLink = Settings.Default.LastConnectedRadioWasSmartLink;

            FocusHelper = new FocusHelper();
            SliceManager = new SliceManager(this);
            PanafallManager = new PanafallManager(this);
            TNFManager = new TNFManager(this);
            // This handler picks a new active slice whenever the active one is removed.
            SliceManager.SliceViewModelRemoved += SliceManager_SliceViewModelRemoved;

            _radioListViewModel = new RadioListViewModel();
            // Each radio added to the discovered list triggers an auto-connect check.
            _radioListViewModel.DiscoveredRadios.CollectionChanged += DiscoveredRadios_CollectionChanged;

            FlexControlInterface.FlexControlScan(this, "startup");
        }
        #endregion

        #region Managers
        public SliceManager SliceManager { get; }
        public PanafallManager PanafallManager { get; }
        public TNFManager TNFManager { get; }
        public FocusHelper FocusHelper { get; }

        /// <summary>
        /// The CWX panel's view model, handed over by the view that shows it
        /// </summary>
        public CWXViewModel CWXViewModel { get; set; }

        /// <summary>The messages the radio has put up for the user</summary>
        public PushNotificationViewModel PushNotificationViewModel { get; } = new PushNotificationViewModel();

        /// <summary>The slices of the bound station</summary>
        public SafeObservableCollection<SliceViewModel> AvailableSlices => SliceManager.SliceViewModels;

        public SliceViewModel ActiveSlice
        {
            get { return _activeSlice; }
            set
            {
                if (_activeSlice == value) return;
                _activeSlice = value;
                RaisePropertyChanged("ActiveSlice");
                // Setting a slice as active also makes its panadapter the active one.
                PanafallManager.SetActivePanFromSliceViewModel(value);
            }
        }

        private void SliceManager_SliceViewModelRemoved(SliceViewModel svm)
        {
            // The replacement is the first remaining slice that is flagged Active, or null if none
            // is. Assigning null is allowed.
            if (_activeSlice == svm)
                ActiveSlice = SliceManager.SliceViewModels.SafeGetList().FirstOrDefault(x => x.Active);
        }

        public void ResetNetworkStatistics()
        {
            PanafallManager.ResetNetworkStatistics();
            RadioViewModel?.ResetMeterNetworkStatistics();
        }
        #endregion

        #region Radio, SmartLink
        public async Task InitWan(WanServer wanServer)
        {
            //Here we are using our own ClientId and Domain. This is what designates which SmartLink users can connect to SmartSDR.
            Auth0Client auth0 = new Auth0Client("auth-tenant.example", "YOUR_AUTH0_CLIENT_ID");
            Auth0LoginViewModel auth0LoginVM = new Auth0LoginViewModel(auth0);

            _wanServer = wanServer;
            // Subscribing here lets a SmartLink connection started in TryRadioConnect finish in
            // _wanServer_WanRadioConnectReady.
            _wanServer.WanRadioConnectReady += _wanServer_WanRadioConnectReady;

            _wanSettingsViewModel = new WanSettingsViewModel(_wanServer, auth0LoginVM, _radioListViewModel, "SmartSDR");
            RadioChooserViewModel = new RadioChooserViewModel(_radioListViewModel, _wanSettingsViewModel, RadioChooserViewModel.ChooserApplicationName.SmartSDR);
            // Login is initialised only after the WAN settings and chooser view models are wired
            // to it.
            await auth0LoginVM.Init();
        }

        private void _wanServer_WanRadioConnectReady(string wan_connectionhandle, string serial)
        {
            Radio radio = _radioViewModel?.Radio;
            // Ready messages for any radio other than the selected one are ignored.
            if (radio == null || radio.Serial != serial)
                return;

            // The connection handle is set before ShouldConnect, so it is already in place when
            // the connection starts.
            radio.WANConnectionHandle = wan_connectionhandle;
            _radioViewModel.ShouldConnect = true;
        }

        public WanSettingsViewModel WanSettingsViewModel => _wanSettingsViewModel;

        public RadioChooserViewModel RadioChooserViewModel { get; private set; }

        /// <summary>
        /// This is a list of all the radios that we were able to discover
        /// </summary>
        public RadioListViewModel RadioListViewModel => _radioListViewModel;

        /// <summary>
        /// This is the selected Radio (ie this is who we are connected to)
        /// </summary>
        public RadioViewModel RadioViewModel
        {
            get { return _radioViewModel; }
            set
            {
                if (_radioViewModel == value)
                    return;

                // The old radio's transverter events are detached before the swap, so that radio
                // no longer rebuilds the names.
                Radio radio = _radioViewModel?.Radio;
                if (radio != null)
                {
                    radio.XvtrAdded -= Radio_XvtrChanged;
                    radio.XvtrRemoved -= Radio_XvtrChanged;
                }

                _radioViewModel = value;

                radio = _radioViewModel?.Radio;
                if (radio != null)
                {
                    radio.XvtrAdded += Radio_XvtrChanged;
                    radio.XvtrRemoved += Radio_XvtrChanged;
                }
                // The names are rebuilt for the new radio. With no radio, every slot becomes an
                // empty name.
                UpdateXvtrNames();
                PushNotificationViewModel.Radio = radio;

                // The CWX panel is only ever pointed at a non-null radio view model.
                if (_radioViewModel != null && CWXViewModel != null)
                    CWXViewModel.RadioViewModel = _radioViewModel;

                RaisePropertyChanged("RadioViewModel");
            }
        }

        internal void SetChosenRadio(IRadioViewModelMinimum rvm)
        {
            // A null choice clears the remembered radio, so no auto-connect follows, and connects
            // nothing.
            if (rvm == null)
            {
                LastConnectedRadioSerial = "";
                LastConnectedRadioWasSmartLink = false;
                return;
            }

            if (rvm.Serial != _selectedRadioSerial)
            {
                // TryRadioConnect refuses to act while the current radio reports Connected, so
                // switching to another serial disconnects first.
                if ((_radioViewModel != null) && _radioViewModel.Connected)
                {
                    _radioViewModel.Radio.Disconnect();
                }
            }

            if (Settings.Default.AutoConnect)
            {
                // A radio is remembered only when AutoConnect is on. A SmartLink radio is
                // remembered only if AutoConnectSmartLink is also on.
                if ((!rvm.IsWan) || Settings.Default.AutoConnectSmartLink)
                {
                    LastConnectedRadioSerial = rvm.Serial;
                    LastConnectedRadioWasSmartLink = rvm.IsWan;
                }
            }

            _selectedRadioSerial = rvm.Serial;
            TryRadioConnect();
        }

        /// <summary>
        /// Returns true once a connection has been started. It returns false if a radio is already
        /// connected, if there is no serial, if the serial has not been discovered, or if the
        /// radio's version is below 2.0.0.0.
        /// </summary>
        private bool TryRadioConnect()
        {
            lock (this)
            {
                if ((_radioViewModel != null) && (_radioViewModel.Connected))
                    return false;

                if ((!_radioListViewModel.SmoothlakeDevFileExists) && (_selectedRadioSerial == ""))
                    return false;

                RadioViewModel rvm = _radioListViewModel.DiscoveredRadios.SafeGetCopy().FirstOrDefault(r => r.Serial == _selectedRadioSerial) as RadioViewModel;
                if (rvm == null)
                    return false;

                if (rvm.Version < FlexVersion.Parse("2.0.0.0"))
                    return false;

                RadioViewModel = rvm;
                if (rvm.IsWan)
                {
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
            if ((e.Action == NotifyCollectionChangedAction.Add) && ShouldAutoConnect())
            {
                // Auto-connect targets the remembered serial, whichever radio was just added.
                _selectedRadioSerial = _lastConnectedRadioSerial;
                TryRadioConnect();
            }
        }

        private bool ShouldAutoConnect()
        {
            if (!Settings.Default.AutoConnect || string.IsNullOrEmpty(_lastConnectedRadioSerial))
                return false;

            IRadioViewModelMinimum rvm = _radioListViewModel.DiscoveredRadios.SafeGetCopy().FirstOrDefault(r => r.Serial == _lastConnectedRadioSerial);
            if (rvm == null)
                return false;

            // A SmartLink radio is auto-connected only if the last connection was over SmartLink
            // and AutoConnectSmartLink is on.
            if (rvm.IsWan && (!_lastConnectedRadioWasSmartLink || !Settings.Default.AutoConnectSmartLink))
                return false;

            return true;
        }

        /// <summary>
        /// Write-only: each assignment saves Settings at once, so the choice outlives the program.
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
            FlexControlInterface.Cleanup();
            _radioListViewModel.DisconnectSession();
        }
        #endregion

        #region Tuning
        /// <summary>
        /// True when <paramref name="freq"/> (MHz) lies at the edge of the active panadapter, or beyond it, so that
        /// the panadapter should move along with the tuning
        /// </summary>
        public bool ShouldTuneEdge(double freq)
        {
            // Example: Bandwidth 0.2 gives an edge of 0.01. With LowFreq 14.1 and HighFreq 14.3,
            // any frequency below 14.11 or above 14.29 counts as at the edge.
            PanafallViewModel pan = PanafallManager.ActivePan;
            if (pan == null || pan.Bandwidth <= 0)
                return false;

            double edge = pan.Bandwidth * TUNE_EDGE_FRACTION;
            return freq < pan.LowFreq + edge || freq > pan.HighFreq - edge;
        }

        /// <summary>
        /// Tunes the active slice one tuning step per wheel notch (<paramref name="delta"/> of 120), up or down
        /// </summary>
        public void HandleMouseWheelEvent(int delta)
        {
            SliceViewModel svm = _activeSlice;
            if (svm == null || svm.Lock || svm.TuneStep <= 0 || delta == 0)
                return;

            int step = svm.TuneStep;
            int notches = delta / 120;
            // A delta of 240 gives 2 notches. A delta below 120, such as 30 from a fine-grained
            // wheel, gives 0 notches and is rounded to one step in its direction.
            if (notches == 0) notches = Math.Sign(delta);

            // work in Hz to avoid rounding errors; a frequency off the step grid goes to the grid first
            double oldFreq = svm.Freq;
            long freqHz = (long)Math.Round(oldFreq * 1e6);
            long onGrid = (freqHz / step) * step;
            // Example with a 1000 Hz step: 14.2255 MHz is 14225500 Hz and falls to the grid at
            // 14225000. One notch down only snaps to 14.225000 because notches becomes 0. One
            // notch up gives 14.226000.
            if (notches < 0 && onGrid < freqHz) notches++;
            double freq = Math.Round((onGrid + (long)notches * step) * 1e-6, 6);

            // Near the edge, the panadapter's centre moves by the same amount as the slice. The
            // slice is flagged while that happens, and the flag is cleared after Freq is set in
            // every case.
            if (ShouldTuneEdge(freq))
            {
                svm.IgnorePanCenterFreqChanges = true;
                PanafallManager.ActivePan.CenterFreq += freq - oldFreq;
            }

            svm.Freq = freq;
            svm.IgnorePanCenterFreqChanges = false;
        }

        /// <summary>
        /// F1 to F12 send the CWX macro of the same number, unless a control holds the keyboard; outside CW, with
        /// the DVK's F-keys on, they play the DVK recording of that number instead
        /// </summary>
        public void HandleFKey(KeyEventArgs e)
        {
            if (FocusHelper.IsHeld || CWXViewModel == null)
                return;

            // WPF reports F10, and keys pressed with Alt, as Key.System with the real key in
            // SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key < Key.F1 || key > Key.F12)
                return;

            // The Key values F1 to F12 are consecutive, so F1 maps to 1 and F12 to 12.
            int number = key - Key.F1 + 1;
            DVKViewModel dvk = _radioViewModel?.DVKViewModel;
            // A null or empty TXMode takes the macro path. If no recording has that number,
            // nothing plays, but the key is still marked handled.
            if (dvk != null && dvk.FKeysEnabled && !string.IsNullOrEmpty(TXMode) && !TXMode.Contains("CW"))
            {
                if (dvk.SelectRecording((uint)number))
                    dvk.PlaybackCommand.Execute(null);
            }
            else
                CWXViewModel.SendMacro(number);
            // Marked handled on both paths, so the F-key does not go on to other controls.
            e.Handled = true;
        }

        /// <summary>Set while the mouse is over a control that takes the wheel itself</summary>
        public bool IgnoreMouseWheel { get; set; }

        public bool IsSingleClickTuneEnabled
        {
            get { return _isSingleClickTuneEnabled; }
            set
            {
                if (_isSingleClickTuneEnabled == value) return;
                _isSingleClickTuneEnabled = value;
                RaisePropertyChanged("IsSingleClickTuneEnabled");
            }
        }

        public bool IsNewSliceMinimized
        {
            get { return _isNewSliceMinimized; }
            set
            {
                if (_isNewSliceMinimized == value) return;
                _isNewSliceMinimized = value;
                RaisePropertyChanged("IsNewSliceMinimized");
            }
        }

        /// <summary>The demodulation mode of the transmit slice</summary>
        public string TXMode
        {
            get { return _txMode; }
            set
            {
                if (_txMode == value) return;
                _txMode = value;
                RaisePropertyChanged("TXMode");
            }
        }

        public Visibility FlexControlNotDetectedVisibility
        {
            get { return _flexControlNotDetectedVisibility; }
            set
            {
                if (_flexControlNotDetectedVisibility == value) return;
                _flexControlNotDetectedVisibility = value;
                RaisePropertyChanged("FlexControlNotDetectedVisibility");
            }
        }
        #endregion

        #region Favorite Modes
        public string FavoriteMode0
        {
            get { return Settings.Default.FavoriteMode0; }
            set { SetFavoriteMode(0, value); }
        }

        public string FavoriteMode1
        {
            get { return Settings.Default.FavoriteMode1; }
            set { SetFavoriteMode(1, value); }
        }

        public string FavoriteMode2
        {
            get { return Settings.Default.FavoriteMode2; }
            set { SetFavoriteMode(2, value); }
        }

        private void SetFavoriteMode(int index, string mode)
        {
            // The settings key doubles as the property name, for example "FavoriteMode1". An
            // unchanged value is neither saved nor announced, and it does not sync the slices.
            string name = "FavoriteMode" + index;
            if ((string)Settings.Default[name] == mode) return;
            Settings.Default[name] = mode;
            Settings.Default.Save();
            RaisePropertyChanged(name);
            SliceManager.FavoriteModeSync();
        }
        #endregion

        #region Transverters
        private void Radio_XvtrChanged(Xvtr xvtr)
        {
            // The rebuild is queued on the application dispatcher. Without a current Application,
            // nothing happens.
            Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateXvtrNames));
        }

        private void Xvtr_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of Name or Order alters the button labels.
            if (e.PropertyName == "Name" || e.PropertyName == "Order")
                Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateXvtrNames));
        }

        private Xvtr[] GetXvtrs()
        {
            Radio radio = _radioViewModel?.Radio;
            if (radio == null)
                return new Xvtr[0];

            // The list is copied under its lock, so callers iterate a snapshot instead of the live
            // list.
            lock (radio.XvtrList)
                return radio.XvtrList.ToArray();
        }

        /// <summary>
        /// Names the transverter buttons by the transverters' order
        /// </summary>
        private void UpdateXvtrNames()
        {
            Xvtr[] xvtrs = GetXvtrs();
            for (int i = 0; i < MAX_XVTRS; i++)
            {
                // Slot i shows the transverter whose Order is i. A slot with no such transverter
                // gets an empty name.
                Xvtr xvtr = xvtrs.FirstOrDefault(x => x.Order == i);
                if (xvtr != null)
                {
                    // Removing the handler before adding it keeps repeated rebuilds from
                    // subscribing the same transverter twice.
                    xvtr.PropertyChanged -= Xvtr_PropertyChanged;
                    xvtr.PropertyChanged += Xvtr_PropertyChanged;
                }

                string name = xvtr?.Name ?? "";
                if (_xvtrNames[i] == name) continue;
                _xvtrNames[i] = name;
                // Slot 0 raises "Xvtr1Name", matching the properties below.
                RaisePropertyChanged("Xvtr" + (i + 1) + "Name");
            }
        }

        /// <summary>
        /// The index of the transverter in place <paramref name="order"/>, or -1
        /// </summary>
        public int GetXvtrIndexFromOrder(int order)
        {
            // Maps a place in the button order to the transverter's own Index. Returns -1 when no
            // transverter holds that order or no radio is set.
            Xvtr xvtr = GetXvtrs().FirstOrDefault(x => x.Order == order);
            return xvtr != null ? xvtr.Index : -1;
        }

        public string Xvtr1Name => _xvtrNames[0];
        public string Xvtr2Name => _xvtrNames[1];
        public string Xvtr3Name => _xvtrNames[2];
        public string Xvtr4Name => _xvtrNames[3];
        public string Xvtr5Name => _xvtrNames[4];
        public string Xvtr6Name => _xvtrNames[5];
        public string Xvtr7Name => _xvtrNames[6];
        public string Xvtr8Name => _xvtrNames[7];
        public string Xvtr9Name => _xvtrNames[8];
        public string Xvtr10Name => _xvtrNames[9];
        public string Xvtr11Name => _xvtrNames[10];
        public string Xvtr12Name => _xvtrNames[11];
        public string Xvtr13Name => _xvtrNames[12];
        public string Xvtr14Name => _xvtrNames[13];
        public string Xvtr15Name => _xvtrNames[14];
        public string Xvtr16Name => _xvtrNames[15];
        public string Xvtr17Name => _xvtrNames[16];
        #endregion
    }
}
