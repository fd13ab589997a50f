/*
 * Forwards ALE configuration, callee and callee-group focus events from this control to commands
 * on the RadioViewModel found in the DataContext. The four command handlers do nothing unless the
 * DataContext is a RadioViewModel. The two selection handlers also need the selected item to have
 * the expected type, so a cleared selection sends no command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Flex.Smoothlake.FlexLib;

using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for ModemAleConfigurator.xaml
    /// </summary>
    public partial class ModemALEConfigurator : UserControl
    {
        public ModemALEConfigurator()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clicking the container clears keyboard focus, pulling it out of any input field inside.
        /// </summary>
        private void ALEConfiguratorContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
        }

        private void ALEConfig_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ALEConfigSelection.SelectedItem is not ALEConfiguration config || this.DataContext is not RadioViewModel viewModel) return;
            
            // Only the configuration's name is sent to the command, whereas the callee handler
            // below passes the whole callee object.
            viewModel.ALECompositeViewModel.ALEConfigChangeCommand.Execute(config.Name);
        }

        private void ALECallee_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ALECalleeSelection.SelectedItem is not ALECallee callee || this.DataContext is not RadioViewModel viewModel) return;

            viewModel.ALECompositeViewModel.ALECalleeChangeCommand.Execute(callee);
        }

        /// <summary>
        /// Gaining and losing focus are reported as two separate parameterless commands, so the
        /// view model sees the group field's focus as a pair of events.
        /// </summary>
        private void CalleesInGroup_GotFocus(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not RadioViewModel viewModel) return;

            viewModel.ALECompositeViewModel.CalleesInGroupGotFocusCommand.Execute(null);
        }

        private void CalleesInGroup_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not RadioViewModel viewModel) return;

            viewModel.ALECompositeViewModel.CalleesInGroupLostFocusCommand.Execute(null);
        }
    }
}
