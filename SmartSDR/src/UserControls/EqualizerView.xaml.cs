/*
 * Hosts an equalizer editor bound to an EqualizerViewModel built from the given Radio. One
 * checkbox turns the equalizer on or off, and a pair of checkboxes chooses whether the receive or
 * transmit equalizer is edited.
 */
using System.Windows;
using System.Windows.Controls;
using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;

namespace SmartSDR.UserControls
{
    /// <summary>
	/// Interaction logic for EquilizerView.xaml
	/// </summary>
	public partial class EqualizerView : UserControl
    {
        private Radio _radio;
        private MainViewModel _mainViewModel;
        EqualizerViewModel _equalizerViewModel;


		public EqualizerView(MainViewModel mainViewModel, Radio radio)
		{
			InitializeComponent();

            // NaN width and height let the control size itself to its content.
            this.Width = double.NaN;
            this.Height = double.NaN;

            this._mainViewModel = mainViewModel;
            this._radio = radio;
            this._equalizerViewModel = new EqualizerViewModel(this._radio);
            this.DataContext = _equalizerViewModel;
            // Setting IsChecked in code raises no Click event, so this only marks the TX box and
            // leaves EQ_select at the view model's own value.
            this.chkboxTXEQ.IsChecked = true;

        }

        private void chkboxEQOn_Click(object sender, RoutedEventArgs e)
        {
            _equalizerViewModel.EQ_enabled = (((CheckBox)sender).IsChecked.Value);
        }

        private void chkboxRXEQ_Click(object sender, RoutedEventArgs e)
        {
            // The two boxes act as a mutually exclusive pair: the other box is cleared and the
            // clicked one is forced back on, since clicking an already checked box would otherwise
            // uncheck it.
            this.chkboxTXEQ.IsChecked = false;
            ((CheckBox)sender).IsChecked = true;
            _equalizerViewModel.EQ_select = EqualizerSelect.rx;
        }

        private void chkboxTXEQ_Click(object sender, RoutedEventArgs e)
        {
            this.chkboxRXEQ.IsChecked = false;
            ((CheckBox)sender).IsChecked = true;
            _equalizerViewModel.EQ_select = EqualizerSelect.tx;
        }
    }
}
