/*
 * A DVK window bound to the main view model that restores its saved placement once its window
 * handle exists. Closing it only hides it, saves the placement and cancels the close, so the same
 * instance can be shown again. Typed recording names reject any input that contains a character
 * from DVKRecording.FORBIDDEN_NAME_CHARS.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Utils;
using SmartSDR.ViewModels;

namespace SmartSDR.Views
{
    public partial class DVKWindow : Window
    {
        public DVKWindow(MainViewModel mvm)
        {
            InitializeComponent();
            DataContext = mvm;

            Closing += DVK_Closing;
            SourceInitialized += DVK_SourceInitialized;
        }

        void DVK_SourceInitialized(object sender, EventArgs e)
        {
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.DVKWindowPlacement);
        }

        // When the close 'X' button is clicked, really just hide the window
        void DVK_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Visibility = Visibility.Hidden;

            Properties.Settings.Default.DVKWindowPlacement = WindowPlacement.GetPlacement(this);
            Properties.Settings.Default.Save();

            // Without the cancel the window would be closed for good, and showing this instance
            // again would throw.
            e.Cancel = true;
        }

        private void RecordingName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // As in the typed-name filter of the DVK view, one forbidden character rejects the
            // whole input.
            if (e.Text.Any(ch => Flex.Smoothlake.FlexLib.DVKRecording.FORBIDDEN_NAME_CHARS.Contains(ch)))
                e.Handled = true;
        }
    }
}
