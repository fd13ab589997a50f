/*
 * Hosts a DSPControlPanel in a separate window with a custom title bar and close button. Its saved
 * placement is applied only when one exists, after which the height follows the content. Key
 * presses anywhere in the window go first to the main view model's function-key handler, unless
 * Control alone is held. Closing records the panel as closed, saves the placement and settings,
 * and hides the window instead of destroying it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.UiWpfFramework.Utils;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for PopOutWindowDSPPanel.xaml
    /// </summary>
    public partial class PopOutWindowDSPPanel : Window
    {
        /// <summary>
        /// Taken from the hosted panel in the constructor and used only to forward function keys.
        /// </summary>
        private MainViewModel _mainViewModel;
        private DSPControlPanel _dspPanel;

        public PopOutWindowDSPPanel(DSPControlPanel dspPanel)
        {
            InitializeComponent();

            _mainViewModel = dspPanel.MainViewModel;

            // PreviewKeyDown sees keys before the hosted controls do, so function keys still work
            // while a child control has focus.
            this.PreviewKeyDown += PopOutWindowDSPPanel_PreviewKeyDown;

            AddDSPPanel(dspPanel);

            this.Closing += PopOutWindowDSPPanel_Closing;
        }

        private void PopOutWindowDSPPanel_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Properties.Settings.Default.IsDSPPanelOpen = false;
            Properties.Settings.Default.DSPPanelPopoutWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();
            Visibility = Visibility.Collapsed;
            e.Cancel = true;
        }

        private void PopOutWindowDSPPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The comparison is exact: Ctrl alone is skipped, but Ctrl+Shift still goes to
            // HandleFKey.
            if (Keyboard.Modifiers == ModifierKeys.Control) return;
            _mainViewModel?.HandleFKey(e);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            string placement = Properties.Settings.Default.DSPPanelPopoutWindowPlacement;
            // An empty or missing setting leaves the default placement in place.
            if (!string.IsNullOrEmpty(placement))
            {
                WindowPlacement.SetPlacement(this, placement);
            }

            // Set after the placement is restored, so the restored height is replaced by the
            // content height while the width is kept.
            SizeToContent = SizeToContent.Height;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags only while the button is actually down.
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, which cancels the close and hides the window instead.
            Close();
        }

        internal void AddDSPPanel(DSPControlPanel dspPanel)
        {
            // Remembers the most recently added panel; RemoveDSPPanel does not clear it.
            _dspPanel = dspPanel;
            LayoutRoot.Children.Add(dspPanel);
        }

        internal void RemoveDSPPanel(DSPControlPanel dspPanel)
        {
            LayoutRoot.Children.Remove(dspPanel);
        }

        internal void SetTitle(string title)
        {
            txtTitle.Text = title;
        }
    }
}
