using Flex.UiWpfFramework.Utils;
using SmartSDR.ViewModels;
using SmartSDR.Properties;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSDR.Views
{
    /// <summary>
    /// This class represents the log viewing window within the SmartSDR application.
    /// </summary>
    public partial class LoggingWindow : Window
    {
        #region Fields

        /// <summary>
        /// The main view model instance to handle the backend of the application.
        /// </summary>
        private MainViewModel _mainViewModel;

        /// <summary>
        /// The event arguments that detect when the log object has been focused on
        /// </summary>
        private RoutedEventArgs _gotFocusArgs;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingWindow"/> class.
        /// </summary>
        /// <param name="mainViewModel">The main view model instance for the application.</param>
        public LoggingWindow(MainViewModel mainViewModel)
        {
            // InitializeComponent must run first so the named XAML elements exist before the data
            // context and handlers are set.
            InitializeComponent();

            this._mainViewModel = mainViewModel;
            DataContext = this._mainViewModel;

            // Closing is cancelled in its handler, so this window is hidden and reused rather than
            // destroyed.
            Closing += LoggingWindow_Closing;
            // Placement is restored once the native window exists, before it is first shown.
            SourceInitialized += LoggingWindow_SourceInitialized;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// A method called when the logging window is closing.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void LoggingWindow_Closing(object sender, CancelEventArgs e)
        {
            // The window is collapsed before its placement is read, then the close is cancelled so
            // the same instance can be shown again.
            Visibility = Visibility.Collapsed;
            Settings.Default.LoggingWindowPlacement = WindowPlacement.GetPlacement(this);
            Settings.Default.Save();
            e.Cancel = true;
        }

        /// <summary>
        /// A listener that's called when the window's source is initialized; restores the saved placement.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void LoggingWindow_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, Settings.Default.LoggingWindowPlacement);
        }

        /// <summary>
        /// Detecting when the user has focused on the log in the list.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void DataGrid_GotFocus(object sender, RoutedEventArgs e)
        {
            // Only the latest focus event is kept, so mouse-up can see which cell was focused. It
            // stays null until the grid first gets focus, and mouse-up does nothing until then.
            _gotFocusArgs = e;
        }

        /// <summary>
        /// Clicking on a log item opens up the drop-down in the cell.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void dataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_gotFocusArgs == null)
            {
                return;
            }

            if ((sender as DataGrid) is not DataGrid dataGrid)
            {
                return;
            }

            // Only combo-box cells react, so clicks on other columns behave as usual.
            if (_gotFocusArgs.OriginalSource is DataGridCell cell && cell.Column is DataGridComboBoxColumn)
            {
                // A combo-box column shows a ComboBox only while the cell is in edit mode, so
                // editing must begin before the drop-down can be opened.
                dataGrid.BeginEdit();
                if (cell.Content is ComboBox combo)
                {
                    combo.IsDropDownOpen = true;
                }
            }
        }

        /// <summary>
        /// When the user has focused on the combo box, listens for the drop-down closing so the edit gets committed.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus is a routed event that also arrives from child elements. The handler is
            // only attached when the combo box itself takes focus.
            if (sender == e.OriginalSource)
            {
                (sender as ComboBox).DropDownClosed += ComboBox_DropDownClosed;
            }
        }

        /// <summary>
        /// Commits the new select item when the combo box has closed.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments</param>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (dataGrid == null)
            {
                return;
            }

            // Commits as soon as the drop-down closes, so the chosen value is applied without
            // leaving the cell.
            dataGrid.CommitEdit();
        }

        /// <summary>
        /// When the user loses focus on the combo box, remove the handler that handles when the box has been closed.
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">The event arguments.</param>
        private void ComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The same check as in ComboBox_GotFocus keeps detaching paired with attaching.
            if (sender == e.OriginalSource)
            {
                (sender as ComboBox).DropDownClosed -= ComboBox_DropDownClosed;
            }
        }

        #endregion Methods
    }
}
