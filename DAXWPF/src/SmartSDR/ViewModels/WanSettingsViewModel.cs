/*
 * Backs a WAN settings screen: a background loop keeps the WAN server connection alive, and each
 * new connection registers the application with a freshly refreshed ID token. It mirrors server
 * user settings into separate editor and server copies. It follows the radio list's selection to
 * decide which register and unregister buttons and status texts to show, and it drives radio
 * registration and unregistration. While a radio waits for a hardware key press, it runs a
 * one-second countdown. It sends connection tests and turns their results into a colored verdict.
 * The reconnect loop and the event handlers share one AutoResetEvent; disconnect and login events
 * set it so the loop wakes early instead of finishing its current wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading;
using Util;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using AsyncAwaitBestPractices.MVVM;
using System.Windows;
using System.Windows.Threading;
using Flex.Smoothlake.FlexLib;
using SmartSDR.Applications;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// View model bound by the WAN settings UI; every bindable property raises its change
    /// notification by a literal name string, so a renamed property needs its string changed too.
    /// </summary>
    public class WanSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Auto-reset, so each Set releases exactly one wait in the reconnect loop. It is set when
        /// the server reports a disconnect and when the user logs in.
        /// </summary>
        private readonly AutoResetEvent _wanConnectARE = new AutoResetEvent(false);
        private WanServer _wanServer;
        /// <summary>
        /// Copy edited through the UI; UserSettingsServer holds what the server last reported. Each
        /// is replaced by its own clone, so edits to one never show in the other.
        /// </summary>
        private WanUserSettings _userSettingsEditor = new WanUserSettings();
        private WanUserSettings _userSettingsServer = new WanUserSettings();
        private string _saveUserSettingsButtonText = "Save";
        private string _applicationName;
        private Auth0LoginViewModel _auth0LoginViewModel;
        private IRadioListViewModel _radioListViewModel;
        private bool _isWanServerConnected;
        private string _applicationPublicIp = "";
        /// <summary>
        /// Raised with null event args after user settings have been sent to the server.
        /// </summary>
        public EventHandler SaveAccountSettingsButtonPressed;
        private ICommand _setForwardedPortsCommand;
        private AsyncCommand<object> _logoutCommand;
        private AsyncCommand<object> _radioRegisterCommand;
        private AsyncCommand<object> _radioUnregisterCommand;
        private ICommand _radioTestConnectionCommand;
        private AsyncCommand<object> _setUserInfoCommand;
        private bool _isRegistrationButtonVisible = true;
        private bool _isUnregistrationButtonVisible = true;
        private bool _isNetworkSettingsExpanded;
        private bool _isRadioWanRegistered;
        private string _radioPairingStatus = "";
        /// <summary>
        /// Placeholder value only; StartCountdownTimer overwrites it before the countdown is shown.
        /// </summary>
        private int _radioPairingCountdown = 999;
        private bool _isPairingCountdownVisible;
        /// <summary>
        /// Used only by the reconnect loop to spread its retry delays.
        /// </summary>
        private readonly Random _reconnectJitter = new();
        /// <summary>
        /// Seconds shown in the countdown while the radio waits for a PTT press during
        /// registration.
        /// </summary>
        private const int REGISTRATION_PTT_TIMEOUT_SECONDS = 20;
        private string _radioConnectionTestResults = "";
        private SolidColorBrush _radioConnectionTestColorOff = new SolidColorBrush(Colors.Gray);
        private SolidColorBrush _radioConnectionTestColorRed = new SolidColorBrush(Colors.Red);
        private SolidColorBrush _radioConnectionTestColorYellow = new SolidColorBrush(Colors.Yellow);
        private SolidColorBrush _radioConnectionTestColorGreen = new SolidColorBrush(Colors.LimeGreen);
        /// <summary>
        /// Brush currently bound to the test indicator; assignments swap in one of the four fixed
        /// brushes above.
        /// </summary>
        private SolidColorBrush _radioConnectionTestColor = new SolidColorBrush(Colors.Gray);
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher of the thread that created it, so the
        /// countdown properties change on that thread.
        /// </summary>
        private DispatcherTimer _countdown = new DispatcherTimer();
        /// <summary>
        /// Chooses register or unregister wording for failure states reported by the radio; set at
        /// the start of RadioRegister and RadioUnregister.
        /// </summary>
        private bool _lastRegistrationRequestWasRegister = true;
        private bool _isNetworkTestInProgress;

        /// <summary>
        /// Event subscriptions are made before the reconnect loop starts, because the loop reads
        /// the login view model straight away. The Auth0LoginViewModel and RadioListViewModel
        /// setters fill the fields that the following subscriptions use.
        /// </summary>
        public WanSettingsViewModel(WanServer wanServer, Auth0LoginViewModel auth0LoginVm, IRadioListViewModel radioListVm, string applicationName)
        {
            _applicationName = applicationName;
            _wanServer = wanServer;
            _wanServer.PropertyChanged += _wanServer_PropertyChanged;
            _wanServer.WanApplicationRegistrationInvalid += _wanServer_WanApplicationRegistrationInvalid;

            Auth0LoginViewModel = auth0LoginVm;
            _auth0LoginViewModel.PropertyChanged += _auth0LoginViewModel_PropertyChanged;

            RadioListViewModel = radioListVm;
            _radioListViewModel.PropertyChanged += _radioListViewModel_PropertyChanged;
            _wanServer.TestConnectionResultsReceived += _wanServer_TestConnectionResultsReceived;

            // LongRunning asks for a dedicated thread, since the loop never returns and spends
            // most of its life blocked in WaitOne.
            Task.Factory.StartNew(WanServerConnectThread, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Blocks the raising thread for two seconds, then ignores results whose serial differs
        /// from the selected radio. The verdict uses the port-forward setting of the WAN-sourced
        /// entry for the radio.
        /// </summary>
        private void _wanServer_TestConnectionResultsReceived(WanTestConnectionResults r)
        {
            System.Threading.Thread.Sleep(2000);

            if (_radioListViewModel == null || _radioListViewModel.SelectedDiscoveredRadio == null || r.radio_serial != _radioListViewModel.SelectedDiscoveredRadio.Serial)
                return;

            // When the selection is a local radio, the WAN partner replaces it, and an absent
            // partner ends the handler without changing the display.
            IRadioViewModelMinimum selectedRadioOrWanPartner = _radioListViewModel.SelectedDiscoveredRadio;
            if (!selectedRadioOrWanPartner.IsWan)  // display test results for radio partner if local radio is selected
            {
                if (_radioListViewModel.SelectedRadioWanPartner == null)
                    return;
                selectedRadioOrWanPartner = _radioListViewModel.SelectedRadioWanPartner;
            }

            string testResults = String.Format("UPnP Ports:\n\tTCP = {0}\n\tUDP = {1}\nForwarded Ports:\n\tTCP = {2}\n\tUDP = {3}\nHole Punch Supported: {4}",
                r.upnp_tcp_port_working ? "PASS" : "FAIL",
                r.upnp_udp_port_working ? "PASS" : "FAIL",
                r.forward_tcp_port_working ? "PASS" : "FAIL",
                r.forward_udp_port_working ? "PASS" : "FAIL",
                r.nat_supports_hole_punch ? "Yes" : "No");

            // The pair of port results that decides the verdict depends on the radio's mode:
            // manual forwarding uses the forward_* results, otherwise the UPnP ones. Example:
            // forwarding off, UPnP TCP pass, UPnP UDP fail, hole punch yes gives yellow.
            bool radioIsSetToPortForward = selectedRadioOrWanPartner.Radio.IsPortForwardOn;
            bool selectedPortForwardTcpTestResults = false;
            bool selectedPortForwardUdpTestResults = false;
            if (radioIsSetToPortForward)
            {
                selectedPortForwardTcpTestResults = r.forward_tcp_port_working;
                selectedPortForwardUdpTestResults = r.forward_udp_port_working;
            }
            else
            {
                selectedPortForwardTcpTestResults = r.upnp_tcp_port_working;
                selectedPortForwardUdpTestResults = r.upnp_udp_port_working;
            }

            // Green needs both chosen ports working. Yellow is possible only in UPnP mode with
            // hole punching supported. Everything else is red.
            if (selectedPortForwardTcpTestResults && selectedPortForwardUdpTestResults)
            {
                RadioConnectionTestColor = _radioConnectionTestColorGreen;
                RadioConnectionTestResults = "Radio can be accessed using SmartLink\n" + testResults;
            }
            else if (r.nat_supports_hole_punch && !radioIsSetToPortForward)
            {
                RadioConnectionTestColor = _radioConnectionTestColorYellow;
                RadioConnectionTestResults = "Radio can potentially be accessed using SmartLink\n" + testResults;
            }
            else
            {
                RadioConnectionTestColor = _radioConnectionTestColorRed;
                RadioConnectionTestResults = "Radio cannot be accessed using SmartLink\n" + testResults;
            }
            IsNetworkTestInProgress = false;
        }

        /// <summary>
        /// Each pass of the outer loop resets the backoff and retries while disconnected. A connect
        /// is attempted only while the user is logged in; otherwise the loop just waits and checks
        /// again. Once connected, the thread blocks until a disconnect or a login sets the event.
        /// </summary>
        private void WanServerConnectThread()
        {
            var attempt = 0;
            var backoffs = new List<int> { 5000, 10000, 30000 };

            while (true)
            {
                attempt = 0;

                while (!_wanServer.IsConnected)
                {
                    if (_auth0LoginViewModel.IsUserLoggedIn)
                    {
                        try
                        {
                            // Connect failures are swallowed, and the wait below paces the next
                            // try.
                            _wanServer.Connect();
                        }
                        catch
                        {
                        }
                    }

                    // Attempt 0 waits 5000 ms plus 0–2499 ms of jitter, and attempt 1 waits 10000
                    // plus 0–4999. Attempt 2 and later stay at 30000 plus 0–14999, since
                    // Random.Next excludes its upper bound.
                    var baseMs = backoffs[Math.Min(attempt, backoffs.Count - 1)];
                    var jitterMax = Math.Max(baseMs / 2, 0);
                    var wait = baseMs + _reconnectJitter.Next(0, jitterMax);
                    // A Set from a handler ends this wait early, so a login retries at once rather
                    // than after the backoff.
                    _wanConnectARE.WaitOne(wait);
                    attempt++;
                }
                // Indefinite wait while connected; the IsConnected=false handler or a login sets
                // the event to start reconnecting.
                _wanConnectARE.WaitOne();
            }
        }

        /// <summary>
        /// async void event handler: it logs out and ignores any logout failure, then shows the
        /// expiry message on the UI dispatcher. The await completes once the modal box has been
        /// dismissed.
        /// </summary>
        private async void _wanServer_WanApplicationRegistrationInvalid()
        {
            try
            {
                await _auth0LoginViewModel.Logout();
            }
            catch (Exception)
            {
            }

            await Application.Current.Dispatcher.BeginInvoke(new Func<MessageBoxResult>(() =>
            {
                return App.Me.DialogService.ShowMessageBox("Your session has expired. Please log in.", "SmartSDR: SmartLink",
                    MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Reacts only when the sender is the concrete RadioListViewModel. Status text is left
        /// alone here because changeRadioPairingStatus keeps its default of false; only the flags
        /// and button visibility are refreshed.
        /// </summary>
        private void _radioListViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not RadioListViewModel radioVm)
                return;

            switch (e.PropertyName)
            {
                case "SelectedDiscoveredRadio":
                case "DiscoveredWanRadios":
                    UpdateRadioPairingStatusFromSelectedRadio(radioVm.SelectedDiscoveredRadio);
                    SyncWanNetworkSettingsWithRadio();
                    break;
            }
        }

        /// <summary>
        /// Attached to a radio by RadioRegister or RadioUnregister; it forwards only handshake
        /// status changes into the pairing display.
        /// </summary>
        private void RadioToPair_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not Radio palRadio)
                return;

            if (e.PropertyName == "WanOwnerHandshakeStatus")
            {
                UpdateRadioPairingStatusFromPairingState(palRadio.WanOwnerHandshakeStatus);
            }
        }

        /// <summary>
        /// async void handler. On disconnect it clears WAN radios and wakes the reconnect loop. On
        /// connect it waits two seconds, refreshes the ID token and registers the application. A
        /// failed refresh or send makes the login view model recheck its logged-in state instead of
        /// throwing.
        /// </summary>
        private async void _wanServer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not WanServer wanServer)
                return;

            switch (e.PropertyName)
            {
                case "IsConnected":
                    IsWanServerConnected = wanServer.IsConnected;
                    if (!wanServer.IsConnected)
                    {
                        _radioListViewModel.RemoveAllWanRadios();
                        // Releases the loop from its indefinite wait so reconnection starts.
                        _wanConnectARE.Set();
                        break;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(2));
                    try
                    {
                        await _auth0LoginViewModel.Auth0Client.RefreshIdToken();
                        _wanServer.SendRegisterApplicationMessageToServer(_applicationName, "Windows", _auth0LoginViewModel.Auth0Client.IdToken);
                    }
                    catch (Exception)
                    {
                        _auth0LoginViewModel.UpdateLoggedInState();
                    }
                    break;

                case "UserSettings":
                    // One clone of the server's settings, then a separate clone for each copy, so
                    // the editor and server copies never share an instance. Resetting the button
                    // text ends the "Saving..." shown by SetUserInfoCommand.
                    WanUserSettings tempSettings = (WanUserSettings)wanServer.UserSettings.Clone();
                    UserSettingsEditor = (WanUserSettings)tempSettings.Clone();
                    UserSettingsServer = (WanUserSettings)tempSettings.Clone();
                    SaveUserSettinsButtonText = "Save";
                    break;

                case "SslClientPublicIp":
                    ApplicationPublicIp = wanServer.SslClientPublicIp;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Logging out disconnects, drops WAN radios and clears both settings objects in place,
        /// which raises no property change for them. Logging in wakes the reconnect loop so a
        /// connect is attempted at once.
        /// </summary>
        private void _auth0LoginViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not Auth0LoginViewModel authVm)
                return;

            switch (e.PropertyName)
            {
                case "IsUserLoggedIn":
                    if (!authVm.IsUserLoggedIn)
                    {
                        _wanServer?.Disconnect();
                        _radioListViewModel.RemoveAllWanRadios();
                        _userSettingsEditor.Clear();
                        _userSettingsServer.Clear();
                    }
                    else
                    {
                        _wanConnectARE.Set();
                    }
                    break;
            }
        }

        /// <summary>
        /// Branch order matters: a WAN-sourced selection is checked first, then LAN registration,
        /// then the license. A registered LAN radio with a "v1" license therefore still shows
        /// Unregister. The status text and test results change only when changeRadioPairingStatus
        /// is true. With no selection, IsRadioWanRegistered keeps its old value.
        /// </summary>
        public void UpdateRadioPairingStatusFromSelectedRadio(IRadioViewModelMinimum? selectedDiscoveredRadio, bool changeRadioPairingStatus = false)
        {
            if (selectedDiscoveredRadio == null)
            {
                if (changeRadioPairingStatus) RadioPairingStatus = "Please select a radio on the previous page";
                IsRegistrationButtonVisible = false;
                IsUnregistrationButtonVisible = false;
            }
            else if (selectedDiscoveredRadio.IsWan) // SmartLink load association
            {
                IsRadioWanRegistered = true;
                if (changeRadioPairingStatus) RadioPairingStatus = "Radio must be on your local network to change settings.";
                IsRegistrationButtonVisible = false;
                IsUnregistrationButtonVisible = false;
            }
            else if (IsRadioWanRegisteredAndOnLan(selectedDiscoveredRadio)) // displaying registered radio that is on local network
            {
                IsRadioWanRegistered = true;
                if (changeRadioPairingStatus) RadioPairingStatus = @"Press 'Unregister' to disable SmartLink...";
                IsRegistrationButtonVisible = false;
                IsUnregistrationButtonVisible = true;
            }
            else if (String.Equals(selectedDiscoveredRadio.MaxLicensedVersion, "UNKNOWN", StringComparison.OrdinalIgnoreCase) || String.Equals(selectedDiscoveredRadio.MaxLicensedVersion, "v1", StringComparison.OrdinalIgnoreCase)) // disable unregistered radio with v1 license
            {
                IsRadioWanRegistered = false;
                if (changeRadioPairingStatus) RadioPairingStatus = "SmartLink is not available for v1 licensed radios. Get SmartSDR+ to unlock this feature.";
                IsRegistrationButtonVisible = false;
                IsUnregistrationButtonVisible = false;
            }
            else // RadioState_Unregistered
            {
                IsRadioWanRegistered = false;
                if (changeRadioPairingStatus) RadioPairingStatus = "Press 'Register' to enable SmartLink...";
                IsRegistrationButtonVisible = true;
                IsUnregistrationButtonVisible = false;
            }

            if (changeRadioPairingStatus) ClearSmartLinkTestResults();
        }

        /// <summary>
        /// Resets the test display to its gray prompt and clears the in-progress flag; called on a
        /// status change, before a test, and when ports are set.
        /// </summary>
        private void ClearSmartLinkTestResults()
        {
            RadioConnectionTestResults = "Click Test button to test SmartLink settings.";
            RadioConnectionTestColor = _radioConnectionTestColorOff;
            IsNetworkTestInProgress = false;
        }

        /// <summary>
        /// Looks the radio up by serial in the radio list view model.
        /// </summary>
        private bool IsRadioWanRegisteredAndOnLan(IRadioViewModelMinimum selectedDiscoveredRadio)
        {
            return _radioListViewModel.IsRadioWanRegisteredAndOnLan(selectedDiscoveredRadio.Serial);
        }

        public Auth0LoginViewModel Auth0LoginViewModel
        {
            get { return _auth0LoginViewModel; }
            set { _auth0LoginViewModel = value; RaisePropertyChanged("Auth0LoginViewModel"); }
        }

        public WanUserSettings UserSettingsEditor
        {
            get { return _userSettingsEditor; }
            private set { _userSettingsEditor = value; RaisePropertyChanged("UserSettingsEditor"); }
        }

        public WanUserSettings UserSettingsServer
        {
            get { return _userSettingsServer; }
            private set { _userSettingsServer = value; RaisePropertyChanged("UserSettingsServer"); }
        }

        /// <summary>
        /// The property name is used as spelled, and the raised string matches it, so bindings must
        /// use the same spelling.
        /// </summary>
        public string SaveUserSettinsButtonText
        {
            get { return _saveUserSettingsButtonText; }
            set { _saveUserSettingsButtonText = value; RaisePropertyChanged("SaveUserSettinsButtonText"); }
        }

        /// <summary>
        /// Raises no change notification; the constructor sets it before subscribing to the list's
        /// PropertyChanged.
        /// </summary>
        public IRadioListViewModel RadioListViewModel
        {
            get { return _radioListViewModel; }
            set { _radioListViewModel = value; }
        }

        public bool IsWanServerConnected
        {
            get { return _isWanServerConnected; }
            set { _isWanServerConnected = value; RaisePropertyChanged("IsWanServerConnected"); }
        }

        public string ApplicationPublicIp
        {
            get { return _applicationPublicIp; }
            set { _applicationPublicIp = value; RaisePropertyChanged("ApplicationPublicIp"); }
        }

        private void OnSaveAccountSettingsButtonPressed()
        {
            SaveAccountSettingsButtonPressed?.Invoke(this, null);
        }

        #region Static/Shared Commands

        /// <summary>
        /// Created on first read; the setter lets a caller replace the command.
        /// </summary>
        public ICommand SetForwardedPortsCommand
        {
            get
            {
                if (_setForwardedPortsCommand == null)
                    _setForwardedPortsCommand = new RelayCommand<object>(param => this.SetForwardedPorts());
                return _setForwardedPortsCommand;
            }
            set { _setForwardedPortsCommand = value; }
        }
        /// <summary>
        /// Reads the WAN partner's edited forwarding values. A port outside 0–65535 falls back to
        /// the value the radio currently reports, which is also written back to the partner so the
        /// UI shows it. Example: an entered TLS port of 70000 is replaced by the radio's
        /// PublicTlsPort. The values are sent through the selected discovered radio.
        /// </summary>
        private void SetForwardedPorts()
        {
            ClearSmartLinkTestResults();

            if (_radioListViewModel.SelectedRadioWanPartner == null)
                return;

            bool newPortForwardIsEnabled = _radioListViewModel.SelectedRadioWanPartner.IsPortForwardOn;
            int newTlsPublic = _radioListViewModel.SelectedRadioWanPartner.PublicTlsPort;
            int newUdpPublic = _radioListViewModel.SelectedRadioWanPartner.PublicUdpPort;

            if (newTlsPublic < 0 || newTlsPublic > 65535)
            {
                newTlsPublic = _radioListViewModel.SelectedRadioWanPartner.Radio.PublicTlsPort;
                _radioListViewModel.SelectedRadioWanPartner.PublicTlsPort = newTlsPublic;
            }

            if (newUdpPublic < 0 || newUdpPublic > 65535)
            {
                newUdpPublic = _radioListViewModel.SelectedRadioWanPartner.Radio.PublicUdpPort;
                _radioListViewModel.SelectedRadioWanPartner.PublicUdpPort = newUdpPublic;
            }

            _radioListViewModel.SelectedDiscoveredRadio.Radio.WanSetForwardedPorts(newPortForwardIsEnabled, newTlsPublic, newUdpPublic);
        }

        /// <summary>
        /// Thin wrappers that pass the radio serial, plus a handle for a single client, straight to
        /// the WAN server.
        /// </summary>
        public void DisconnectAllGuiClients(string radioSerial)
        {
            _wanServer.SendDisconnectUsersMessageToServer(radioSerial);
        }

        public void DisconnectSingleGuiClients(string radioSerial, string handle)
        {
            _wanServer.SendDisconnectSingleUserMessageToServer(radioSerial, handle);
        }

        public void RefreshLicenseState(string radioSerial)
        {
            _wanServer.SendRefreshLicenseMessageToServer(radioSerial);
        }

        public AsyncCommand<object> LogoutCommand
        {
            // Built on first read with ??=; the setter can replace it.
            get => _logoutCommand ??= new AsyncCommand<object>(async param => await _auth0LoginViewModel.Logout());
            set { _logoutCommand = value; }
        }

        public AsyncCommand<object> RadioRegisterCommand
        {
            // The selection is read when the command runs, not when it is created, so the current
            // radio is always used.
            get => _radioRegisterCommand ??= new AsyncCommand<object>(async param => { await RadioRegister(_radioListViewModel.SelectedDiscoveredRadio); });
            set { _radioRegisterCommand = value; }
        }

        public AsyncCommand<object> RadioUnregisterCommand
        {
            get => _radioUnregisterCommand ??= new AsyncCommand<object>(async param => { await RadioUnregister(_radioListViewModel.SelectedDiscoveredRadio); });
            set { _radioUnregisterCommand = value; }
        }

        public ICommand RadioTestConnectionCommand
        {
            get
            {
                if (_radioTestConnectionCommand == null)
                    _radioTestConnectionCommand = new RelayCommand<object>(param => RadioTestConnection(_radioListViewModel.SelectedDiscoveredRadio));
                return _radioTestConnectionCommand;
            }
            set { _radioTestConnectionCommand = value; }
        }

        public AsyncCommand<object> SetUserInfoCommand
        {
            // Shows "Saving..." until the server echoes UserSettings, which resets the text in the
            // server property handler. The token is refreshed before the editor copy is sent. The
            // save event is raised only if refresh and send do not throw.
            get => _setUserInfoCommand ??= new AsyncCommand<object>(async param =>
            {
                SaveUserSettinsButtonText = "Saving...";
                try
                {
                    await _auth0LoginViewModel.Auth0Client.RefreshIdToken();
                    _wanServer.SendSetUserInfoToServer(_auth0LoginViewModel.Auth0Client.IdToken, _userSettingsEditor);
                    OnSaveAccountSettingsButtonPressed();
                }
                catch (Exception)
                {
                    _auth0LoginViewModel.UpdateLoggedInState();
                }
            });
            set { _setUserInfoCommand = value; }
        }
        #endregion

        #region SmartLink Accounts Group Methods

        public bool IsRegistrationButtonVisible
        {
            get { return _isRegistrationButtonVisible; }
            set { _isRegistrationButtonVisible = value; RaisePropertyChanged("IsRegistrationButtonVisible"); }
        }

        public bool IsUnregistrationButtonVisible
        {
            get { return _isUnregistrationButtonVisible; }
            set { _isUnregistrationButtonVisible = value; RaisePropertyChanged("IsUnregistrationButtonVisible"); }
        }

        /// <summary>
        /// Only expanding triggers a sync with the radio; collapsing just stores the flag.
        /// </summary>
        public bool IsNetworkSettingsExpanded
        {
            get { return _isNetworkSettingsExpanded; }
            set
            {
                _isNetworkSettingsExpanded = value;
                if (_isNetworkSettingsExpanded)
                    SyncWanNetworkSettingsWithRadio();

                RaisePropertyChanged("IsNetworkSettingsExpanded");
            }
        }

        /// <summary>
        /// Does nothing when the selection has no WAN partner.
        /// </summary>
        private void SyncWanNetworkSettingsWithRadio()
        {
            if (_radioListViewModel.SelectedRadioWanPartner != null)
                _radioListViewModel.SelectedRadioWanPartner.SyncWanNetworkSettingsWithRadio();
        }

        public bool IsRadioWanRegistered
        {
            get { return _isRadioWanRegistered; }
            set { _isRadioWanRegistered = value; RaisePropertyChanged("IsRadioWanRegistered"); }
        }

        public string RadioPairingStatus
        {
            get { return _radioPairingStatus; }
            set { _radioPairingStatus = value; RaisePropertyChanged("RadioPairingStatus"); }
        }

        public int RadioPairingCountdown
        {
            get { return _radioPairingCountdown; }
            set { _radioPairingCountdown = value; RaisePropertyChanged("RadioPairingCountdown"); }
        }

        public bool IsPairingCountdownVisible
        {
            get { return _isPairingCountdownVisible; }
            set { _isPairingCountdownVisible = value; RaisePropertyChanged("IsPairingCountdownVisible"); }
        }

        public string RadioConnectionTestResults
        {
            get { return _radioConnectionTestResults; }
            set { _radioConnectionTestResults = value; RaisePropertyChanged("RadioConnectionTestResults"); }
        }

        public SolidColorBrush RadioConnectionTestColor
        {
            get { return _radioConnectionTestColor; }
            set { _radioConnectionTestColor = value; RaisePropertyChanged("RadioConnectionTestColor"); }
        }

        /// <summary>
        /// Adds the tick handler, sets one-second ticks, then shows the starting count before the
        /// timer starts.
        /// </summary>
        private void StartCountdownTimer(int startTimeSeconds)
        {
            _countdown.Tick += _countdown_Tick;
            _countdown.Interval = new TimeSpan(0, 0, 1);
            RadioPairingCountdown = startTimeSeconds;
            IsPairingCountdownVisible = true;
            _countdown.Start();
        }

        /// <summary>
        /// Decrements while above zero; the first tick that finds zero stops the timer. Starting at
        /// 20, the count reaches 0 after 20 ticks and the 21st tick hides it, about 21 seconds in
        /// all.
        /// </summary>
        private void _countdown_Tick(object? sender, EventArgs e)
        {
            if (RadioPairingCountdown > 0)
            {
                RadioPairingCountdown--;
            }
            else
            {
                StopCountdownTimer();
            }
        }

        /// <summary>
        /// Unsubscribes the tick handler, stops the timer, zeroes the count and hides it; it runs
        /// for every state except waiting for PTT.
        /// </summary>
        private void StopCountdownTimer()
        {
            _countdown.Tick -= _countdown_Tick;
            _countdown.Stop();
            RadioPairingCountdown = 0;
            IsPairingCountdownVisible = false;
        }

        /// <summary>
        /// Only the Registered and Unregistered_Complete states change the registration flags and
        /// buttons. The failure states pick register or unregister wording from
        /// _lastRegistrationRequestWasRegister. States not listed leave the status empty.
        /// </summary>
        private void UpdateRadioPairingStatusFromPairingState(Radio.WanRadioRegistrationState state)
        {
            string statusMessage = "";

            switch (state)
            {
                case Radio.WanRadioRegistrationState.RadioState_Unregistered:
                    statusMessage = @"";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Connecting:
                    statusMessage = @"Radio is connecting to SmartLink servers. Please wait...";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_WaitingForPttRelease:
                    statusMessage = "Hardware key radio now...\n(CW Key, Mic, ACC or RCA PTT)";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_WaitingOnServerConfirmation:
                    statusMessage = @"Waiting on server confirmation. Please wait...";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Registered:
                    statusMessage = @"Your radio has been registered!";
                    IsRadioWanRegistered = true;
                    IsRegistrationButtonVisible = false;
                    IsUnregistrationButtonVisible = true;
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Unregistered_Complete:
                    statusMessage = @"Your radio has been unregistered!";
                    IsRadioWanRegistered = false;
                    IsRegistrationButtonVisible = true;
                    IsUnregistrationButtonVisible = false;
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Register_PttTimeout:
                    statusMessage = _lastRegistrationRequestWasRegister ? $"Radio registration unsuccessful, PTT timeout" : $"Radio unregistration unsuccessful, PTT timeout";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Register_FailedPttNeedsReset:
                    statusMessage = _lastRegistrationRequestWasRegister ? $"Radio registration unsuccessful, could not access SmartLink server" : $"Radio unregistration unsuccessful, could not access SmartLink server";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Register_FailedBySLServer:
                    statusMessage = _lastRegistrationRequestWasRegister ? $"Radio registration unsuccessful, SmartLink refused command" : $"Radio unregistration unsuccessful, SmartLink refused command";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Register_FailedRadioNotLicensed:
                    statusMessage = _lastRegistrationRequestWasRegister ? $"Radio registration unsuccessful, not licensed for this version" : $"Radio unregistration unsuccessful, not licensed for this version";
                    break;
                case Radio.WanRadioRegistrationState.RadioState_Register_Failed:
                    statusMessage = _lastRegistrationRequestWasRegister ? $"Radio registration unsuccessful" : $"Radio unregistration unsuccessful";
                    break;
            }

            if (state == Radio.WanRadioRegistrationState.RadioState_WaitingForPttRelease)
            {
                StartCountdownTimer(REGISTRATION_PTT_TIMEOUT_SECONDS);
            }
            else
            {
                StopCountdownTimer();
            }

            RadioPairingStatus = statusMessage;
        }

        /// <summary>
        /// The wording flag is set before the null check, so failure text matches this request. The
        /// request is ignored while a handshake is connecting. Removing then adding the handler
        /// keeps exactly one subscription per radio across repeated presses. A failed token refresh
        /// or send makes the login view model recheck its logged-in state.
        /// </summary>
        private async Task RadioRegister(IRadioViewModelMinimum? radioToRegister)
        {
            _lastRegistrationRequestWasRegister = true;
            if (radioToRegister == null)
                return; // no radio to select, return

            if (radioToRegister.Radio.WanOwnerHandshakeStatus == Radio.WanRadioRegistrationState.RadioState_Connecting)
                return; // sequence in progress, ignore request

            radioToRegister.Radio.PropertyChanged -= RadioToPair_PropertyChanged;
            radioToRegister.Radio.PropertyChanged += RadioToPair_PropertyChanged;

            try
            {
                await _auth0LoginViewModel.Auth0Client.RefreshIdToken();
                radioToRegister.Radio.WanRegisterRadio(_auth0LoginViewModel.Auth0Client.IdToken);
            }
            catch (Exception)
            {
                _auth0LoginViewModel.UpdateLoggedInState();
            }
        }

        /// <summary>
        /// Resolves the radio by serial against DiscoveredRadios and uses the first match; with no
        /// match nothing is sent. The handler attach and the token handling follow RadioRegister.
        /// </summary>
        private async Task RadioUnregister(IRadioViewModelMinimum? radioToUnpair)
        {
            _lastRegistrationRequestWasRegister = false;
            if (radioToUnpair == null)
                return; // no radio to select, return

            var discoveredRadios = _radioListViewModel.DiscoveredRadios.SafeGetList();
            var foundLanRadio =  discoveredRadios.FirstOrDefault( (radio) => radioToUnpair.Serial == radio.Serial); // find radio that isn't from a smartlink source

            if (foundLanRadio == null)
                return; // no radio to select, return

            foundLanRadio.Radio.PropertyChanged -= RadioToPair_PropertyChanged;
            foundLanRadio.Radio.PropertyChanged += RadioToPair_PropertyChanged;

            try
            {
                await _auth0LoginViewModel.Auth0Client.RefreshIdToken();
                foundLanRadio.Radio.WanUnregisterRadio(_auth0LoginViewModel.Auth0Client.IdToken);
            }
            catch (Exception)
            {
                _auth0LoginViewModel.UpdateLoggedInState();
            }
        }

        /// <summary>
        /// Marks the test as in progress after clearing old results. The verdict arrives later
        /// through the TestConnectionResultsReceived handler, which clears the flag.
        /// </summary>
        private void RadioTestConnection(IRadioViewModelMinimum? radioToTest)
        {
            if (radioToTest == null)
                return; // no radio to select, return

            ClearSmartLinkTestResults();
            IsNetworkTestInProgress = true;
            _wanServer.SendTestConnection(radioToTest.Serial);
        }

        /// <summary>
        /// True from sending a test until matching results arrive or the results are cleared.
        /// </summary>
        public bool IsNetworkTestInProgress
        {
            get { return _isNetworkTestInProgress; }
            set { _isNetworkTestInProgress = value; RaisePropertyChanged("IsNetworkTestInProgress"); }
        }


        #endregion
    }
}
