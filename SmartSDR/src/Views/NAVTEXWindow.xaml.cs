using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Utils;
using SmartSDR.ViewModels;
using System;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for NAVTEXWindow.xaml
    /// </summary>
    public partial class NAVTEXWindow : Window
    {
        #region Construction/Destruction
        public NAVTEXWindow(MainViewModel mvm)
        {
            InitializeComponent();

            // Navtex window's DataContext the same as the Main window's DataContext, same for all new popup windows
            DataContext = mvm;

            // install handler for closing
            Closing += NAVTEXWindow_Closing;

            // install handler for SourceInitialized
            SourceInitialized += NAVTEXWindow_SourceInitialized;
        }

        
        private void NAVTEXWindow_SourceInitialized(object sender, EventArgs e)
        {
            // restore previous window placement
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.NAVTEXWindowPlacement);
        }

        private void NAVTEXWindow_Closing(object sender, CancelEventArgs e)
        {
            // hide the window
            Visibility = Visibility.Hidden;

            // save window placement
            Properties.Settings.Default.NAVTEXWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();

            // dont actually close window
            e.Cancel = true;
        }
        #endregion

        /// <summary>
        /// Any earlier entry is discarded whenever the field gains focus, so editing always starts
        /// from empty.
        /// </summary>
        private void serialNumberEntry_GotFocus(object sender, RoutedEventArgs e)
        {
            serialNumberEntry.Text = string.Empty;
        }

        /// <summary>
        /// Backspace is never blocked. Every other key that is not a digit is blocked.
        /// </summary>
        private void serialNumberEntry_KeyDown(object sender, KeyEventArgs e)
        {
            //means only numbers and backspace can be used in the entry field, no letters, symbols, or other special keys
            //34 - 43 is the main digit numbers, 74 - 83 is the numpad digits.

            if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || (e.Key == Key.Back))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }

            // This runs after the digit check and overrides it, so once two characters are present
            // no further digit is accepted (for example, "12" rejects a third digit).
            if (serialNumberEntry.Text.Length > 1 && e.Key != Key.Back)
            {
                e.Handled = true;
            }
        }
    }
}
