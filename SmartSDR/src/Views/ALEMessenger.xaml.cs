/*
 * Code-behind for a WPF window that shows ALE 2G, 3G and 4G messaging for whichever radio the main
 * view model currently exposes. When MainViewModel's RadioViewModel changes, UpdateRVMReference
 * moves the event handlers from the old per-generation view models to the new ones and resets the
 * DataContext. Incoming 2G Amd and 4G Msg events are marshalled to the UI dispatcher, appended to
 * DGMessages with the grid's sort order kept, and counted. Send buttons check their input, call
 * the view model and log the message locally, then show a "sending" indicator that a background
 * thread hides after a delay. Closing only hides the window and saves its placement, and a
 * one-second timer writes UTC date and time strings to the radio view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Utils;
using SmartSDR.Properties;
using SmartSDR.ViewModels;
using static SmartSDR.ViewModels.ALE2GViewModel;
using static SmartSDR.ViewModels.ALE4GViewModel;

namespace SmartSDR.Views
{
    public partial class ALEMessenger : Window
    {
        /// <summary>
        /// Rebound by UpdateRVMReference and null while no radio is present, so handlers copy or
        /// check these fields before using them.
        /// </summary>
        private MainViewModel _mainViewModel;
        private RadioViewModel _radioViewModel;
        private ALE2GViewModel _ale2GViewModel;
        private ALE3GViewModel _ale3GViewModel;
        private ALE4GViewModel _ale4GViewModel;

        /// <summary>
        /// Per-generation counters shown by UpdateSentMessageCount and UpdateReceivedMessageCount
        /// and reset to zero by ClearMessages.
        /// </summary>
        private int _sentMessageCount2G = 0;
        private int _receivedMessageCount2G = 0;
        private int _sentMessageCount3G = 0;
        private int _receivedMessageCount3G = 0;
        private int _sentMessageCount4G = 0;
        private int _receivedMessageCount4G = 0;

        /// <summary>
        /// Holds only the most recently started indicator thread; each send replaces it without
        /// waiting for or stopping the previous one.
        /// </summary>
        private Thread _sendingMessageTimerThread;
        /// <summary>
        /// Full path picked in btnBrowseFiles_Click and read by btnConfigureFile_Click; null until
        /// a file has been chosen.
        /// </summary>
        private string _configFileName;

        public ALEMessenger(MainViewModel mainViewModel)
        {
            // Named controls exist only after InitializeComponent, so the count updates below must
            // come after it.
            InitializeComponent();
            _mainViewModel = mainViewModel;
            // Subscribing before the first UpdateRVMReference means any later radio change
            // triggers a rebind.
            _mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;
            UpdateRVMReference();
            // The window is reused rather than destroyed, because ALEMessenger_Closing cancels the
            // close.
            Closing += ALEMessenger_Closing;
            SourceInitialized += ALEMessenger_SourceInitialized;
            UpdateReceivedMessageCount();
            UpdateSentMessageCount();

            // The timer is kept in a local variable, not a field, so nothing in this class stops
            // it once started.
            DispatcherTimer dispatcherTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Start();
        }

        private void _mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // All other MainViewModel property changes are ignored.
            if (e.PropertyName == nameof(MainViewModel.RadioViewModel))
            {
                UpdateRVMReference();
            }
        }

        private void _ale2GViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The 2G and 3G view models report their off state through IsModeOff, while the 4G one
            // uses IsStateOff; all three feed UpdateALEModeVisible.
            if (e.PropertyName == nameof(ALE2GViewModel.IsModeOff))
            {
                UpdateALEModeVisible();
            }
        }

        private void _ale3GViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ALE3GViewModel.IsModeOff))
            {
                UpdateALEModeVisible();
            }
        }

        private void _ale4GViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ALE4GViewModel.IsStateOff))
            {
                UpdateALEModeVisible();
            }
        }

        /// <summary>
        /// Rebinds to the current radio's ALE view models. The lock keeps two rebinds from
        /// interleaving if PropertyChanged arrives on different threads. For example, when radio A
        /// is replaced by B, the handlers are removed from A's view models so A's messages stop
        /// reaching this window, and then they are attached to B's.
        /// </summary>
        private void UpdateRVMReference()
        {
            lock (this)
            {
                // detach old listeners
                if (_radioViewModel != null)
                {
                    // Each field is nulled after detaching, so a second pass never unsubscribes
                    // twice. The 3G view model has no message event hooked here, only
                    // PropertyChanged.
                    if (_ale2GViewModel != null)
                    {
                        _ale2GViewModel.Amd -= _ale2GViewModel_Amd;
                        _ale2GViewModel.PropertyChanged -= _ale2GViewModel_PropertyChanged;
                        _ale2GViewModel = null;
                    }
                    if (_ale3GViewModel != null)
                    {
                        _ale3GViewModel.PropertyChanged -= _ale3GViewModel_PropertyChanged;
                        _ale3GViewModel = null;
                    }
                    if (_ale4GViewModel != null)
                    {
                        _ale4GViewModel.Msg -= _ale4GViewModel_Msg;
                        _ale4GViewModel.PropertyChanged -= _ale4GViewModel_PropertyChanged;
                        _ale4GViewModel = null;
                    }
                }

                _radioViewModel = _mainViewModel.RadioViewModel;
                // Set even when null, so bindings clear while no radio is present.
                DataContext = _radioViewModel;
				if (_radioViewModel != null)
                {
                    // None of the three view models is null-checked, so a non-null radio view
                    // model must expose all three.
                    _ale2GViewModel = _radioViewModel.ALE2GViewModel;
                    _ale3GViewModel = _radioViewModel.ALE3GViewModel;
                    _ale4GViewModel = _radioViewModel.ALE4GViewModel;

                    _ale2GViewModel.Amd += _ale2GViewModel_Amd;
                    _ale4GViewModel.Msg += _ale4GViewModel_Msg;
                    _ale2GViewModel.PropertyChanged += _ale2GViewModel_PropertyChanged;
                    _ale3GViewModel.PropertyChanged += _ale3GViewModel_PropertyChanged;
                    _ale4GViewModel.PropertyChanged += _ale4GViewModel_PropertyChanged;
				}
			}
		}

        private void ALEMessenger_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized fires once the window handle exists but before the window is
            // shown, which is when saved placement can be applied without a visible jump.
            WindowPlacement.SetPlacement(this, Settings.Default.ALEMessengerWindowPlacement);
        }

        private void ALEMessenger_Closing(object sender, CancelEventArgs e)
        {
            // Hiding and cancelling keeps the instance and its message grid alive for the next
            // show. Placement is saved on every user close.
            Visibility = Visibility.Hidden;
            Settings.Default.ALEMessengerWindowPlacement = WindowPlacement.GetPlacement(this);
            Settings.Default.Save();
            e.Cancel = true;
        }

        private List<SortDescription> GetSortInfo(DataGrid dg)
        {
            // A separate copy is needed because SetSortInfo clears the live collection, which
            // would otherwise empty the saved list as well.
            List<SortDescription> sortInfos = new List<SortDescription>();

            foreach (SortDescription fi in dg.Items.SortDescriptions)
            {
                sortInfos.Add(fi);
            }

            return sortInfos; 
        }

        private void SetSortInfo(DataGrid dg, List<SortDescription> sortInfos)
        {
            // Clearing and re-adding the same descriptions makes the grid re-sort, so a newly
            // added row moves into its sorted position.
            dg.Items.SortDescriptions.Clear();
            foreach(var e in sortInfos)
            {
                dg.Items.SortDescriptions.Add(e);
            }
        }

        /// <summary>
        /// Must run on the UI thread because it touches DGMessages; the event handlers reach it
        /// through Dispatcher.BeginInvoke. The format puts spaces after the colons, so a message at
        /// 14:05:09 UTC shows as "14: 05: 09".
        /// </summary>
        private void addAndSortNewMsg(string gen, string to_station, string from_station, string msg)
        {
            List<SortDescription> sortInfos = new List<SortDescription>();
            sortInfos = GetSortInfo(DGMessages);
            ALEDisplayMessage temp = new ALEDisplayMessage();
            temp.DateTime = DateTime.UtcNow.ToString("HH: mm: ss");
            temp.Gen = gen;
            temp.ToStation = to_station;
            temp.FromStation = from_station;
            temp.Message = msg;
            DGMessages.Items.Add(temp);
            SetSortInfo(DGMessages, sortInfos);
        }

        #region 2G Specific code
        private void _ale2GViewModel_Amd(string from_station, string to_station, string msg)
        {
            // Amd can be raised off the UI thread, so the work is queued to the dispatcher. A
            // reply arriving hides the sending indicator before the background delay ends.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtblkSendingMessage.Visibility = Visibility.Hidden;
                // The event delivers from before to, and the arguments are swapped here to match
                // addAndSortNewMsg's to-then-from order.
                addAndSortNewMsg("2G", to_station, from_station, msg);
                _receivedMessageCount2G++;
                UpdateReceivedMessageCount();
            }));
        }

        private void btnLink2G_Click(object sender, RoutedEventArgs e)
        {
            // Copying the field into a local means a concurrent rebind that nulls the field cannot
            // fail between the check and the call. SelectedStation itself is passed on without a
            // null check.
            var vm = _ale2GViewModel;
            if (vm == null) { return; }
            var station = vm.SelectedStation;
            vm.SetLink(station);
        }

        private void btnUnlinkStation2G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale2GViewModel;
            if (vm == null) { return; }
            vm.Unlink();
        }

        private void btnSoundingOn2G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale2GViewModel;
            if (vm == null) { return; }
            vm.Sound = true;
        }
        
        private void btnSoundingOff2G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale2GViewModel;
            if (vm == null) { return; }
            vm.Sound = false;
        }
        #endregion
        #region 3G Specific code
        private void btnLink3G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale3GViewModel;
            if (vm == null) { return; }
            var station = vm.SelectedStation;
            vm.SetLink(station);
        }

        private void btnUnlinkStation3G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale3GViewModel;
            if (vm == null) { return; }
            vm.Unlink();
        }

        private void btnSoundingOn3G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale3GViewModel;
            if (vm == null) { return; }
            vm.Sound = true;
        }
        
        private void btnSoundingOff3G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale3GViewModel;
            if (vm == null) { return; }
            vm.Sound = false;
        }
        #endregion 
        #region 4G Specific code
        private void _ale4GViewModel_Msg(string from_station, string to_station, string msg)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtblkSendingMessage.Visibility = Visibility.Hidden;
                // Same path as the 2G handler, counted under 4G.
                addAndSortNewMsg("4G", to_station, from_station, msg);
                _receivedMessageCount4G++;
                UpdateReceivedMessageCount();
            }));
        }
        private void btnLink4G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale4GViewModel;
            if (vm == null) { return; }
            var station = vm.SelectedStation;
            vm.SetLink(station);
        }

        private void btnUnlinkStation4G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale4GViewModel;
            if (vm == null) { return; }
            vm.Unlink();
        }

        private void btnSoundingOn4G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale4GViewModel;
            if (vm == null) { return; }
            vm.Sound = true;
        }

        private void btnSoundingOff4G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale4GViewModel;
            if (vm == null) { return; }
            vm.Sound = false;
        }
        #endregion
        #region 2G and 4G Common Code

        private void btnSendMessage2G_Click(object sender, RoutedEventArgs e)
        {
            if (_ale2GViewModel == null) { return; }
            var station = _ale2GViewModel.SelectedStation;
            if (station == null) { return; }
            // Requires a view model, a selected station, a self-station name and real text. The
            // placeholder literal counts as no text, so it must match the one used in the focus
            // handlers.
            if (_ale2GViewModel.DisplayedSelfStation == null) { return; }
            string st = txtboxWriteMessage.Text;
            if (string.IsNullOrEmpty(st) || st == "Type Message Here") { return; }
            // IsChecked is nullable: response is true only when the box is explicitly unchecked,
            // and false when it is checked or indeterminate.
            bool response = chkbxUnlinkToSend.IsChecked == false;
            _ale2GViewModel.SendAmd(station, st, response);
            // The message is logged and counted as soon as SendAmd returns, with no wait for a
            // reply.
            addAndSortNewMsg("2G", station.Name, _ale2GViewModel.DisplayedSelfStation, st);
            _sentMessageCount2G++;
            UpdateSentMessageCount();
            txtblkSendingMessage.Visibility = Visibility.Visible;
            timerForSendingMessage();
            // A focused box gets an empty string because GotFocus will not fire again to clear a
            // placeholder; an unfocused box gets the placeholder back.
            if (!(txtboxWriteMessage.IsFocused))
            {
                txtboxWriteMessage.Text = "Type Message Here";
            }
            else
            {
                txtboxWriteMessage.Text = "";
            }
        }

        private void btnSendMessage4G_Click(object sender, RoutedEventArgs e)
        {
            if (_ale4GViewModel == null) { return; }
            var station = _ale4GViewModel.SelectedStation;
            if (station == null) { return; }
            string st = txtboxWriteMessage.Text;
            if (string.IsNullOrEmpty(st) || st == "Type Message Here") { return; }
            // When CanSendMessage is true, response is forced to false whatever the checkbox says;
            // otherwise the checkbox decides, as in the 2G send.
            if (_ale4GViewModel.CanSendMessage)
            {
                _ale4GViewModel.SendMsg(station, st, false);
            }
            else
            {
                bool response = chkbxUnlinkToSend.IsChecked == false;
                _ale4GViewModel.SendMsg(station, st, response);
            }
            addAndSortNewMsg("4G", station.Name, _ale4GViewModel.SelfStation.Name, st);
            _sentMessageCount4G++;
            UpdateSentMessageCount();
            txtblkSendingMessage.Visibility = Visibility.Visible;
            timerForSendingMessage();
            if (!(txtboxWriteMessage.IsFocused))
            {
                txtboxWriteMessage.Text = "Type Message Here";
            }
            else
            {
                txtboxWriteMessage.Text = "";
            }
        }

        /// <summary>
        /// IsBackground lets the process exit while the thread is still sleeping.
        /// </summary>
        private void timerForSendingMessage()
        {
            _sendingMessageTimerThread = new Thread(sendingMessageTimerThread);
            _sendingMessageTimerThread.Name = "Sending 2G Message Timer Thread";
            _sendingMessageTimerThread.IsBackground = true;
            _sendingMessageTimerThread.Priority = ThreadPriority.Normal;
            _sendingMessageTimerThread.Start();
        }

        private void sendingMessageTimerThread() 
        {
            // The delay scales with the 2G station list for both 2G and 4G sends; for example, 3
            // stations give 3 × 10 × 1000 = 30000 ms, and an empty list hides the indicator almost
            // at once.
            Thread.Sleep(_ale2GViewModel.StationList.SafeCount * 10 * 1000);
            // Invoke hands the change to the UI thread because controls cannot be touched from
            // this worker thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                txtblkSendingMessage.Visibility = Visibility.Hidden;
            }));
        }

        private void UpdateSentMessageCount()
        {
            // All three labels are rewritten on every call, whichever counter changed.
            txtMsgSentCount2G.Text = "Messages Sent: " + _sentMessageCount2G;
            txtMsgSentCount3G.Text = "Messages Sent: " + _sentMessageCount3G;
            txtMsgSentCount4G.Text = "Messages Sent: " + _sentMessageCount4G;
        }

        private void UpdateReceivedMessageCount()
        {
            txtMsgRecCount2G.Text = "Messages Received: " + _receivedMessageCount2G;
            txtMsgRecCount3G.Text = "Messages Received: " + _receivedMessageCount3G;
            txtMsgRecCount4G.Text = "Messages Received: " + _receivedMessageCount4G;
        }

        // Write Message Portion
        private void txtboxWriteMessage_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only the exact placeholder is cleared, so any text the user typed survives a focus
            // change.
            if (txtboxWriteMessage.Text == "Type Message Here")
            {
                txtboxWriteMessage.Text = "";
            }
        }

        private void txtboxWriteMessage_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text is treated as empty and replaced with the placeholder.
            if (string.IsNullOrWhiteSpace(txtboxWriteMessage.Text))
            {
                txtboxWriteMessage.Text = "Type Message Here";
            }
        }
        #endregion

        private void UpdateALEModeVisible()
        {
            // Local copies keep the queued lambda reading the same instances even if a rebind
            // changes the fields before it runs.
            var ale2gvm = _ale2GViewModel;
            var ale3gvm = _ale3GViewModel;
            var ale4gvm = _ale4GViewModel;
            if (ale2gvm == null || ale3gvm == null || ale4gvm == null) 
            {
                return; 
            }

            // Property changes may arrive off the UI thread, so the panel update is queued to the
            // dispatcher.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The off panel shows only when every generation is off; any one active generation
                // collapses it.
                if (ale2gvm.IsModeOff && ale3gvm.IsModeOff && ale4gvm.IsStateOff)
                {
                    ALEOffPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    ALEOffPanel.Visibility = Visibility.Collapsed;
                }
            }));
        }

        private void btnBrowseFiles_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Config Files (*.cfg)|*.cfg";
            dlg.FilterIndex = 0;
            string configPath = Settings.Default.ALE2GConfigPath;
            // Falls back to the Desktop when no directory has been saved or the saved one no
            // longer exists.
            if (configPath == "" || Directory.Exists(configPath) == false)
            {
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            else
            {
                dlg.InitialDirectory = configPath;
            }
            
            var ret = dlg.ShowDialog();

            if (ret == false)
                return;

            // The three text boxes show only the file name, while the full path goes to
            // _configFileName for btnConfigureFile_Click.
            ConfigFile.Text = dlg.SafeFileName;
            ConfigFile2G.Text = dlg.SafeFileName;
            ConfigFile4G.Text = dlg.SafeFileName;
            _configFileName = dlg.FileName;
            // Only the directory is stored, so the next browse opens there.
            Settings.Default.ALE2GConfigPath = Path.GetDirectoryName(dlg.FileName);
            Settings.Default.Save();

        }

        private void btnConfigureFile_Click(object sender, RoutedEventArgs e)
        {
            // load a config file from a specially formatted config file
            // each line will have a command
            if ((string.IsNullOrEmpty(_configFileName)) || (System.IO.File.Exists(_configFileName) == false))
            {
                return;
            }

            var vm = _radioViewModel;
            if (vm == null) { return; }
            var radio = vm.Radio;
            if (radio == null) { return; }

            string temp = System.IO.File.ReadAllText(_configFileName);
            // Each piece gets '\n' appended and is sent through radio.ALE2G. In a file with CRLF
            // endings, "cmd\r\n" splits to "cmd\r" and is sent as "cmd\r\n". Blank lines, and the
            // empty piece after a final newline, are sent as a bare "\n".
            String[] commands = temp.Split('\n');
            foreach (var command in commands)
            {
                radio.ALE2G.SendConfigCommand(command + '\n');
            }
        }

        /// <summary>
        /// Runs every second on the UI thread. The date is always written in UTC, but the time is
        /// written only when GPSInstalled is false; otherwise TimeStr is left untouched here.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            var vm = _radioViewModel;
            if (vm == null) { return; }
            var now = DateTime.UtcNow;

            vm.DateStr = now.ToString("MM/dd/yy");

            // time
            if (vm.GPSInstalled == false)
            {
                // no gps module, so take the time from the user's computer
                vm.TimeStr = now.ToString("HH:mm:ssZ");
            }
        }

        private void btnClearMessages_Click(object sender, RoutedEventArgs e)
        {
            ClearMessages();
        }

        /// <summary>
        /// Public and touches controls, so callers must be on the UI thread. Clears the grid and
        /// resets all six counters, then refreshes both label sets.
        /// </summary>
        public void ClearMessages()
        {
            DGMessages.Items.Clear();
            _sentMessageCount2G = 0;
            _receivedMessageCount2G = 0;
            _sentMessageCount3G = 0;
            _receivedMessageCount3G = 0;
            _sentMessageCount4G = 0;
            _receivedMessageCount4G = 0;
            UpdateReceivedMessageCount();
            UpdateSentMessageCount();
        }

        private void btnSaveSelf2G_Click(object sender, RoutedEventArgs e)
        {
            var vm = _ale2GViewModel;
            if (vm == null) { return; }
            // The view model decides what to store; this handler only guards against a missing
            // view model.
            vm.SetSelfStation();
        }

        private void btnLQAPoll2G_Click(object sender, RoutedEventArgs e)
        {
            if (_ale2GViewModel == null) { return; }
            // A poll needs both a view model and a selected LQA station; either being null makes
            // the click do nothing.
            if (_ale2GViewModel.SelectedLQAStation == null) { return; }
            _ale2GViewModel.LQAPoll(_ale2GViewModel.SelectedLQAStation);
        }
    }
}
