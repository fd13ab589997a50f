/*
 * Builds the main window around one MainViewModel. A change of its RadioViewModel is handled on
 * the window's dispatcher: it rewires the CWX view and the equalizer, then either connects or
 * falls back to the radio chooser. Panafall manager events add or remove panadapter views in tiles
 * or pop-out windows. The panel checkboxes save their state to Settings at once and move the CWX,
 * DVK and AutoDX views between their border in this window and a pop-out window. Menu windows are
 * created on first use and reused afterwards. The _closing flag keeps the chooser from reopening
 * once the window is closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Infragistics.Windows.Tiles;
using SmartSDR.Applications;
using SmartSDR.UserControls;
using SmartSDR.Views;

namespace SmartSDR
{
    /// <summary>
    /// The main window: the bound station's panadapters in tiles, the CWX, DVK and AutoDX panels (each can pop out
    /// into a window of its own), the TX and DSP panel windows, and a menu item for each of the program's windows.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _mainViewModel;
        private readonly WanServer _wanServer;
        /// <summary>
        /// This is the radio view model this window is currently subscribed to. It is kept apart
        /// from _mainViewModel.RadioViewModel so the old one can still be unsubscribed after the
        /// main view model has moved on.
        /// </summary>
        private RadioViewModel _radioViewModel;
        /// <summary>
        /// This is null whenever no chooser exists. RadioChooser_Closing resets it, so the next
        /// ShowRadioChooser builds a new window instead of reusing a closed one.
        /// </summary>
        private RadioChooser _radioChooser;
        /// <summary>
        /// This is set when the window starts closing. After that, ShowRadioChooser does nothing,
        /// even if the delayed check in MainWindow_Loaded or a failed Connect still calls it.
        /// </summary>
        private bool _closing;

        private readonly TXView _txView;
        private readonly DSPControlPanel _dspControlPanel;
        private PopOutWindowCWX _popOutWindowCWX;
        private PopOutWindowDVK _popOutWindowDVK;
        private PopOutWindowAutoDX _popOutWindowAutoDX;
        private PopOutWindowTXPanel _popOutWindowTXPanel;
        private PopOutWindowDSPPanel _popOutWindowDSPPanel;
        /// <summary>
        /// Pop-out windows register here through AddPopoutPanWindow. The list is searched when a
        /// panafall is removed, so its window can be unregistered and closed.
        /// </summary>
        private readonly List<PopOutWindowPan> _popOutPanWindows = new List<PopOutWindowPan>();

        // The menu's windows: each is made when first asked for, and hides when closed
        private SpotsWindow _spotsWindow;
        private LoggingWindow _loggingWindow;
        private NAVTEXWindow _navtexWindow;
        private ModemManagerWindow _modemManagerWindow;
        private MultiFlexWindow _multiFlexWindow;
        private NetworkDiagnosticWindow _networkDiagnosticWindow;
        private UnlockedFeaturesWindow _unlockedFeaturesWindow;
        private ALEMessenger _aleMessenger;
        private MemoryChannelPanel _memoryChannelPanel;
        private WaveformManager _waveformManager;
        private FlexControlWindow _flexControlWindow;
        private RadioSetupWindow _radioSetupWindow;
        private PushNotificationMainWindow _pushNotificationWindow;
        /// <summary>
        /// This is created on the first push notification and owned by this window.
        /// </summary>
        private BubbleWindow _bubbleWindow;

        public MainWindow()
        {
            InitializeComponent();

            _mainViewModel = new MainViewModel();
            // All view model events are hooked before DataContext is set, so changes raised while
            // binding starts are not missed.
            _mainViewModel.PropertyChanged += MainViewModel_PropertyChanged;
            _mainViewModel.PanafallManager.PanafallViewModelAdded += PanafallManager_PanafallViewModelAdded;
            _mainViewModel.PanafallManager.PanafallViewModelRemoved += PanafallManager_PanafallViewModelRemoved;
            _mainViewModel.PushNotificationViewModel.Messages.CollectionChanged += PushNotificationMessages_CollectionChanged;
            DataContext = _mainViewModel;

            // The CWX view model is taken from the CWX view itself and shared through the main
            // view model.
            _mainViewModel.CWXViewModel = cwxView.CWXViewModel;
            dvkView.DataContext = _mainViewModel;
            autoDXView.MainViewModel = _mainViewModel;
            _txView = new TXView { MainViewModel = _mainViewModel };
            _dspControlPanel = new DSPControlPanel { MainViewModel = _mainViewModel };

            _wanServer = new WanServer(App.Me.SmartlinkHost, App.Me.SmartlinkPort);
            // The SmartLink setup task is discarded, so the constructor does not wait for it.
            _ = _mainViewModel.InitWan(_wanServer);

            Loaded += MainWindow_Loaded;
            // Minimizing or restoring the window re-evaluates whether the docked panadapters are
            // blanked.
            StateChanged += (s, e) => UpdatePanadapterBlanking();
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            PreviewMouseWheel += MainWindow_PreviewMouseWheel;
            Closing += MainWindow_Closing;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Settings.Default.AutoShowTutorial)
                new TutorialWindow().Show();

            // the panels as they were left
            chkCWX.IsChecked = Settings.Default.IsCWXOpen;
            cwxView.SetPopInButton(Settings.Default.IsCWXPoppedOut);
            // Each click handler is called by hand with null arguments, so restored state takes
            // the same path as a real click. That path also saves the settings again and pops the
            // panel out if needed.
            chkCWX_Click(chkCWX, null);
            chkDVK.IsChecked = Settings.Default.IsDVKOpen;
            dvkView.SetPopInButton(Settings.Default.IsDVKPoppedOut);
            chkDVK_Click(chkDVK, null);
            chkShowTXWindow.IsChecked = Settings.Default.IsTXPanelOpen;
            chkShowTXWindow_Click(chkShowTXWindow, null);
            // AutoDX has no checkbox, so only its popped-out state is restored.
            if (Settings.Default.IsAutoDXPoppedOut)
            {
                autoDXView.SetPopInButton(true);
                PopoutAutoDX();
            }
            if (Settings.Default.IsDSPPanelOpen)
                ShowDSPControlsWindow();

            // give discovery and auto-connect time before asking for a radio
            await Task.Delay(2000);
            // This check runs after the two-second wait. The chooser opens only if no radio view
            // model was set or it is still not connected.
            if (_mainViewModel.RadioViewModel == null || !_mainViewModel.RadioViewModel.Connected)
                ShowRadioChooser();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // The flag is set before anything closes, so nothing reopens the chooser during
            // shutdown.
            _closing = true;
            _radioChooser?.Close();
            _mainViewModel.Close();
        }

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only the exact Control modifier bypasses HandleFKey. For example, Ctrl+Shift still
            // reaches it because Keyboard.Modifiers is compared for equality.
            if (Keyboard.Modifiers == ModifierKeys.Control) return;
            _mainViewModel.HandleFKey(e);
        }

        private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel is left alone when there is no active slice, when that slice is locked, or
            // when the view model says to ignore it. Otherwise it tunes, and Handled stops the
            // wheel from reaching the controls under the mouse.
            if (_mainViewModel.ActiveSlice == null || _mainViewModel.ActiveSlice.Lock || _mainViewModel.IgnoreMouseWheel) return;
            _mainViewModel.HandleMouseWheelEvent(e.Delta);
            e.Handled = true;
        }

        #region Radio and connection
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the bound radio matters here. The update is queued onto this
            // window's dispatcher rather than run inline.
            if (e.PropertyName == nameof(MainViewModel.RadioViewModel))
                Dispatcher.BeginInvoke(new Action(UpdateRadioViewModel));
        }

        private void UpdateRadioViewModel()
        {
            // The old radio view model is unsubscribed before the field is replaced, so it can no
            // longer drive this window.
            if (_radioViewModel != null) _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;
            _radioViewModel = _mainViewModel.RadioViewModel;
            // The CWX panel is enabled exactly when a radio view model is bound.
            cwxView.IsEnabled = _radioViewModel != null;
            if (_radioViewModel == null) return;

            cwxView.RadioViewModel = _radioViewModel;
            _radioViewModel.WanSettingsViewModel = _mainViewModel.WanSettingsViewModel;
            _radioViewModel.PropertyChanged += RadioViewModel_PropertyChanged;
            equalizerSmall.Init(_radioViewModel.Radio, _mainViewModel);
            equalizerSmall.IsEnabled = true;
            // This connects at once if the radio was already marked to connect when it was bound.
            if (_radioViewModel.ShouldConnect) Connect();
        }

        private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Connected and ShouldConnect are forwarded. The event args are captured by the
            // lambda, so the queued call still sees which property changed.
            if (e.PropertyName == nameof(RadioViewModel.Connected) || e.PropertyName == nameof(RadioViewModel.ShouldConnect))
                Dispatcher.BeginInvoke(new Action(() => RadioViewModel_PropertyChanged(e.PropertyName)));
        }

        private void RadioViewModel_PropertyChanged(string propertyName)
        {
            // This checks again on the UI thread, because the radio may have been unbound between
            // queueing and running.
            if (_radioViewModel == null) return;

            // Losing the connection unbinds the radio from the main view model. Setting
            // ShouldConnect while not yet connected starts a connect.
            if (propertyName == nameof(RadioViewModel.Connected) && !_radioViewModel.Connected)
                _mainViewModel.RadioViewModel = null;
            else if (propertyName == nameof(RadioViewModel.ShouldConnect) && _radioViewModel.ShouldConnect && !_radioViewModel.Connected)
                Connect();
        }

        private void Connect()
        {
            // Connect returns true on success, and then nothing else happens.
            if (_radioViewModel.Radio.Connect()) return;

            MessageBox.Show("Unable to connect to the radio.  Please try again.", "Radio Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            // Clearing ShouldConnect cannot loop back into Connect, because the handler above
            // connects only when the flag is true.
            _radioViewModel.ShouldConnect = false;
            ShowRadioChooser();
        }

        private void ShowRadioChooser()
        {
            if (_closing) return;

            // An open chooser is reused. Its RadioChosen event feeds straight into
            // MainViewModel.SetChosenRadio.
            if (_radioChooser == null)
            {
                _radioChooser = new RadioChooser(_mainViewModel.RadioChooserViewModel, _wanServer);
                _radioChooser.Closing += RadioChooser_Closing;
                _radioChooser.RadioChosen += _mainViewModel.SetChosenRadio;
            }
            _radioChooser.Show();
        }

        private void RadioChooser_Closing(object sender, CancelEventArgs e)
        {
            // A WPF window cannot be shown again after it closes, so the field is dropped and the
            // next request builds a new chooser.
            _radioChooser.Closing -= RadioChooser_Closing;
            _radioChooser = null;
        }

        private void mnuSelectRadio_Click(object sender, RoutedEventArgs e) => ShowRadioChooser();

        private void mnuRadioSetup_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _radioSetupWindow, m => new RadioSetupWindow(m));

        // Each message the radio puts up pops up in a bubble that closes by itself
        private void PushNotificationMessages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for removals and resets, so an empty list stands in. Each new
            // message is queued as its own dispatcher call.
            foreach (PushNotificationMessageViewModel message in e.NewItems ?? new List<PushNotificationMessageViewModel>())
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The bubble window is made on the first message and owned by this window, so
                    // it stays with it.
                    _bubbleWindow ??= new BubbleWindow { Owner = this };
                    _bubbleWindow.AddBubble(new ExceptionBubble(message.Severity, message.Message));
                }));
        }
        #endregion

        #region Panadapters
        private void btnAddPan_Click(object sender, RoutedEventArgs e)
        {
            // This only asks the radio for a panafall. The view appears later, when
            // PanafallManager raises PanafallViewModelAdded.
            _mainViewModel.RadioViewModel?.Radio?.RequestPanafall();
        }

        /// <summary>
        /// The list is rebuilt on every access from the tiles whose content is a PanafallView, so
        /// pop-out views are never included.
        /// </summary>
        private List<PanafallView> DockedPanafallViews =>
            xamTilesPanadapters.Items.OfType<Tile>().Select(t => t.Content).OfType<PanafallView>().ToList();

        private void PanafallManager_PanafallViewModelAdded(PanafallViewModel pvm)
        {
            // Every new view goes through ReaddPopoutPan, so it always starts docked in a tile.
            ReaddPopoutPan(new PanafallView(_mainViewModel, pvm));
        }

        private void PanafallManager_PanafallViewModelRemoved(PanafallViewModel pvm)
        {
            // The view is looked up in both places, a tile and a registered pop-out window,
            // because it lives in exactly one of them. It is closed once before its container is
            // removed.
            Tile tile = xamTilesPanadapters.Items.OfType<Tile>().FirstOrDefault(t => (t.Content as PanafallView)?.PanViewModel == pvm);
            PopOutWindowPan popOut = _popOutPanWindows.FirstOrDefault(w => (w.LayoutRoot.Children.OfType<PanafallView>().FirstOrDefault())?.PanViewModel == pvm);
            PanafallView view = tile?.Content as PanafallView ?? popOut?.LayoutRoot.Children.OfType<PanafallView>().FirstOrDefault();
            view?.Close(true, false);

            if (tile != null) xamTilesPanadapters.Items.Remove(tile);
            if (popOut != null)
            {
                // The window is unregistered before it closes, so the list never holds a closed
                // window.
                RemovePopoutPanWindow(popOut);
                popOut.Close();
            }
            UpdatePopoutButtonVisibility();
        }

        /// <summary>
        /// Puts the panadapter view (back) into a tile of the main window
        /// </summary>
        public void ReaddPopoutPan(PanafallView panafallView)
        {
            (panafallView.Parent as Panel)?.Children.Remove(panafallView);
            // A WPF element has only one parent. The view is therefore detached from any panel it
            // still sits in, such as a pop-out window's layout root, before it becomes tile
            // content.
            xamTilesPanadapters.Items.Add(new Tile { Content = panafallView });
            UpdatePopoutButtonVisibility();
            UpdatePanadapterBlanking();
        }

        /// <summary>
        /// Pop-out pan windows register and unregister themselves through these two methods.
        /// </summary>
        public void AddPopoutPanWindow(PopOutWindowPan popOutWindowPan) => _popOutPanWindows.Add(popOutWindowPan);

        public void RemovePopoutPanWindow(PopOutWindowPan popOutWindowPan) => _popOutPanWindows.Remove(popOutWindowPan);

        /// <summary>
        /// A panadapter can be popped out of the main window while another one stays in it
        /// </summary>
        public void UpdatePopoutButtonVisibility()
        {
            // The docked list is read once. For example, with 2 docked views both get the button,
            // and with 1 it is collapsed.
            List<PanafallView> docked = DockedPanafallViews;
            foreach (PanafallView view in docked)
                view.PanViewModel.PopoutButtonVisibility = docked.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The main window's panadapters and their S-meters are blanked while it is minimized
        /// </summary>
        public void UpdatePanadapterBlanking()
        {
            // Only docked views are blanked. Views in pop-out windows keep drawing while the main
            // window is minimized.
            bool blank = WindowState == WindowState.Minimized;
            foreach (PanafallView view in DockedPanafallViews)
            {
                view.PanViewModel.IsBlanked = blank;
                if (blank) view.BlankSMeterForSlices();
                else view.UnblankSMeterForSlices();
            }
        }
        #endregion

        #region Panels
        private void chkCWX_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and comparing with true treats the indeterminate state
            // as closed.
            bool open = chkCWX.IsChecked == true;
            Settings.Default.IsCWXOpen = open;
            Settings.Default.Save();

            borderCWX.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // The border's visibility is always updated. If the panel is not popped out, nothing
            // more is done.
            if (!Settings.Default.IsCWXPoppedOut) return;
            if (open) PopoutCWX();
            else _popOutWindowCWX?.Hide();
        }

        public void PopoutCWX()
        {
            // The view is moved only while it still sits in its border. If it is already in the
            // pop-out window, that window is just shown again. An existing window is reused
            // through AddCWXView rather than rebuilt.
            if (cwxView.Parent == borderCWX)
            {
                borderCWX.Child = null;
                if (_popOutWindowCWX == null) _popOutWindowCWX = new PopOutWindowCWX(cwxView);
                else _popOutWindowCWX.AddCWXView(cwxView);
            }
            _popOutWindowCWX.Show();
        }

        public void PopinCWX()
        {
            _popOutWindowCWX?.RemoveCWXView(cwxView);
            _popOutWindowCWX?.Hide();
            // The view is taken out of the pop-out window before it is put back in the border,
            // since it can have only one parent.
            borderCWX.Child = cwxView;
        }

        /// <summary>
        /// DVK follows the same open and pop-out rules as CWX, with its own settings.
        /// </summary>
        private void chkDVK_Click(object sender, RoutedEventArgs e)
        {
            bool open = chkDVK.IsChecked == true;
            Settings.Default.IsDVKOpen = open;
            Settings.Default.Save();

            borderDVK.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (!Settings.Default.IsDVKPoppedOut) return;
            if (open) PopoutDVK();
            else _popOutWindowDVK?.Hide();
        }

        public void PopoutDVK()
        {
            if (dvkView.Parent == borderDVK)
            {
                borderDVK.Child = null;
                if (_popOutWindowDVK == null) _popOutWindowDVK = new PopOutWindowDVK(dvkView);
                else _popOutWindowDVK.AddVKView(dvkView);
            }
            _popOutWindowDVK.Show();
        }

        public void PopinDVK()
        {
            _popOutWindowDVK?.RemoveDVKView(dvkView);
            _popOutWindowDVK?.Hide();
            borderDVK.Child = dvkView;
        }

        public void PopoutAutoDX()
        {
            if (autoDXView.Parent == borderAutoDX)
            {
                borderAutoDX.Child = null;
                if (_popOutWindowAutoDX == null)
                {
                    // Dismissed is subscribed only when the window is first created, so its
                    // handler is attached once.
                    _popOutWindowAutoDX = new PopOutWindowAutoDX(autoDXView);
                    _popOutWindowAutoDX.Dismissed += PopOutWindowAutoDX_Dismissed;
                }
                else _popOutWindowAutoDX.AddAutoDXView(autoDXView);
            }
            _popOutWindowAutoDX.Show();
        }

        public void PopinAutoDX()
        {
            _popOutWindowAutoDX?.RemoveAutoDXView(autoDXView);
            _popOutWindowAutoDX?.Hide();
            borderAutoDX.Child = autoDXView;
        }

        // closing the AutoDX window puts the panel back into the main window
        private void PopOutWindowAutoDX_Dismissed(object sender, EventArgs e)
        {
            // The view is put back, the pop-in button reset, and the saved state cleared, so the
            // next start does not pop AutoDX out again.
            PopinAutoDX();
            autoDXView.SetPopInButton(false);
            Settings.Default.IsAutoDXPoppedOut = false;
            Settings.Default.Save();
        }

        private void chkShowTXWindow_Click(object sender, RoutedEventArgs e)
        {
            // The TX panel never docks. It lives only in its own window, which is built once and
            // then shown or hidden.
            bool open = chkShowTXWindow.IsChecked == true;
            Settings.Default.IsTXPanelOpen = open;
            Settings.Default.Save();

            if (open)
            {
                _popOutWindowTXPanel ??= new PopOutWindowTXPanel(_txView);
                _popOutWindowTXPanel.Show();
            }
            else _popOutWindowTXPanel?.Hide();
        }

        public void ShowDSPControlsWindow()
        {
            // The DSP window is built once and brought to the front. It is then recorded as open
            // so the next start reopens it.
            _popOutWindowDSPPanel ??= new PopOutWindowDSPPanel(_dspControlPanel);
            _popOutWindowDSPPanel.Show();
            _popOutWindowDSPPanel.Activate();
            Settings.Default.IsDSPPanelOpen = true;
            Settings.Default.Save();
        }
        #endregion

        #region Profiles
        // The Profiles menu: its save and manager entries open the profile manager; a global profile's entry loads it
        private void mnuProfiles_Click(object sender, RoutedEventArgs e)
        {
            // The handler sits on the menu, so OriginalSource is the clicked item. Items whose
            // Header is not a string, and all clicks made while no radio is bound, are ignored.
            if (_radioViewModel == null || !((e.OriginalSource as MenuItem)?.Header is string entry)) return;

            switch (entry)
            {
                case "Save Global Profile":
                    lstGlobalProfiles.SelectedItem = _radioViewModel.ProfileGlobalSelection;
                    ShowProfileManager(tabGlobalProfiles);
                    break;
                case "Save Transmit Profile":
                    lstTXProfiles.SelectedItem = _radioViewModel.ProfileTXSelection;
                    ShowProfileManager(tabTXProfiles);
                    break;
                case "Profile Manager...":
                    ShowProfileManager(tabGlobalProfiles);
                    break;
                default:
                    // Doubled underscores are folded to single ones before the lookup, since WPF
                    // shows a doubled underscore in a header as one literal underscore. For
                    // example, My__Rig becomes My_Rig. A name not in the global list selects
                    // nothing.
                    string profile = entry.Replace("__", "_");
                    if (_radioViewModel.ProfileGlobalList.SafeContains(profile))
                        _radioViewModel.ProfileGlobalSelection = profile;
                    break;
            }
        }

        /// <summary>
        /// The profile manager is an in-window panel, not a separate window, and it opens on the
        /// given tab.
        /// </summary>
        private void ShowProfileManager(TabItem tab)
        {
            tabProfiles.SelectedItem = tab;
            panelProfiles.Visibility = Visibility.Visible;
        }

        private void btnCloseProfiles_Click(object sender, RoutedEventArgs e) => panelProfiles.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Each profile button does nothing while no radio is bound. The delete buttons pass null
        /// when nothing is selected, because of the as cast.
        /// </summary>
        private void btnSaveGlobalProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.SaveGlobalProfile(txtGlobalProfile.Text);
        private void btnDeleteGlobalProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.DeleteGlobalProfile(lstGlobalProfiles.SelectedItem as string);
        private void btnSaveTXProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.SaveTXProfile(txtTXProfile.Text);
        private void btnDeleteTXProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.DeleteTXProfile(lstTXProfiles.SelectedItem as string);
        private void btnSaveMICProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.SaveMICProfile(txtMICProfile.Text);
        private void btnDeleteMICProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.DeleteMICProfile(lstMICProfiles.SelectedItem as string);
        private void btnSaveCWProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.SaveCWProfile(txtCWProfile.Text);
        private void btnDeleteCWProfile_Click(object sender, RoutedEventArgs e) => _radioViewModel?.DeleteCWProfile(lstCWProfiles.SelectedItem as string);
        #endregion

        #region Windows menu
        /// <summary>
        /// Passing the field by ref lets a single helper fill each menu window's field on first
        /// use. Later calls reuse that same window and bring it to the front.
        /// </summary>
        private void ShowWindow<T>(ref T window, Func<MainViewModel, T> create) where T : Window
        {
            window ??= create(_mainViewModel);
            window.Show();
            window.Activate();
        }

        private void mnuSpots_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _spotsWindow, m => new SpotsWindow(m));
        private void mnuLogging_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _loggingWindow, m => new LoggingWindow(m));
        private void mnuNAVTEX_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _navtexWindow, m => new NAVTEXWindow(m));
        private void mnuModemManager_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _modemManagerWindow, m => new ModemManagerWindow(m));
        private void mnuMultiFlex_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _multiFlexWindow, m => new MultiFlexWindow(m));
        private void mnuNetwork_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _networkDiagnosticWindow, m => new NetworkDiagnosticWindow(m));
        private void mnuUnlockedFeatures_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _unlockedFeaturesWindow, m => new UnlockedFeaturesWindow(m));
        private void mnuALEMessenger_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _aleMessenger, m => new ALEMessenger(m));
        private void mnuMemory_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _memoryChannelPanel, m => new MemoryChannelPanel(m));
        private void mnuWaveforms_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _waveformManager, m => new WaveformManager(m));
        private void mnuFlexControl_Click(object sender, RoutedEventArgs e) => ShowWindow(ref _flexControlWindow, m => new FlexControlWindow(m));

        private void mnuNotifications_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the menu windows above, this field is cleared on Closed, so a new
            // notifications window is built after each close.
            if (_pushNotificationWindow == null)
            {
                _pushNotificationWindow = new PushNotificationMainWindow(_mainViewModel.PushNotificationViewModel);
                _pushNotificationWindow.Closed += (s, a) => _pushNotificationWindow = null;
            }
            _pushNotificationWindow.Show();
            _pushNotificationWindow.Activate();
        }
        #endregion
    }
}
