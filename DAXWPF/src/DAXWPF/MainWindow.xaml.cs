/*
 * Runs the DAX control panel window. It builds the main and DAX view models, loads gains, IQ
 * sample rates and panel states from application settings, and starts hidden. Two seconds later,
 * if no connected radio exists, it shows a radio chooser. A radio picked there, or any
 * RadioViewModel set on the main view model, passes through property-changed handlers on the UI
 * thread. These subscribe to the radio, try to connect when ShouldConnect is set, and on success
 * connect the DAX streams and show the window. On closing, settings are saved at most once, and a
 * flag and wait handle let a Windows end-session message wait for that save.
 */
using AsyncAwaitBestPractices;
using CatWPF.ViewModels;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Utils;
using Microsoft.Win32;
using SmartSDR.ViewModels;
using SmartSDR.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace DAXWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        #region Private data

        /// <summary>
        /// Window's DataContext; MainWindow_Closing closes it and sets it to null, so later uses go
        /// through null-conditional access.
        /// </summary>
        private DaxViewModel _daxViewModel;

        private MainViewModel _mainViewModel;
        /// <summary>
        /// Radio view model this window is subscribed to, kept so its handler can be detached when
        /// MainViewModel.RadioViewModel is replaced.
        /// </summary>
        private RadioViewModel _radioViewModel;

        /// <summary>
        /// Shared by the main view model (through InitWan) and every radio chooser window built by
        /// InitRadioChooser.
        /// </summary>
        private WanServer _wanServer;

        /// <summary>
        /// Created once by InitRadioChooser and then reused, with its handler attached only that
        /// one time.
        /// </summary>
        private RadioChooserViewModel _radioChooserViewModel;
        /// <summary>
        /// Set to null whenever the chooser closes, so the next ShowRadioChooser builds a new
        /// window around the same view model.
        /// </summary>
        private RadioChooser _radioChooser;
        /// <summary>
        /// Set by WndProc on WM_QUERYENDSESSION so MainWindow_Closing skips the exit confirmation
        /// while Windows is ending the session.
        /// </summary>
        private bool _systemShutdown;

        /// <summary>
        /// Keeps the driver error box to one showing per run, however often DriverFailure is
        /// raised.
        /// </summary>
        private bool driver_error_shown = false;
        /// <summary>
        /// True while the main window is closing; stops the chooser and main window from being
        /// shown then; reset if the user cancels the exit.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Guard under lock(this) that limits SaveSettings on close to a single run.
        /// </summary>
        private bool _clientPersistenceFinalSaveDone;
        /// <summary>
        /// Signalled after the final save; WndProc waits on it for WM_ENDSESSION so the session
        /// doesn't end before settings are written.
        /// </summary>
        private readonly AutoResetEvent _clientPersistenceSavedARE = new AutoResetEvent(false);

        /// <summary>
        /// Set only at the end of MainWindow_SourceInitialized; until then MainWindow_Closing
        /// returns at once, with no confirmation or save.
        /// </summary>
        private bool _init = false;

        #endregion

        #region Constructors

		public MainWindow()
		{
            InitializeComponent();

            _mainViewModel = new MainViewModel();
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;

            // The DAX view model takes the main view model as a dependency, so it is built second.
            _daxViewModel = new DaxViewModel(_mainViewModel);
            _daxViewModel.PropertyChanged += DAXViewModel_PropertyChanged;
            // a driver found missing while the view model was built
            if (_daxViewModel.DriverFailure)
                DAXViewModelPropertyChanged(nameof(DaxViewModel.DriverFailure));

            // InitSettings writes gains and panel states into _daxViewModel, so the view model
            // must exist before that call.
            DataContext = _daxViewModel;

            InitSettings();

            SourceInitialized += MainWindow_SourceInitialized;
            StateChanged += MainWindow_StateChanged;
            Closing += MainWindow_Closing;

            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
            Title = $"SmartSDR DAX v{version}";

            // do API setup before radio is created
            _daxViewModel.SetupApi();

            _wanServer = new WanServer();
            _mainViewModel.InitWan(_wanServer);

            Visibility = Visibility.Hidden;     //  start hidden - maybe show radio selection window
            // Runs on a pool thread so the constructor returns at once; after the two-second sleep
            // the check is queued back to the UI thread.
            Task.Factory.StartNew(() =>
            {
                // give the radio and client properties time to populate
                Thread.Sleep(2000);
 
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // True when there is no radio view model or it isn't connected; the
                        // chooser is then offered unless the window has started closing.
                        if (_mainViewModel.RadioViewModel == null || (_mainViewModel.RadioViewModel != null && !_mainViewModel.RadioViewModel.Connected))
                        {
                            if(!_closing)
                                ShowRadioChooser();
                        }
                    }));
            });

            _systemShutdown = false;
        }

        #endregion

        #region MainViewModel event handlers

        /// <summary>
        /// MainViewModel may raise this on any thread, so only RadioViewModel changes are queued to
        /// the dispatcher; the queued handler reads the property when it runs, not when the event
        /// fired.
        /// </summary>
        private void _mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.RadioViewModel))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainViewModel_PropertyChanged(sender, e.PropertyName);
                }));
            }
        }

        /// <summary>
        /// Moves the subscription from the old radio view model to the new one, so events from a
        /// replaced radio don't reach this window.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, string propertyName)
        {
            if (propertyName == nameof(MainViewModel.RadioViewModel))
            {
                if (_radioViewModel != null)
                    _radioViewModel.PropertyChanged -= RadioViewModel_PropertyChanged;

                _radioViewModel = _mainViewModel.RadioViewModel;
                if (_radioViewModel != null)
                {
                    // initialize the WAN settings view model
                    _radioViewModel.WanSettingsViewModel = _mainViewModel.WanSettingsViewModel;
                    _radioViewModel.PropertyChanged += RadioViewModel_PropertyChanged;
                    // If ShouldConnect was already true before the subscription, no change event
                    // will come, so the handler is called directly to start the connection.
                    if (_radioViewModel.ShouldConnect)
                        RadioViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(_radioViewModel.ShouldConnect)));
                }
            }
        }

        #endregion

        #region RadioViewModel event handlers

        /// <summary>
        /// Filters for the three properties the window reacts to and queues them to the UI thread;
        /// all other properties are ignored.
        /// </summary>
        private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_radioViewModel.Connected):
                case nameof(_radioViewModel.ShouldConnect):
                case nameof(_radioViewModel.SelectedGuiClient):
                    Dispatcher.BeginInvoke(new Action(() => { RadioViewModel_PropertyChanged(sender, e.PropertyName); }));
                    break;
            }
        }

        private void RadioViewModel_PropertyChanged(object sender, string propertyName)
        {
            switch (propertyName)
            {
                case nameof(_radioViewModel.Connected):
                    // After a disconnect the radio is cleared from the main view model; once that
                    // change is raised, MainViewModel_PropertyChanged detaches this handler and
                    // clears _radioViewModel.
                    if(_radioViewModel != null && !_radioViewModel.Connected)
                    {
                        _mainViewModel.RadioViewModel = null;
                    }
                    break;
                case nameof(_radioViewModel.ShouldConnect):
                    // Connects only when a connection is requested and not already made;
                    // Radio.Connect reports failure by returning false.
                    if (_radioViewModel != null && _radioViewModel.ShouldConnect && !_radioViewModel.Connected)
                    {
                        // try to connect, if it fails show the radio chooser
                        if (!_radioViewModel.Radio.Connect())
                        {
                            MessageBox.Show("Unable to connect to the radio.  Please try again.", "Radio Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            // MessageBox.Show runs a nested message loop, so queued dispatcher
                            // callbacks, such as a disconnect clearing the radio, can run while it
                            // is open; _radioViewModel is checked again for that reason.
                            if (_radioViewModel != null) 
                                _radioViewModel.ShouldConnect = false;

                            // Any exception from opening the chooser is swallowed here, inside a
                            // dispatcher callback.
                            try
                            {
                                if(!_closing)
                                {
                                    ShowRadioChooser();
                                }
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            // after connecting to the radio, connect the DAXIQ and DAXAUDIO streams to the channels selected
                            _daxViewModel?.ConnectDaxStreamsForRadio(_mainViewModel.RadioViewModel.Radio);

                            // show the app
                            try
                            {
                                // The window is revealed only after a connection succeeds, unless
                                // it is already closing.
                                if(!_closing)
                                    Visibility = Visibility.Visible;
                            }
                            catch (Exception) { }
                        }
                    }
                    break;
                case nameof(_radioViewModel.SelectedGuiClient):
                    // Records the GUI client as the last bound one only when it is set and
                    // available; other selections leave the stored values as they were.
                    if (_radioViewModel != null &&
                        _radioViewModel.SelectedGuiClient != null &&
                        _radioViewModel.SelectedGuiClient.IsAvailable)
                    {
                        _mainViewModel.LastBoundGuiClientID = _radioViewModel.SelectedGuiClient.ClientID;
                        _mainViewModel.LastBoundStationName = _radioViewModel.SelectedGuiClient.Station;
                        _mainViewModel.LastBoundProgramName = _radioViewModel.SelectedGuiClient.Program;
                    }
                    break;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Creates the chooser view model only once, but creates the chooser window again after
        /// each close, because _radioChooser_Closing sets _radioChooser to null.
        /// </summary>
        private void InitRadioChooser()
        {
            if (_radioChooserViewModel == null)
            {
                _radioChooserViewModel = new SmartSDR.ViewModels.RadioChooserViewModel(
                    _mainViewModel.RadioListViewModel,
                    _mainViewModel.WanSettingsViewModel,
                    RadioChooserViewModel.ChooserApplicationName.SmartDAX,
                    true);
                _radioChooserViewModel.PropertyChanged += _radioChooserViewModel_PropertyChanged;
            }
            if (_radioChooser == null)
            {
                _radioChooser = new RadioChooser(_radioChooserViewModel, _wanServer);
                _radioChooser.Closing += _radioChooser_Closing;
                _radioChooser.RadioChosen += _radioChooser_RadioChosen;
            }
        }

        /// <summary>
        /// Passes the chosen radio to the main view model and shows the main window at once, before
        /// any connection result.
        /// </summary>
        private void _radioChooser_RadioChosen(SmartSDR.ViewModels.IRadioViewModelMinimum rvm)
        {
            _mainViewModel.SetChosenRadio(rvm);
            if(!_closing)
                Show();
        }

        /// <summary>
        /// Forgets the closing chooser. If the main window is still hidden and no radio is
        /// connected or waiting to connect, the main window is closed too.
        /// </summary>
        private void _radioChooser_Closing(object sender, CancelEventArgs e)
        {
            if (_radioChooser != null)
            {
                _radioChooser.Closing -= _radioChooser_Closing;
                _radioChooser = null;
            }

            // close if still hidden
            if(Visibility == Visibility.Hidden)
            {
                if (_mainViewModel == null || _mainViewModel.RadioViewModel == null ||
                    (!_mainViewModel.RadioViewModel.ShouldConnect && !_mainViewModel.RadioViewModel.Connected))
                {
                    CleanClose();
                }
            }
        }

        /// <summary>
        /// Does nothing once closing has begun, so the window isn't asked to close again from the
        /// chooser or WndProc; exceptions from Close are swallowed.
        /// </summary>
        private void CleanClose()
        {
            if (_closing) { return; }
            try { Close(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves a connected radio from the chooser to the main view model, which starts the
        /// subscribe and connect path; the value must be a RadioViewModel or the cast throws.
        /// </summary>
        private void _radioChooserViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RadioChooserViewModel vm = sender as RadioChooserViewModel;
            if (vm == null) return;
            switch(e.PropertyName)
            {
                case nameof(vm.ConnectedRadioViewModel):
                    if (vm.ConnectedRadioViewModel != null)
                        _mainViewModel.RadioViewModel = (RadioViewModel)vm.ConnectedRadioViewModel;
                    break;
            }
        }

        /// <summary>
        /// True when more than one process has that name. For example, two running instances give
        /// Length 2 and true, one gives false.
        /// </summary>
        private static bool ProcessIsOpen(string process)
        {
            if (Process.GetProcessesByName(process).Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// WM_QUERYENDSESSION marks a system shutdown and closes the window without confirmation.
        /// WM_ENDSESSION blocks up to 5000 ms for the settings-saved signal. handled stays false,
        /// so WPF still processes every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch(msg)
            {
                case Utils.WM_QUERYENDSESSION:
                    _systemShutdown = true;
                    CleanClose();
                    break;

                case Utils.WM_ENDSESSION:
                    _clientPersistenceSavedARE.WaitOne(5000);
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// The DAX view model may raise events off the UI thread; Invoke is synchronous, so the
        /// raising thread waits until the handler, including any modal box, returns.
        /// </summary>
        private void DAXViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                DAXViewModelPropertyChanged(e.PropertyName);
            }
            else
            {
                Dispatcher.Invoke(() => DAXViewModelPropertyChanged(e.PropertyName));
            }
        }

        /// <summary>
        /// Only DriverFailure is handled; the constructor also calls this directly for a failure
        /// found during view-model construction.
        /// </summary>
        private void DAXViewModelPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                case "DriverFailure":
                    if (!driver_error_shown)
                    {
                        // The flag is set before the modal box opens, so a DriverFailure raised
                        // again during its message loop won't open a second box.
                        driver_error_shown = true;

                        MessageBox.Show("An error has occurred while trying to open a DAX sound device. " +
                                        "The following fault conditions may apply:\n\n" +
                                        "- A red X on the Windows Task Bar speaker icon indicates the absence " +
                                        "of a valid default audio playback device (speakers) which is required " +
                                        "for DAX to operate properly.\n" +
                                        "- The DAX driver may not be properly installed\n" +
                                        "- Another application has exclusive use of a Reserved DAX sound device\n" +
                                        "- The DAX sound device may have been manually disabled\n\n" +
                                        "If this problem persists, please submit a HelpDesk support request " +
                                        "(https://helpdesk.example) for technical assistance.",
                                        "DAX Driver Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    break;
            }
        }

        /// <summary>
        /// Closing order: confirmation, closing the chooser, the single settings save and its
        /// signal, API session end, then the DAX view model.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!_init) return;

            _closing = true;

            // Confirmation is skipped during a system shutdown or when ConfirmExit is off;
            // answering No resets _closing and cancels the close.
            if (!_systemShutdown &&
                DAXWPF.Properties.Settings.Default.ConfirmExit &&
                MessageBox.Show("Close DAX Control Panel?\nThis will disconnect any 3rd party audio applications using DAX from the radio.",
                "Close DAX Control Panel?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                _closing = false;

                e.Cancel = true;

                return;
            }

            try
            {
                // The chooser's Closing handler is detached first, so closing the chooser here
                // doesn't run _radioChooser_Closing and its visibility check.
                if (_radioChooser != null)
                {
                    _radioChooser.Closing -= _radioChooser_Closing;
                    _radioChooser.Close();
                    _radioChooser = null;
                }
            }
            catch (Exception) { }


            // Saves settings once even if Closing runs again, then releases any WM_ENDSESSION wait
            // in WndProc.
            lock (this)
            {
                if (!_clientPersistenceFinalSaveDone)
                {
                    _clientPersistenceFinalSaveDone = true;

                    SaveSettings();

                    _clientPersistenceSavedARE.Set();
                }
            }

            API.CloseSession();

            //  Close and null out the view model.
            if (_daxViewModel != null)
            {
                // Runs after SaveSettings, which reads gains and sample rates from this view model
                // before it is set to null.
                _daxViewModel.Close();
                _daxViewModel = null;
            }
        }

		/// <summary>
		/// Checks the settings file at DAX.settings under the roaming application data folder, then
		/// loads stored values into the view model. Eight audio streams and four IQ streams are
		/// indexed, so those collections must be at least that long.
		/// </summary>
		private void InitSettings()
		{
            ClientPersistence.CheckSettings(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MiroLix Systems\DAX.settings");

            // Forcing a reload of settings because the CheckSettings call above might have replaced the settings file
            
            DAXWPF.Properties.Settings.Default.Reload();
			DAXWPF.Properties.Settings.Default.Save();

			_daxViewModel.DAXTXAudio.Gain = DAXWPF.Properties.Settings.Default.TXGain;
            _daxViewModel.DAXMICAudio.Gain = DAXWPF.Properties.Settings.Default.MICGain;

            _daxViewModel.AudioStreamViewModels[0].Gain = DAXWPF.Properties.Settings.Default.RXGain1;
            _daxViewModel.AudioStreamViewModels[1].Gain = DAXWPF.Properties.Settings.Default.RXGain2;
            _daxViewModel.AudioStreamViewModels[2].Gain = DAXWPF.Properties.Settings.Default.RXGain3;
            _daxViewModel.AudioStreamViewModels[3].Gain = DAXWPF.Properties.Settings.Default.RXGain4;
            _daxViewModel.AudioStreamViewModels[4].Gain = DAXWPF.Properties.Settings.Default.RXGain5;
            _daxViewModel.AudioStreamViewModels[5].Gain = DAXWPF.Properties.Settings.Default.RXGain6;
            _daxViewModel.AudioStreamViewModels[6].Gain = DAXWPF.Properties.Settings.Default.RXGain7;
            _daxViewModel.AudioStreamViewModels[7].Gain = DAXWPF.Properties.Settings.Default.RXGain8;

            // IQ rates are applied without waiting; the empty error handler lets a
            // TimeoutException from SetIQSampleRateWhenReady pass without effect.
            SetIQSampleRateWhenReady(_daxViewModel.IqStreamViewModels[0], DAXWPF.Properties.Settings.Default.IQ1SampleRate).SafeFireAndForget(e => { });
            SetIQSampleRateWhenReady(_daxViewModel.IqStreamViewModels[1], DAXWPF.Properties.Settings.Default.IQ2SampleRate).SafeFireAndForget(e => { });
            SetIQSampleRateWhenReady(_daxViewModel.IqStreamViewModels[2], DAXWPF.Properties.Settings.Default.IQ3SampleRate).SafeFireAndForget(e => { });
            SetIQSampleRateWhenReady(_daxViewModel.IqStreamViewModels[3], DAXWPF.Properties.Settings.Default.IQ4SampleRate).SafeFireAndForget(e => { });

            _daxViewModel.IsTxStreamExpanded = DAXWPF.Properties.Settings.Default.IsTxStreamExpanded;
            _daxViewModel.IsMicStreamExpanded = DAXWPF.Properties.Settings.Default.IsMicStreamExpanded;
            _daxViewModel.IsRxStreamsExpanded = DAXWPF.Properties.Settings.Default.IsRxStreamsExpanded;
            _daxViewModel.IsIqStreamsExpanded = DAXWPF.Properties.Settings.Default.IsIqStreamsExpanded;
        }

        // The IQStream needs the IQStream RX channel to be fully removed from the radio before the sample rate
        // can be changed.
        // Wait up to 1 second for the IQStream RX channel to be removed.
        private async Task SetIQSampleRateWhenReady(IQStreamViewModel iqStreamViewModel, int sampleRate)
        {
            // Fast path: the rate is set at once, with no background task.
            if (iqStreamViewModel.CanChangeSampleRate)
            {
				iqStreamViewModel.SampleRate = sampleRate;
				return;
            }

            // Polls on a pool thread every 50 ms for up to 1000 ms, checking before each delay. A
            // stream ready after 130 ms is seen at elapsed 150, on the fourth check.
            await Task.Run(async () => {
                const int waitTime = 50;    // 50ms
                const int timeoutTime = 1000;   // 1s
                for (int elapsed = 0; (!iqStreamViewModel.CanChangeSampleRate) && (elapsed < timeoutTime); elapsed += waitTime)
                {
                    await Task.Delay(waitTime);
                }
                if (iqStreamViewModel.CanChangeSampleRate)
                {
                    iqStreamViewModel.SampleRate = sampleRate;
                }
                else
                {
                    // Raised when the stream never becomes changeable; InitSettings ignores it, so
                    // the stored rate is left unapplied.
                    throw new TimeoutException($"Timed out waiting to set IQ sample rate to {sampleRate}. " +
                        "The audio stream may still be in use.");
                }
            });
        }

        /// <summary>
        /// Copies each value InitSettings restores back into settings, plus the TX checkbox state
        /// and window placement, then saves.
        /// </summary>
        private void SaveSettings()
        {
            DAXWPF.Properties.Settings.Default.IsTX = chkboxTXAudio.IsChecked.GetValueOrDefault();
            DAXWPF.Properties.Settings.Default.TXGain = _daxViewModel.DAXTXAudio.Gain;
			DAXWPF.Properties.Settings.Default.MICGain = _daxViewModel.DAXMICAudio.Gain;

			DAXWPF.Properties.Settings.Default.RXGain1 = _daxViewModel.AudioStreamViewModels[0].Gain;
            DAXWPF.Properties.Settings.Default.RXGain2 = _daxViewModel.AudioStreamViewModels[1].Gain;
            DAXWPF.Properties.Settings.Default.RXGain3 = _daxViewModel.AudioStreamViewModels[2].Gain;
            DAXWPF.Properties.Settings.Default.RXGain4 = _daxViewModel.AudioStreamViewModels[3].Gain;
            DAXWPF.Properties.Settings.Default.RXGain5 = _daxViewModel.AudioStreamViewModels[4].Gain;
            DAXWPF.Properties.Settings.Default.RXGain6 = _daxViewModel.AudioStreamViewModels[5].Gain;
            DAXWPF.Properties.Settings.Default.RXGain7 = _daxViewModel.AudioStreamViewModels[6].Gain;
            DAXWPF.Properties.Settings.Default.RXGain8 = _daxViewModel.AudioStreamViewModels[7].Gain;

			DAXWPF.Properties.Settings.Default.IQ1SampleRate = _daxViewModel.IqStreamViewModels[0].SampleRate;
            DAXWPF.Properties.Settings.Default.IQ2SampleRate = _daxViewModel.IqStreamViewModels[1].SampleRate;
            DAXWPF.Properties.Settings.Default.IQ3SampleRate = _daxViewModel.IqStreamViewModels[2].SampleRate;
            DAXWPF.Properties.Settings.Default.IQ4SampleRate = _daxViewModel.IqStreamViewModels[3].SampleRate;

            DAXWPF.Properties.Settings.Default.IsTxStreamExpanded = _daxViewModel.IsTxStreamExpanded;
            DAXWPF.Properties.Settings.Default.IsMicStreamExpanded = _daxViewModel.IsMicStreamExpanded;
            DAXWPF.Properties.Settings.Default.IsRxStreamsExpanded = _daxViewModel.IsRxStreamsExpanded;
            DAXWPF.Properties.Settings.Default.IsIqStreamsExpanded = _daxViewModel.IsIqStreamsExpanded;

            // Stored here and applied again in MainWindow_SourceInitialized before the window is
            // shown.
            DAXWPF.Properties.Settings.Default.MainWindowPlacement2 = WindowPlacement.GetPlacement(this);

            ((ApplicationSettingsBase)DAXWPF.Properties.Settings.Default).Save();
        }

        /// <summary>
        /// Restores placement, hooks WndProc for session-end messages and restores the minimized
        /// state. If the source isn't an HwndSource it returns early, _init stays false and closing
        /// skips the save.
        /// </summary>
        void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, DAXWPF.Properties.Settings.Default.MainWindowPlacement2);

            if (!(PresentationSource.FromVisual(this) is HwndSource))
                return;
            
            ((HwndSource)PresentationSource.FromVisual(this)).AddHook(new HwndSourceHook(WndProc));

            if (DAXWPF.Properties.Settings.Default.Minimized == true)
                WindowState = WindowState.Minimized;

            _init = true;
        }

        /// <summary>
        /// The minimized flag is saved on every state change, not only at exit, so it is kept even
        /// if closing skips the final save.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            DAXWPF.Properties.Settings.Default.Minimized = WindowState == WindowState.Minimized ? true : false;
            DAXWPF.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// One standard wheel notch has Delta 120 and moves the slider by 1, while −120 moves it by
        /// −1. Marking the event handled stops the surrounding view from scrolling.
        /// </summary>
        private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Slider slider = sender as Slider;
            slider.Value = slider.Value + (e.Delta / 120);
            e.Handled = true;
        }

        /// <summary>
        /// The click's own toggle is undone with SetCurrentValue, which keeps any binding on
        /// IsChecked; the request goes to DAXTXAudio.RequestTX instead.
        /// </summary>
        private void chkboxTXAudio_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
                checkBox.SetCurrentValue(CheckBox.IsCheckedProperty, false);
            _daxViewModel?.DAXTXAudio.RequestTX();
        }

        private void menuItemSelectRadio_Click(object sender, RoutedEventArgs e)
        {
            ShowRadioChooser();
        }

        private void RadioConnection_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowRadioChooser();
        }

        /// <summary>
        /// Ensures the chooser view model and window exist, then shows it without blocking.
        /// </summary>
        private void ShowRadioChooser()
        {
            InitRadioChooser();
            _radioChooser.Show();
        }
        #endregion
    }
}
