/*
 * Edit window for USB passthrough cable settings. It pushes the focused TextBox's text into its
 * binding source when the window deactivates, closes, or Enter is pressed. A TextBox Text binding
 * by default updates its source only on focus loss, so these points make sure typed edits are
 * written back.
 */
namespace SmartSDR.Cables
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public partial class UsbPassthroughCableEdit : Window
    {
        public UsbPassthroughCableEdit()
        {
            this.InitializeComponent();

            this.Deactivated += this.UsbPassthroughCableEdit_Deactivated;
            this.Closed += this.UsbPassthroughCableEdit_Closed;
        }

        private void UsbPassthroughCableEdit_Deactivated(object sender, EventArgs e)
        {
            this.UpdateTextBoxSource();
        }

        private void UsbPassthroughCableEdit_Closed(object sender, EventArgs e)
        {
            this.UpdateTextBoxSource();

            // The handlers are detached only after the final flush on close.
            this.Deactivated -= this.UsbPassthroughCableEdit_Deactivated;
            this.Closed -= this.UsbPassthroughCableEdit_Closed;
        }

        /// <summary>
        /// Does nothing when the focused element is not a TextBox.
        /// </summary>
        private void UpdateTextBoxSource()
        {
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void StackPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter is marked handled in the StackPanel's preview (tunnelling) pass, so child
                // controls never see it. The text is then flushed and keyboard focus is cleared.
                e.Handled = true;
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                Keyboard.ClearFocus();
            }
        }
    }
}
