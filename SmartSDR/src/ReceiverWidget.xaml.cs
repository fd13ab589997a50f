/*
 * Code-behind for a receiver control panel that edits whichever slice the MainViewModel reports as
 * active. When the DataContext becomes a MainViewModel, the control listens for ActiveSlice
 * changes. It hands each new slice to ActiveFilterWidget as its DataContext and listens to that
 * slice for DemodMode and RepeaterOffsetDirection changes, switching between FMState and
 * DefaultState and syncing three offset-direction check boxes. Text boxes filter keystrokes in
 * PreviewKeyDown and commit on Return, while buttons, check boxes and mouse wheels step RIT, XIT,
 * pan, tune step and filter presets. Dragging on the filter widget moves a filter edge or the
 * whole passband, with the mouse handlers sharing the drag fields below.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Flex.UiWpfFramework.Utils;
using Flex.Util;
using SmartSDR.Utils;
using SmartSDR.Utils.Wpf;
using SmartSDR.ViewModels;

using FlexLib = Flex.Smoothlake.FlexLib;

namespace SmartSDR
{
	public partial class ReceiverWidget : UserControl
	{
		#region Private Fields

		/// <summary>
		/// MainViewModel instance
		/// </summary>
		private MainViewModel _mainViewModel;

		/// <summary>
		/// Chosen on left button down from the press position and cleared to None on button up;
		/// FilterWidget_MouseMove only changes the filter while it is not None.
		/// </summary>
		private DragMode _dragMode;

		/// <summary>
		/// Last pointer position seen by the filter widget handlers, relative to
		/// ActiveFilterWidget. It is rewritten after every move, so each drag delta covers one
		/// mouse event, not the whole distance from the press point.
		/// </summary>
		private double _mouseX = double.NaN;
		private double _mouseY = double.NaN;
		/// <summary>
		/// Set on button down to the press X and to the filter value picked by the press zone (low
		/// cut, width or high cut), and reset to NaN on button up.
		/// </summary>
		private double _filtXBasis = double.NaN;
		private double _filtCutBasis = double.NaN;

		/// <summary>
		/// Which part of the filter a left-button drag edits; the zone is picked from the press X
		/// (below 35, below 86, otherwise).
		/// </summary>
		private enum DragMode
		{
			None,
			TuneSlice,
			AdjustFilterHighCut,
			AdjustFilterLowCut,
			AdjustFilterMid
		}

		#endregion

		#region Constructor

		/// <summary>Initializes a new instance of the ReceiverWidget class.</summary>
		public ReceiverWidget()
		{
			this.InitializeComponent();

			// The filter widget's mouse events drive the drag logic in the FilterWidget_*
			// handlers.
			this.ActiveFilterWidget.MouseLeftButtonDown += FilterWidget_MouseLeftButtonDown;
			this.ActiveFilterWidget.MouseLeftButtonUp += FilterWidget_MouseLeftButtonUp;
			this.ActiveFilterWidget.MouseMove += FilterWidget_MouseMove;
			this.ActiveFilterWidget.MouseLeave += FilterWidget_MouseLeave;

			// At design time no MainViewModel is attached, so the view-model wiring is skipped.
			if (!VisualStudio.IsDesignTime)
			{
				this.DataContextChanged += ReceiverWidget_DataContextChanged;
			}

			this.txtboxTuneStep.PreviewKeyDown += txtboxTuneStep_PreviewKeyDown;
		}

		#endregion

		private void ReceiverWidget_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Detach from the previous view model first so a DataContext swap never leaves two
			// subscriptions calling into this control.
			if (_mainViewModel != null)
			{
				_mainViewModel.PropertyChanged -= _mainViewModel_PropertyChanged;
			}

			// Any DataContext other than a MainViewModel leaves _mainViewModel null and the
			// control unsubscribed.
			_mainViewModel = this.DataContext as SmartSDR.ViewModels.MainViewModel;

			if (_mainViewModel == null) return;

			_mainViewModel.PropertyChanged += _mainViewModel_PropertyChanged;

			// init value of radio buttons
			UpdateFMTXOffsetDirection();
		}

		private void UpdateFMTXOffsetDirection()
		{
			// Syncs the offset-direction check boxes from the active slice; does nothing when no
			// slice is active.
			SliceViewModel slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			updatechkFMTXOffsetDir(slice.RepeaterOffsetDirection);
		}

		private void txtboxTuneStep_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			if (e.Key == Key.Return)
			{
				e.Handled = true;

				// A trailing K of up to four characters means thousands: "5K" becomes "5000" and
				// "250K" becomes "250000". "1.5K" becomes "1.5000", which fails the int parse and
				// restores the slice's current step text.
				string input = txtboxTuneStep.Text.ToUpper();

				if (input.EndsWith("K") && input.Length <= 4) input = input.Replace("K", "000");
				if (!int.TryParse(input, out int value))
				{
					txtboxTuneStep.Text = slice.TuneStepStr;
				}
				else
				{
					slice.TuneStep = value;
				}

				Keyboard.ClearFocus();

				e.Handled = true;
				return;
			}

			// Only editing, navigation, digit and K keys reach the text box; everything else is
			// swallowed below.
			if (e.Key == Key.Delete ||
				e.Key == Key.Back ||
				e.Key == Key.Home ||
				e.Key == Key.End ||
				e.Key == Key.Left ||
				e.Key == Key.Right ||
				(e.Key >= Key.D0 && e.Key <= Key.D9) ||
				(e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
				e.Key == Key.Tab ||
				e.Key == Key.K)
				return;

			// cancel all other chars
			e.Handled = true;
		}

		private void DecimalTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;
			if (slice == null) {
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Return)
			{
				var txtbox = sender as TextBox;
				if (txtbox == null) return;

				// In comma-decimal cultures commas are turned into periods before parsing, which
				// is why IsDecimalSeparator accepts both keys in that case.
				if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
					txtbox.Text = txtbox.Text.Replace(",", ".");
				if (!StringHelper.TryParseDouble(txtbox.Text, out double value) ||
					txtbox.Text == "" || txtbox.Text == null)
				{
					// On a parse failure only txtFMRptrOffset is restored from the slice; the key
					// is not marked handled and focus stays.
					if (txtbox.Name == "txtFMRptrOffset")
						txtbox.Text = slice.FMRepeaterOffsetFreq.ToString();
					return;
				}

				// One handler serves several decimal boxes, told apart by control name; only
				// txtFMRptrOffset commits a value.
				switch (txtbox.Name)
				{
					case "txtFMRptrOffset": slice.FMRepeaterOffsetFreq = value; break;
				}

				Keyboard.ClearFocus();
				e.Handled = true;
				return;
			}

			if (e.Key >= Key.D0 && e.Key <= Key.D9 ||
				e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 ||
				e.Key == Key.Delete ||
				e.Key == Key.Back ||
				e.Key == Key.Home ||
				e.Key == Key.End ||
				e.Key == Key.Left ||
				e.Key == Key.Right ||
				e.Key == Key.Tab ||
				IsDecimalSeparator(e.Key))
				return;

			// cancel all other chars
			e.Handled = true;
		}

		private void _mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only ActiveSlice is acted on. The work is queued onto this control's dispatcher so
			// it runs on the UI thread whichever thread raised the event.
			if (e.PropertyName == "ActiveSlice")
			{
				Dispatcher.BeginInvoke(new Action(() =>
					MainViewModel_PropertyChanged(e.PropertyName)));
			}
		}

		private void MainViewModel_PropertyChanged(string propertyName)
		{
			if (propertyName == "ActiveSlice")
			{
				var slice = _mainViewModel.ActiveSlice;

				// The filter widget's DataContext records which slice this control is subscribed
				// to, so the old slice is detached before the new one replaces it.
				if (this.ActiveFilterWidget.DataContext != null &&
					this.ActiveFilterWidget.DataContext is SliceViewModel svm)
				{
					svm.PropertyChanged -= ActiveSlice_PropertyChanged;
				}
				this.ActiveFilterWidget.DataContext = slice;
				if (slice == null) return;
				slice.PropertyChanged += ActiveSlice_PropertyChanged;

				// Modes containing "FM" (such as FM, NFM, DFM) or equal to "DSTR" show the FM
				// controls; the same test is repeated in ActiveSlice_PropertyChanged.
				if (slice.DemodMode != null && (slice.DemodMode.Contains("FM") || slice.DemodMode.Equals("DSTR")))
					VisualStateManager.GoToState(this, "FMState", true);
				else
					VisualStateManager.GoToState(this, "DefaultState", true);

				UpdateFMTXOffsetDirection();
			}
		}

		private void ActiveSlice_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "DemodMode":
				case "RepeaterOffsetDirection":

					// Queued onto the dispatcher like the view-model handler; the overload taking
					// a string does the UI work.
					Dispatcher.BeginInvoke(new Action(() =>
						ActiveSlice_PropertyChanged(e.PropertyName)));
					break;
			}
		}

		private void ActiveSlice_PropertyChanged(string propertyName)
		{
			// Reads the slice from the view model at run time, so a queued call acts on whatever
			// slice is active when it runs.
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			switch (propertyName)
			{
				case "DemodMode":

					if (slice.DemodMode != null && (slice.DemodMode.Contains("FM") || slice.DemodMode.Equals("DSTR")))
						VisualStateManager.GoToState(this, "FMState", true);
					else
						VisualStateManager.GoToState(this, "DefaultState", true);
					break;

				case "RepeaterOffsetDirection":

					updatechkFMTXOffsetDir(slice.RepeaterOffsetDirection);
					break;
			}
		}

		#region Event Handlers

		private void chkboxSRLeftEar_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			// only support 2 state pan at this time
			if (slice.AudioPan > 50)
				slice.AudioPan = 50;
			else
				slice.AudioPan = 0;
		}

		private void chkboxSRRightEar_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;
			if (slice == null) return;

			// only support 2 state pan at this time
			if (slice.AudioPan < 50)
				slice.AudioPan = 50;
			else
				slice.AudioPan = 100;
		}

		private void txtFreqMajor_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;
			// With no active slice the box is blanked and every key is swallowed.
			if (slice == null) {
				txtFreqMajor.Text = "";
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Return)
			{
				e.Handled = true;

				var converter = new FrequencyTextConverter();

				// The parsed value is not used; validity is decided by the regex and the
				// converter's ConvertBack below.
				StringHelper.TryParseDouble(txtFreqMajor.Text, out double text_val);
				// Text must be non-empty and hold only digits, periods and commas. It is also left
				// alone when it converts to the current frequency, in which case the box is just
				// reformatted from slice.Freq.
				if (txtFreqMajor.Text == "" ||
					txtFreqMajor.Text == null ||
					!System.Text.RegularExpressions.Regex.IsMatch(txtFreqMajor.Text, @"^[0-9\.,]+$") ||
					(double)converter.ConvertBack(txtFreqMajor.Text, typeof(double), null, CultureInfo.InvariantCulture) == slice.Freq)
				{
					// keyboard text invalid or equal to slice freq - set keyboard text from slice freq
					txtFreqMajor.Text = (string)converter.Convert(slice.Freq, typeof(string), null, CultureInfo.InvariantCulture);
				}
				else
				{
					// keyboard text valid and does not equal slice freq - change slice freq
					SliceFlagView_UpdateFreq((double)converter.ConvertBack(txtFreqMajor.Text, typeof(double), null, CultureInfo.InvariantCulture), true);
				}

				Keyboard.ClearFocus();

				e.Handled = true;
				return;
			}

			if (IsDecimalSeparator(e.Key) ||
				(e.Key >= Key.D0 && e.Key <= Key.D9) ||
				(e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
				e.Key == Key.Delete ||
				e.Key == Key.Back ||
				e.Key == Key.Home ||
				e.Key == Key.End ||
				e.Key == Key.Tab ||
				e.Key == Key.Left ||
				e.Key == Key.Right)
				return;

			// cancel all other chars
			e.Handled = true;
		}

		/// <summary>
		/// Checks if the given key is the decimal separator of the current culture.
		/// </summary>
		private bool IsDecimalSeparator(Key key)
		{
			// Only the first character of the culture's separator is checked; a comma culture
			// accepts comma, period and keypad decimal keys, a period culture only period and
			// keypad decimal, and any other separator throws.
			char decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
			switch (decimalSeparator)
			{
				case ',':
					return key == Key.OemComma || key == Key.OemPeriod || key == Key.Decimal;
				case '.':
					return key == Key.OemPeriod || key == Key.Decimal;
				default:
					throw new Exception("Unexpected Decimal Separator (" + decimalSeparator + ")");
			}
		}

		private void txtFreqMajor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb == null) return;

			// The first click into an unfocused box selects all its text; marking it handled stops
			// the same click from placing the caret and clearing the selection. Later clicks
			// behave normally.
			if (!tb.IsKeyboardFocusWithin)
			{
				tb.SelectAll();
				e.Handled = true;
				tb.Focus();
			}
		}

		private void SliceFlagView_UpdateFreq(double freq, bool auto_pan)
		{
			var slice = _mainViewModel.ActiveSlice;
			if (slice == null) return;

			// Needs both an active slice and an active panafall, otherwise nothing is tuned.
			var panafall = _mainViewModel.PanafallManager.ActivePan;
			if (panafall == null) return;

			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The centre shift is computed from slice.Freq before it is overwritten, keeping
				// the slice at the same offset on screen. Example: slice 14.200 tuned to 14.250
				// moves the centre up by 0.050.
				if (auto_pan)
				{
					// adjust the center freq
					panafall.CenterFreq += freq - slice.Freq;
				}

				slice.Freq = freq;
			}));
		}

		private void btnRIT0_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			slice.RITFreq = 0;
		}

		private void btnSRLeftRIT_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			// RIT and XIT buttons step by 10 per click; the zero buttons reset the offset
			// directly.
			slice.RITFreq = slice.RITFreq - 10;
		}

		private void btnSRRightRIT_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			slice.RITFreq = slice.RITFreq + 10;
		}

		private void btnSRLeftXIT_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			slice.XITFreq = slice.XITFreq - 10;
		}

		private void btnSRRightXIT_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			slice.XITFreq = slice.XITFreq + 10;
		}

		private void btnXIT0_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			slice.XITFreq = 0;
		}

		private void chkboxFilter_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			// The six preset boxes act as one exclusive group: all are cleared, then the clicked
			// one is checked.
			this.chkboxFilter0.IsChecked = false;
			this.chkboxFilter1.IsChecked = false;
			this.chkboxFilter2.IsChecked = false;
			this.chkboxFilter3.IsChecked = false;
			this.chkboxFilter4.IsChecked = false;
			this.chkboxFilter5.IsChecked = false;

			var chkbox = sender as CheckBox;
			if (chkbox == null) return;
			chkbox.IsChecked = true;

			// The preset number is the suffix of the control name, e.g. "chkboxFilter3" selects
			// preset 3; a non-numeric suffix makes int.Parse throw.
			var num = int.Parse(chkbox.Name.Substring("chkboxFilter".Length));

			slice.SetPresetFilter(num);
		}

		private void NumberTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null)
			{
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Return)
			{
				var txtbox = sender as TextBox;

				if (txtbox == null) return;

				// On a bad entry the RIT or XIT box is refilled from the slice and the key is not
				// marked handled. Unlike the other boxes, this handler filters no keys and never
				// clears focus.
				if (!int.TryParse(txtbox.Text, out int value) || txtbox.Text == "" || txtbox.Text == null)
				{
					switch (txtbox.Name)
					{
						case "txtboxSRRit":
							txtbox.Text = slice.RITFreq.ToString();
							break;

						case "txtboxSRXit":
							txtbox.Text = slice.XITFreq.ToString();
							break;
					}

					return;
				}

				switch (txtbox.Name)
				{
					case "txtboxSRRit":
						slice.RITFreq = value;
						break;

					case "txtboxSRXit":
						slice.XITFreq = value;
						break;
				}

				e.Handled = true;
				return;
			}
		}

		private void FilterWidget_MouseLeave(object sender, MouseEventArgs e)
		{
			// Clears the zone cursor set in FilterWidget_MouseMove once the pointer leaves the
			// widget.
			Mouse.OverrideCursor = null;
		}

		private void FilterWidget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			var pos = e.GetPosition(this.ActiveFilterWidget);
			_mouseX = pos.X;
			_mouseY = pos.Y;
			_filtXBasis = _mouseX;

			// Horizontal zones of the widget: left of 35 drags the low cut, 35 to 86 the whole
			// passband, 86 and right the high cut.
			if (_mouseX < 35)
			{
				_dragMode = DragMode.AdjustFilterLowCut;
				_filtCutBasis = slice.FilterLow;
			}
			else if (_mouseX < 86)
			{
				_dragMode = DragMode.AdjustFilterMid;
				_filtCutBasis = slice.FilterHigh - slice.FilterLow;
			}
			else
			{
				_dragMode = DragMode.AdjustFilterHighCut;
				_filtCutBasis = slice.FilterHigh;
			}

			// Capturing the mouse keeps move and button-up events coming to the widget even when
			// the pointer leaves it during a drag.
			Mouse.Capture(this.ActiveFilterWidget);

			e.Handled = true;
		}

		private void FilterWidget_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Releasing capture and returning to None ends the drag; later moves only update the
			// hover cursor.
			Mouse.Capture(null);

			_dragMode = DragMode.None;

			_mouseX = double.NaN;
			_filtXBasis = double.NaN;
			_filtCutBasis = double.NaN;

			e.Handled = true;
		}

		private void FilterWidget_MouseMove(object sender, MouseEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			var current = e.GetPosition(this.ActiveFilterWidget);

			if (_dragMode == DragMode.None)
			{
				// While not dragging, the cursor shows which zone a press would grab, using the
				// same 35 and 86 limits as button down.
				if (current.X < 35)
					Mouse.OverrideCursor = Cursors.ScrollW;
				else if (current.X < 86)
					Mouse.OverrideCursor = Cursors.ScrollAll;
				else
					Mouse.OverrideCursor = Cursors.ScrollE;
			}

			var delta_x = current.X - _mouseX;
			var delta_y = current.Y - _mouseY;

			// A move event with no position change is consumed without touching the filter.
			if (delta_x == 0 && delta_y == 0)
			{
				e.Handled = true;
				return;
			}

			int current_filterlow = slice.FilterLow;
			int current_filterhigh = slice.FilterHigh;
			// Drag sensitivity in Hz per pixel: 10 normally, 100 once the passband is wider than
			// 5000 Hz.
			var mult = 10;

			if (current_filterhigh - current_filterlow > 5000)
				mult = 100;

			switch (_dragMode)
			{
				case DragMode.AdjustFilterLowCut:
					// Edge drags set only one property and are not clamped here; the width limits
					// below apply only to whole-passband drags.
					slice.FilterLow = current_filterlow + (int)(delta_x * mult);
					break;

				case DragMode.AdjustFilterMid:
					// Vertical motion resizes symmetrically (dragging down narrows, up widens) and
					// horizontal motion shifts both edges. Example with mult 10, low 100, high
					// 2800, dx +3, dy -2: low 80 then 110, high 2820 then 2850.
					current_filterlow += (int)(delta_y * mult);
					current_filterhigh -= (int)(delta_y * mult);

					current_filterlow += (int)(delta_x * mult);
					current_filterhigh += (int)(delta_x * mult);

					switch (slice.DemodMode)
					{
						case "LSB":
						case "DIGL":
						case "FDVL":
							// LSB-type modes stay within -12000..0. When one edge crosses a limit
							// the other edge shifts by the same amount, keeping the width where
							// possible.
							if (current_filterhigh > 0)
							{
								current_filterlow = Math.Max(-12000, current_filterlow + -current_filterhigh);
								current_filterhigh = 0;
							}

							if (current_filterlow < -12000)
							{
								current_filterhigh = Math.Min(0, current_filterhigh - (current_filterlow - -12000));
								current_filterlow = -12000;
							}
							break;

						case "RTTY":

							// RTTY clamps each edge on its own to at most RTTYMark and at least
							// RTTYMark - 12000, without keeping the width.
							if (current_filterhigh > slice.RTTYMark)
								current_filterhigh = slice.RTTYMark;

							if (current_filterlow < -12000 + slice.RTTYMark)
								current_filterlow = -12000 + slice.RTTYMark;
							break;

						case "AM":
						case "DSB":
						case "NFM":
						case "FM":
						case "AME":
						case "SAM":
						case "DFM":
						case "DSTR":

							// not spotlight happy
							if (current_filterlow < -12000)
							{
								current_filterhigh = Math.Min(12000, current_filterhigh - (current_filterlow - -12000));
								current_filterlow = -12000;
							}

							if (current_filterlow > -50)
							{
								current_filterhigh = Math.Min(12000, current_filterhigh - (current_filterlow - -50));
								current_filterlow = -50;
							}

							if (current_filterhigh > 12000)
							{
								current_filterlow = Math.Max(-12000, current_filterlow - (current_filterhigh - 12000));
								current_filterhigh = 12000;
							}

							if (current_filterhigh < 50)
							{
								current_filterlow = Math.Max(-12000, current_filterlow - (current_filterhigh - 50));
								current_filterhigh = 50;
							}
							break;

						case "CW":
							// not spotlight happy
							if (current_filterlow < -12000)
							{
								current_filterhigh = Math.Min(12000, current_filterhigh - (current_filterlow - -12000));
								current_filterlow = -12000;
							}

							if (current_filterhigh > 12000)
							{
								current_filterlow = Math.Max(-12000, current_filterlow - (current_filterhigh - 12000));
								current_filterhigh = 12000;
							}
							break;

						default:
							// supporting spotlight
							if (current_filterlow < 0)
							{
								current_filterhigh = Math.Min(12000, current_filterhigh + -current_filterlow);
								current_filterlow = 0;
							}

							if (current_filterhigh > 12000)
							{
								current_filterlow = Math.Max(0, current_filterlow - (current_filterhigh - 12000));
								current_filterhigh = 12000;
							}
							break;
					}

					// Whatever mode clamping did, the passband is forced to at least 50 Hz wide
					// before both edges are sent in one UpdateFilter call.
					if (current_filterhigh < current_filterlow + 50)
						current_filterhigh = current_filterlow + 50;

					if (current_filterlow > current_filterhigh - 50)
						current_filterlow = current_filterhigh - 50;

					slice.UpdateFilter(current_filterlow, current_filterhigh);
					break;

				case DragMode.AdjustFilterHighCut:
					slice.FilterHigh = current_filterhigh + (int)(delta_x * mult);
					break;
			}

			// Saving the position only after applying the change makes the next delta relative to
			// this event.
			_mouseX = current.X;
			_mouseY = current.Y;

			e.Handled = true;
		}

		private void btnRightTuneStep_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			// The slice view model supplies the next and previous step values; this control only
			// asks for them.
			slice.TuneStep = slice.GetNextTuneStep();
		}

		private void btnLeftTuneStep_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			slice.TuneStep = slice.GetPreviousTuneStep();
		}

		/// <summary>
		/// Keeps the three direction boxes mutually exclusive to match the slice; a value other
		/// than these three leaves them as they are.
		/// </summary>
		private void updatechkFMTXOffsetDir(FlexLib.FMTXOffsetDirection dir)
		{
			switch (dir)
			{
				case FlexLib.FMTXOffsetDirection.DOWN:

					chkFMTXOffsetDirDown.IsChecked = true;
					chkFMTXOffsetDirSimplex.IsChecked = false;
					chkFMTXOffsetDirUp.IsChecked = false;
					break;

				case FlexLib.FMTXOffsetDirection.SIMPLEX:

					chkFMTXOffsetDirDown.IsChecked = false;
					chkFMTXOffsetDirSimplex.IsChecked = true;
					chkFMTXOffsetDirUp.IsChecked = false;
					break;

				case FlexLib.FMTXOffsetDirection.UP:

					chkFMTXOffsetDirDown.IsChecked = false;
					chkFMTXOffsetDirSimplex.IsChecked = false;
					chkFMTXOffsetDirUp.IsChecked = true;
					break;
			}
		}

		private void chkFMTXOffsetDir_Click(object sender, RoutedEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;

			if (slice == null) return;

			var chkbox = sender as CheckBox;

			if (chkbox == null) return;

			switch (chkbox.Name)
			{
				// The clicked box is re-checked explicitly, so clicking an already checked
				// direction does not leave all three unchecked.
				case "chkFMTXOffsetDirDown":

					chkFMTXOffsetDirDown.IsChecked = true;
					chkFMTXOffsetDirSimplex.IsChecked = false;
					chkFMTXOffsetDirUp.IsChecked = false;
					slice.RepeaterOffsetDirection = FlexLib.FMTXOffsetDirection.DOWN;
					break;

				case "chkFMTXOffsetDirSimplex":

					chkFMTXOffsetDirDown.IsChecked = false;
					chkFMTXOffsetDirSimplex.IsChecked = true;
					chkFMTXOffsetDirUp.IsChecked = false;
					slice.RepeaterOffsetDirection = FlexLib.FMTXOffsetDirection.SIMPLEX;
					break;

				case "chkFMTXOffsetDirUp":

					chkFMTXOffsetDirDown.IsChecked = false;
					chkFMTXOffsetDirSimplex.IsChecked = false;
					chkFMTXOffsetDirUp.IsChecked = true;
					slice.RepeaterOffsetDirection = FlexLib.FMTXOffsetDirection.UP;
					break;
			}
		}

		#endregion

		private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			//Set up event handler to increment value by +1/-1, depending on Mouse wheel action
			(sender as Slider).Value += (e.Delta / 120);

			//Flag the MouseWheel event as handled so it doesn't bubble up to the top.Thus ensuring only +1/-1 increment
			e.Handled = true;
		}

		private void Slider_MouseEnter(object sender, MouseEventArgs e)
		{
			// While the pointer is over a slider the view model is told to ignore the wheel,
			// leaving it to the slider handler above.
			_mainViewModel.IgnoreMouseWheel = true;
		}

		private void Slider_MouseLeave(object sender, MouseEventArgs e)
		{
			_mainViewModel.IgnoreMouseWheel = false;
		}

		private void RIT_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;
			if (slice == null) {
				e.Handled = true;
				return;
			}

			// Each 120-unit notch changes RIT by 10 Hz; e.g. a delta of -240 lowers it by 20.
			slice.RITFreq += e.Delta / 120 * 10;
			e.Handled = true;
		}

		private void XIT_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;
			if (slice == null) {
				e.Handled = true;
				return;
			}

			slice.XITFreq += e.Delta / 120 * 10;
			e.Handled = true;
		}

		private void Step_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			var slice = _mainViewModel.ActiveSlice;
			if (slice == null) {
				e.Handled = true;
				return;
			}

			// Only the sign of the wheel delta matters: one step per event, whatever its size, and
			// a zero delta changes nothing.
			if (e.Delta < 0)
				slice.TuneStep = slice.GetPreviousTuneStep();
			else if (e.Delta > 0)
				slice.TuneStep = slice.GetNextTuneStep();

			e.Handled = true;
		}
	}
}
