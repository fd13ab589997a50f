/*
 * Code-behind for a DVK user control with three jobs. It keeps forbidden characters out of
 * recording names, whether typed or pasted, by checking DVKRecording.IsCharForbidden. It moves the
 * control between popped-out and docked through the main window and saves that choice in user
 * settings. It also stops the recordings grid from selecting a row when its item source is
 * replaced: TargetUpdated raises the shared _suppressAutoSelection flag and clears the selection,
 * SelectionChanged undoes any selection while the flag is up, and a dispatcher callback lowers it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using Flex.Smoothlake.FlexLib;
using SmartSDR.UserControls;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for DVKView.xaml
    /// </summary>
    public partial class DVKView : UserControl
    {
        private PopOutWindowDVK _popOutWindow;
        /// <summary>
        /// True only from an ItemsSource update until the dispatcher's Loaded-priority pass; while
        /// true, SelectionChanged clears every new selection.
        /// </summary>
        private bool _suppressAutoSelection;
        private MainWindow _mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;

        public DVKView()
        {
            InitializeComponent();
        }

        private void RecordingName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the whole composition if any one character is
            // forbidden, rather than keeping the acceptable ones.
            if (e.Text.Any(Flex.Smoothlake.FlexLib.DVKRecording.IsCharForbidden))
                e.Handled = true;
        }

        private void RecordingName_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Block if there's no string (i.e. user is trying to paste an image).
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            // Filter the pasted string to remove any chars forbidden for recording names.
            string origPasteString = (string) e.DataObject.GetData(typeof(string));
            string filteredPasteString = new string(origPasteString.Where(ch => !Flex.Smoothlake.FlexLib.DVKRecording.IsCharForbidden(ch)).ToArray());

            // Nothing to do if all the pasted chars were acceptable.
            if (filteredPasteString == origPasteString)
                return;

            // If nothing's left after the filtering, cancel the paste.
            if (String.IsNullOrEmpty(filteredPasteString))
            {
                e.CancelCommand();
                return;
            }

            // Replace the paste string with the filtered string.
            e.DataObject = new DataObject(filteredPasteString);
        }

        private void dvkViewPopoutButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only true pops out, so false or null docks the
            // control.
            if (dvkViewPopoutButton.IsChecked == true)
            {
                _mainWindow.PopoutDVK();
                Properties.Settings.Default.IsDVKPoppedOut = true;
            }
            else
            {
                _mainWindow.PopinDVK();
                Properties.Settings.Default.IsDVKPoppedOut = false;
            }

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Setting IsChecked in code raises no Click, so this updates the button without moving the
        /// view or saving settings.
        /// </summary>
        public void SetPopInButton(bool b)
        {
            dvkViewPopoutButton.IsChecked = b;
        }

        private void RecordingsDataGrid_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            // Other bound properties on the grid also raise TargetUpdated; only an item source
            // swap should reset the selection.
            if (e.Property != ItemsControl.ItemsSourceProperty)
            {
                return;
            }

            var dataGrid = (DataGrid)sender;

            _suppressAutoSelection = true;
            dataGrid.UnselectAll();
            dataGrid.SelectedItem = null;

            // Loaded priority runs after binding and layout, so selections made while rows
            // regenerate are still suppressed before the flag drops.
            dataGrid.Dispatcher.BeginInvoke(new Action(() =>
            {
                _suppressAutoSelection = false;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RecordingsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppressAutoSelection)
            {
                return;
            }

            e.Handled = true;

            var dataGrid = (DataGrid)sender;

            dataGrid.UnselectAll();
        }
    }
}
