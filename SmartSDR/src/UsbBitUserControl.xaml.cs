/*
 * Clears the PTT delay and TX delay text boxes when focus leaves them holding text that is not a
 * non-negative whole number. The two handlers do the same thing and differ only in which box
 * raises them.
 */
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR
{
    /// <summary>
    /// Interaction logic for UsbBitUserControl.xaml
    /// </summary>
    public partial class UsbBitUserControl : UserControl
    {
        public UsbBitUserControl()
        {
            InitializeComponent();
        }

        private void PttDelayVerifyInput_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string txt = textBox.Text;
            // An empty box is left as it is, so clearing a value is allowed.
            if (string.IsNullOrEmpty(txt)) { return; }
            int number;
            bool result = int.TryParse(txt, out number);
            // For example, "-5" parses but is negative and "12.5" fails integer parsing, so both
            // are cleared, while "0" and "250" are kept.
            if (!result || number < 0) { textBox.Text = ""; }
        }
        private void TxDelayVerifyInput_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            string txt = textBox.Text;
            if (string.IsNullOrEmpty(txt)) { return; }
            int number;
            bool result = int.TryParse(txt, out number);
            if (!result || number < 0) { textBox.Text = ""; }
        }
    }
}
