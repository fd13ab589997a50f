/*
 * Yes/no dialog whose buttons both record the checkbox state in DontShowAgain, then end the dialog
 * by setting DialogResult to true for yes or false for no.
 */
using System.Windows;

namespace SmartSDR
{
    public partial class CustomMessageBox : Window
    {
        public bool DontShowAgain { get; private set; }

        public CustomMessageBox()
        {
            InitializeComponent();
        }

        private void yes_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox state counts as unchecked.
            DontShowAgain = DontShowAgainCheckBox.IsChecked ?? false;
            DialogResult = true;
        }

        private void no_Click(object sender, RoutedEventArgs e)
        {
            DontShowAgain = DontShowAgainCheckBox.IsChecked ?? false;
            DialogResult = false;
        }
    }
}
