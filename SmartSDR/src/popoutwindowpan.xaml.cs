/*
 * Hosts a panadapter view in its own window after it has been popped out, forwarding function keys
 * and mouse-wheel tuning to the main view model. Window placement is stored per panadapter in
 * application settings, keyed by the panadapter's stream ID. It is saved while closing and applied
 * when the native window is initialized. On close, the view is either left for the pop-in path to
 * reclaim or shut down here and its reference dropped. Custom title buttons minimize, maximize,
 * restore and close the window, and the maximize button's icon and tooltip follow the window
 * state.
 */
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.UserControls;
using SmartSDR.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSDR
{
    public partial class PopOutWindowPan : Window
    {
        // These are from this link, for the Webdings character codes to display in the "maximize" and "restore" buttons
        // http://office.microsoft.com/en-us/frontpage-help/displaying-webdings-wingdings-and-symbol-characters-HP010049219.aspx
        private const int WEBDINGS_MAXIMIZE_CHAR = 1;
        private const int WEBDINGS_RESTORE_CHAR = 2;

        /// <summary>
        /// The popped-out view. It is set to null once this window has shut it down on close, which
        /// the Closed handler checks first.
        /// </summary>
        private PanafallView _panadapterView;
        private MainViewModel _mainViewModel;
        

        public PopOutWindowPan(PanafallView pan_view, MainViewModel mainViewModel)
        {

            InitializeComponent();

            _panadapterView = pan_view;
            _mainViewModel = mainViewModel;
            // Preview (tunneling) handlers run on the window before any child control sees the
            // event, so wheel and key input anywhere in the pop-out reaches the main view model
            // first.
            PreviewMouseWheel += PopoutWindow_PreviewMouseWheel;
        

            PreviewKeyDown   += PopOutWindowPan_PreviewKeyDown;
            PreviewKeyUp     += PopOutWindowPan_PreviewKeyUp;

            // WPF allows an element only one parent, so the caller must have removed pan_view from
            // its previous container before this window is built.
            LayoutRoot.Children.Add(pan_view);

            SourceInitialized += PopOutWindowPan_SourceInitialized;
            Loaded   += PopOutWindowPan_Loaded;

            Closing += PopOutWindowPan_Closing;
            Closed  += PopOutWindowPan_Closed;

            // Sets the initial icon and tooltip, since StateChanged is raised only on later
            // changes.
            SetMaximizeRestoreButtonIconAndTooltip();
        }

        private void SetMaximizeRestoreButtonIconAndTooltip()
        {
            if (WindowState == WindowState.Maximized)
            {
                SetMaximizeButtonToRestoreIcon();
            }
            else
            {
                SetMaximizeButtonToMaximizeIcon();
            }
        }

        private void PopOutWindowPan_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // Placement is captured while closing, before Closed may shut the view down and clear
            // _panadapterView, which the save needs to find the stream ID.
            SaveWindowPlacement();

        }

        private void PopOutWindowPan_SourceInitialized(object sender, EventArgs e)
        {

            this.RestoreWindowPlacement();

        }

        private void PopOutWindowPan_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            if (_mainViewModel is null)
                return;

            // Returns only when Control alone is held. Ctrl+Shift gives Control|Shift, which is
            // not equal, so that key press is still forwarded.
            if (Keyboard.Modifiers == ModifierKeys.Control)
                return;

            _mainViewModel.HandleFKey(e);

        }

        private void PopOutWindowPan_PreviewKeyUp(object sender, KeyEventArgs e)
        {

            if (_mainViewModel is null)
                return;

            switch (e.Key)
            {

                default:
                    break;

            }

        }

        #region "Event Handlers"

        private void PopOutWindowPan_Closed(object sender, EventArgs e)
        {
            // This will occur when the program is shut down...
            if (_panadapterView is null) return;

            //  either we're popping back in, which will call close from that thread and then we'll be null,
            //  or we'll deconstruct here.
            if (!_panadapterView.IsPoppingIn)
            {
                _panadapterView.Close(true, true);
                _panadapterView = null;
            }
        }

        private void PopOutWindowPan_Loaded(object sender, RoutedEventArgs e)
        {
            if (_panadapterView is not null)
            {
                // Grid line text is refreshed once the view sits in a loaded window, and
                // unsubscribing keeps any later Loaded events from repeating it.
                _panadapterView.UpdateGridLinesText();
            }
            Loaded -= PopOutWindowPan_Loaded;
        }

        #endregion

        #region "Window Placement Methods"

        /// <summary>
        /// Stores the current placement in the settings slot for this panadapter's stream ID:
        /// 0x40000000 goes to Pan0, 0x40000003 to Pan3, and so on up to 0x40000007 and Pan7. Any
        /// other ID, or a missing view, view model or panadapter, stores nothing. The settings are
        /// only assigned here, not saved to disk.
        /// </summary>
        internal void SaveWindowPlacement()
        {
            if (_panadapterView != null && _panadapterView.PanViewModel != null && _panadapterView.PanViewModel.Panadapter != null)
            {
                switch (_panadapterView.PanViewModel.Panadapter.StreamID)
                {
                    case 0x40000000: SmartSDR.Properties.Settings.Default.Pan0PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000001: SmartSDR.Properties.Settings.Default.Pan1PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000002: SmartSDR.Properties.Settings.Default.Pan2PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000003: SmartSDR.Properties.Settings.Default.Pan3PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000004: SmartSDR.Properties.Settings.Default.Pan4PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000005: SmartSDR.Properties.Settings.Default.Pan5PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000006: SmartSDR.Properties.Settings.Default.Pan6PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                    case 0x40000007: SmartSDR.Properties.Settings.Default.Pan7PopoutWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(Window); break;
                }
            }
        }

        /// <summary>
        /// Reads the same per-stream-ID slot that SaveWindowPlacement writes. For an unmatched ID
        /// or a missing panadapter the string stays null and the window keeps its default
        /// placement.
        /// </summary>
        private void RestoreWindowPlacement()
        {
            string placementString = null;
            if (_panadapterView != null && _panadapterView.PanViewModel != null && _panadapterView.PanViewModel.Panadapter != null)
            {
                switch (_panadapterView.PanViewModel.Panadapter.StreamID)
                {
                    case 0x40000000: placementString = SmartSDR.Properties.Settings.Default.Pan0PopoutWindowPlacement; break;
                    case 0x40000001: placementString = SmartSDR.Properties.Settings.Default.Pan1PopoutWindowPlacement; break;
                    case 0x40000002: placementString = SmartSDR.Properties.Settings.Default.Pan2PopoutWindowPlacement; break;
                    case 0x40000003: placementString = SmartSDR.Properties.Settings.Default.Pan3PopoutWindowPlacement; break;
                    case 0x40000004: placementString = SmartSDR.Properties.Settings.Default.Pan4PopoutWindowPlacement; break;
                    case 0x40000005: placementString = SmartSDR.Properties.Settings.Default.Pan5PopoutWindowPlacement; break;
                    case 0x40000006: placementString = SmartSDR.Properties.Settings.Default.Pan6PopoutWindowPlacement; break;
                    case 0x40000007: placementString = SmartSDR.Properties.Settings.Default.Pan7PopoutWindowPlacement; break;
                }
            }

            if (placementString != null)
            {
                Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, placementString);
            }
        }

        #endregion

        #region "Off Freq Mouse Wheel Handling"
        /// <summary>
        /// A wheel turn over the pop-out tunes the active slice instead of scrolling child
        /// controls. With no active slice, a locked slice, or IgnoreMouseWheel set, the event is
        /// left unhandled and passes on normally.
        /// </summary>
        private void PopoutWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {

            if (null == _mainViewModel.ActiveSlice) return;
            if (_mainViewModel.ActiveSlice.Lock) return;

            if (_mainViewModel.IgnoreMouseWheel) return;

            _mainViewModel.HandleMouseWheelEvent(e.Delta);
            // Marking it handled stops the matching bubbling MouseWheel event from reaching
            // controls inside the panadapter view.
            e.Handled = true;

        }

        #endregion

        #region Overrides

        protected override void OnSourceInitialized(EventArgs e)
        {
            // base.OnSourceInitialized raises SourceInitialized, so RestoreWindowPlacement runs
            // first inside this call, and the switch below then applies the same stream-ID slot
            // again.
            base.OnSourceInitialized(e);

            PanafallViewModel pan_vm = _panadapterView.PanViewModel;
            if (pan_vm == null) return;

            Panadapter pan = pan_vm.Panadapter;
            if (pan == null) return;

            switch (pan.StreamID)
            {
                case 0x40000000: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan0PopoutWindowPlacement); break;
                case 0x40000001: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan1PopoutWindowPlacement); break;
                case 0x40000002: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan2PopoutWindowPlacement); break;
                case 0x40000003: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan3PopoutWindowPlacement); break;
                case 0x40000004: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan4PopoutWindowPlacement); break;
                case 0x40000005: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan5PopoutWindowPlacement); break;
                case 0x40000006: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan6PopoutWindowPlacement); break;
                case 0x40000007: Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(Window, SmartSDR.Properties.Settings.Default.Pan7PopoutWindowPlacement); break;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove requires the left button to be down, which holds here, and lets the user
            // move the window by dragging on any area that does not handle the press itself.
            DragMove();
        }

        /// <summary>
        /// Toggles between Maximized and Normal, and a minimized window goes to Maximized. The
        /// button's icon is not changed here.
        /// </summary>
        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void SetMaximizeButtonToRestoreIcon()
        {
            btnMaximize.Content = WEBDINGS_RESTORE_CHAR;
            btnMaximize.ToolTip = "Restore";
        }

        private void SetMaximizeButtonToMaximizeIcon()
        {
            btnMaximize.Content = WEBDINGS_MAXIMIZE_CHAR;
            btnMaximize.ToolTip = "Maximize";
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.Close();
        }

        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            // Derives the icon from the current WindowState, so it also tracks state changes not
            // made through btnMaximize_Click.
            SetMaximizeRestoreButtonIconAndTooltip();
        }
        #endregion
        

    }

}
