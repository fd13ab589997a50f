/*
 * Shows network diagnostics bound to the main view model and keeps one reusable instance. The
 * saved screen placement is applied when the native window is initialized and stored again on
 * every close. A context menu built in code resets the statistics through the view model.
 */
using SmartSDR.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR
{

    public partial class NetworkDiagnosticWindow : Window
    {
        private MainViewModel _mainViewModel;

        public NetworkDiagnosticWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            Closing += NetworkDiagnosticWindow_Closing;
            SourceInitialized += NetworkDiagnosticWindow_SourceInitialized;

            _mainViewModel = mainViewModel;
            // XAML bindings in this window resolve against the shared main view model, not a
            // window-specific one.
            DataContext = _mainViewModel;

            ContextMenu contextMenu = new ContextMenu();
            {
                MenuItem mnuResetStatistics = new MenuItem();
                mnuResetStatistics.Name = "mnuResetStatistics";
                mnuResetStatistics.Header = "Reset Statistics";
                mnuResetStatistics.Click += mnuResetStatistics_Click;

                contextMenu.Items.Add(mnuResetStatistics);
            }
            ContextMenu = contextMenu;
        }

        #region Event Handlers

        private void NetworkDiagnosticWindow_SourceInitialized(object sender, EventArgs e)
        {
            // Runs at SourceInitialized, before the window is first rendered, so it opens at the
            // saved placement.
            Flex.UiWpfFramework.Utils.WindowPlacement.SetPlacement(this, Properties.Settings.Default.NetworkWindowPlacement);
        }

        #endregion

        #region Context Menu Event Handlers

        private void mnuResetStatistics_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.ResetNetworkStatistics();
        }

        #endregion

        #region Methods

        private void NetworkDiagnosticWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // Hiding and cancelling the close keeps this instance alive so it can be shown again,
            // and the placement is saved each time the user closes it.
            this.Visibility = Visibility.Hidden;

            Properties.Settings.Default.NetworkWindowPlacement = Flex.UiWpfFramework.Utils.WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();
            e.Cancel = true;

        }

        #endregion

    }
}
