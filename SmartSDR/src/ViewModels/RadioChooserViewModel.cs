/*
 * Drives the radio chooser window. It holds the discovered-radio list and WAN settings view models
 * and switches among four startup screens, showing only the one requested. Its commands disconnect
 * one or all GUI clients on the current radio, going through the WAN settings model for remote
 * radios and straight to the radio otherwise. The constructor wires events, fills the title, logo,
 * icon and version text for the chosen application, then reads two AppData file flags and the
 * saved auto-connect settings. Commands are built on first read and cached, and the auto-connect
 * toggles write through to the persisted user settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Flex.Smoothlake.FlexLib;
using SmartSDR.Views;

namespace SmartSDR.ViewModels
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class RadioChooserViewModel : ObservableObject
    {
        #region Constructors
        /// <summary>
        /// Order matters here. The screens must exist before the version and file flags are set,
        /// and SmoothlakeDevFileExists is assigned after SetApplicationSpecificProperties so its
        /// longer version text replaces the short one.
        /// </summary>
        public RadioChooserViewModel(RadioListViewModel radioListViewModel,
            WanSettingsViewModel wanSettingsViewModel, ChooserApplicationName application,
            bool isSmartLinkEnabled = true)
        {
            _radioListViewModel = radioListViewModel;
            // Subscribed before the screens are created, but only used to route back to the
            // chooser screen when the selected radio disappears.
            _radioListViewModel.PropertyChanged += _radioListViewModel_PropertyChanged;

            IsSmartLinkEnabled = isSmartLinkEnabled;
            _wanSettingsViewModel = wanSettingsViewModel;
            
            // Creates the four screens and makes the chooser screen the visible one. ShowScreen
            // relies on this list being filled.
            InitStartupScreens();

            SetApplicationSpecificProperties(application);

            // The handler reads RadioChooserScreen when the event fires, not when it is
            // subscribed, so it always switches to whatever screen object the property holds at
            // that time.
            _wanSettingsViewModel.SaveAccountSettingsButtonPressed += (o, e) =>
            {
                // after the save account settings button is pushed we want to switch back to this screen
                ShowScreen(RadioChooserScreen);
            };

            // The same flag is pushed into the radio list view model, so both views agree on
            // whether developer mode is on.
            SmoothlakeDevFileExists = Radio.SmoothlakeDevFileExists();
            _radioListViewModel.SmoothlakeDevFileExists = SmoothlakeDevFileExists;

            // Checked once at construction. Adding or removing the file later does not update this
            // flag until a new view model is created.
            FilterFileExists = File.Exists(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                + "\\MiroLix Systems\\filter.txt"
            );
            // The backing fields start false. When the stored value is true, the setter sees a
            // change and saves the unchanged value back to settings.
            AutoConnect = Properties.Settings.Default.AutoConnect;
            AutoConnectSmartLink = Properties.Settings.Default.AutoConnectSmartLink;
        }

        /// <summary>
        /// Reacts only to SelectedDiscoveredRadio changes raised by the list view model this
        /// instance holds. Events from any other sender or instance are ignored by the two guards
        /// below.
        /// </summary>
        private void _radioListViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not RadioListViewModel viewModel) return;
            if (viewModel != _radioListViewModel) return;

            switch (e.PropertyName)
            {
                case nameof(_radioListViewModel.SelectedDiscoveredRadio):
                    // A selection that drops to null while the WAN settings screen is open means
                    // the radio being edited timed out of discovery, so the editor has nothing to
                    // act on.
                    if (_radioListViewModel.SelectedDiscoveredRadio == null && WanSettingsScreen.IsVisible)
                    {
                        // OK. User clicked Edit from the Foreign Radio but we did
                        // timeout
                        ShowScreen(RadioChooserScreen);
                    }
                    break;
            }
        }

        #endregion

        #region Chooser

        public ChooserApplicationName Chooser { get; private set; }

        /// <summary>
        /// Sets the short version text and the title, logo and icon strings. An enum value with no
        /// case below leaves those three strings unset.
        /// </summary>
        private void SetApplicationSpecificProperties(ChooserApplicationName program)
        {
            var versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Debug.Assert(versionString != null, nameof(versionString) + " != null");
            var versionWithV = "v" + versionString.Substring(0,
                versionString.LastIndexOf(".", StringComparison.Ordinal));
            VersionWithV = versionWithV;
            switch (program)
            {
                case ChooserApplicationName.SmartSDR :
                    WindowTitle = $"SmartSDR {versionWithV} Radio Chooser";
                    TitleLogoImagePath = "/Content/WhiteSmartSDRLogo_large.png";
                    AppIconPath = "../SmartSDR.ico";
                    break;
                case ChooserApplicationName.SmartCAT:
                    WindowTitle = $"SmartSDR CAT {versionWithV} Radio Chooser";
                    TitleLogoImagePath = "/Content/WhiteSmartCATLogo.png";
                    AppIconPath = "/Content/SmartSDR.ico";
                    break;
                case ChooserApplicationName.SmartDAX:
                    WindowTitle = $"SmartSDR DAX {versionWithV} Radio Chooser";
                    TitleLogoImagePath = "/Content/smartsdr-dax.png";
                    AppIconPath = "/Content/SmartSDR.ico";
                    break;
            }
        }

        public string WindowTitle { get; private set; }

        public string TitleLogoImagePath { get; private set; }
        public string AppIconPath { get; private set; }
        public bool IsSmartLinkEnabled { get; private set; }
        public string VersionWithV { get; private set; }

        private bool _isProgressBarVisible;
        public bool IsProgressBarVisible
        {
            get => _isProgressBarVisible;
            set => SetProperty(ref _isProgressBarVisible, value);
        }

        private bool _autoconnect;
        public bool AutoConnect
        {
            get => _autoconnect;
            set
            {
                // SetProperty returns false when the value is unchanged, so settings are saved
                // only on a real change.
                if (!SetProperty(ref _autoconnect, value)) return;

                // Update and save to settings
                Properties.Settings.Default.AutoConnect = _autoconnect;
                Properties.Settings.Default.Save();
            }
        }

        private bool _autoConnectSmartLink;
        public bool AutoConnectSmartLink
        {
            get => _autoConnectSmartLink;
            set
            {
                // Same write-through rule as AutoConnect. Only an actual change triggers a
                // settings save.
                if (!SetProperty(ref _autoConnectSmartLink, value)) return;

                // Update and save to settings
                Properties.Settings.Default.AutoConnectSmartLink = _autoConnectSmartLink;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #region Commands


        /// <summary>
        /// The radio whose GUI clients the disconnect commands act on. All three disconnect paths
        /// read it and return early when it or its Radio is null.
        /// </summary>
        private IRadioViewModelMinimum _radioViewModel;
        public IRadioViewModelMinimum RadioViewModel
        {
            get => _radioViewModel;
            set => SetProperty(ref _radioViewModel, value);
        }

        private IRadioViewModelMinimum _connectedRadioViewModel;
        public IRadioViewModelMinimum ConnectedRadioViewModel
        {
            get => _connectedRadioViewModel;
            set => SetProperty(ref _connectedRadioViewModel, value);
        }

        /// <summary>
        /// Kept as the concrete type in the constructor for event wiring, but exposed only through
        /// the interface.
        /// </summary>
        private readonly IRadioListViewModel _radioListViewModel;
        public IRadioListViewModel RadioListViewModel => _radioListViewModel;

        private readonly WanSettingsViewModel _wanSettingsViewModel;
        public WanSettingsViewModel WanSettingsViewModel => _wanSettingsViewModel;

        /// <summary>
        /// Built on first read and cached. Assigning the property replaces the cached command
        /// outright.
        /// </summary>
        private ICommand _radioChooserCommand;
        public ICommand RadioChooserCommand
        {
            get
            {
                if (_radioChooserCommand == null)
                {
                    _radioChooserCommand = new RelayCommand<object>((param) =>
                    {
                        ShowScreen(RadioChooserScreen);
                    });
                }

                return _radioChooserCommand;
            }
            set { _radioChooserCommand = value; }
        }

        private ICommand _gotoAuthorizeUserScreenCommand;
        public ICommand GotoAuthorizeUserScreenCommand
        {
            get
            {
                if (_gotoAuthorizeUserScreenCommand == null)
                {
                    _gotoAuthorizeUserScreenCommand = new RelayCommand<object>((param) =>
                    {
                        ShowScreen(AuthorizeUserScreen);
                    });
                }

                return _gotoAuthorizeUserScreenCommand;
            }
            set { _gotoAuthorizeUserScreenCommand = value; }
        }


        private IAsyncCommand<object> _wanSettingsCommand;
        public IAsyncCommand<object> WanSettingsCommand
        {
            get
            {
                // Lazily created like the other commands. Its can-execute predicate follows the
                // login view model's EnableLoginButton flag, so the button is disabled whenever
                // login is.
                if (_wanSettingsCommand != null) return _wanSettingsCommand;
                _wanSettingsCommand = new AsyncCommand<object>(
                    async param =>
                    {
                        // Users who are not logged in are sent to account settings instead, since
                        // WAN settings need an account.
                        if (_wanSettingsViewModel.Auth0LoginViewModel.IsUserLoggedIn)
                        {
                            // Refreshes the pairing state from the currently selected discovered
                            // radio before the screen is shown, so the WAN screen opens with that
                            // radio's state.
                            _wanSettingsViewModel.UpdateRadioPairingStatusFromSelectedRadio(
                                _radioListViewModel.SelectedDiscoveredRadio, changeRadioPairingStatus: true);
                            ShowScreen(WanSettingsScreen);
                        }
                        else
                        {
                            ShowScreen(AccountSettingsScreen);
                        }
                    },
                    (param) => _wanSettingsViewModel.Auth0LoginViewModel.EnableLoginButton
                );
                return _wanSettingsCommand;
            }
            set { _wanSettingsCommand = value; }
        }

        private AsyncCommand<object> _accountSettingsCommand;
        public AsyncCommand<object> AccountSettingsCommand
        {
            // Shares the same can-execute gate as WanSettingsCommand and always jumps to the
            // account settings screen.
            get => _accountSettingsCommand ??= new AsyncCommand<object>(

                async (param) => { ShowScreen(AccountSettingsScreen); },
                (param) => _wanSettingsViewModel.Auth0LoginViewModel.EnableLoginButton
            );
            set => _accountSettingsCommand = value;

        }

        private ICommand _showDisconnectWindowCommand;
        public ICommand ShowDisconnectWindowCommand
        {
            get
            {
                if (_showDisconnectWindowCommand == null)
                {
                    _showDisconnectWindowCommand = new RelayCommand<object>((param) =>
                    {
                        DisconnectSingleStation();
                    });
                }

                return _showDisconnectWindowCommand;
            }
            set { _showDisconnectWindowCommand = value; }
        }

        /// <summary>
        /// Shows the disconnect dialog modally. After it closes, disconnects the radio if it is
        /// still connected.
        /// </summary>
        private void DisconnectSingleStation()
        {
            // Captured once, so the radio acted on after the modal dialog is the one selected when
            // the command started, even if RadioViewModel changes meanwhile.
            IRadioViewModelMinimum viewModel = _radioViewModel;
            if (viewModel?.Radio == null)
                return;
            
            MultiFlexDisconnectWindow multiFlexDisconnectWindow = new MultiFlexDisconnectWindow(this)
            {
            };
            multiFlexDisconnectWindow.ShowDialog();

            Radio radio = viewModel.Radio;
            // The dialog may already have ended the connection, so the radio is disconnected only
            // if it still reports Connected.
            if (radio?.Connected == true)
            {
                radio.Disconnect();
            }
        }

        private ICommand _disconnectStationCommand;
        public ICommand DisconnectStationCommand
        {
            get
            {
                if (_disconnectStationCommand == null)
                {
                    _disconnectStationCommand = new RelayCommand<object>((param) =>
                    {
                        DisconnectSelectedStation();
                    });
                }

                return _disconnectStationCommand;
            }
            set { _disconnectStationCommand = value; }
        }

        /// <summary>
        /// Disconnects the one GUI client picked in SelectedGUIClientToDisconnect. Nothing happens
        /// unless the radio view model, its selection and its radio are all set.
        /// </summary>
        private void DisconnectSelectedStation()
        {
            if (_radioViewModel == null
                || _radioViewModel.SelectedGUIClientToDisconnect == null
                || _radioViewModel.Radio == null)
            {
                return;
            }

            // The handle is sent as uppercase hex with a 0x prefix. For example, a handle of 6699
            // becomes "0x1A2B".
            var handle = "0x" + _radioViewModel.SelectedGUIClientToDisconnect.ClientHandle.ToString("X");

            // Remote radios are reached through the WAN settings model by serial number. Local
            // radios receive the disconnect directly.
            if (_radioViewModel.IsWan && _wanSettingsViewModel != null)
            {
                _wanSettingsViewModel.DisconnectSingleGuiClients(_radioViewModel.Serial, handle);
            }
            else
            {
                _radioViewModel.Radio.DisconnectClientByHandle(handle);
            }
        }

        private ICommand _disconnectAllStationCommand;
        public ICommand DisconnectAllStationsCommand
        {
            get
            {
                if (_disconnectAllStationCommand == null)
                {
                    _disconnectAllStationCommand = new RelayCommand<object>((param) =>
                    {
                        DisconnectAllGuiClients();
                    });
                }

                return _disconnectAllStationCommand;
            }
            set { _disconnectAllStationCommand = value; }
        }

        /// <summary>
        /// Routes like DisconnectSelectedStation, but ends every GUI client. A local Radio object
        /// is still required even for the WAN path.
        /// </summary>
        private void DisconnectAllGuiClients()
        {
            var viewModel = _radioViewModel;
            if (viewModel == null)
                return;

            var radio = viewModel.Radio;
            if (radio == null)
                return;

            if (viewModel.IsWan)
            {
                _wanSettingsViewModel.DisconnectAllGuiClients(viewModel.Serial);
            }
            else
            {
                radio.DisconnectAllGuiClients();
            }
        }

        private bool _smoothlakeDevFileExists;
        public bool SmoothlakeDevFileExists
        {
            get => _smoothlakeDevFileExists;
            private set
            {
                SetProperty(ref _smoothlakeDevFileExists, value);
                if (value)
                {
                    // We will put the version number into the version label
                    var versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    Debug.Assert(versionString != null, nameof(versionString) + " != null");
                    var versionWithV = "v" + versionString;
                    VersionWithV = versionWithV;
                }
            }
        }

        private bool _filterFileExists;
        public bool FilterFileExists
        {
            get => _filterFileExists;
            set => SetProperty(ref _filterFileExists, value);
        }

        private ICommand _openAppDataFolderAndSelectSldevCommand;
        public ICommand OpenAppDataFolderAndSelectSldevCommand
        {
            get
            {
                if (_openAppDataFolderAndSelectSldevCommand == null)
                {
                    _openAppDataFolderAndSelectSldevCommand = new RelayCommand<object>((param) =>
                    {
                        OpenAppDataFolderAndSelectFile("smoothlake_dev");
                    });
                }

                return _openAppDataFolderAndSelectSldevCommand;
            }
            set { _openAppDataFolderAndSelectSldevCommand = value; }
        }

        private ICommand _openAppDataFolderAndSelectFilterCommand;
        public ICommand OpenAppDataFolderAndSelectFilterCommand
        {
            get
            {
                if (_openAppDataFolderAndSelectFilterCommand == null)
                {
                    _openAppDataFolderAndSelectFilterCommand = new RelayCommand<object>((param) =>
                    {
                        OpenAppDataFolderAndSelectFile("filter.txt");
                    });
                }

                return _openAppDataFolderAndSelectFilterCommand;
            }
            set { _openAppDataFolderAndSelectFilterCommand = value; }
        }

        /// <summary>
        /// Opens the application's AppData folder. If the named file exists there, Explorer is
        /// started with /select so that file is highlighted; otherwise the folder is opened through
        /// the shell.
        /// </summary>
        private static void OpenAppDataFolderAndSelectFile(string filename)
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                       + "\\MiroLix Systems\\" + filename;

            // A missing file cannot be selected, so the folder alone is opened instead.
            if (!File.Exists(path))
            {
                Process.Start(new ProcessStartInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                                                   + "\\MiroLix Systems\\") { UseShellExecute = true });
                return;
            }
            // The path is quoted so spaces in the AppData path stay part of one argument.
            var argument = "/select, \"" + path + "\"";

            Process.Start("explorer.exe", argument);
        }

        private ICommand _openAppDataFolderCommand;

        /// <summary>
        /// Opens the same AppData folder through the shell without selecting any file.
        /// </summary>
        public ICommand OpenAppDataFolderCommand
        {
            get
            {
                if (_openAppDataFolderCommand == null)
                {
                    _openAppDataFolderCommand = new RelayCommand<object>((param) =>
                    {
                        Process.Start(
                            new ProcessStartInfo(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                                + "\\MiroLix Systems\\") { UseShellExecute = true });
                    });
                }

                return _openAppDataFolderCommand;
            }
            set { _openAppDataFolderCommand = value; }
        }

        #endregion


        #region Screens

        /// <summary>
        /// Sets IsVisible true only on the matching screen and false on every other one. A null
        /// screen is ignored and leaves the current visibility unchanged.
        /// </summary>
        private void ShowScreen(StartupScreen screen)
        {
            if (screen == null)
                return;
            
            foreach (var currentScreen in _startupScreens)
            {
                // Reference comparison. A screen object not in _startupScreens would hide every
                // listed screen.
                currentScreen.IsVisible = currentScreen == screen;
            }
        }

        public StartupScreen RadioChooserScreen { get; set; }
        public StartupScreen WanSettingsScreen { get; set; }
        public StartupScreen AccountSettingsScreen { get; set; }
        public StartupScreen AuthorizeUserScreen { get; set; }

        /// <summary>
        /// Holds the four screens in creation order. ShowScreen iterates it to keep one screen
        /// visible.
        /// </summary>
        private List<StartupScreen> _startupScreens = new List<StartupScreen>();

        /// <summary>
        /// Creates fresh screen objects, registers them for ShowScreen and shows the chooser screen
        /// first. The others start hidden because IsVisible defaults to false.
        /// </summary>
        public void InitStartupScreens()
        {
            RadioChooserScreen = new StartupScreen();
            WanSettingsScreen = new StartupScreen();
            AccountSettingsScreen = new StartupScreen();
            AuthorizeUserScreen = new StartupScreen();

            _startupScreens.Add(RadioChooserScreen);
            _startupScreens.Add(WanSettingsScreen);
            _startupScreens.Add(AccountSettingsScreen);
            _startupScreens.Add(AuthorizeUserScreen);

            RadioChooserScreen.IsVisible = true;
        }

        #endregion

        #region StartupScreen

        /// <summary>
        /// A change-notifying visibility flag that the window binds to, so toggling IsVisible
        /// switches the displayed panel.
        /// </summary>
        public class StartupScreen : ObservableObject
        {
            private bool _isVisible;
            public bool IsVisible
            {
                get => _isVisible;
                set => SetProperty(ref _isVisible, value);
            }

        }

        #endregion

        #region Types

        /// <summary>
        /// Chooses the title, logo and icon set in SetApplicationSpecificProperties.
        /// </summary>
        public enum ChooserApplicationName
        {
            SmartSDR,
            SmartCAT,
            SmartDAX,
        }

        #endregion Enums
    }
}
