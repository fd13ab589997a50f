/*
 * Modal editor for one filter preset. It wraps the Filter in a FilterPresetRowViewModel, seeds it
 * with the mode group, the CW pitch and the optional RTTY mark and shift, and closes with a true
 * result only when the view model validates.
 */
using System.Windows;
using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    public partial class FilterPresetEditor : Window
    {
        public FilterPresetRowViewModel ViewModel { get; }

        public FilterPresetEditor(Filter filter, FilterPresetModeGroup modeGroup, int cwPitch, int? rttyMark, int? rttyShift)
        {
            InitializeComponent();

            ViewModel = new FilterPresetRowViewModel(filter);
            ViewModel.ModeGroup = modeGroup;
            ViewModel.CWPitch = cwPitch;
            ViewModel.RTTYMark = rttyMark;
            ViewModel.RTTYShift = rttyShift;

            this.DataContext = ViewModel;
        }

        private void filterPresetOk_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input shows the view model's error text and keeps the window open for
            // correction.
            if (!ViewModel.IsValid)
            {
                MessageBox.Show(ViewModel.ValidationErrors, "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller, which then reads the edited ViewModel.
            DialogResult = true;
        }
    }
}
