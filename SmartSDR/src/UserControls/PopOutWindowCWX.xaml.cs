/*
 * Hosts a CWXView in a separate window whose placement is restored from the application settings
 * when its handle is created. A close request is cancelled and the window is collapsed instead.
 * Before collapsing, it unchecks the main window's CWX box, records that the window is closed,
 * stores its placement, and saves the settings. A left-button press anywhere drags the window, and
 * maximizing is reverted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.UiWpfFramework.Utils;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for PopOutWindowCWX.xaml
    /// </summary>
    public partial class PopOutWindowCWX : Window
    {
        /// <summary>
        /// Taken once when the window is created; the cast fails if the main window is of another
        /// type, and the Closing handler checks for null.
        /// </summary>
        private MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

        public PopOutWindowCWX(CWXView cwxView)
        {
            InitializeComponent();

            this.LayoutRoot.Children.Add(cwxView);

            this.Closing += PopOutWindowCWX_Closing;
        }

        private void PopOutWindowCWX_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {            
            // Keeps the main window's toggle in step with the window being hidden.
            if (_mainWindow != null) _mainWindow.chkCWX.IsChecked = false;
            Properties.Settings.Default.IsCWXOpen = false;
            Properties.Settings.Default.CWXPopoutWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();
            this.Visibility = Visibility.Collapsed;
            // The window is hidden rather than destroyed, so it can be reshown with its view still
            // attached.
            e.Cancel = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            WindowPlacement.SetPlacement(this, Properties.Settings.Default.CWXPopoutWindowPlacement);
        } 

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        internal void AddCWXView(CWXView cwxView)
        {
            // The view must first be removed from any other panel, since a WPF element can have
            // only one parent.
            LayoutRoot.Children.Add(cwxView);
        }

        internal void RemoveCWXView(CWXView cwxView)
        {
            LayoutRoot.Children.Remove(cwxView);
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
