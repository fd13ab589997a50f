/*
 * A single message line for the CWX panel. In live mode, each typed character goes straight to the
 * view model through AddString, and Backspace goes through RemoveLastCharacter. Otherwise the
 * whole text becomes Message only when the line is committed. Committing also stamps the line with
 * the UTC time and the TX frequency, then freezes the text box. A static reference to the newest
 * line lets SendAMU and RefocusOnLatestAMU reach it without holding the control.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using SmartSDR.ViewModels;

namespace SmartSDR
{
    /// <summary>
    /// One CWX message line: typed text is sent when Enter is pressed, or character by character in live mode
    /// </summary>
    public partial class AMU : UserControl
    {
        /// <summary>
        /// Points at the most recently constructed line. Close clears it only if the closing line
        /// is still the newest, so closing an older line leaves it alone.
        /// </summary>
        private static AMU _latest;
        private readonly CWXViewModel _cwxViewModel;

        public AMUViewModel AMUViewModel { get; }

        public AMU(CWXViewModel cwxViewModel)
        {
            InitializeComponent();

            _cwxViewModel = cwxViewModel;
            AMUViewModel = new AMUViewModel("") { CWXViewModel = cwxViewModel };
            DataContext = AMUViewModel;
            _latest = this;
        }

        public void FocusMessage()
        {
            txtMessage.Focus();
        }

        public void Close()
        {
            AMUViewModel.Closing = true;
            if (_latest == this)
                _latest = null;
        }

        /// <summary>
        /// Gives the keyboard back to the newest message line
        /// </summary>
        public static void RefocusOnLatestAMU()
        {
            AMU amu = _latest;
            // The field is copied into a local first, so a Close running between the null check
            // and the call cannot leave a null target. BeginInvoke queues the focus onto the
            // control's own dispatcher.
            amu?.Dispatcher.BeginInvoke(new Action(amu.FocusMessage));
        }

        /// <summary>
        /// Sends the newest message line
        /// </summary>
        public static void SendAMU()
        {
            AMU amu = _latest;
            amu?.Dispatcher.BeginInvoke(new Action(amu.Commit));
        }

        private void Commit()
        {
            // A line commits at most once, and an empty line is never committed.
            if (AMUViewModel.Committed || string.IsNullOrEmpty(txtMessage.Text))
                return;

            // In live mode the characters were already sent as they were typed, so Message is left
            // unset here.
            if (!_cwxViewModel.Live)
                AMUViewModel.Message = txtMessage.Text;

            AMUViewModel.Time = DateTime.UtcNow.ToString("HH:mm:ss");
            AMUViewModel.Freq = _cwxViewModel.getTXFrequency();
            txtMessage.IsReadOnly = true;
            AMUViewModel.Committed = true;
        }

        private void txtMessage_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_cwxViewModel.Live && !AMUViewModel.Committed)
                AMUViewModel.AddString(e.Text);
        }

        private void txtMessage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    Commit();
                    e.Handled = true;
                    break;
                case Key.Back:
                    // If RemoveLastCharacter returns false, the key is swallowed, so the box keeps
                    // the character that was not taken back from what was sent.
                    if (_cwxViewModel.Live && !AMUViewModel.Committed && !AMUViewModel.RemoveLastCharacter())
                        e.Handled = true;
                    break;
            }
        }
    }
}
