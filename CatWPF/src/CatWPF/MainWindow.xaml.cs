/*
 * Main window of a tray-style CAT port manager: it starts hidden, connects to one radio and stays
 * visible only while that radio is connected. The constructor builds the virtual serial port API,
 * logging, settings and the main view model, then waits two seconds and opens the radio chooser if
 * no connected radio exists yet. A chosen radio reaches this window as a RadioViewModel change on
 * the main view model. Property events are re-posted to the dispatcher. A pending ShouldConnect
 * calls Radio.Connect: success shows the window, failure reopens the chooser. A Win32 hook handles
 * logoff/shutdown and device changes, and Closing saves settings once and signals the wait made
 * during session end.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net.Sockets;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using log4net.Layout;

using Flex.UiWpfFramework.Utils;
using Util;
using CatWPF.ViewModels;
using CatWPF.VSP;
using CatWPF.Ports;

using Auth0.AuthenticationApi;
using Flex.Smoothlake.FlexLib;
using SmartSDR.Views;
using SmartSDR.ViewModels;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using MessageBox = System.Windows.MessageBox;

namespace CatWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 message identifiers matched in WndProc: end-session query, end session and device
        /// change.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;
        private const int WM_DEVICECHANGE = 0x0219;

        private MainViewModel _mainViewModel;
        private RadioViewModel _radioViewModel;
        PortEditWindow _portEditForm;
        private Flex.Smoothlake.FlexLib.WanServer _wanServer;

		private RadioChooserViewModel _radioChooserViewModel;
        /// <summary>
        /// Set by MainWindow_Closing after its final settings save; WndProc waits on it for up to
        /// 5000 ms when WM_ENDSESSION arrives.
        /// </summary>
        private AutoResetEvent _clientPersistenceSavedARE = new AutoResetEvent(false);
		private RadioChooser _radioChooser;
		/// <summary>
		/// Becomes true at the end of MainWindow_SourceInitialized; StateChanged and Closing do
		/// nothing before then.
		/// </summary>
		private bool _init = false;
		/// <summary>
		/// Set on WM_QUERYENDSESSION so that Closing skips the exit confirmation box.
		/// </summary>
		private bool _systemShutdown = false;
        /// <summary>
        /// Previous window state, used to recompute MaxHeight only on the transition into
        /// Maximized.
        /// </summary>
        private WindowState _lastWindowState;
        /// <summary>
        /// True from the start of Closing until the user cancels; it stops the chooser and the main
        /// window from being shown during shutdown.
        /// </summary>
        private bool _closing = false;
        /// <summary>
        /// Read and written under lock in Closing so placement is saved and the event signalled at
        /// most once.
        /// </summary>
        bool _clientPersistenceFinalSaveDone;

        /// <summary>  Initializes a new instance of the mainWindow class.</summary>
        public MainWindow()
        {
            InitializeComponent();

			// Reading the singleton creates it now; only the side effect matters, and Closing
			// later calls Close on the same instance.
			_ = CommandQueue.Instance;
			// The virtual serial port API is initialized before the view model that receives it is
			// built.
			IVirtualSerialPortAPI vspAPI = new CatWPF.VSP.FTVirtualSerialPortAPI();
			vspAPI.Init();

            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // The logger fetched above still writes through the appender LoggerSetup adds here,
            // because log4net loggers use root appenders at log time.
            LoggerSetup();

            // Migrate user config settings.
            Flex.UiWpfFramework.Utils.ClientPersistence.CheckSettings(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems\\CAT.settings");
			// Reload re-reads the settings after CheckSettings has looked at the older settings
			// file, and Save writes the current values back out.
			Properties.Settings.Default.Reload();
			Properties.Settings.Default.Save();

            _mainViewModel = new MainViewModel(
                                vspAPI, 
                                log);

            // The handler reacts only to the RadioViewModel property and marshals it to the UI
            // thread.
            _mainViewModel.PropertyChanged += new PropertyChangedEventHandler(MainViewModel_PropertyChanged);

            this.DataContext = _mainViewModel;

            // One edit window is built up front and reused by the Add and Edit buttons.
            _portEditForm = new PortEditWindow(_mainViewModel);

            StateChanged += MainWindow_StateChanged;
            SourceInitialized += MainWindow_SourceInitialized;

            _wanServer = new Flex.Smoothlake.FlexLib.WanServer();

			// The same WAN server instance is later handed to the radio chooser, so both work with
			// one server.
			_mainViewModel.InitWan(_wanServer);

            // The window stays hidden until a connection succeeds in the ShouldConnect branch of
            // RadioViewModel_PropertyChanged.
            this.Visibility = Visibility.Hidden;

            Task.Factory.StartNew(() =>
            {
                // wait for persistence initial load
                Thread.Sleep(2000);

                // ShowRadioChooser creates and shows WPF windows, so it must run on the dispatcher
                // thread rather than on this pool thread.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The condition reduces to "no radio view model, or one that is not
                    // connected"; _closing is checked because the user may have closed the app
                    // during the two-second wait.
                    if(_mainViewModel.RadioViewModel == null ||
                        (_mainViewModel.RadioViewModel != null && !_mainViewModel.RadioViewModel.Connected))
                    {
                        if(!_closing)
                            ShowRadioChooser();
                    }
                }));
            });


        }

		/// <summary>
		/// The chooser view model is created once and kept; the chooser window is set to null when
		/// it closes, so after each close a new window is built and wired to the same view model.
		/// </summary>
		private void InitRadioChooser()
		{
			if (_radioChooserViewModel == null)
			{
				_radioChooserViewModel = new RadioChooserViewModel(this._mainViewModel.RadioListViewModel, this._mainViewModel.WanSettingsViewModel, RadioChooserViewModel.ChooserApplicationName.SmartCAT, true);
                _radioChooserViewModel.PropertyChanged += _radioChooserViewModel_PropertyChanged;
			}

			if (this._radioChooser == null)
			{
                this._radioChooser = new RadioChooser(_radioChooserViewModel, this._wanServer);

                this._radioChooser.Closing += _radioChooser_Closing;
                this._radioChooser.RadioChosen += _radioChooser_RadioChosen;
			}
		}

        /// <summary>
        /// Forwards the chosen radio to the main view model; this window reacts to it only through
        /// the RadioViewModel change that may follow.
        /// </summary>
        private void _radioChooser_RadioChosen(IRadioViewModelMinimum rvm)
        {
            _mainViewModel.SetChosenRadio(rvm);
        }

        /// <summary>
        /// PropertyChanged can be raised on any thread, so the RadioViewModel change is posted to
        /// the dispatcher and handled in the string overload below.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RadioViewModel")
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    MainViewModel_PropertyChanged(sender, e.PropertyName);
                }));
            }
        }

        /// <summary>
        /// Swaps the radio view model this window listens to and passes it the shared WAN settings.
        /// If the new one already has ShouldConnect set, the connect path is run directly, because
        /// no change event will come for a value that is already true.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, String propertyName)
        {
            if (propertyName == "RadioViewModel")
            {
                // if the old/new radio view model is disconnected, don't change radio window
                if (_radioViewModel != null) _radioViewModel.PropertyChanged -= new PropertyChangedEventHandler(RadioViewModel_PropertyChanged);
                _radioViewModel = _mainViewModel.RadioViewModel;
                if (_radioViewModel != null)
                {
                    _radioViewModel.WanSettingsViewModel = _mainViewModel.WanSettingsViewModel;
                    _radioViewModel.PropertyChanged += new PropertyChangedEventHandler(RadioViewModel_PropertyChanged);

                    if(_radioViewModel.ShouldConnect)
                        RadioViewModel_PropertyChanged(this, "ShouldConnect");
                }
            }
        }

        /// <summary>
        /// Only these property names are re-posted to the dispatcher; every other change is
        /// ignored.
        /// </summary>
        private void RadioViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Connected":
                case "ShouldConnect":
                case "SelectedGuiClient":
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        RadioViewModel_PropertyChanged(sender, e.PropertyName);
                    }));
                    break;
                default:
                    break;
            }
        }

        private void RadioViewModel_PropertyChanged(object sender, String propertyName)
        {

            switch(propertyName)
            {
                // Clearing the main view model's radio on disconnect lets the chooser logic treat
                // the app as having no radio again.
                case "Connected":
                    if (_radioViewModel != null && !_radioViewModel.Connected)
                    {
                        _mainViewModel.RadioViewModel = null;
                    }
                    break;
                case "ShouldConnect":
                    // Connects only when a connection is requested and none is open. On failure
                    // the user sees an error, ShouldConnect is reset, the chooser reopens and the
                    // early return keeps the main window hidden.
                    if (_radioViewModel != null && _radioViewModel.ShouldConnect && !_radioViewModel.Connected)
                    {
                        if (!_radioViewModel.Radio.Connect())
                        {
                            MessageBox.Show(
                                "Unable to connect to the radio.  Please try again.",
                                "Radio Connection Failed",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                                );
                            // Resetting ShouldConnect raises this handler again, but the first
                            // condition is then false, so the connect is not retried.
                            if(_mainViewModel.RadioViewModel != null)
                                _mainViewModel.RadioViewModel.ShouldConnect = false;
                            try
                            {
                                if(!_closing)
                                {
                                    // The chooser field is null after a chooser window closes, so
                                    // it is rebuilt before Show.
                                    if(_radioChooser == null)
                                        InitRadioChooser();
                                    _radioChooser.Show();
                                }
                            }
                            catch (Exception) { }
                            return;
                        }
                        try
                        {
                            if(!_closing)
                                Visibility = System.Windows.Visibility.Visible;
                        }
                        catch (Exception) { }
                    }
                    break;
            }
        }

        /// <summary>
        /// Only a non-null ConnectedRadioViewModel is taken over; the cast requires the concrete
        /// RadioViewModel type and throws for any other implementation.
        /// </summary>
        void _radioChooserViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RadioChooserViewModel viewModel = sender as RadioChooserViewModel;
            if (viewModel == null) return;

            switch (e.PropertyName)
            {
                case "ConnectedRadioViewModel":
                    if (viewModel.ConnectedRadioViewModel != null)
                        _mainViewModel.RadioViewModel = (RadioViewModel)viewModel.ConnectedRadioViewModel;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Detaches from the closing chooser and forgets it so the next ShowRadioChooser builds a
        /// new one. For example, if the user closes the chooser at startup without choosing, the
        /// window is still Hidden and RadioViewModel is null, so the app closes.
        /// </summary>
        void _radioChooser_Closing(object sender, CancelEventArgs e)
        {
            if(this._radioChooser != null)
            {
                this._radioChooser.Closing -= _radioChooser_Closing;
                this._radioChooser = null;
            }

            // if window is still hidden, then we are closing without getting a radio
            // so close down completely.
            if (this.Visibility == Visibility.Hidden)
            {
                // A radio that is still being connected (ShouldConnect true) or already connected
                // keeps the app running even while the window is hidden.
                if (_mainViewModel == null || _mainViewModel.RadioViewModel == null ||
                    (!_mainViewModel.RadioViewModel.ShouldConnect && !_mainViewModel.RadioViewModel.Connected))
                {
                    CleanClose();
                }
            }
        }

        /// <summary>
        /// Does nothing once shutdown is under way; otherwise Close raises MainWindow_Closing,
        /// where the user may still cancel.
        /// </summary>
        private void CleanClose()
        {
            if (_closing) return;

            try
            {
                this.Close();
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Sends all log levels to a rolling file in the roaming application data folder, with
        /// millisecond timestamps. The file rolls over at 5 MB and at most 5 backups are kept.
        /// </summary>
        private void LoggerSetup()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff} %message%newline";
            patternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiroLix Systems\\LogFiles\\CAT.log");
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 5;
            roller.MaximumFileSize = "5MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            // With a static file name the active log is always CAT.log, and the backups take
            // numbered names.
            roller.StaticLogFileName = true;
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;
        }

        /// <summary>  this is called when the Window's "DWP " is being created. hook into message loop to handle session notifications.</summary>
        /// <param name="sender"> The source of the event.</param>
        /// <param name="e">      Event information.</param>
        void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            // hook into message handling so we can listen for logoff messages
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // The hook can only be added here, once the window has an HWND.
            if (source != null) source.AddHook(WndProc);

            // The saved placement is restored before the window is first shown, and the saved
            // minimized flag is applied after it.
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.MainWindowPlacement);

            if (Properties.Settings.Default.Minimized)
            {
                WindowState = System.Windows.WindowState.Minimized;
            }

            // MaxHeight is computed after placement so it uses the monitor the window was restored
            // onto.
            SetMaxHeight();

            _init = true;
        }

        /// <summary>  Window Proc Message callback (via hook).  listen for shutdown and log off messages.</summary>
        /// <param name="hwnd">    window Handle.</param>
        /// <param name="msg">     The message sent.</param>
        /// <param name="wParam">  Message Parameter.</param>
        /// <param name="lParam">  Message Parameter.</param>
        /// <param name="handled"> [in,out] If non-null, the handled.</param>
        /// <returns> .</returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns zero and never sets handled, so every message also goes on to normal WPF
            // processing.
            switch (msg)
            {
                case WM_QUERYENDSESSION:
                    // Marking a system shutdown first makes Closing skip the confirmation;
                    // CleanClose then runs Closing, which saves settings and sets the event.
                    _systemShutdown = true;
                    CleanClose();
                    break;
                // If Closing already ran, the event is set and WaitOne returns at once; otherwise
                // it blocks for at most 5000 ms.
                case WM_ENDSESSION:
                    // make sure client persistence configuration changes have been saved.
                    // Keep the application responsive to windows shutdown while waiting.
                    _clientPersistenceSavedARE.WaitOne(5000);
                    break;
                case WM_DEVICECHANGE:
                    // Device arrival or removal refreshes the device list and, synchronously
                    // through the dispatcher, the serial port lists.
                    if (_mainViewModel != null)
                    {
                        _mainViewModel.UpdateFlexControlList();
                        Dispatcher.Invoke((Action)(() =>
                        {
                            _mainViewModel.UpdateSerialPortLists();
                        }));
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Ignores changes before initialization, recomputes MaxHeight only on entering Maximized,
        /// and saves the minimized flag on every change so the next start restores it.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (!_init) return;

            if (WindowState == System.Windows.WindowState.Maximized && _lastWindowState != System.Windows.WindowState.Maximized)
            {
                SetMaxHeight();
            }

            _lastWindowState = WindowState;

            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                Properties.Settings.Default.Minimized = true;
            }
            else
            {
                Properties.Settings.Default.Minimized = false;
            }
            Properties.Settings.Default.Save();
        }

        // Get the correct from the active screen instead of leaving window as it is managed automatically
        private void SetMaxHeight()
        {
            // The window's center picks the monitor; for example Left 1900 and ActualWidth 400
            // give X 2100, which lands on a second 1920-pixel-wide screen placed to the right of
            // the first.
            double centerOfWindowX = Left + (ActualWidth / 2);
            double centerOfWindowY = Top + (ActualHeight / 2);

            System.Windows.Forms.Screen screenOfMyWindow = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)centerOfWindowX, (int)centerOfWindowY));

            // A working area shorter than the screen bounds means part of that screen is reserved,
            // such as a taskbar. MaxHeight then takes the primary screen's maximized height;
            // otherwise it is unlimited.
            if (screenOfMyWindow.WorkingArea.Height < screenOfMyWindow.Bounds.Height)
            {
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            }
            else
            {
                MaxHeight = Double.PositiveInfinity;
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Before initialization the window closes with no confirmation or cleanup.
            if (!_init) return;
			
			// _closing is set first so the chooser handlers and the startup task do not reopen
			// windows while shutdown runs.
			_closing = true;

			// Confirm the user wants to exit.
			if (!_systemShutdown && Properties.Settings.Default.ConfirmExit &&
				 MessageBox.Show("Close SmartSDR CAT?\nThis will disconnect Ports and 3rd party applications from the radio.", "Close SmartSDR CAT?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
			{
				_closing = false;

				e.Cancel = true;
				return;
			}

			try
			{
				if (this._radioChooser != null)
				{
					// Unsubscribing first stops _radioChooser_Closing from calling CleanClose
					// during this close.
					this._radioChooser.Closing -= _radioChooser_Closing;
					this._radioChooser.Close();
					this._radioChooser = null;
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.Message);
			}

			//Save our window position and settings
			lock (this)
			{
				// The flag keeps the placement save and the event signal to one run even if
				// Closing runs again; Set releases a WM_ENDSESSION wait in WndProc.
				if (!_clientPersistenceFinalSaveDone)
				{
					_clientPersistenceFinalSaveDone = true;
					Properties.Settings.Default.MainWindowPlacement = WindowPlacement.GetPlacement(this);
					Properties.Settings.Default.Save();
					_clientPersistenceSavedARE.Set();
				}

			}

			// The view model is closed before the shared command queue, which is the last
			// component shut down here.
			if (_mainViewModel != null)
				_mainViewModel.Close();

			CommandQueue.Instance.Close();

			// Removing the hook stops WndProc from getting messages after teardown.
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

			if (source != null)
				source.RemoveHook(WndProc);

			// The edit window was created in the constructor and is a separate window, so it is
			// closed here.
			if (_portEditForm != null)
				_portEditForm.Close();
		}

        /// <summary>
        /// Opens the shared edit window as a modal dialog with null original settings, whereas Edit
        /// passes the saved settings of an existing port.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_portEditForm == null)
                _portEditForm = new PortEditWindow(_mainViewModel);

            _portEditForm.OriginalPortSettings = null;
            _portEditForm.ShowDialog();
        }

        /// <summary>
        /// Nothing happens unless one selected item is a PortViewModel with a port; its saved
        /// settings become the dialog's starting values.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (listboxPorts.SelectedItem == null)
                return;

            if (_portEditForm == null)
                _portEditForm = new PortEditWindow(_mainViewModel);

            PortViewModel pvm = listboxPorts.SelectedItem as PortViewModel;
            if (pvm == null) return;

            IPort port = pvm.Port;
            if (port == null)
                return;

            if (port.PortComm != null && port.PortComm.PortCommType == PortCommunicationType.Serial)
            {
                // If a serial port uses one of the Flex virtual ports, add the matching serial client port name to the avail list
                _mainViewModel.AddSerialPortsForEdit(port.PortComm);
            }

            // The port is turned into a PortSettings snapshot for the dialog rather than edited
            // directly.
            PortSettings ps = PortManager.PortToSavedPortSettings(port);

            _portEditForm.OriginalPortSettings = ps;
            _portEditForm.ShowDialog();
        }

        /// <summary>
        /// Reuses the log window already registered for this port view model, or creates and
        /// registers one, so each port has at most one log window.
        /// </summary>
        private void btnLog_Click(object sender, RoutedEventArgs e)
        {
            if (listboxPorts.SelectedItem == null || listboxPorts.SelectedItem == null) return;
            PortViewModel pvm = listboxPorts.SelectedItem as PortViewModel;
            if (pvm == null) return;
            if (pvm.Port == null) return;

            LogWindow logWindow = _mainViewModel.GetLogWindow(pvm);
            if (logWindow == null)
            {
                logWindow = new LogWindow(_mainViewModel, pvm);
                _mainViewModel.AddLogWindow(pvm, logWindow);
            }
            logWindow.Show();
            logWindow.Focus();
        }

        /// <summary>
        /// Builds a confirmation that names the port, removes every selected port once confirmed,
        /// then refreshes the serial port lists.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (listboxPorts.SelectedItem == null || listboxPorts.SelectedItem == null) return;

            string msgText = "";
            string title = "";

            if (listboxPorts.SelectedItems.Count == 1)
            {
                PortViewModel pvm = listboxPorts.SelectedItem as PortViewModel;

                if (pvm == null || pvm.Port == null)
                    return;  // nothing to do

                // Every "Port" in the runtime type name is removed; for example a class named
                // XPort gives "Remove X Port?".
                string portType = pvm.Port.GetType().UnderlyingSystemType.Name.Replace("Port", "");

                title = msgText = "Remove " + portType + " Port?";

                if (pvm.Port.PortComm != null)
                {
                    string msgDetail = "";
                    if (pvm.Port.PortComm.PortCommType == PortCommunicationType.TCP)
                        msgDetail = "TCP Port " + pvm.Port.PortComm.TCPPortNumber.ToString();
                    else if (pvm.Port.PortComm.PortCommType == PortCommunicationType.Serial)
                    {
                        if (pvm.Port.PortComm.SerialPortType == SerialPortType.FlexVSP)
                            msgDetail = "and remove " + pvm.Port.PortComm.ClientSerialPortName;
                        else if (pvm.Port.PortComm.SerialPortType == SerialPortType.Existing)   // else if used when not allow both VSP and existing serial ports to be open
                            msgDetail = pvm.Port.PortComm.ExistingSerialPortName;
                    }

                    // For a TCP port on 5002 with an open log window the text becomes "Remove X
                    // Port?\nThis will disconnect TCP Port 5002 and close the associated Log
                    // Window."
                    msgText += "\nThis will disconnect " + msgDetail;

                    if (_mainViewModel.GetLogWindow(pvm) != null)
                        msgText += " and close the associated Log Window.";
                    else
                        msgText += ".";

                }
            }
            else if (listboxPorts.SelectedItems.Count > 1)
            {
                // With several ports selected only a generic question is shown, with no per-port
                // details.
                msgText = "Remove ALL selected Ports?";
                title = "Remove ALL selected Ports?";
            }

            if (MessageBox.Show(msgText, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // Protect against accidentally clicking remove with an empty selection

            btnRemove.IsEnabled = false;

            // Copy the selected list to an array. Removing individual ports from the list box will cause
            // the selection to be changed after each port.

            PortViewModel[] pvmCopySelection = new PortViewModel[listboxPorts.SelectedItems.Count];
            // Removing ports changes the list box selection, so the selection is copied before the
            // loop.
            listboxPorts.SelectedItems.CopyTo(pvmCopySelection, 0);

            // Iterate the copied selection list and remove each selected port.

            foreach (PortViewModel pvm in pvmCopySelection)
            {
                // Each copied entry is removed through the main view model, one port at a time.
                _mainViewModel.RemovePort(pvm);
            }

            // The serial lists are refreshed once, after all removals, so they match the remaining
            // ports.
            _mainViewModel.UpdateSerialPortLists();
            btnRemove.IsEnabled = true;
        }

        private void listboxPorts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The null event args are never read by btnEdit_Click.
            btnEdit_Click(sender, null);
        }

        private void RadioConnection_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the connection indicator and the Select Radio menu item both open the same
            // chooser.
            ShowRadioChooser();
        }

        private void menuItemSelectRadio_Click(object sender, RoutedEventArgs e)
        {
            ShowRadioChooser();
        }

        /// <summary>
        /// Refuses during shutdown, creates the chooser if needed and ignores any exception thrown
        /// by Show.
        /// </summary>
        private void ShowRadioChooser()
        {
            if (_closing)
                return;

            InitRadioChooser();

            try
            {
                _radioChooser.Show();
            }
            catch { }
        }
    }
}
