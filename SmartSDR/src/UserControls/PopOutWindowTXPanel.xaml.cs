/*
 * Hosts a TXView in a separate window whose placement is restored from the application settings.
 * Key presses go first to the main view model's function-key handler, unless Control alone is
 * held. A close request is cancelled and the window is hidden. Before hiding, it unchecks the main
 * window's TX toggle, records the panel as closed, and saves its placement and the settings. A
 * left-button press anywhere drags the window, and maximizing is reverted.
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
    /// Interaction logic for PopOutWindowTXPanel.xaml
    /// </summary>
    public partial class PopOutWindowTXPanel : Window
    {
        /// <summary>
        /// Taken once when the window is created; the cast fails if the main window is of another
        /// type, and the Closing handler checks for null.
        /// </summary>
        private MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
        private MainViewModel _mainViewModel;

        public PopOutWindowTXPanel(TXView txView)
        {
            InitializeComponent();

            // Taken from the hosted view; the key handler calls it without a null check, so the
            // view must supply one.
            _mainViewModel = txView.MainViewModel;

            // Previewing the key lets function keys work even while a control inside the TX view
            // has focus.
            this.PreviewKeyDown += PopOutWindowTXPanel_PreviewKeyDown;

            this.LayoutRoot.Children.Add(txView);

            this.Closing += PopOutWindowTXPanel_Closing;
        }

        private void PopOutWindowTXPanel_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Keeps the main window's TX toggle in step with the window being hidden.
            if (_mainWindow != null) _mainWindow.chkShowTXWindow.IsChecked = false;
            Properties.Settings.Default.IsTXPanelOpen = false;
            Properties.Settings.Default.TXPanelPopoutWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();
            this.Visibility = Visibility.Collapsed;
            // Cancelling the close keeps the window and its view alive for reuse.
            e.Cancel = true;
        }

        private void PopOutWindowTXPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Control alone is skipped; a combination such as Ctrl+Alt still reaches
            // HandleFKey.
            if (Keyboard.Modifiers == ModifierKeys.Control) return;
            _mainViewModel.HandleFKey(e);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            WindowPlacement.SetPlacement(this, Properties.Settings.Default.TXPanelPopoutWindowPlacement);
        }

        /// <summary>
        /// Makes Window Draggable by Wider Overlay Layer
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        internal void AddTXView(TXView txView)
        {
            // The view must be detached from any other panel first, since a WPF element can have
            // only one parent.
            LayoutRoot.Children.Add(txView);
        }

        internal void RemoveTXView(TXView txView)
        {
            LayoutRoot.Children.Remove(txView);
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }        
    }
}
