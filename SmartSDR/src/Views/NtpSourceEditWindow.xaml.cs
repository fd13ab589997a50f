/*
 * Adds a new NTP source to a radio, or edits an existing one, through a dialog. With a source
 * given, the constructor fills in the fields and locks the name; with null, the fields stay blank
 * and OK creates a source. OK trims and validates the input. It then either requests a new source
 * after a duplicate-name check, or replaces the existing one only when a value changed. Radio
 * replies come back through callbacks that report rejections via ShowError, and the window closes
 * without waiting for them.
 */
using Flex.Smoothlake.FlexLib;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR.Views
{
    /// <summary>
    /// Interaction logic for NtpSourceEditWindow.xaml
    /// </summary>
    public partial class NtpSourceEditWindow : Window
    {
        private Radio _radio;
        /// <summary>
        /// Null means create mode and non-null means edit mode; this decides which branch
        /// btnOK_Click takes.
        /// </summary>
        private NtpSource _source;

        public NtpSourceEditWindow(Radio radio, NtpSource source)
        {
            InitializeComponent();

            _radio = radio;
            _source = source;
            if (_source != null)
            {
                Title = "Edit NTP Source";
                txtName.Text = _source.ID;
                // The name is the source's ID and stays fixed in edit mode, because the edit path
                // passes the existing source rather than the typed id.
                txtName.IsEnabled = false;
                txtAddress.Text = _source.Address;
                txtDescription.Text = _source.Description;
                chkPrefer.IsChecked = _source.Prefer;
                // Selects the item whose text equals the stored directive; if none matches, the
                // selection is left as the XAML set it.
                foreach (ComboBoxItem item in comboType.Items)
                {
                    if ((string)item.Content == _source.Directive)
                    {
                        comboType.SelectedItem = item;
                        break;
                    }
                }
            }
        }


        #region Validation
        // returns an error message if the input is invalid, null otherwise
        private string ValidateInput(string id, string address, string description)
        {
            // The checks run in order and the first failure wins, so an empty name is reported
            // before the address is looked at. Fields arrive trimmed, so a name of only spaces
            // counts as empty here.
            if (id == "") return "Please enter a name for the NTP source.";
            if (!NtpSource.IsValidID(id)) return
                "The name may contain only letters, digits and hyphens, and may not start or end with a hyphen.";
            if (address == "") return "Please enter the address of the NTP source.";
            if (!NtpSource.IsValidAddress(address)) return
                "The address may contain only letters, digits and . : - _ % characters.";
            if (!NtpSource.IsValidDescription(description)) return
                "The description may contain only letters, digits, spaces and . _ - characters (max 62).";
            return null;
        }
        #endregion

        private static void ShowError(string text)
        {
            // The message box is queued on the application dispatcher, so it shows on the UI
            // thread whatever thread the radio callback runs on.
            Application.Current.Dispatcher.BeginInvoke(() =>
                MessageBox.Show(text, "NTP Source", MessageBoxButton.OK, MessageBoxImage.Warning));
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (_radio == null) return;

            string id = txtName.Text.Trim();
            string address = txtAddress.Text.Trim();
            string directive = (string)((ComboBoxItem)comboType.SelectedItem).Content;
            string description = txtDescription.Text.Trim();
            bool prefer = chkPrefer.IsChecked.GetValueOrDefault();

            string error = ValidateInput(id, address, description);
            if (error != null)
            {
                MessageBox.Show(error, "Invalid NTP Source", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_source == null)
            {
                // The duplicate-name check applies only when creating; an edit keeps its own ID.
                if (_radio.FindNtpSourceById(id) != null)
                {
                    MessageBox.Show($"An NTP source named '{ id }' already exists.", "Invalid NTP Source", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _radio.RequestNtpSource(id, address, directive, description, prefer, (seq, resp_val, s) =>
                {
                    // Any nonzero response value is treated as a rejection, and it may arrive
                    // after the dialog has already closed.
                    if (resp_val != 0)
                        ShowError($"The radio rejected NTP source '{ id }'.");
                });
            }
            // only change the settings if one of the values differs
            // (otherwise the radio will not respond)
            else if (address != _source.Address || directive != _source.Directive
                || description != _source.Description || prefer != _source.Prefer)
            {
                bool accepted = _radio.ReplaceNtpSource(_source, address, directive, description, prefer, success =>
                {
                    if (!success)
                        ShowError($"The radio rejected the updated NTP source '{ id }'. The original settings were restored.");
                });
                // False means the replacement was not started, so the dialog stays open for the
                // user to retry.
                if (!accepted)
                {
                    MessageBox.Show("This NTP source is currently being updated. Please try again in a moment.",
                        "NTP Source", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            // Also reached when an edit changed nothing, which closes the dialog without sending
            // anything to the radio.
            Close();
        }
    }
}
