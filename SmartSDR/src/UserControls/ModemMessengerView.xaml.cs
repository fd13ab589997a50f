/*
 * Links a messenger panel to a RapidMViewModel: typed text and the chosen send mode are pushed to
 * the view model, and Enter can trigger its send command. The send mode travels both ways. Setting
 * MessengerSendSelection checks the matching one of four toggle controls, and
 * MessengerSelection_Changed reads those controls back in a fixed order and writes the result to
 * the view model's MessengerSelection. The handlers that reach the view model skip their work when
 * the DataContext is not a RapidMViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for ModemMessengerView.xaml
    /// </summary>
    public partial class ModemMessengerView : UserControl
    {
        public static readonly DependencyProperty MessengerSendSelectionProperty =
            DependencyProperty.Register(
                "MessengerSendSelection",
                typeof(MessengerSelection),
                typeof(ModemMessengerView),
                new FrameworkPropertyMetadata(MessengerSelection.None, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnMessengerSendSelectionChanged))
            );

        public MessengerSelection MessengerSendSelection
        {
            get { return (MessengerSelection)GetValue(MessengerSendSelectionProperty); }
            set { SetValue(MessengerSendSelectionProperty, value); }
        }

        /// <summary>
        /// Sets each of the four toggles to whether it matches the new value, so None unchecks all
        /// of them and PSK, for example, leaves only PSKSelection checked.
        /// </summary>
        private static void OnMessengerSendSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ModemMessengerView view) return;

            view.PSKSelection.IsChecked = view.MessengerSendSelection == MessengerSelection.PSK;          
            view.MS110Selection.IsChecked = view.MessengerSendSelection == MessengerSelection.MS110;
            view.PersistentLinkSelection.IsChecked = view.MessengerSendSelection == MessengerSelection.ALEPersistent;
            view.OneTimeLinkSelection.IsChecked = view.MessengerSendSelection == MessengerSelection.ALEOneTime;
        }

        public ModemMessengerView()
        {
            InitializeComponent();
        }

        private void ModemMessengerClearHistory_Click(object sender, RoutedEventArgs e)
        {
            this.MessageHistory.Text = string.Empty;
        }

        private void MessageToSend_KeyDown(object sender, KeyEventArgs e)
        {
            if (this.DataContext is not RapidMViewModel viewModel) return;

            // The text is copied on every key press, before the Enter check, so the view model is
            // updated even when nothing is sent.
            viewModel.MessengerMessage = this.MessageToSend.Text;

            if (e.Key != Key.Enter) return;

            // Sending needs the send-on-Enter box to be explicitly checked, with an indeterminate
            // null counted as off, and the command must allow execution.
            if (this.SendMessageOnEnter.IsChecked.HasValue && 
                this.SendMessageOnEnter.IsChecked.Value &&
                viewModel.SendMessageMessengerCommand.CanExecute(null))
            {
                viewModel.SendMessageMessengerCommand.Execute(null);
            }
        }

        private void MessengerContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
        }

        private void MessengerSelection_Changed(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not RapidMViewModel viewModel) return;

            viewModel.MessengerSelection = NewSelectionFromView();
        }

        /// <summary>
        /// Checks the toggles in a fixed priority, so if several are checked the first match wins;
        /// a null IsChecked counts as unchecked, and nothing checked gives None.
        /// </summary>
        private MessengerSelection NewSelectionFromView()
        {
            if (PSKSelection.IsChecked.GetValueOrDefault()) return MessengerSelection.PSK;
            if (MS110Selection.IsChecked.GetValueOrDefault()) return MessengerSelection.MS110;
            if (OneTimeLinkSelection.IsChecked.GetValueOrDefault()) return MessengerSelection.ALEOneTime;
            if (PersistentLinkSelection.IsChecked.GetValueOrDefault()) return MessengerSelection.ALEPersistent;

            return MessengerSelection.None;
        }
    }
}
