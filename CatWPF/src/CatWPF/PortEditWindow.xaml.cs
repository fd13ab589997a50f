/*
 * Provides the window for adding a new port or editing an existing one, with a PortEditViewModel
 * as its DataContext. Setting OriginalPortSettings chooses the mode: a non-null value is copied
 * into the edited settings for editing, and null starts an add. Changes to the Protocol setting
 * switch which port types and protocol-specific controls are visible. The port-type handlers then
 * show the serial, TCP or UDP panels. Save runs AddPort or EditPort on a background task, sending
 * UI and port-creation work back through the Dispatcher. Closing only hides the window and
 * refreshes the main view model's lists, and Advanced mode is saved in user settings and confirmed
 * by a prompt once the window is initialized.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Flex.UiWpfFramework.Utils;
using Util;
using CatWPF.ViewModels;
using CatWPF.Ports;

namespace CatWPF
{
    /// <summary>
    /// Interaction logic for PortEditWindow.xaml
    /// </summary>
    public partial class PortEditWindow : Window, IDisposable
    {
        #region Variables/Constructor -------------------------------------------------------------------
        /// <summary>
        /// Source of the available serial port list, VSP pairs, port lookup and creation of port
        /// communications; Exit checks it for null before use.
        /// </summary>
        private MainViewModel _mainViewModel;
        /// <summary>
        /// Serves as DataContext; its PortSettings holds the values being edited, and these are
        /// what Save reads.
        /// </summary>
        private PortEditViewModel _portEditViewModel;

        /// <summary>
        /// Range accepted by UDPPortTextBox_LostFocus, inclusive at both ends: 1025 and 65535 pass,
        /// while 1024 and 65536 are cleared.
        /// </summary>
        private const int MIN_UDP_PORT = 1025;
        private const int MAX_UDP_PORT = 65535;

        /// <summary>
        /// Null while adding a port. When editing, it stays unchanged as the baseline that EditPort
        /// and the ShouldCreate methods compare the edited settings against.
        /// </summary>
        private PortSettings _originalPortSettings;
        /// <summary>
        /// Mirrors the view model's Advanced flag only after the Advanced setter accepts the
        /// change; the serial panel handlers read it to decide what to show.
        /// </summary>
        private bool _advanced;
        /// <summary>
        /// Becomes true in SourceInitialized. Until then the Advanced setter skips its confirmation
        /// prompt and Exit skips saving the window placement.
        /// </summary>
        bool _init;

        public PortEditWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            _mainViewModel = mainViewModel;
            _portEditViewModel = new PortEditViewModel(_mainViewModel);
            _portEditViewModel.PropertyChanged += _portEditViewModel_PropertyChanged;
            _portEditViewModel.PortSettings.PropertyChanged += Settings_PropertyChanged;
            // The handler is subscribed on the line above, so if the view model reports this
            // change, the saved value passes through the Advanced setter without a prompt, because
            // _init is still false.
            _portEditViewModel.Advanced = Properties.Settings.Default.Advanced;
            DataContext = _portEditViewModel;
            // Restoring the placement and setting _init wait for SourceInitialized, when the
            // window has its native source.
            SourceInitialized += PortEditWindow_SourceInitialized;
        }

        /// <summary>
        /// Only detaches the two handlers attached in the constructor, from whatever PortSettings
        /// instance the view model holds at this point; it does not close or hide the window.
        /// </summary>
        public void Dispose()
        {
            if (_portEditViewModel != null)
            {
                if (_portEditViewModel.PortSettings != null)
                {
                    _portEditViewModel.PortSettings.PropertyChanged -= Settings_PropertyChanged;
                }

                _portEditViewModel.PropertyChanged -= _portEditViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Routes the view model's Advanced flag into the window's Advanced setter, which may
        /// prompt the user and revert the flag.
        /// </summary>
        private void _portEditViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Advanced")
            {
                Advanced = _portEditViewModel.Advanced;
            }
        }

        /// <summary>
        /// Gets or sets the OriginalPortSettings property. This property represents the 
        /// port settings that were used when this window was created.  This is useful to know
        /// because when we switch certain EditWindow settings (such as Port Type), if the original
        /// port settings don't match the new selections, this is a good indication that we need to
        /// create new Port Communications (e.g. serial port or tcp port).
        /// </summary>
        public PortSettings OriginalPortSettings
        {
            get
            {
                return _originalPortSettings;
            }
            // Must be set before the window is used, because it puts the view model into edit or
            // add mode and sets the button tooltips to match.
            set
            {
                _originalPortSettings = value;

                if (_originalPortSettings != null)
                {
                    // Copies into the view model's existing PortSettings instance instead of
                    // replacing it, so the form opens with the current values while
                    // _originalPortSettings keeps the baseline.
                    PortSettings.Copy(_originalPortSettings, _portEditViewModel.PortSettings);

                    _portEditViewModel.InitEdit();

                    btnCancel.ToolTip = "Cancel any changes to this Port";
                    btnSave.ToolTip = "Save the current Port settings";
                }
                else
                {
                    _portEditViewModel.InitAdd();

                    btnCancel.ToolTip = "Do not add this Port";
                    btnSave.ToolTip = "Add this new Port";
                }
            }
        }

        public bool Advanced
        {
            get { return _advanced; }
            set
            {
                // The equality check makes the revert to false below harmless: it re-enters this
                // setter through the view model, finds _advanced already false, and does nothing.
                if (_advanced != value)
                {
                    // Only show prompt if toggle to Advanced mode:
                    if (value && _init &&
                        MessageBox.Show("Warning: " + "" +
                            "Advanced Mode enables custom configuration options that require a deeper " + "" +
                            "understanding of subjects such as:\n\n- Virtual Serial Port (VSP) pairs\n- " + "" +
                            "SmartSDR CAT and 3rd party application interactions\n- Windows Device " + "" +
                            "Management\n- Physical Serial port configuration\n\nUse with caution!\n\nEnable " + "" +
                            "Advanced mode?", "Enable Advanced Mode?",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        // User chose No, so don't change _advanced, this will allow to be checked again if clicked ...
                        _portEditViewModel.Advanced = false;
                        return;
                    }

                    // An accepted change is stored, the serial controls are refreshed, and the
                    // value is persisted, so the next window starts in the same mode.
                    _advanced = value;

                    UpdateAdvanced(_advanced);

                    Properties.Settings.Default.Advanced = _advanced;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Enables the client COM selector only in Advanced mode. For serial ports it re-runs the
        /// serial handler, because the visibility of the VSP COM combo and of the advanced serial
        /// stack depends on _advanced.
        /// </summary>
        private void UpdateAdvanced(bool on)
        {
            comboClientCOM.IsEnabled = on;

            if (_portEditViewModel.PortSettings.PortCommType == PortCommunicationType.Serial)
                chkPortTypeSerial_Checked(this, null);
        }

        /// <summary>
        /// Reacts only to changes of Protocol. Each case sets which port types are offered and
        /// which protocol-specific controls are visible, then makes sure an allowed port type is
        /// checked. An unknown protocol leaves the UI as it is.
        /// </summary>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Protocol")
            {
                switch (_portEditViewModel.PortSettings.Protocol)
                {
                    // CAT offers Serial or TCP. The VFO A slice controls are not set here: the
                    // chkAutoSwitchTXSlice_CheckedChanged call below shows them, because the
                    // protocol is not PTT.
                    case "CAT":
                        chkPortTypeSerial.Visibility = Visibility.Visible;
                        chkPortTypeTCP.Visibility = Visibility.Visible;
                        chkPortTypeUDP.Visibility = Visibility.Collapsed;
                        UsbCableControls.Visibility = Visibility.Collapsed; 
                        
                        comboVFOASlice.ToolTip = "The Slice to use for logical VFO A";
                        lblVFOASlice.ToolTip = "The Slice to use for logical VFO A";
                        lblRadio1Slice.Visibility = Visibility.Collapsed;
                        lblRadio2Slice.Visibility = Visibility.Collapsed;
                        comboRadio2Slice.Visibility = Visibility.Collapsed;
                        
                        chkRTS.Visibility = Visibility.Collapsed;
                        chkDTR.Visibility = Visibility.Collapsed;
                        lblPolarity.Visibility = Visibility.Collapsed;
                        comboPortPolarity.Visibility = Visibility.Collapsed;
                        lblAutoSwitchTXSlice.Visibility = Visibility.Visible;
                        chkAutoSwitchTXSlice.Visibility = Visibility.Visible;
                        chkAutoSwitchTXSlice_CheckedChanged(this, null);
                        lblNormalSO2R.Visibility = Visibility.Visible;
                        comboSO2R_SO2V.Visibility = Visibility.Visible;

                        // Comparing with false skips a null, indeterminate IsChecked. When neither
                        // Serial nor TCP is checked, for example after N1MMSpot forced UDP, Serial
                        // is selected and its handler is called directly so the serial panels are
                        // shown.
                        if (chkPortTypeSerial.IsChecked == false && chkPortTypeTCP.IsChecked == false)
                        {
                            chkPortTypeSerial.IsChecked = true;
                            chkPortTypeSerial_Checked(this, null);
                        }
                        break;

                    // OTRSP reuses the VFO A combo for the Radio 1 slice, hiding its own label in
                    // favour of lblRadio1Slice, and adds the Radio 2 slice combo.
                    case "OTRSP":
                        chkPortTypeSerial.Visibility = Visibility.Visible;
                        chkPortTypeTCP.Visibility = Visibility.Visible;
                        chkPortTypeUDP.Visibility = Visibility.Collapsed;
                        UsbCableControls.Visibility = Visibility.Collapsed;

                        lblVFOASlice.Visibility = Visibility.Collapsed;
                        comboVFOASlice.Visibility = Visibility.Visible;
                        
                        comboVFOASlice.ToolTip = "The Slice to use for logical Radio 1";
                        lblVFOASlice.ToolTip = "The Slice to use for logical Radio 1";
                        lblRadio1Slice.Visibility = Visibility.Visible;
                        lblRadio2Slice.Visibility = Visibility.Visible;
                        comboRadio2Slice.Visibility = Visibility.Visible;

                        chkRTS.Visibility = Visibility.Collapsed;
                        chkDTR.Visibility = Visibility.Collapsed;
                        lblPolarity.Visibility = Visibility.Collapsed;
                        comboPortPolarity.Visibility = Visibility.Collapsed;

                        lblAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        chkAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        lblNormalSO2R.Visibility = Visibility.Collapsed;
                        comboSO2R_SO2V.Visibility = Visibility.Collapsed;

                        if (chkPortTypeSerial.IsChecked == false && chkPortTypeTCP.IsChecked == false)
                        {
                            chkPortTypeSerial.IsChecked = true;
                            chkPortTypeSerial_Checked(this, null);
                        }
                        break;

                    // PTT offers Serial only, so only the Serial box is tested. The RTS, DTR and
                    // polarity controls are shown, and the handler call decides whether the slice
                    // A controls are visible.
                    case "PTT":
                        chkPortTypeSerial.Visibility = Visibility.Visible;
                        chkPortTypeTCP.Visibility = Visibility.Collapsed;
                        chkPortTypeUDP.Visibility = Visibility.Collapsed;
                        UsbCableControls.Visibility = Visibility.Collapsed;

                        comboVFOASlice.ToolTip = "The Slice to use for logical VFO A";
                        lblVFOASlice.ToolTip = "The Slice to use for logical VFO A";
                        lblRadio1Slice.Visibility = Visibility.Collapsed;
                        lblRadio2Slice.Visibility = Visibility.Collapsed;
                        comboRadio2Slice.Visibility = Visibility.Collapsed;

                        chkRTS.Visibility = Visibility.Visible;
                        chkDTR.Visibility = Visibility.Visible;
                        lblPolarity.Visibility = Visibility.Visible;
                        comboPortPolarity.Visibility = Visibility.Visible;
                        lblAutoSwitchTXSlice.Visibility = Visibility.Visible;
                        chkAutoSwitchTXSlice.Visibility = Visibility.Visible;
                        chkAutoSwitchTXSlice_CheckedChanged(this, null);
                        lblNormalSO2R.Visibility = Visibility.Collapsed;
                        comboSO2R_SO2V.Visibility = Visibility.Collapsed;

                        if (chkPortTypeSerial.IsChecked == false)
                        {
                            chkPortTypeSerial.IsChecked = true;
                            chkPortTypeSerial_Checked(this, null);
                        }
                        break;

                    // Winkeyer has no slice, pin or SO2R options, so all of those controls are
                    // collapsed.
                    case "Winkeyer":
                        chkPortTypeSerial.Visibility = Visibility.Visible;
                        chkPortTypeTCP.Visibility = Visibility.Visible;
                        chkPortTypeUDP.Visibility = Visibility.Collapsed;
                        UsbCableControls.Visibility = Visibility.Collapsed;

                        lblVFOASlice.Visibility = Visibility.Collapsed;
                        comboVFOASlice.Visibility = Visibility.Collapsed;
                        lblRadio1Slice.Visibility = Visibility.Collapsed;
                        lblRadio2Slice.Visibility = Visibility.Collapsed;
                        comboRadio2Slice.Visibility = Visibility.Collapsed;

                        chkRTS.Visibility = Visibility.Collapsed;
                        chkDTR.Visibility = Visibility.Collapsed;
                        lblPolarity.Visibility = Visibility.Collapsed;
                        comboPortPolarity.Visibility = Visibility.Collapsed;

                        lblAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        chkAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        lblNormalSO2R.Visibility = Visibility.Collapsed;
                        comboSO2R_SO2V.Visibility = Visibility.Collapsed;

                        if (chkPortTypeSerial.IsChecked == false && chkPortTypeTCP.IsChecked == false)
                        {
                            chkPortTypeSerial.IsChecked = true;
                            chkPortTypeSerial_Checked(this, null);
                        }
                        break;

                    // N1MMSpot is UDP-only: UDP is always checked and its handler run, and that
                    // handler also shows the lifetime controls used for LifetimeSeconds.
                    case "N1MMSpot":
                        
                        chkPortTypeSerial.Visibility = Visibility.Collapsed;
                        chkPortTypeTCP.Visibility = Visibility.Collapsed;
                        chkPortTypeUDP.Visibility = Visibility.Visible;
                        UsbCableControls.Visibility = Visibility.Collapsed;

                        lblVFOASlice.Visibility = Visibility.Collapsed;
                        comboVFOASlice.Visibility = Visibility.Collapsed;
                        lblRadio1Slice.Visibility = Visibility.Collapsed;
                        lblRadio2Slice.Visibility = Visibility.Collapsed;
                        comboRadio2Slice.Visibility = Visibility.Collapsed;

                        chkRTS.Visibility = Visibility.Collapsed;
                        chkDTR.Visibility = Visibility.Collapsed;
                        lblPolarity.Visibility = Visibility.Collapsed;
                        comboPortPolarity.Visibility = Visibility.Collapsed;

                        lblAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        chkAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        lblNormalSO2R.Visibility = Visibility.Collapsed;
                        comboSO2R_SO2V.Visibility = Visibility.Collapsed;

                        chkPortTypeUDP.IsChecked = true;
                        chkPortTypeUDP_Checked(this, null);

                        break;
                    
                    // Passthrough uses Hidden rather than Collapsed for TCP, so that box keeps its
                    // layout space while invisible. The USB cable controls appear only for this
                    // protocol.
                    case "Passthrough":

                        chkPortTypeSerial.Visibility = Visibility.Visible;
                        chkPortTypeTCP.Visibility = Visibility.Hidden;
                        chkPortTypeUDP.Visibility = Visibility.Collapsed;
                        UsbCableControls.Visibility = Visibility.Visible;

                        lblVFOASlice.Visibility = Visibility.Collapsed;
                        comboVFOASlice.Visibility = Visibility.Collapsed;
                        lblRadio1Slice.Visibility = Visibility.Collapsed;
                        lblRadio2Slice.Visibility = Visibility.Collapsed;
                        comboRadio2Slice.Visibility = Visibility.Collapsed;

                        chkRTS.Visibility = Visibility.Collapsed;
                        chkDTR.Visibility = Visibility.Collapsed;
                        lblPolarity.Visibility = Visibility.Collapsed;
                        comboPortPolarity.Visibility = Visibility.Collapsed;

                        lblAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        chkAutoSwitchTXSlice.Visibility = Visibility.Collapsed;
                        lblNormalSO2R.Visibility = Visibility.Collapsed;
                        comboSO2R_SO2V.Visibility = Visibility.Collapsed;

                        if (chkPortTypeSerial.IsChecked == false && chkPortTypeTCP.IsChecked == false)
                        {
                            chkPortTypeSerial.IsChecked = true;
                            chkPortTypeSerial_Checked(this, null);
                        }
                        break;


                    default:
                        break;
                }
            }
        }

        #endregion // Variables/Constructor -------------------------------------------------------------------

        #region CheckBox Events -------------------------------------------------------------------


        /// <summary>
        /// Also called directly with null arguments from the protocol switch and from
        /// UpdateAdvanced. After showing the serial panel it hands off to the subtype handler; a
        /// SerialPortType other than Existing or FlexVSP leaves the sub-controls as they were.
        /// </summary>
        private void chkPortTypeSerial_Checked(object sender, RoutedEventArgs e)
        {
            // Show/hide serial port related config controls ...
            serialPortControls.Visibility = Visibility.Visible;
            tcpControls.Visibility = Visibility.Collapsed;
            udpControls.Visibility = Visibility.Collapsed;
            lifetimeControls.Visibility = Visibility.Collapsed;

            switch (_portEditViewModel.PortSettings.SerialPortType)
            {
                case SerialPortType.Existing: chkSerialExisting_Checked(this, null); break;
                case SerialPortType.FlexVSP: chkSerialFlexVSP_Checked(this, null); break;
            }
        }

        /// <summary>
        /// Also collapses the serial sub-controls, because the serial handlers may have made them
        /// visible while their parent panel was collapsed.
        /// </summary>
        private void chkPortTypeTCP_Checked(object sender, RoutedEventArgs e)
        {
            // Show/hide TCP port related config controls ...
            serialPortControls.Visibility = Visibility.Collapsed;
            tcpControls.Visibility = Visibility.Visible;
            udpControls.Visibility = Visibility.Collapsed;
            lifetimeControls.Visibility = Visibility.Collapsed;

            clientComControls.Visibility = Visibility.Collapsed;
            comboCATVSPCOM.Visibility = Visibility.Collapsed;
            lblCATCOM.Visibility = Visibility.Collapsed;
            comboCATExistingCOM.Visibility = Visibility.Collapsed;

            stackAdvancedSerialControls.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Like the TCP handler, but it also shows the lifetime controls, which EditPort applies
        /// for N1MMSpot.
        /// </summary>
        private void chkPortTypeUDP_Checked(object sender, RoutedEventArgs e)
        {
            // Show/hide UDP port related config controls ...
            serialPortControls.Visibility = Visibility.Collapsed;
            tcpControls.Visibility = Visibility.Collapsed;
            udpControls.Visibility = Visibility.Visible;
            lifetimeControls.Visibility = Visibility.Visible;

            clientComControls.Visibility = Visibility.Collapsed;
            comboCATVSPCOM.Visibility = Visibility.Collapsed;
            lblCATCOM.Visibility = Visibility.Collapsed;
            comboCATExistingCOM.Visibility = Visibility.Collapsed;

            stackAdvancedSerialControls.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// This handles the Serial and FlexVSP check being checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkSerialFlexVSP_Checked(object sender, RoutedEventArgs e)
        {
            clientComControls.Visibility = Visibility.Visible;

            comboCATExistingCOM.Visibility = Visibility.Collapsed;
            stackAdvancedSerialControls.Visibility = Visibility.Collapsed;

            // Example: in normal mode only the client COM selector is visible; in Advanced mode
            // the server-side VSP COM combo and its label appear as well.
            if (_advanced)
            {
                comboCATVSPCOM.Visibility = Visibility.Visible;
                lblCATCOM.Visibility = Visibility.Visible;
            }
            else
            {
                // Don't need to show this if we're not in advanced mode
                // because we can auto configure the server side of the
                // VSP pair
                comboCATVSPCOM.Visibility = Visibility.Collapsed;
                lblCATCOM.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// This handles the Serial and Existing check being checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void chkSerialExisting_Checked(object sender, RoutedEventArgs e)
        {
            clientComControls.Visibility = Visibility.Collapsed;

            comboCATVSPCOM.Visibility = Visibility.Collapsed;

            comboCATExistingCOM.Visibility = Visibility.Visible;
            lblCATCOM.Visibility = Visibility.Visible;


            // The advanced serial options appear only for an existing port using the CAT protocol
            // in Advanced mode; every other combination hides them.
            if (_advanced && _portEditViewModel.PortSettings.Protocol == "CAT")
                stackAdvancedSerialControls.Visibility = Visibility.Visible;
            else
                stackAdvancedSerialControls.Visibility = Visibility.Collapsed;
        } 

        private void chkAutoSwitchTXSlice_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Guards against being called before the constructor has created the view model, for
            // example by events raised during InitializeComponent.
            if(_portEditViewModel == null || _portEditViewModel.PortSettings == null) return;

            // Example: PTT with AutoSwitchTXSlice false hides slice A. PTT with it true, or any
            // other protocol, shows slice A.
            if (_portEditViewModel.PortSettings.Protocol == "PTT" && 
                _portEditViewModel.PortSettings.AutoSwitchTXSlice == false)
            {
                // Hide Slice A when Auto Switch TX Slice is not checked
                lblVFOASlice.Visibility = Visibility.Collapsed;
                comboVFOASlice.Visibility = Visibility.Collapsed;
            }
            else
            {
                lblVFOASlice.Visibility = Visibility.Visible;
                comboVFOASlice.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Lets through only top-row and keypad digits plus Tab, Backspace, Home, End, Left, Right
        /// and Delete; setting Handled stops every other key from reaching the TextBox.
        /// </summary>
        private void txtTCPPort_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) &&
                e.Key != Key.Tab && e.Key != Key.Back && e.Key != Key.Home && e.Key != Key.End &&
                e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Delete)
            {
                e.Handled = true;
            }
        }
        #endregion // CheckBox Events ------------------------------------------------------------------

        #region Window Events  -------------------------------------------------------------------

        private void PortEditWindow_SourceInitialized(object sender, EventArgs e)
        {
            // From this point a change to Advanced triggers the confirmation prompt, and Exit
            // saves the window placement.
            _init = true;
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.PortEditWindowPlacement2);
        }

        /// <summary>
        /// Cancelling keeps the window object alive so it can be shown again; Exit then hides it
        /// and refreshes the main view model.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // this will skip closing the app when window is closed
            // and just close the window...
            e.Cancel = true;

            Exit();
        }

        /// <summary>
        /// Can run on the task thread used by AddPort and EditPort. The placement save, Hide and
        /// serial list refresh must run on the UI thread, so they run directly or are queued with
        /// BeginInvoke without waiting.
        /// </summary>
        private void Exit()
        {
            if (Dispatcher.CheckAccess())
            {
                if (_init)
                {
                    // The placement is saved only after SourceInitialized, so that a real window
                    // position is stored.
                    Properties.Settings.Default.PortEditWindowPlacement2 = WindowPlacement.GetPlacement(this);
                    Properties.Settings.Default.Save();
                }

                Hide();

                if (_mainViewModel != null)
                {
                    _mainViewModel.UpdateSerialPortLists();
                }
            }
            else
            {
                 Dispatcher.BeginInvoke(new Action(() =>
                 {
                     if (_init)
                     {
                         Properties.Settings.Default.PortEditWindowPlacement2 = WindowPlacement.GetPlacement(this);
                         Properties.Settings.Default.Save();
                     }

                     Hide();

                     if (_mainViewModel != null)
                     {
                         _mainViewModel.UpdateSerialPortLists();
                     }
                 }));
            }

            // Need this even if we're not on the UI thread
            if (_mainViewModel != null)
            {
                // Runs on the calling thread in both branches. From a background thread it can
                // therefore run before the queued Hide does.
                _mainViewModel.UpdateSavedPorts();
            }
        }
        #endregion // Window Event ---------------------------------------------------------------------

        #region Button Events  -------------------------------------------------------------------

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Exit();
        }

        /// <summary>
        /// A non-null _originalPortSettings means editing. Both branches disable Save, run the work
        /// on the thread pool, and restore the button in a continuation. The continuation runs once
        /// the task finishes, even if it faulted, and it sends its UI change through the
        /// Dispatcher.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_originalPortSettings != null) // editing
            {
                btnSave.IsEnabled = false;
                btnSave.Content = "Saving...";

                // Add/remove/edit the port on a background thread so we can show "Saving..." ...
                Task.Factory.StartNew(() => 
                    { 
                        EditPort(); 
                    }).ContinueWith(t =>
                        { 
                            Dispatcher.BeginInvoke(new Action(() => { btnSave.Content = "Save"; btnSave.IsEnabled = true; }));
                        }
                    );
            }
            else
            {
                btnSave.IsEnabled = false;
                btnSave.Content = "Saving...";

                // Add/remove/edit the port on a background thread so we can show "Saving..." ...
                Task.Factory.StartNew(() => 
                    { 
                        AddPort(); 
                    }).ContinueWith(t =>
                        {
                            Dispatcher.BeginInvoke(new Action(() => { btnSave.Content = "Save"; btnSave.IsEnabled = true; }));
                        }
                    );
            }
        }

        /// <summary>
        /// Runs on a background thread. When a FlexVSP port is chosen and both its server and
        /// client names appear in the available serial ports, that pair is registered before the
        /// port is created.
        /// </summary>
        private void AddPort()
        {
            if (_portEditViewModel.PortSettings.PortCommType == PortCommunicationType.Serial &&
                _portEditViewModel.PortSettings.SerialPortType == SerialPortType.FlexVSP &&
                _mainViewModel.AvailableSerialPorts != null &&
                _mainViewModel.AvailableSerialPorts.Contains(_portEditViewModel.PortSettings.ServerSerialPortName) &&
                _mainViewModel.AvailableSerialPorts.Contains(_portEditViewModel.PortSettings.ClientSerialPortName))
            {
                // We want to override the saved vsp pairs in this case, because checking for != null before using the 
                // custom pair, could potentially re-use a custom vsp pair, without the user intending it.
                _mainViewModel.AddVSPPair(_portEditViewModel.PortSettings.ClientSerialPortName, _portEditViewModel.PortSettings.ServerSerialPortName);
            }

            // Written inside Dispatcher.Invoke, which blocks until the UI thread runs the
            // delegate, so the value is final when it is tested before Exit.
            bool port_created = false;

            // We need to do this on the UI thread ...
            Dispatcher.Invoke(() => 
                    {
                        // If creation fails, the error is shown on the UI thread and Exit is
                        // skipped, so the window stays open for corrections.
                        port_created = PortManager.AddPortFromPortSettings(_mainViewModel, _portEditViewModel.PortSettings, false);
                        
                        if (!port_created)
                        {
                            ShowPortCreationError();
                        }
                    }
                );

            if (port_created) Exit();
        }

        /// <summary>
        /// Runs on a background thread. It finds the live port by its original settings; if no port
        /// is found, it returns without calling Exit and the window stays open.
        /// </summary>
        private void EditPort()
        {
            IPort port = _mainViewModel.FindPort(_originalPortSettings);
            if (port == null) return;

            PortCommunication port_comm;

            // In this else-if chain, at most one new communication is built, and the serial check
            // runs first. The old PortComm is detached under the port's lock before the new one is
            // created. If creation fails, the port is left with no communication and the method
            // returns before Exit.
            if (ShouldCreateSerialPortComm(port))
            {
                lock (port)
                {
                    port.PortComm = null;
                }

                port_comm = CreateSerialPortComm();
                if (port_comm == null) return; // error should be shown from createSerialPortComm()

                lock (port)
                {
                    port.PortComm = port_comm;
                }
            }
            else if (ShouldCreateTCPPortComm(port))
            {
                lock (port)
                {
                    port.PortComm = null;
                }

                PortCommunication tcp_port_comm = CreateTCPPortComm();
                if (tcp_port_comm == null) return; // error should be shown from createTCPPortComm()

                lock (port)
                {
                    port.PortComm = tcp_port_comm;
                }
            }
            else if (ShouldCreateUDPPortComm(port))
            {
                lock (port)
                {
                    port.PortComm = null;
                }

                PortCommunication udp_port_comm = CreateUDPPortComm();
                if (udp_port_comm == null) return; // error should be shown from createUDPPortComm()

                lock (port)
                {
                    port.PortComm = udp_port_comm;
                }
            }

            // Now edit the port ...
            port.Name = _portEditViewModel.PortSettings.Name;

            switch (_portEditViewModel.PortSettings.Protocol)
            {
                case "CAT":

                    if (_portEditViewModel.PortSettings.SliceIndex != _originalPortSettings.SliceIndex)
                        port.SliceIndex = _portEditViewModel.PortSettings.SliceIndex;                   

                    if (_portEditViewModel.PortSettings.AutoSwitchTXSlice != _originalPortSettings.AutoSwitchTXSlice)
                        port.AutoSwitchTXSlice = _portEditViewModel.PortSettings.AutoSwitchTXSlice;

                    if (_portEditViewModel.PortSettings.AutoRemoveSplitSlice != _originalPortSettings.AutoRemoveSplitSlice)
                        port.AutoRemoveSplitSlice = _portEditViewModel.PortSettings.AutoRemoveSplitSlice;

                    break;

                case "OTRSP":

                    if (_portEditViewModel.PortSettings.SliceIndex != _originalPortSettings.SliceIndex)
                        port.SliceIndex = _portEditViewModel.PortSettings.SliceIndex;

                    if (_portEditViewModel.PortSettings.SliceIndex2 != _originalPortSettings.SliceIndex2)
                        port.SliceIndex2 = _portEditViewModel.PortSettings.SliceIndex2;
                    break;

                case "PTT":

                    if (_portEditViewModel.PortSettings.SliceIndex != _originalPortSettings.SliceIndex)
                        port.SliceIndex = _portEditViewModel.PortSettings.SliceIndex;

                    if (_portEditViewModel.PortSettings.AutoSwitchTXSlice != _originalPortSettings.AutoSwitchTXSlice)
                        port.AutoSwitchTXSlice = _portEditViewModel.PortSettings.AutoSwitchTXSlice;

                    // The PTT pin options are written to the current PortComm on every save,
                    // whether or not they changed.
                    port.PortComm.SerialUsePins = true;
                    port.PortComm.SerialUseRTS = _portEditViewModel.PortSettings.SerialUseRTS;
                    port.PortComm.SerialUseDTR = _portEditViewModel.PortSettings.SerialUseDTR;
                    port.PortComm.SerialPinActiveLow = _portEditViewModel.PortSettings.SerialPinActiveLow;
                    break;

                case "Winkeyer":
                    // No editable options
                    break;

                case "N1MMSpot":

                    // The lifetime is copied on every save rather than only when it changed.
                    port.LifetimeSeconds = _portEditViewModel.PortSettings.LifetimeSeconds;
                    break;

                case "Passthrough":

                    if (_portEditViewModel.PortSettings.PassthroughCableSerial != _originalPortSettings.PassthroughCableSerial)
                        port.PassthroughCableSerial = _portEditViewModel.PortSettings.PassthroughCableSerial;
                    break;
            }

            Exit();
        }

        /// <summary>
        /// Chooses the message from the edited comm type and, for serial ports, from the serial
        /// subtype. Any other serial subtype shows nothing. Besides AddPort, it is called from the
        /// Create methods below when they return null.
        /// </summary>
        private void ShowPortCreationError()
        {
            switch (_portEditViewModel.PortSettings.PortCommType)
            {
                case PortCommunicationType.Serial:
                    switch (_portEditViewModel.PortSettings.SerialPortType)
                    {
                        case SerialPortType.Existing:
                            MessageBox.Show("The Serial port did not open properly.  Double check the Serial Port settings.\nIs the port in use in another program?",
                                "Serial Port Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            break;

                        case SerialPortType.FlexVSP:
                            MessageBox.Show("The Virtual Serial Port (VSP) failed to create.\nDouble check the Serial Port settings.",
                                "Serial Port Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            break;
                    }
                    break;

                case PortCommunicationType.TCP:
                    MessageBox.Show("The TCP port open failed.  Double check the TCP Port number setting.\nIs the port in use in another program?",
                        "TCP Port Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;

                case PortCommunicationType.UDP:
                    MessageBox.Show("The UDP port open failed.  Double check the UDP Port number setting.\nIs the port in use in another program?",
                        "UDP Port Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }

        /// <summary>
        /// A FlexVSP pair is registered first, then opened on the server name with fixed settings:
        /// 9600 baud, 8 data bits, no parity, one stop bit and no handshake. An existing port uses
        /// every serial setting from the form. If neither subtype matches, or creation returns
        /// null, the result is null and the error is shown.
        /// </summary>
        private PortCommunication CreateSerialPortComm()
        {
            PortCommunication serial_port_comm = null;

            if (_portEditViewModel.PortSettings.SerialPortType == SerialPortType.FlexVSP)
            {
                string port_name = _portEditViewModel.PortSettings.ServerSerialPortName;
                string client_port_name = _portEditViewModel.PortSettings.ClientSerialPortName;

                _mainViewModel.AddVSPPair(port_name, client_port_name);
                serial_port_comm = _mainViewModel.CreateSerialPortComm(SerialPortType.FlexVSP, port_name, 9600, 8, Parity.None, StopBits.One, Handshake.None);
            }
            else if (_portEditViewModel.PortSettings.SerialPortType == SerialPortType.Existing)
            {
                serial_port_comm = _mainViewModel.CreateSerialPortComm(SerialPortType.Existing, _portEditViewModel.PortSettings.ExistingSerialPortName, 
                    _portEditViewModel.PortSettings.SerialPortBaudRate,
                    _portEditViewModel.PortSettings.SerialPortDataBits,
                    _portEditViewModel.PortSettings.SerialPortParity,
                    _portEditViewModel.PortSettings.SerialPortStopBits,
                    _portEditViewModel.PortSettings.SerialPortFlowControl);
            }

            if (serial_port_comm == null)
            {
                ShowPortCreationError();
            }

            return serial_port_comm;
        }

        /// <summary>
        /// Opens a TCP communication on the form's TCP port number; a null result shows the TCP
        /// error and is returned to EditPort.
        /// </summary>
        private PortCommunication CreateTCPPortComm()
        {
            PortCommunication tcp_port_comm = _mainViewModel.CreateTCPPortComm(_portEditViewModel.PortSettings.TCPPortNumber);

            if (tcp_port_comm == null)
            {
                ShowPortCreationError();
            }

            return tcp_port_comm;
        }

        /// <summary>
        /// Opens a UDP communication on the form's UDP port number; a null result shows the UDP
        /// error and is returned to EditPort.
        /// </summary>
        private PortCommunication CreateUDPPortComm()
        {
            PortCommunication udp_port_comm = _mainViewModel.CreateUDPPortComm(_portEditViewModel.PortSettings.UDPPortNumber);

            if (udp_port_comm == null)
            {
                ShowPortCreationError();
            }

            return udp_port_comm;
        }

        /// <summary>
        /// Returns a flag indicating whether the specified port should have a serial port connection created.
        /// This can happen when creating a new port that the user has selected Serial in the Port Edit window,
        /// or when editing an existing port that needs a new serial port connection created.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool ShouldCreateSerialPortComm(IPort port)
        {
            // Relies on _originalPortSettings being non-null, which holds only in edit mode, the
            // only mode that calls this. Example: an original existing COM port at 9600 baud,
            // edited to 19200, returns true at the baud check; changing only the name returns
            // false.
            if (port == null) return false;

            // No serial port communication is created, but the user selected to create a serial port connection
            if (port.PortComm == null && _portEditViewModel.PortSettings.PortCommType == PortCommunicationType.Serial) return true;

            // A TCP port was created before the user selected to edit the port and switch the port communications type to Serial
            if (_originalPortSettings.PortCommType == PortCommunicationType.TCP && _portEditViewModel.PortSettings.PortCommType == PortCommunicationType.Serial) return true;
            
            if (_originalPortSettings.PortCommType == PortCommunicationType.Serial)
            {
                if (_originalPortSettings.SerialPortType == SerialPortType.Existing)
                {
                    if (_portEditViewModel.PortSettings.SerialPortType == SerialPortType.FlexVSP) return true;
                    if (_portEditViewModel.PortSettings.ExistingSerialPortName != _originalPortSettings.ExistingSerialPortName) return true;
                    if (_portEditViewModel.PortSettings.SerialPortBaudRate != _originalPortSettings.SerialPortBaudRate) return true;
                    if (_portEditViewModel.PortSettings.SerialPortDataBits != _originalPortSettings.SerialPortDataBits) return true;
                    if (_portEditViewModel.PortSettings.SerialPortParity != _originalPortSettings.SerialPortParity) return true;
                    if (_portEditViewModel.PortSettings.SerialPortStopBits != _originalPortSettings.SerialPortStopBits) return true;
                    if (_portEditViewModel.PortSettings.SerialPortFlowControl != _originalPortSettings.SerialPortFlowControl) return true;
                }

                if (_originalPortSettings.SerialPortType == SerialPortType.FlexVSP)
                {
                    if (_portEditViewModel.PortSettings.SerialPortType == SerialPortType.Existing) return true;
                    if (_portEditViewModel.PortSettings.ServerSerialPortName != _originalPortSettings.ServerSerialPortName) return true;
                    if (_portEditViewModel.PortSettings.ClientSerialPortName != _originalPortSettings.ClientSerialPortName) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a flag indicating whether the specified port should have a TCP port connection created.
        /// This can happen when creating a new port that the user has selected TCP in the Port Edit window,
        /// or when editing an existing port that needs a new TCP port connection created.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private bool ShouldCreateTCPPortComm(IPort port)
        {
            if (port == null) return false;

            // No tcp port communication is created, but the user selected to create a tcp port connection
            if (port.PortComm == null && _portEditViewModel.PortSettings.PortCommType == PortCommunicationType.TCP) return true;

            // A serial port was created before the user selected to edit the port and switch the port communications type to TCP
            if (_originalPortSettings.PortCommType == PortCommunicationType.Serial && _portEditViewModel.PortSettings.PortCommType == PortCommunicationType.TCP) return true;

            // Example: a TCP port changed from 5002 to 5003 returns true. With the number and type
            // unchanged and a communication already present, it returns false.
            if (_originalPortSettings.PortCommType == PortCommunicationType.TCP && _portEditViewModel.PortSettings.TCPPortNumber != _originalPortSettings.TCPPortNumber) return true;

            return false;
        }

        private bool ShouldCreateUDPPortComm(IPort port)
        {
            // Returns true only when the port has no communication and UDP is selected, or when an
            // original UDP port's number has changed.
            if (port == null) return false;

            // No udp port communication is created, but the user selected to create a udp port connection
            if (port.PortComm == null && _portEditViewModel.PortSettings.PortCommType == PortCommunicationType.UDP) return true;

            if (_originalPortSettings.PortCommType == PortCommunicationType.UDP && _portEditViewModel.PortSettings.UDPPortNumber != _originalPortSettings.UDPPortNumber) return true;

            return false;
        }
        private void UDPPortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textbox = sender as TextBox;
            string input = textbox.Text;
            
            // An empty box is accepted as it is, with no message shown.
            if (String.IsNullOrEmpty(input))
                return;

            int number;

            // Example: "5000" is kept, while "80", "70000" or "abc" clear the box and show the
            // range message.
            if (!Int32.TryParse(input, out number) || number < MIN_UDP_PORT || number > MAX_UDP_PORT)
            {
                textbox.Text = "";
                MessageBox.Show("Ensure port number is within range: 1025-65535", "Port Invalid");
            }
        }

        #endregion // Button Events --------------------------------------------------------------------
    }
}
