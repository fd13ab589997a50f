/*
 * Provides the radio chooser window, which lists discovered radios sorted by serial, lets the user
 * connect to one, and can push a firmware update file to a selected radio. Selection changes are
 * mirrored into the RadioChooserViewModel, and a confirmed connect raises RadioChosen and hides
 * the window. A "--serial=" command-line argument starts a background thread that retries
 * selecting that radio and connecting to it. An update sends the file, animates a progress bar,
 * and subscribes to the radio's PropertyChanged until the connection state or failure flag shows
 * the update has ended. Closing only hides the window, so one instance is reused.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Flex.UiWpfFramework.Utils;
using Flex.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;

using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;

using System.Net.Http;
using Newtonsoft.Json;
using SmartSDR.ViewModels;
using System.Linq;
using AsyncAwaitBestPractices;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for RadioChooser.xaml
    /// </summary>
    public partial class RadioChooser : Window
    {
        /// <summary>
        /// Signature of RadioChosen; receives the list entry the user confirmed in
        /// btnRadioConnect_Click.
        /// </summary>
        public delegate void RadioChosenEventHandler(IRadioViewModelMinimum rvm);

        #region Variables and Constants

        /// <summary>
        /// Kept so the constructor's WanRadioConnectReady subscription can hide this window when a
        /// SmartLink connection becomes ready.
        /// </summary>
        private WanServer _wanServer;
        private RadioChooserViewModel _radioChooserViewModel;

        /// <summary>
        /// Inclusive bounds checked by ForwardingPort_LostFocus; for example 4095 and 65536 are
        /// rejected, while 4096 and 65535 pass.
        /// </summary>
        private const int MIN_PORT = 4096;
        private const int MAX_PORT = 65535;

        /// <summary>
        /// Length of the progress bar animation in seconds.
        /// </summary>
        private const double UPDATE_TOTAL_TIME = 360.0f;

        #endregion

        #region Constructor and Destructors

        /// <summary>
        /// The view model becomes the DataContext. The list is sorted by its Serial property, so
        /// entries appear in ascending serial order whatever order discovery adds them in.
        /// </summary>
        public RadioChooser(RadioChooserViewModel radioChooserViewModel, WanServer wanserver)
        {
            InitializeComponent();

            _wanServer = wanserver;
            _wanServer.WanRadioConnectReady += _wanServer_WanRadioConnectReady;
            Closing += RadioChooser_Closing;
            Deactivated += RadioView_Deactivated;

            _radioChooserViewModel = radioChooserViewModel;

            ListBox.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Serial", System.ComponentModel.ListSortDirection.Ascending));

            DataContext = _radioChooserViewModel;

            ListBox.MouseDoubleClick += ListBox_MouseDoubleClick;
            ListBox.SelectionChanged += ListBox_SelectionChanged;
            this.btnRadioUpdate.Click += this.btnRadioUpdate_Click;

            // Index 0 is the executable path, so scanning starts at 1. Each argument containing
            // "--serial=" starts its own autostart thread.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (arg.Contains("--serial="))
                    {
                        string serial = arg.Replace("--serial=", String.Empty);
                        // Runs in the background because discovery may not have found the radio
                        // yet. IsBackground keeps the thread from holding the process open.
                        Thread t = new Thread(AutostartRadioThread)
                        {
                            Name = "Autostart Radio Thread",
                            IsBackground = true,
                            Priority = ThreadPriority.Normal
                        };
                        t.Start(serial);
                    }
                }
            }
            this.SourceInitialized += RadioChooser_SourceInitialized;
        }


        /// <summary>
        /// Placement is restored here because the window handle now exists. The hook is added so
        /// WndProc sees raw window messages.
        /// </summary>
        private void RadioChooser_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, Settings.Default.RadioChooserWindowPlacement);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
            {
                source.AddHook(new HwndSourceHook(WndProc));
            }
        }


        /// <summary>
        /// Message 17 routes to Close, which RadioChooser_Closing turns into a hide. Returning zero
        /// without setting handled lets every message continue to normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {

            if (msg == 17)
            {
                this.Close();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Makes up to ten attempts, since num takes the values 0 through 9 before the test fails,
        /// with one second between them. That gives discovery about ten seconds to find the serial.
        /// </summary>
        private void AutostartRadioThread(object obj)
        {
            int num = 0;
            while (num++ < 10)
            {
                string serial = (string)obj;
                IRadioViewModelMinimum radioViewModel = null;
                // If more than one discovered radio has the serial, the last one in the list is
                // used. If none match, radioViewModel stays null, IndexOf returns -1, and the loop
                // sleeps and retries.
                foreach (IRadioViewModelMinimum vm in _radioChooserViewModel.RadioListViewModel.DiscoveredRadios.SafeGetList())
                {
                    if (vm.Serial == serial)
                    {
                        radioViewModel = vm;
                    }
                }
                // ListBox items belong to the UI thread, so the lookup runs synchronously through
                // the dispatcher.
                int index = Dispatcher.Invoke(() => this.ListBox.Items.IndexOf(radioViewModel));
                if (index >= 0)
                {
                    // Selecting first makes SelectionChanged set RadioViewModel, which
                    // btnRadioConnect_Click requires to be non-null.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ListBox.SelectedIndex = index;
                        btnRadioConnect_Click(this, null);
                    }));
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Cancels the close and hides instead, so the instance survives and can be shown again.
        /// The window placement is saved on each hide.
        /// </summary>
        private void RadioChooser_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ListBox.Focus();
            Visibility = Visibility.Hidden;
            e.Cancel = true;

            Settings.Default.RadioChooserWindowPlacement = WindowPlacement.GetPlacement(this);
        }

        private void RadioView_Deactivated(object sender, EventArgs e)
        {
            ListBox.Focus();
        }

        #endregion

        #region Events

        public event RadioChosenEventHandler RadioChosen;

        /// <summary>
        /// Raised only after btnRadioConnect_Click's checks pass. If no handler is attached,
        /// nothing happens.
        /// </summary>
        private void OnRadioChosen(IRadioViewModelMinimum rvm)
        {
            if (RadioChosen != null)
            {
                RadioChosen(rvm);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Each guard silently ignores the request: no view-model radio, no selection, an unknown
        /// license, or a radio currently in "Update" or "Updating" state. Handlers of RadioChosen
        /// run before ConnectedRadioViewModel is set and before the window hides.
        /// </summary>
        private void btnRadioConnect_Click(object sender, RoutedEventArgs e)
        {
            if (this._radioChooserViewModel.RadioViewModel == null)
            {
                return;
            }

            if (this.ListBox.SelectedIndex < 0)
            {
                return;
            }

            IRadioViewModelMinimum rvm = this.GetSelectedRadioViewModelFromListBox();

            if (rvm == null)
            {
                return;
            }

            if (rvm.HasUnknownRadioLicense)
            {
                return;
            }

            if (rvm.ConnectedState == "Update" || rvm.ConnectedState == "Updating")
            {
                return;
            }

            OnRadioChosen(rvm);
            _radioChooserViewModel.ConnectedRadioViewModel = rvm;

            Hide();
        }

        private IRadioViewModelMinimum GetSelectedRadioViewModelFromListBox()
        {
            return (RadioViewModel)this.ListBox.SelectedItem;
        }

        /// <summary>
        /// May arrive off the UI thread, so Hide is queued on the dispatcher.
        /// </summary>
        private void _wanServer_WanRadioConnectReady(string wan_connectionhandle, string serial)
        {
            Dispatcher.BeginInvoke(new Action(Hide));
        }

        void Radio_MessageReceived(MessageSeverity severity, string msg)
        {
            System.Windows.MessageBox.Show(msg);
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Passing null event args is fine because btnRadioConnect_Click never reads them.
            btnRadioConnect_Click(this, null); //connect does a check to ensure a single row is selected.
        }

        void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //update RadioViewModel when selected value changes

            if (this.ListBox.SelectedIndex < 0)
            {
                // A cleared selection also clears the view model's radio, which disables the
                // connect and update paths.
                _radioChooserViewModel.RadioViewModel = null;
                return;
            }

            IRadioViewModelMinimum rvm = GetSelectedRadioViewModelFromListBox();
            _radioChooserViewModel.RadioViewModel = rvm;
        }

        /// <summary>
        /// Ignored when nothing is selected or the radio is already connected. The button is
        /// disabled at once, and every early return below re-enables it.
        /// </summary>
        void btnRadioUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (this._radioChooserViewModel.RadioViewModel == null ||
                this._radioChooserViewModel.RadioViewModel.Connected ||
                this.ListBox.SelectedIndex < 0)
            {
                return;
            }

            this.btnRadioUpdate.IsEnabled = false;

            IRadioViewModelMinimum selectedRadioViewModel = this.GetSelectedRadioViewModelFromListBox();
            if (selectedRadioViewModel.IsWan)
            {
                MessageBox.Show("Radio updates over SmartLink are not supported at this time.", "SmartLink Radio Updates Not Supported", MessageBoxButton.OK, MessageBoxImage.Information);
                this.btnRadioUpdate.IsEnabled = true;
                return;
            }
            var radio = selectedRadioViewModel.Radio;

            // Only same-version reinstalls or upgrades continue; a radio newer than the required
            // version is refused.
            if (radio.Version > radio.ReqVersion)
            {
                MessageBox.Show("DAX is unable to downgrade your radio at this time.  Please use SmartSDR to downgrade");
                this.btnRadioUpdate.IsEnabled = true;
                return;
            }
            var saveFileDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\FlexRadio, Inc\SmartSDR\Updates";
            // The file name comes from the model family and required version. For example, a radio
            // with IsBigBend gives "FLEX-9600_v" followed by the formatted ReqVersion and ".ssdr";
            // otherwise the family part is "6x00".
            var ssdrFile = $"FLEX-{(radio.IsBigBend ? "9600" : "6x00")}_v{FlexVersion.ToString(radio.ReqVersion)}.ssdr";
            var saveFile = saveFileDirectory + @"\" + ssdrFile;
            if (!File.Exists(saveFile))
            {
                MessageBox.Show("Update file " + ssdrFile + @" was not found.
Please reinstall SmartSDR for Windows and try again.", "Radio Update File Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                this.btnRadioUpdate.IsEnabled = true;
                return;
            }

            // Cleared before Connect so the update connection is made with that API setting.
            API.IsGUI = false;

            if (!radio.Connect())
            {   
                MessageBox.Show(@"Unable to connect to the radio.  Please power cycle the radio and try again.", "Radio Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                this.btnRadioUpdate.IsEnabled = true;
                return;
            }

            // reset progress bar from any prior update attempts
            this.pbUpdate.BeginAnimation(ProgressBar.ValueProperty, null);
            // Clearing the previous animation first lets this local value of 0 take effect,
            // because an active animation would override it.
            this.pbUpdate.Value = 0;
            _radioChooserViewModel.IsProgressBarVisible = true;
            this.dockPanelUserInfo.IsEnabled = false;
            // Runs from 0 to 100 over UPDATE_TOTAL_TIME. It only estimates progress and does not
            // read anything from the radio.
            var updateTime = new DoubleAnimation(100.0f, new System.Windows.Duration(TimeSpan.FromSeconds(UPDATE_TOTAL_TIME)));
            this.pbUpdate.BeginAnimation(ProgressBar.ValueProperty, updateTime);

            // The send is not awaited. A failure reaches HandleUpdateError, which marshals to the
            // UI thread and unsubscribes the handler added on the next line.
            radio.SendUpdateFile(saveFile).SafeFireAndForget((ex) => this.HandleUpdateError(radio, "Failed to send the file to the radio.", ex));
            radio.PropertyChanged += this.radio_Update_PropertyChanged;
        }

        /// <summary>
        /// Restores the same UI state as the normal end of an update, but also shows the message.
        /// The exception argument is not displayed.
        /// </summary>
        private void HandleUpdateError(Radio radio, string message, Exception ex = null)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(message, "Radio Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                radio.PropertyChanged -= this.radio_Update_PropertyChanged;
                this.dockPanelUserInfo.IsEnabled = true;
                this.btnRadioUpdate.IsEnabled = true;
                this._radioChooserViewModel.IsProgressBarVisible = false;
            }));
        }

        /// <summary>
        /// Filters to the three properties that drive update progress and makes sure
        /// RadioUpdate_PropertyChanged runs on the UI thread, whichever thread raised the change.
        /// </summary>
        void radio_Update_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Radio.UpdateStatus):
                case nameof(Radio.ConnectedState):
                case nameof(Radio.UpdateFailed):
                    if (this.Dispatcher.CheckAccess())
                    {
                        this.RadioUpdate_PropertyChanged((Radio)sender, e.PropertyName);
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.RadioUpdate_PropertyChanged((Radio)sender, e.PropertyName);
                        }));
                    }
                    break;
            }
        }

        void RadioUpdate_PropertyChanged(Radio radio, string propertyName)
        {
            switch (propertyName)
            {
                case nameof(radio.ConnectedState):
                    switch (radio.ConnectedState)
                    {
                        // A radio in Update state that reports Recovery status gets the same file
                        // again after a fresh connect. The bar then restarts at 50 and climbs to
                        // 100.
                        case "Update" when radio.Status == "Recovery":
                            var saveFileDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\FlexRadio, Inc\SmartSDR\Updates";
                            var ssdrFile = $"FLEX-{(radio.IsBigBend ? "9600" : "6x00")}_v{FlexVersion.ToString(radio.ReqVersion)}.ssdr";
                            if (!radio.Connect())
                            {
                                MessageBox.Show(@"Unable to connect to the radio.  Please power cycle the radio and try again.", "Radio Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                            radio.SendUpdateFile(saveFileDirectory + @"\" + ssdrFile).SafeFireAndForget((ex) => this.HandleUpdateError(radio, "Failed to send the file to the radio.", ex));
                            var updateTime = new DoubleAnimation(50.0f, 100.0f, new System.Windows.Duration(TimeSpan.FromSeconds(UPDATE_TOTAL_TIME)));
                            this.pbUpdate.BeginAnimation(ProgressBar.ValueProperty, updateTime);
                            break;
                        // Normal in-progress states; the UI stays locked.
                        case "Update":
                        case "Updating":
                            break;
                        // Any other state means the update cycle has ended, so the controls are
                        // re-enabled and the subscription is removed.
                        default:
                            this.dockPanelUserInfo.IsEnabled = true;
                            this._radioChooserViewModel.IsProgressBarVisible = false;
                            radio.PropertyChanged -= this.radio_Update_PropertyChanged;
                            this.btnRadioUpdate.IsEnabled = true;
                            break;
                    }

                    break;

                // Only a true value is treated as failure; a change back to false is ignored.
                case nameof(radio.UpdateFailed):
                    if (radio.UpdateFailed)
                    {
                        this.HandleUpdateError(radio, "SmartSDR file transfer error.  Please try again.");
                    }
                    break;
            }
        }

        #endregion

        #region PropertyChanged Events and Methods

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        protected void RaisePropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> propertyExpresssion)
        {
            string propertyName = PropertySupport.ExtractPropertyName<T>(propertyExpresssion);
            RaisePropertyChanged(propertyName);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compiled only in DEBUG builds. It looks the name up among this object's properties and
        /// discards the result.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            _ = System.ComponentModel.TypeDescriptor.GetProperties(this)[propertyName];
        }
        #endregion

        private void btnRadioChooserClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnRadioChooserMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void gridMouseDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Empty input is accepted. Non-numeric or out-of-range text is cleared and explained; for
        /// example "80" is cleared because it is below MIN_PORT.
        /// </summary>
        private void ForwardingPort_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            string input = textbox.Text;

            if (string.IsNullOrEmpty(input))
            {
                return;
            }


            if (!int.TryParse(input, out int port))
            {
                textbox.Text = "";
                MessageBox.Show("Ensure input does not include any letters or special characters (eg. #$%). \nPort number must be within range: " + MIN_PORT.ToString() + " - " + MAX_PORT.ToString(), "Invalid Input");
                return;
            }

            if (port < MIN_PORT || port > MAX_PORT)
            {
                textbox.Text = "";
                MessageBox.Show("Ensure port number is within range: " + MIN_PORT.ToString() + "-" + MAX_PORT.ToString(), "Port Invalid");

                return;
            }
        }
    }
}
