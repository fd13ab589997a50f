using Flex.UiWpfFramework.Utils;
using SmartSDR.ViewModels;
using SmartSDR.Properties;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR.Views
{
    /// <summary>
    /// A class that represents the modem manager window within the SmartSDR application.
    /// </summary>
    public partial class ModemManagerWindow : Window
    {
        #region Fields

        private MainViewModel _mvm;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ModemManagerWindow"/> class.
        /// </summary>
        /// <param name="mainViewModel">The main view model that handles the backend for the application.</param>
        public ModemManagerWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            // The window and both modem views get the same view model, so both views bind to the
            // same data.
            DataContext = mainViewModel;
            PrimaryModemView.DataContext = mainViewModel;
            SecondaryModemView.DataContext = mainViewModel;
            _mvm = mainViewModel;

            // Closing is cancelled in its handler, so this window is hidden and reused rather than
            // destroyed.
            Closing += ModemManager_Closing;
            // Placement is restored once the native window exists, before it is first shown.
            SourceInitialized += ModemManager_SourceInitialized;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// A listener that's called when the window's source is initialized; restores the saved placement.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void ModemManager_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, Settings.Default.ModemManagerWindowPlacement);
        }

        /// <summary>
        /// A method called when the modem manager window is closing.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void ModemManager_Closing(object sender, CancelEventArgs e)
        {
            // The window is collapsed before its placement is read and saved, then the close is
            // cancelled so the same instance can be shown again.
            Visibility = Visibility.Collapsed;
            Settings.Default.ModemManagerWindowPlacement = WindowPlacement.GetPlacement(this);
            Settings.Default.Save();
            e.Cancel = true;
        }

        /// <summary>
        /// A method called when the "Zeroize" button has been pressed. This zeroizes the modem.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void Zeroize_Click(object sender, RoutedEventArgs e)
        {
            // Each view model in the chain may be null. The click is then ignored instead of
            // throwing.
            if (_mvm == null || _mvm.RadioViewModel == null || _mvm.RadioViewModel.RapidMViewModel == null)
            {
                return;
            }

            _mvm.RadioViewModel.RapidMViewModel.Zeroize();
        }

        #endregion Methods
    }
}
