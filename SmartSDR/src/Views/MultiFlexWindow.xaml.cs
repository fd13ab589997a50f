using Flex.UiWpfFramework.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for MultiFlexWindow.xaml
    /// </summary>
    public partial class MultiFlexWindow : Window
    {
        /// <summary>
        /// Kept so the click handler can reach the radio and its GUI client list.
        /// </summary>
        private MainViewModel _mainViewModel;

        #region Construction/Destruction
        public MultiFlexWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            DataContext = mainViewModel;
            _mainViewModel = mainViewModel;

            // install handler for closing
            Closing += MultiFlexWindow_Closing;

            // install handler for SourceInitialized
            SourceInitialized += MultiFlexWindow_SourceInitialized;
        }

        /// <summary>
        /// SourceInitialized fires once the native window exists and before it is first shown, so
        /// the saved placement applies before anything is drawn.
        /// </summary>
        void MultiFlexWindow_SourceInitialized(object sender, EventArgs e)
        {
            // restore previous window placement
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.MultiFlexWindowPlacement);
        }

        /// <summary>
        /// Closing is always cancelled, so this instance survives and can be shown again with its
        /// state intact.
        /// </summary>
        void MultiFlexWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // hide the window
            Visibility = Visibility.Hidden;

            // save window placement
            Properties.Settings.Default.MultiFlexWindowPlacement = WindowPlacement.GetPlacement(this);
            // Settings are written to disk on every close, not only at application exit.
            Properties.Settings.Default.Save();

            // dont actually close window
            e.Cancel = true;
        }
        #endregion

        /// <summary>
        /// This only acts when the radio's flag already reads false after the click. With more than
        /// one GUI client listed, which includes this one, the flag is forced back to true.
        /// </summary>
        private void chkMultiFlexEnabled_Click(object sender, RoutedEventArgs e)
        {
            // if there are gui clients other than ourself unchecking this button
            // will have no effect!
            if (_mainViewModel.RadioViewModel.Radio.MultiFlexEnabled == false
                && _mainViewModel.RadioViewModel.GuiClients.SafeCount > 1)
            {
                MessageBox.Show("Unable to disable multiFLEX because another client is in use. Please disconnect the other client and try again.", "Unable to disable multiFLEX", MessageBoxButton.OK);

                // reset our setting to make the button consistent with the true state of multiflex
                _mainViewModel.RadioViewModel.Radio.MultiFlexEnabled = true;
            }
        }
    }
}
