/*
 * Backs the radio chooser window. It holds the discovered-radio list and the WAN settings view
 * models, and switches among four startup screens: ShowScreen makes one screen visible and hides
 * the rest. The constructor builds the screens and sets the title, logo and icon for the hosting
 * application. It also wires WAN-settings and selection events back to the chooser screen, and
 * reads flag files and auto-connect settings. Commands move between screens, gate the SmartLink
 * ones on the login view model's internet flag, disconnect clients of the radio in RadioViewModel,
 * and open the application data folder in Explorer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


using Flex.Smoothlake.FlexLib;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Input;

namespace SmartSDR.ViewModels
{
    public class RadioChooserViewModel : ObservableObject
    {
        #region Constructor
        /// <summary>
        /// Constructor that takes in the list of discovered radios, to be displayed to the user
        /// </summary>
        /// <param class="SmartSDR.ViewModels.RadioListViewModel" name="radioListViewModel"></param>
        public RadioChooserViewModel(RadioListViewModel radioListViewModel, WanSettingsViewModel wanSettingsViewModel, ChooserApplicationName application, bool isSmartLinkEnabled = true)
        {
            _radioListViewModel = radioListViewModel;
            // Only SelectedDiscoveredRadio changes from this list are acted on.
            _radioListViewModel.PropertyChanged += _radioListViewModel_PropertyChanged;

            IsSmartLinkEnabled = isSmartLinkEnabled;

            _wanSettingsViewModel = wanSettingsViewModel;

            // The screens must exist before anything calls ShowScreen, including the save handler
            // wired below.
            InitStartupScreens();
            // Sets VersionWithV to the trimmed version. The dev-file check below must come after
            // this call, because its setter replaces VersionWithV with the full version.
            SetApplicationSpecificProperties(application);

            // Saving account settings returns to the chooser list.
            _wanSettingsViewModel.SaveAccountSettingsButtonPressed += (o, e) =>
            {   
                ShowScreen(RadioChooserScreen);
            };

            SmoothlakeDevFileExists = Radio.SmoothlakeDevFileExists();
            _radioListViewModel.SmoothlakeDevFileExists = SmoothlakeDevFileExists;

            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            // Only records whether the filter file is present in the fixed subfolder of the
            // roaming ApplicationData folder; the file is not read here.
            FilterFileExists = File.Exists(appDataFolder + "\\MiroLix Systems" + "\\filter.txt");

            // Assigning through the properties also writes the values back and saves settings
            // whenever they differ from the field defaults of false.
            AutoConnect = Settings.Default.AutoConnect;
            AutoConnectSmartLink = Settings.Default.AutoConnectSmartLink;
        }
        #endregion

        /// <summary>
        /// Ignores events from any other sender. When the selection is cleared while the WAN
        /// settings screen is showing, the chooser screen is shown again; the WAN settings command
        /// reads the selected radio.
        /// </summary>
        private void _radioListViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RadioListViewModel rlv = sender as RadioListViewModel;
            if (rlv == null)
            {
                return;
            }

            if (rlv != _radioListViewModel)
            {
                return;
            }

            if (e.PropertyName == "SelectedDiscoveredRadio")
            {
                if (_radioListViewModel.SelectedDiscoveredRadio == null
                    && WanSettingsScreen.IsVisible == true)
                {
                    ShowScreen(RadioChooserScreen);
                }
            }
        }
        
        private void SetApplicationSpecificProperties(ChooserApplicationName program)
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string strVersionWithV = "v" + version.Substring(0, version.LastIndexOf("."));
            VersionWithV = strVersionWithV;

            // Each value of ChooserApplicationName picks the window title, logo and icon; each
            // title embeds the trimmed version.
            switch (program)
            {
                case ChooserApplicationName.SmartSDR:
                    WindowTitle = "SmartSDR " + strVersionWithV + " Radio Chooser";
                    TitleLogoImagePath = "/Content/WhiteSmartSDRLogo_large.png";
                    AppIconPath = "../SmartSDR.ico";
                    break;
                case ChooserApplicationName.SmartCAT:
                    WindowTitle = "SmartSDR CAT " + strVersionWithV + " Radio Chooser";
                    TitleLogoImagePath = "/Content/WhiteSmartCATLogo.png";
                    AppIconPath = "/Content/SmartSDR.ico";
                    break;
                case ChooserApplicationName.SmartDAX:
                    WindowTitle = "SmartSDR DAX " + strVersionWithV + " Radio Chooser";
                    TitleLogoImagePath = "/Content/smartsdr-dax.png";
                    AppIconPath = "/Content/SmartSDR.ico";
                    break;
            }
        }

        #region Properties
        public string WindowTitle { get; private set; }
        public string TitleLogoImagePath { get; private set; }
        public string AppIconPath { get; private set; }
        public bool IsSmartLinkEnabled { get; private set; }
        #endregion

        #region Bindable properties
        /// <summary>
        /// Set during construction: trimmed by SetApplicationSpecificProperties, or replaced with
        /// the full version when SmoothlakeDevFileExists is true.
        /// </summary>
        public string VersionWithV { get; private set; }         //bound to the view of the version number with a v added to it

        public bool IsProgressBarVisible
        {
            get => _isProgressBarVisible;
            set => SetProperty(ref _isProgressBarVisible, value);
        }

        private bool _autoconnect;
        /// <summary>
        /// Each real change is written to user settings and saved at once; assigning the same value
        /// does not save.
        /// </summary>
        public bool AutoConnect
        {
            get => _autoconnect;
            set
            {
                if (SetProperty(ref _autoconnect, value))
                {
                    Settings.Default.AutoConnect = _autoconnect;
                    Settings.Default.Save();
                }
            }
        }

        private bool _autoConnectSmartLink;
        /// <summary>
        /// Same persistence rule as AutoConnect, applied to the SmartLink auto-connect setting.
        /// </summary>
        public bool AutoConnectSmartLink
        {
            get => _autoConnectSmartLink;
            set
            {
                if (SetProperty(ref _autoConnectSmartLink, value))
                {
                    Settings.Default.AutoConnectSmartLink = _autoConnectSmartLink;
                    Settings.Default.Save();
                }
            }
        }

        private IRadioViewModelMinimum _radioViewModel;
        /// <summary>
        /// Supplies the Radio, IsWan and Serial values used by the disconnect commands.
        /// </summary>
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
        #endregion

        public IRadioListViewModel RadioListViewModel => _radioListViewModel;
        public WanSettingsViewModel WanSettingsViewModel => _wanSettingsViewModel;

        #region Commands
        public ICommand RadioChooserCommand
        {
            get
            {
                // Created on first read and cached; it only switches back to the chooser list.
                _radioChooserCommand ??= new RelayCommand<object>((param) =>
                        {
                            ShowScreen(RadioChooserScreen);
                        });
                return _radioChooserCommand;
            }
            set { _radioChooserCommand = value; }
        }

        public ICommand GotoAuthorizeUserScreenCommand
        {
            get
            {
                // Created on first read and cached; it only shows the authorize-user screen.
                _gotoAuthorizeUserScreenCommand ??= new RelayCommand<object>(param =>
                        {
                            ShowScreen(AuthorizeUserScreen);
                        });
                return _gotoAuthorizeUserScreenCommand;
            }
            set { _gotoAuthorizeUserScreenCommand = value; }
        }

        public AsyncAwaitBestPractices.MVVM.IAsyncCommand<object> WanSettingsCommand
        {
            get
            {
                if (_wanSettingsCommand != null)
                {
                    return _wanSettingsCommand;
                }

                // Created on first use. A logged-in user gets the pairing status refreshed from
                // the list's current selection before the WAN settings screen is shown. Anyone
                // else gets the account settings screen so they can sign in first. CanExecute
                // reuses the login view model's EnableLoginButton, so it depends on internet
                // availability.
                _wanSettingsCommand = new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>(
                    async param =>
                    {                        
                        if (_wanSettingsViewModel.Auth0LoginViewModel.IsUserLoggedIn)
                        {
                           
                            _wanSettingsViewModel.UpdateRadioPairingStatusFromSelectedRadio(_radioListViewModel.SelectedDiscoveredRadio);                            

                            ShowScreen(WanSettingsScreen);
                        }
                        else
                        {
                            ShowScreen(AccountSettingsScreen);
                        }
                    },
                    (param) => _wanSettingsViewModel.Auth0LoginViewModel.EnableLoginButton);
                return _wanSettingsCommand;
            }
            set
            {
                _wanSettingsCommand = value;
            }
        }

        public AsyncAwaitBestPractices.MVVM.AsyncCommand<object> AccountSettingsCommand
        {
            get
            {
                // Only switches screens, and is gated on the same internet flag as
                // WanSettingsCommand.
                return _accountSettingsCommand ??= new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>(
                    async param =>
                    {
                        ShowScreen(AccountSettingsScreen);
                    },
                    (param) => _wanSettingsViewModel.Auth0LoginViewModel.EnableLoginButton);
            }
            set
            {
                _accountSettingsCommand = value;
            }
        }

        /// <summary>
        /// ShowDisconnectWindow Command
        /// </summary>
        public ICommand ShowDisconnectWindowCommand
        {
            get
            {
                _showDisconnectWindowCommand ??= new RelayCommand<object>((param) =>
                    {
                        DisconnectSingleStation();
                    });
                return _showDisconnectWindowCommand;
            }
            set { _showDisconnectWindowCommand = value; }
        }
        
        /// <summary>
        /// Disconnects this client's own connection to the radio in RadioViewModel, and only if
        /// that radio reports Connected. A missing view model or radio does nothing.
        /// </summary>
        private void DisconnectSingleStation()
        {
            Radio radio = _radioViewModel?.Radio;
            if (radio?.Connected == true)
            {
                radio.Disconnect();
            }
        }

        /// <summary>
        /// DisconnectStation Command
        /// </summary>
        public ICommand DisconnectStationCommand
        {
            get
            {
                _disconnectStationCommand ??= new RelayCommand<object>((param) =>
                    {
                        DisconnectSelectedStation();
                    });
                return _disconnectStationCommand;
            }
            set { _disconnectStationCommand = value; }
        }

        private void DisconnectSelectedStation()
        {
        }

        /// <summary>
        /// DisconnectAllStations Command
        /// </summary>
        public ICommand DisconnectAllStationsCommand
        {
            get
            {
                _disconnectAllStationCommand ??= new RelayCommand<object>((param) =>
                    {
                        DisconnectAllGuiClients();
                    });
                return _disconnectAllStationCommand;
            }
            set { _disconnectAllStationCommand = value; }
        }

        /// <summary>
        /// With no view model or radio there is nothing to do. For a WAN radio the request goes
        /// through WanSettingsViewModel with the radio's serial. For a local radio the Radio object
        /// disconnects all GUI clients itself.
        /// </summary>
        private void DisconnectAllGuiClients()
        {
            if (_radioViewModel == null ||   _radioViewModel.Radio == null) 
            {
                return;
            }

            if (_radioViewModel.IsWan)
            {
                _wanSettingsViewModel.DisconnectAllGuiClients(_radioViewModel.Serial);
                return;
            }

            _radioViewModel.Radio.DisconnectAllGuiClients();
        }
        
        private bool _smoothlakeDevFileExists;
        /// <summary>
        /// Gets or sets whether we have found the smoothlake_dev file
        /// </summary>
        public bool SmoothlakeDevFileExists
        {
            // Setting true overwrites VersionWithV with the full, untrimmed version string; false
            // leaves the trimmed version.
            private set
            {
                SetProperty(ref _smoothlakeDevFileExists, value);

                if (value == true)
                {
                    VersionWithV = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
            }
            get => _smoothlakeDevFileExists;
        }

        /// <summary>
        /// Filter.txt exists
        /// </summary>
        private bool _filterFileExists;
        public bool FilterFileExists
        {
            set
            {
                if (!SetProperty(ref _filterFileExists, value))
                {
                    return;
                }
            }
            get => _filterFileExists;
        }

        /// <summary>
        /// OpenAppDataFolderAndSelectSldev Command
        /// </summary>
        public ICommand OpenAppDataFolderAndSelectSldevCommand
        {
            get
            {
                _openAppDataFolderAndSelectSldevCommand ??= new RelayCommand<object>((param) =>
                    {
                        OpenAppDataFolderAndSelectFile("smoothlake_dev");
                    });
                return _openAppDataFolderAndSelectSldevCommand;
            }
            set { _openAppDataFolderAndSelectSldevCommand = value; }
        }

        public ICommand OpenAppDataFolderAndSelectFilterCommand
        {
            get
            {
                _openAppDataFolderAndSelectFilterCommand ??= new RelayCommand<object>((param) =>
                    {
                        OpenAppDataFolderAndSelectFile("filter.txt");
                    });
                return _openAppDataFolderAndSelectFilterCommand;
            }
            set { _openAppDataFolderAndSelectFilterCommand = value; }
        }

        /// <summary>
        /// Builds the path inside the fixed ApplicationData subfolder. A missing file opens the
        /// folder itself through the shell, since a folder path cannot be started without
        /// UseShellExecute. An existing file is shown in Explorer with /select so it is
        /// highlighted, and its path is quoted to survive spaces.
        /// </summary>
        private static void OpenAppDataFolderAndSelectFile(string filename)
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fileWithPath = appDataFolder + "\\MiroLix Systems" + "\\" + filename;
            //https://stackoverflow.com/questions/13680415/process-start-not-working-it-says-cannot-find-the-file-specified
            if (!File.Exists(fileWithPath)) // open the folder if we failed to find the file
            {
                Process.Start(new ProcessStartInfo(appDataFolder + "\\MiroLix Systems" + "\\") { UseShellExecute = true });
            }
            else
            {// highlight the file in the folder view
                string argument = "/select, \"" + fileWithPath + "\"";
                Process.Start("explorer.exe", argument);
            }
        }

        public ICommand OpenAppDataFolderCommand
        {
            get
            {
                _openAppDataFolderCommand ??= new RelayCommand<object>((param) =>
                    {
                        // Opens the same subfolder unconditionally, through the shell as above.
                        Process.Start(new ProcessStartInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems" + "\\") { UseShellExecute = true });
                    });

                return _openAppDataFolderCommand;
            }
            set { _openAppDataFolderCommand = value; }
        }

        #endregion Commands

        /// <summary>
        /// Assigned once in the constructor. The list is held through its interface, while the
        /// constructor takes the concrete type to subscribe and to set SmoothlakeDevFileExists.
        /// </summary>
        private readonly IRadioListViewModel _radioListViewModel;
        private readonly WanSettingsViewModel _wanSettingsViewModel;
        private bool _isProgressBarVisible;

        /// These private fields are used to build full encapsulated properties
        private ICommand _radioChooserCommand;
        private ICommand _gotoAuthorizeUserScreenCommand;
        private AsyncAwaitBestPractices.MVVM.IAsyncCommand<object> _wanSettingsCommand; 
        private AsyncAwaitBestPractices.MVVM.AsyncCommand<object> _accountSettingsCommand;
        private ICommand _showDisconnectWindowCommand;
        private ICommand _disconnectStationCommand;
        private ICommand _disconnectAllStationCommand;
        private ICommand _openAppDataFolderAndSelectSldevCommand;
        private ICommand _openAppDataFolderAndSelectFilterCommand;
        private ICommand _openAppDataFolderCommand;

        /// <summary>
        /// Selects the title, logo and icon set in SetApplicationSpecificProperties.
        /// </summary>
        public enum ChooserApplicationName
        {
            SmartSDR,
            SmartCAT,
            SmartDAX
        }


        // build a list of all the display screens to allow programatically setting 
        // them all to hidden or visible without accessing the properties that are the actual value of the display object
        private List<StartupScreen> _startupScreens = new List<StartupScreen>();
        /// <summary>
        /// Sets each registered screen's IsVisible to whether it is the requested one. A null
        /// argument changes nothing. A screen missing from _startupScreens, such as one assigned to
        /// a screen property after InitStartupScreens, hides every screen. Example:
        /// ShowScreen(WanSettingsScreen) leaves only WanSettingsScreen visible.
        /// </summary>
        private void ShowScreen(StartupScreen screen)
        {
            if (screen == null)
            {
                return;
            }
            foreach (var start in _startupScreens)
            {
                start.IsVisible = start == screen;
            }            
        }

        /// <summary>
        /// Visibility flag for one screen; the view binds to IsVisible, and each change raises
        /// PropertyChanged.
        /// </summary>
        public class StartupScreen: ObservableObject
        {
            private bool _isVisible;
            public bool IsVisible
            {
                get => _isVisible;
                set
                {
                    SetProperty(ref _isVisible, value);
                }
            }
        }

        /// <summary>
        /// These instances are what callers pass to ShowScreen. Replacing one after
        /// InitStartupScreens detaches it from _startupScreens, so showing it hides everything.
        /// </summary>
        public StartupScreen RadioChooserScreen { get; set; }
        public StartupScreen WanSettingsScreen { get; set; }
        public StartupScreen AccountSettingsScreen { get; set; }
        public StartupScreen AuthorizeUserScreen { get; set; }

        /// <summary>
        /// Creates the four screens and registers them in _startupScreens; only the chooser screen
        /// starts visible. Each call appends four more instances to the list.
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

            // first screen to show
            RadioChooserScreen.IsVisible = true;
        }
    }
}
