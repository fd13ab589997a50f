using SmartSDR.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SmartSDR
{
	public partial class XVTRTabContent : UserControl
	{
        public XVTRTabContent()
		{
			// Required to initialize variables
			InitializeComponent();
        }

		private void btnDeleteXVTRTab_Click(object sender, RoutedEventArgs e)
		{
			// Only Yes and No are offered, so any answer other than No goes on to remove the band.
			if (System.Windows.MessageBox.Show("Are you sure you want to remove this Transverter band?", "Remove Transverter Band?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) { return; }

			var viewModel = DataContext as XvtrViewModel;
			if (viewModel == null) { return; }

			viewModel.Remove();
		}

		private void txtName_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Plus keys are swallowed in the name box. Enter does not bypass this check and also
			// commits the name.
			if (e.Key == Key.OemPlus || e.Key == Key.Add)
			{
				e.Handled = true;
			}

			if (e.Key == Key.Enter)
			{
				ValidateName();
			}
		}

		private void txtName_LostFocus(object sender, RoutedEventArgs e)
		{
			ValidateName();
		}

		private void ValidateName()
		{
			var viewModel = DataContext as XvtrViewModel;
			if (viewModel == null) { return; }

			// An empty name is not pushed to the view model; the box shows the current name again.
			if (txtName.Text == null || txtName.Text == "")
			{
				txtName.Text = viewModel.Name;
			}
			else
			{
				BindingExpression be = txtName.GetBindingExpression(TextBox.TextProperty);
				be.UpdateSource();
			}
		}

		private void DecimalTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			if (e.Key == Key.Enter)
			{
				ValidateDecimal(tb);
				return;
			}

			// Allows digits, editing and arrow keys, the decimal point and Tab. There is no minus
			// here, so negative values cannot be typed. Pasted text is not filtered, which is why
			// lost focus validates as well.
			if ((e.Key < Key.D0 || e.Key > Key.D9) && // blocks the top row numbers (0 to 9)
				(e.Key < Key.NumPad0 || e.Key > Key.NumPad9) && // blocks the numpad numbers (0 to 9)
				//these are the non-numbers keys that we want to allow, all others are invalid
				e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.Home && e.Key != Key.End && e.Key != Key.Left && e.Key != Key.Right &&
				e.Key != Key.Decimal && e.Key != Key.OemPeriod && e.Key != Key.Tab)
			{
				e.Handled = true;
			}
		}

		private void TextBoxDecimal_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			ValidateDecimal(tb);
		}

		/// <summary>
		/// Validate the text in the decimal number box when a user types something. If the entry is invalid, replace it with the previous entry.
		/// </summary>
		/// <param name="txtbox"></param>
		private void ValidateDecimal(TextBox txtbox)
		{
			double number;
			// Parsing uses the current culture, so the accepted decimal separator follows system
			// settings.
			bool result = double.TryParse(txtbox.Text, out number);
			if (!result)
			{
				var viewModel = DataContext as XvtrViewModel;
				if (viewModel == null) { return; }

				switch (txtbox.Name)
				{
					case "txtRFFreq":
						// Restores the view model value, for example 144 shown as "144.000";
						// LOError uses no decimals.
						txtbox.Text = viewModel.RFFreq.ToString("f3");
						break;

					case "txtIFFreq":
						txtbox.Text = viewModel.IFFreq.ToString("f3");
						break;

					case "txtLOError":
						txtbox.Text = viewModel.LOError.ToString("f0");
						break;

					case "txtRXGain":
						txtbox.Text = viewModel.RXGain.ToString("f2");
						break;
				}
			}
			else
			{
				BindingExpression be = txtbox.GetBindingExpression(TextBox.TextProperty);
				be.UpdateSource();
			}
		}

		private void DecimalTextBox2_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			// Unlike the first decimal handler there is no return after Enter. Enter is not on the
			// allowed list, so it also gets marked handled.
			if (e.Key == Key.Enter)
			{
				ValidateDecimal2(tb);
			}

			// Same filter as the first decimal box, plus the minus keys so negative values can be
			// typed.
			if ((e.Key < Key.D0 || e.Key > Key.D9) && // blocks the top row numbers (0 to 9)
				(e.Key < Key.NumPad0 || e.Key > Key.NumPad9) && // blocks the numpad numbers (0 to 9)
				//these are the non-numbers keys that we want to allow, all others are invalid
				e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.Home && e.Key != Key.End && e.Key != Key.Left && e.Key != Key.Right &&
				e.Key != Key.Decimal && e.Key != Key.OemMinus && e.Key != Key.Subtract && e.Key != Key.OemPeriod && e.Key != Key.Tab)
			{
				e.Handled = true;
			}
		}

		private void TextBoxDecimal2_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			ValidateDecimal2(tb);
		}

		/// <summary>
		/// Validate the text in the decimal number box when a user types something. If the entry is invalid, replace it with the previous entry.
		/// This version allows for 1 digit after the decimal.
		/// </summary>
		/// <param name="txtbox"></param>
		private void ValidateDecimal2(TextBox txtbox)
		{
			double number;
			bool result = double.TryParse(txtbox.Text, out number);
			if (!result)
			{
				var viewModel = DataContext as XvtrViewModel;
				if (viewModel == null) { return; }

				switch (txtbox.Name)
				{
					case "txtMaxPower":
						txtbox.Text = viewModel.MaxPower.ToString("f1");
						break;

					// txtRXGain is also in ValidateDecimal, with two decimals; the handler wired
					// to the box sets the format, "f1" here, for example 3.5.
					case "txtRXGain":
						txtbox.Text = viewModel.RXGain.ToString("f1");
						break;
				}
			}
			else
			{
				BindingExpression be = txtbox.GetBindingExpression(TextBox.TextProperty);
				be.UpdateSource();
			}
		}

		private void IntegerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			if (e.Key == Key.Enter)
			{
				ValidateInteger(tb);
			}

			// The decimal point keys are still allowed here, but int.TryParse rejects text like
			// "1.5" when it is validated.
			if ((e.Key < Key.D0 || e.Key > Key.D9) && // blocks the top row numbers (0 to 9)
				(e.Key < Key.NumPad0 || e.Key > Key.NumPad9) && // blocks the numpad numbers (0 to 9)
				//these are the non-numbers keys that we want to allow, all others are invalid
				e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.Home && e.Key != Key.End && e.Key != Key.Left && e.Key != Key.Right &&
				e.Key != Key.Decimal && e.Key != Key.OemMinus && e.Key != Key.Subtract && e.Key != Key.OemPeriod && e.Key != Key.Tab)
			{
				e.Handled = true;
			}
		}

		private void TextBoxInteger_LostFocus(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			ValidateInteger(tb);
		}

		/// <summary>
		/// Validate the text in the integer number box when a user types something. If the entry is invalid, replace it with the previous entry.
		/// </summary>
		/// <param name="txtbox"></param>
		private void ValidateInteger(TextBox txtbox)
		{
			int number;
			bool result = int.TryParse(txtbox.Text, out number);
			// Only txtLOError is restored on failure; other boxes routed here keep their text.
			if (!result)
			{
				var viewModel = DataContext as XvtrViewModel;
				if (viewModel == null) { return; }

				switch (txtbox.Name)
				{
					case "txtLOError":
						txtbox.Text = viewModel.LOError.ToString();
						break;
				}
			}
			else
			{
				BindingExpression be = txtbox.GetBindingExpression(TextBox.TextProperty);
				be.UpdateSource();
			}
		}

		private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) { return; }

			// Selecting all on focus makes typing replace the whole value.
			tb.SelectAll();
		}
	}
}
