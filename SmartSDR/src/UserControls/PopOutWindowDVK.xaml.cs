/*
 * Hosts a DVKView in a separate window whose placement is restored from the application settings.
 * A close request is cancelled and the window is collapsed instead. Before collapsing, it unchecks
 * the main window's DVK box, records that the window is closed, stores its placement, and saves
 * the settings. A left-button press anywhere drags the window, and maximizing is reverted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.UiWpfFramework.Utils;
using SmartSDR.Views;


namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for PopOutWindowDVK.xaml
    /// </summary>
    public partial class PopOutWindowDVK : Window
    {
        /// <summary>
        /// Taken once when the window is created; the cast fails if the main window is of another
        /// type, and the Closing handler checks for null.
        /// </summary>
        private MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

        public PopOutWindowDVK(DVKView dvkView)
        {
            InitializeComponent();

            this.LayoutRoot.Children.Add(dvkView);

            this.Closing += PopOutWindowDVK_Closing;
        }

        private void PopOutWindowDVK_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Keeps the main window's DVK toggle in step with the hidden window.
            if (_mainWindow != null) _mainWindow.chkDVK.IsChecked = false;
            Properties.Settings.Default.IsDVKOpen = false;
            Properties.Settings.Default.DVKPopoutWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();
            this.Visibility = Visibility.Collapsed;
            // Hiding instead of closing keeps the window and its view available to be shown again.
            e.Cancel = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            WindowPlacement.SetPlacement(this, Properties.Settings.Default.DVKPopoutWindowPlacement);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        internal void AddVKView(DVKView dvkView)
        {
            // The view must not already belong to another panel, since a WPF element can have only
            // one parent.
            LayoutRoot.Children.Add(dvkView);
        }

        internal void RemoveDVKView(DVKView dvkView)
        {
            LayoutRoot.Children.Remove(dvkView);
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
