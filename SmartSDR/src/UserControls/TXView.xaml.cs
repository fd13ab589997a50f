/*
 * Code-behind for the transmit panel. Assigning MainViewModel also makes it the DataContext, so
 * the XAML bindings resolve against it. The two ATU buttons forward their clicks to the radio's
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for TXView.xaml
    /// </summary>
    public partial class TXView : UserControl
    {
        private MainViewModel _mainViewModel;

        public TXView()
        {
            InitializeComponent();
        }

        /// <summary>
        ///  Gets/Sets the MainViewModel for this control
        /// </summary>
        public MainViewModel MainViewModel
        {
            get { return _mainViewModel; }
            set
            {
                _mainViewModel = value;
                DataContext = _mainViewModel;
            }
        }

        /// <summary>
        /// Through the null-conditional calls, both handlers do nothing while no main view model or
        /// no radio view model is set.
        /// </summary>
        private void btnATUTune_Click(object sender, RoutedEventArgs e) => _mainViewModel?.RadioViewModel?.ATUTuneStart();

        private void btnATUBypass_Click(object sender, RoutedEventArgs e) => _mainViewModel?.RadioViewModel?.ATUTuneBypass();
    }
}
