/*
 * Binds the radio setup window to MainViewModel and turns its buttons into calls on the radio view
 * model or into modal editors owned by this window. Per-row buttons find their item through the
 * clicked element's DataContext, and the NTP edit button uses the list's selection. Closing hides
 * the window instead of ending it, so the same instance can be shown again with its bindings
 * intact. Each handler does nothing while RadioViewModel or its radio is null.
 */
using System.ComponentModel;
using System.Windows;
using Flex.Smoothlake.FlexLib;
using SmartSDR.Cables;
using SmartSDR.UserControls;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for RadioSetupWindow.xaml: the radio's transverters, USB cables, filter presets and NTP sources
    /// </summary>
    public partial class RadioSetupWindow : Window
    {
        private readonly MainViewModel _mainViewModel;

        public RadioSetupWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            _mainViewModel = mainViewModel;
            DataContext = _mainViewModel;

            Closing += RadioSetupWindow_Closing;
        }

        private void RadioSetupWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps this object alive, so the window can only be hidden this
            // way.
            Visibility = Visibility.Hidden;
            e.Cancel = true;
        }

        private void btnAddXvtr_Click(object sender, RoutedEventArgs e)
        {
            _mainViewModel.RadioViewModel?.AddXvtr();
        }

        private void btnPassthroughCableEdit_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the cable row that its template shows, so the dialog
            // edits that same object.
            new UsbPassthroughCableEdit { DataContext = ((FrameworkElement)sender).DataContext, Owner = this }.ShowDialog();
        }

        // The preset is edited in its own window and goes back to its row; Save sends the rows to the radio
        private void btnEditFilterPreset_Click(object sender, RoutedEventArgs e)
        {
            // The cast expects the button to sit inside a filter preset row, and any other
            // DataContext throws.
            var row = (FilterPresetRowViewModel)((FrameworkElement)sender).DataContext;
            FilterPresetMenuViewModel menu = _mainViewModel.RadioViewModel?.FilterPresetMenuViewModel;
            if (menu == null) return;

            // A missing CW pitch is passed as 0.
            var editor = new FilterPresetEditor(new Filter(row.Name, row.LowValue, row.HighValue), menu.SelectedModeGroup,
                row.CWPitch ?? 0, row.RTTYMark, row.RTTYShift) { Owner = this };
            // Cancel or closing the editor leaves the row unchanged. Only the name, low and high
            // are copied back.
            if (editor.ShowDialog() != true) return;

            row.Name = editor.ViewModel.Name;
            row.Low = editor.ViewModel.Low;
            row.High = editor.ViewModel.High;
        }

        private void btnAddNtpSource_Click(object sender, RoutedEventArgs e)
        {
            Radio radio = _mainViewModel.RadioViewModel?.Radio;
            if (radio == null) return;

            // A null source opens the editor to add a new entry.
            new NtpSourceEditWindow(radio, null) { Owner = this }.ShowDialog();
        }

        private void btnEditNtpSource_Click(object sender, RoutedEventArgs e)
        {
            Radio radio = _mainViewModel.RadioViewModel?.Radio;
            // If nothing is selected, or the selection is not an NtpSource, no editor opens.
            if (radio == null || !(listNtpSources.SelectedItem is NtpSource source)) return;

            new NtpSourceEditWindow(radio, source) { Owner = this }.ShowDialog();
        }
    }
}
