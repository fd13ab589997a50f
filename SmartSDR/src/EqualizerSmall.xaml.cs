/*
 * A user control showing one radio's equalizer, with two check boxes that pick receive or transmit
 * as a mutually exclusive pair. Init must run before any handler: it builds the view model that
 * becomes the data context and keeps the main view model, whose IgnoreMouseWheel flag is raised
 * while the pointer is over a slider.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using SmartSDR.ViewModels;

namespace SmartSDR
{
	/// <summary>
	/// Interaction logic for EqualizerSmall.xaml
	/// </summary>
	public partial class EqualizerSmall : UserControl
	{
		MainViewModel _mainViewModel;
		EqualizerViewModel _equalizerViewModel;

		public EqualizerSmall()
		{
			InitializeComponent();
		}

		internal void Init(Radio radio, MainViewModel mainViewModel)
		{
			Width = double.NaN;
			Height = double.NaN;

			_mainViewModel = mainViewModel;

			_equalizerViewModel = new EqualizerViewModel(radio);
			DataContext = _equalizerViewModel;
			chkboxRXEQ.IsChecked = _equalizerViewModel.EQ_select == EqualizerSelect.rx;
			chkboxTXEQ.IsChecked = _equalizerViewModel.EQ_select == EqualizerSelect.tx;
		}

		internal void RefreshEqualizer()
		{
			// Assigns the current selection to itself so the view model's setter runs again with
			// the same value.
			_equalizerViewModel.EQ_select = _equalizerViewModel.EQ_select;
		}

		#region event handlers

		/// <summary>
		/// One standard wheel notch (delta 120) moves the slider by one unit; integer division
		/// turns a partial delta such as 60 into 0.
		/// </summary>
		private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			(sender as Slider).Value += e.Delta / 120;
			// Marking the preview event handled stops the wheel from also reaching the bubbling
			// MouseWheel handlers of parent controls.
			e.Handled = true;
		}

		private void Slider_MouseEnter(object sender, MouseEventArgs e)
		{
			_mainViewModel.IgnoreMouseWheel = true;
		}

		private void Slider_MouseLeave(object sender, MouseEventArgs e)
		{
			_mainViewModel.IgnoreMouseWheel = false;
		}

		#endregion

		private void chkboxRXEQ_Click(object sender, RoutedEventArgs e)
		{
			// Setting both boxes explicitly keeps exactly one checked, even when the click would
			// otherwise uncheck the box already selected.
			chkboxTXEQ.IsChecked = false;
			chkboxRXEQ.IsChecked = true;
			_equalizerViewModel.EQ_select = EqualizerSelect.rx;
		}

		private void chkboxTXEQ_Click(object sender, RoutedEventArgs e)
		{
			chkboxRXEQ.IsChecked = false;
			chkboxTXEQ.IsChecked = true;
			_equalizerViewModel.EQ_select = EqualizerSelect.tx;
		}
	}
}
