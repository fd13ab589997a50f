/*
 * Connects a physical control device, with one knob and three buttons, to the application's main
 * view model. A static scan starts a background thread that rescans for devices and, if one is
 * found and none is in use yet, builds the single instance kept in `me` and marks the device
 * present. The constructor restores the saved knob and button assignments from settings,
 * subscribes to the device's click, rotate and disconnect events, and lights the LED of the
 * restored button. A click either fires an immediate action or chooses the function the knob
 * drives. Each knob rotation is then routed by `_current_knob_function` to an adjust method that
 * adds a signed step count to a slice or radio property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using Flex.Smoothlake.Vita;
using Flex.Control;
using Flex.UiWpfFramework.Mvvm;
using SmartSDR.Properties;
using SmartSDR.ViewModels;

namespace SmartSDR
{
    /// <summary>
    /// Holds per-device state: which function each button and the knob push is assigned to, which
    /// button was selected last, and which function rotation currently drives. Static members track
    /// the one live instance and whether a device is present.
    /// </summary>
    public class FlexControlInterface : ObservableObject
    {
        #region Member Variables

        private FlexControl _flexControl;
        /// <summary>
        /// Static, so the static `Present` setter can reach it. The constructor assigns it, so
        /// `Present` should only be set once an instance has been built.
        /// </summary>
        private static MainViewModel _mainViewModel;
        /// <summary>
        /// Starts as `TuneSlice`, the enum's zero value, until a setter or a normal click assigns
        /// another function.
        /// </summary>
        private KnobFunction _current_knob_function;
        /// <summary>
        /// Remembers which button last chose the knob function. The function setters and
        /// `UpdateLEDs` read it.
        /// </summary>
        private FlexControl.Button _lastButtonPressed;
        /// <summary>
        /// These defaults hold only until the constructor overwrites them with the saved settings.
        /// </summary>
        private KnobFunction _button_left_function = KnobFunction.AdjustRIT;
        private KnobFunction _button_middle_function = KnobFunction.AdjustAGCT;
        private KnobFunction _button_right_function = KnobFunction.AdjustXIT;
        private KnobFunction _primary_knob_function;
        /// <summary>
        /// The one instance built by the scan thread. `Singleton`, `Cleanup` and
        /// `SetButtonFunction` all go through it, and it stays null until a device is found.
        /// </summary>
        private static FlexControlInterface me;
        #endregion

        #region Constructors and Initializers

        /// <summary>
        /// Subscribes to the device before restoring the assignments, so rotations and clicks are
        /// routed as soon as the instance exists.
        /// </summary>
        public FlexControlInterface(FlexControl fc, MainViewModel mainViewModel)
        {          
            _flexControl = fc;
            _mainViewModel = mainViewModel;
            this.Init(_flexControl);

            // The last button is restored first, on purpose: each function setter below checks it
            // and copies its own assignment into `CurrentKnobFunction` only when it belongs to
            // that button. Unrecognized saved strings fall back to `Knob` and `TuneSlice`.
            this.LastButtonPressed = this.String2Button(SmartSDR.Properties.Settings.Default.LastButtonPressed);
            this.ButtonLeftFunction = this.String2KnobFunction(SmartSDR.Properties.Settings.Default.ButtonLeftFunction);
            this.ButtonMiddleFunction = this.String2KnobFunction(SmartSDR.Properties.Settings.Default.ButtonMiddleFunction);
            this.ButtonRightFunction = this.String2KnobFunction(SmartSDR.Properties.Settings.Default.ButtonRightFunction);
            this.PrimaryKnobFunction = this.String2KnobFunction(SmartSDR.Properties.Settings.Default.PrimaryKnobFunction);
            
            // Requires `_flexControl` to be non-null, which holds here because the constructor has
            // just assigned it.
            UpdateLEDs();
        }

        /// <summary>
        /// Hooks the three device events to this instance's handlers. `fc_Disconnected` removes all
        /// three again.
        /// </summary>
        public void Init(FlexControl fc)
        {
            fc.ButtonClicked += new FlexControl.ButtonClickedEventHandler(fc_ButtonClicked);
            fc.KnobRotated += new FlexControl.KnobRotatedEventHandler(fc_KnobRotated);
            fc.Disconnected += new FlexControl.DisconnectHandler(fc_Disconnected);
        }

        /// <summary>
        /// Removing a fresh delegate instance works because C# delegate equality compares target
        /// and method. Clearing `_flexControl` makes the click and rotate handlers return early.
        /// Setting `Present` to false shows the "not detected" indicator and lets a later scan
        /// build a new instance.
        /// </summary>
        private void fc_Disconnected(FlexControl flex_control) {
            flex_control.ButtonClicked -= new FlexControl.ButtonClickedEventHandler(fc_ButtonClicked);
            flex_control.KnobRotated -= new FlexControl.KnobRotatedEventHandler(fc_KnobRotated);
            flex_control.Disconnected -= new FlexControl.DisconnectHandler(fc_Disconnected);
            _flexControl = null;
            Present = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// A plain setter: changing it does not touch the LEDs or `_lastButtonPressed`.
        /// </summary>
        public KnobFunction CurrentKnobFunction {
            get { return _current_knob_function; }
            set { _current_knob_function = value; }
        }

        /// <summary>
        /// A plain setter that does not refresh the LEDs. Only the normal-click path in
        /// `fc_ButtonClicked` calls `UpdateLEDs` after changing the selection.
        /// </summary>
        public FlexControl.Button LastButtonPressed {
            get { return _lastButtonPressed; }
            set { _lastButtonPressed = value; }
        }

        public KnobFunction PrimaryKnobFunction {
            get { return _primary_knob_function; }      
            set {
                _primary_knob_function = value;
                // A new assignment becomes the live knob function only when the knob push is the
                // current selection and the function is not action-only. CWX, change slice, split,
                // MOX and squelch-enable act on click, so rotation has nothing to drive for them.
                // For example, assigning "CWX 3" leaves `CurrentKnobFunction` unchanged.
                if (_lastButtonPressed == FlexControl.Button.Knob && !KnobFunction2String(_primary_knob_function).Contains("CWX") &&  !KnobFunction2String(_primary_knob_function).Contains("Change Active Slice") && !KnobFunction2String(_primary_knob_function).Contains("Split Active Slice") && !KnobFunction2String(_primary_knob_function).Contains("MOX") && !KnobFunction2String(_primary_knob_function).Contains("Squelch Enabled")) {
                    this.CurrentKnobFunction = _primary_knob_function;
                }          
            }
        }

        public KnobFunction ButtonLeftFunction {
            get { return _button_left_function; }
            set {
                _button_left_function = value;
                // Same rule as `PrimaryKnobFunction`, applied to the left button. Band Zoom,
                // Segment Zoom and APF are not excluded, so they can become current. Rotation
                // ignores the two zoom functions and adjusts the APF level.
                if (_lastButtonPressed == FlexControl.Button.Left && !KnobFunction2String(_button_left_function).Contains("CWX") && !KnobFunction2String(_button_left_function).Contains("Change Active Slice") && !KnobFunction2String(_button_left_function).Contains("Split Active Slice") && !KnobFunction2String(_button_left_function).Contains("MOX") && !KnobFunction2String(_button_left_function).Contains("Squelch Enabled")) {
                    this.CurrentKnobFunction = _button_left_function;
                }         
            }
        }

        public KnobFunction ButtonMiddleFunction {
            get { return _button_middle_function; }
            set {
                _button_middle_function = value;
                // Same rule, applied to the middle button and its assignment.
                if (_lastButtonPressed == FlexControl.Button.Middle && !KnobFunction2String(_button_middle_function).Contains("CWX") && !KnobFunction2String(_button_middle_function).Contains("Change Active Slice") && !KnobFunction2String(_button_middle_function).Contains("Split Active Slice") && !KnobFunction2String(_button_middle_function).Contains("MOX") && !KnobFunction2String(_button_middle_function).Contains("Squelch Enabled")) {
                    this.CurrentKnobFunction = _button_middle_function;
                }         
            }
        }

        public KnobFunction ButtonRightFunction {
            get { return _button_right_function; }
            set {
                _button_right_function = value;
                // Same rule, applied to the right button and its assignment.
                if (_lastButtonPressed == FlexControl.Button.Right && !KnobFunction2String(_button_right_function).Contains("CWX") && !KnobFunction2String(_button_right_function).Contains("Change Active Slice") && !KnobFunction2String(_button_right_function).Contains("Split Active Slice") && !KnobFunction2String(_button_right_function).Contains("MOX") && !KnobFunction2String(_button_right_function).Contains("Squelch Enabled")) {
                    this.CurrentKnobFunction = _button_right_function;
                }         
            }
        }

        #endregion
        #region public Methods

        /// <summary>
        /// Lights exactly one of the three button LEDs for the last selected button. Selecting the
        /// knob push turns all three off. A button value outside these four cases leaves the LEDs
        /// unchanged.
        /// </summary>
        private void UpdateLEDs()
        {
            switch (this._lastButtonPressed)
            {
                case FlexControl.Button.Knob:
                    this._flexControl.SetLEDStatus(false, false, false);
                    break;
                case FlexControl.Button.Left:
                    this._flexControl.SetLEDStatus(true, false, false);
                    break;
                case FlexControl.Button.Middle:
                    this._flexControl.SetLEDStatus(false, true, false);
                    break;
                case FlexControl.Button.Right:
                    this._flexControl.SetLEDStatus(false, false, true);
                    break;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Looks up the clicked control's assigned function as its display string, then matches
        /// that string by substring. Action-only functions run and return without changing the knob
        /// selection or the LEDs. Band Zoom, Segment Zoom and APF toggle their state and then fall
        /// through, so the button is also selected like an ordinary function.
        /// </summary>
        private void fc_ButtonClicked(FlexControl.Button button, FlexControl.ClickType type)
        {
            // `_flexControl` is null after a disconnect, so events that arrive late are ignored.
            if (this._flexControl == null) return;
            if (_mainViewModel == null) return;
                        
            string kfstring = null;

            switch (button) {
                case FlexControl.Button.Knob:
                    kfstring = KnobFunction2String(this._primary_knob_function);
                    break;
                case FlexControl.Button.Left:
                    kfstring = KnobFunction2String(this._button_left_function);
                    break;
                case FlexControl.Button.Middle:
                    kfstring = KnobFunction2String(this._button_middle_function);
                    break;
                case FlexControl.Button.Right:
                    kfstring = KnobFunction2String(this._button_right_function);
                    break;
            }

            // CWX
            if (kfstring.Contains("CWX"))
            {
                // Fires for both normal and long clicks. Returning here keeps the previous knob
                // function and LED selection.
                _sendCWXMacro(kfstring);
                return;
            }
            if (kfstring.Contains("Change Active Slice")) {             
                // Steps to the next slice without changing which function the knob drives.
                _mainViewModel.SliceManager.ChangeActiveSliceToNext();
                return;                
            }
            if (kfstring.Contains("Split Active Slice")) {
                // With no active slice this does nothing. A split slice clears its partner's
                // partner flag. Otherwise the partner flag is toggled only when the split button
                // is enabled.
                if (_mainViewModel.ActiveSlice != null) {
                    if (_mainViewModel.ActiveSlice.IsSplitSlice) {
                        _mainViewModel.ActiveSlice.SplitSlicePartner.IsSplitSlicePartner = false;
                    } else if (_mainViewModel.ActiveSlice.IsSplitButtonEnabled) {
                        _mainViewModel.ActiveSlice.IsSplitSlicePartner = !_mainViewModel.ActiveSlice.IsSplitSlicePartner;
                    }
                }
                return;
            }

            // Toggles band zoom on the active pan, if there is one. With no `return`, the click
            // then also selects this button in the switch below.
            if (kfstring.Contains("Band Zoom"))
            {
                if (_mainViewModel.PanafallManager.ActivePan != null)
                {
                    _mainViewModel.PanafallManager.ActivePan.IsBandZoomOn = !_mainViewModel.PanafallManager.ActivePan.IsBandZoomOn;
                }
                
            }
            else if (kfstring.Contains("Segment Zoom"))
            {
                // Mirrors the band zoom toggle for segment zoom, and also falls through to button
                // selection.
                if (_mainViewModel.PanafallManager.ActivePan != null)
                {
                    _mainViewModel.PanafallManager.ActivePan.IsSegmentZoomOn = !_mainViewModel.PanafallManager.ActivePan.IsSegmentZoomOn;
                }
            }
            else if (kfstring.Contains("MOX"))
            {
                if (_mainViewModel.RadioViewModel != null)
                {
                    // Toggles transmit on the radio view model and returns, so a MOX button never
                    // becomes the knob selection.
                    _mainViewModel.RadioViewModel.Mox = !_mainViewModel.RadioViewModel.Mox;
                }
                return;
            }
            else if (kfstring.Contains("APF"))
            {
                if (_mainViewModel.ActiveSlice != null)
                {
                    // Toggles the active slice's APF. The fall-through then makes APF the knob
                    // function, so rotation adjusts the APF level.
                    _mainViewModel.ActiveSlice.APFOn = !_mainViewModel.ActiveSlice.APFOn;
                }
            }
            else if (kfstring.Contains("Squelch Enabled"))
            {
                
                if (_mainViewModel.ActiveSlice != null)
                {
                    // Toggles squelch on the active slice and returns without selecting the
                    // button. Squelch level is a separate, rotatable function.
                    _mainViewModel.ActiveSlice.SquelchOn = !_mainViewModel.ActiveSlice.SquelchOn;
                }
                return;
            }

            // Only functions that reach this point are chosen by the click type: a normal click
            // selects, and a long press resets an offset.
            switch (type)
            {
                case FlexControl.ClickType.Normal:
                    switch (button)
                    {
                        case FlexControl.Button.Knob:
                            // The inequality checks only skip setting a value that is already
                            // current. The last-button record and the LEDs are updated either way.
                            if (this._current_knob_function != this._primary_knob_function)
                            {
                                this.CurrentKnobFunction = this._primary_knob_function;
                            }
                            break;
                        case FlexControl.Button.Left:
                            if (this._current_knob_function != this._button_left_function)
                            {
                                this.CurrentKnobFunction = this._button_left_function;
                            }
                            break;
                        case FlexControl.Button.Middle:
                            if (this._current_knob_function != this._button_middle_function)
                            {
                                this.CurrentKnobFunction = this._button_middle_function;
                            }
                            break;
                        case FlexControl.Button.Right:
                            if (this._current_knob_function != this._button_right_function)
                            {
                                this.CurrentKnobFunction = this._button_right_function;
                            }
                            break;
                    }
                    this._lastButtonPressed = button;
                    UpdateLEDs();
                    break;
                case FlexControl.ClickType.LongPress:
                    // A long press needs an active slice, because each of its cases writes slice
                    // offsets.
                    if (_mainViewModel.ActiveSlice == null) break;
                    switch (button)
                    {
                        case FlexControl.Button.Knob:
                            // A long press on the knob push zeroes whichever offset the knob
                            // currently drives, RIT or XIT, but leaves that offset switched on.
                            if (this._current_knob_function == KnobFunction.AdjustRIT)
                            {
                                _mainViewModel.ActiveSlice.RITFreq = 0;
                            }
                            else if (this._current_knob_function == KnobFunction.AdjustXIT)
                            {
                                _mainViewModel.ActiveSlice.XITFreq = 0;
                            }
                            break;
                        case FlexControl.Button.Left:
                            // A long press on a button checks that button's own assignment, not
                            // the current knob function. It zeroes the offset and also switches it
                            // off.
                            if (this._button_left_function == KnobFunction.AdjustRIT)
                            {
                                _mainViewModel.ActiveSlice.RITFreq = 0;
                                _mainViewModel.ActiveSlice.RITOn = false;
                            }
                            else if (this._button_left_function == KnobFunction.AdjustXIT)
                            {
                                _mainViewModel.ActiveSlice.XITFreq = 0;
                                _mainViewModel.ActiveSlice.XITOn = false;
                            }
                            break;
                        case FlexControl.Button.Middle:
                            if (this._button_middle_function == KnobFunction.AdjustRIT)
                            {
                                _mainViewModel.ActiveSlice.RITFreq = 0;
                                _mainViewModel.ActiveSlice.RITOn = false;
                            }
                            else if (this._button_middle_function == KnobFunction.AdjustXIT)
                            {
                                _mainViewModel.ActiveSlice.XITFreq = 0;
                                _mainViewModel.ActiveSlice.XITOn = false;
                            }
                            break;
                        case FlexControl.Button.Right:
                            if (this._button_right_function == KnobFunction.AdjustRIT)
                            {
                                _mainViewModel.ActiveSlice.RITFreq = 0;
                                _mainViewModel.ActiveSlice.RITOn = false;
                            }
                            else if (this._button_right_function == KnobFunction.AdjustXIT)
                            {
                                _mainViewModel.ActiveSlice.XITFreq = 0;
                                _mainViewModel.ActiveSlice.XITOn = false;
                            }
                            break;
                    }
                    break;
            }
            
        }

        /// <summary>
        /// Handles knob turned message received from the control. This method calls the correct adjust
        /// method based on the knob's current function.
        /// </summary>
        /// <param name="direction">Is knob turned Left or Right</param>
        /// <param name="num_steps">Number of steps being taken</param>
        private void fc_KnobRotated(FlexControl.RotateDirection direction, int num_steps)
        {
            // Every rotation needs an active slice, even for radio-level functions such as Master
            // AF or RF Power, which do not use the slice.
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;

            switch (this._current_knob_function)
            {
                case KnobFunction.TuneSlice:
                    this.TuneSlice(direction, num_steps);
                    break;
                case KnobFunction.AdjustRIT:
                    this.AdjustRIT(direction, num_steps);
                    break;
                case KnobFunction.AdjustXIT:
                    this.AdjustXIT(direction, num_steps);
                    break;
                case KnobFunction.AdjustSliceAF:
                    this.AdjustSliceAF(direction, num_steps);
                    break;
                case KnobFunction.AdjustMasterAF:
                    this.AdjustMasterAF(direction, num_steps);
                    break;
                case KnobFunction.AdjustHeadphoneVolume:
                    this.AdjustHeadphoneVolume(direction, num_steps);
                    break;
                case KnobFunction.AdjustAGCT:
                    this.AdjustAGCT(direction, num_steps);
                    break;
                case KnobFunction.AdjustAPF:
                    this.AdjustAPF(direction, num_steps);
                    break;
                case KnobFunction.RFPower:
                    this.AdjustRFPower(direction, num_steps);
                    break;
                case KnobFunction.CWSpeed:
                    this.AdjustCWSpeed(direction, num_steps);
                    break;
                case KnobFunction.SquelchLevel:
                    this.AdjustSquelchLevel(direction, num_steps);
                    break;
                // These functions act only on click, so rotation is ignored. CWX, Squelch Enabled
                // and None have no case here and are ignored the same way.
                case KnobFunction.BandZoom:
                case KnobFunction.SegmentZoom:
                case KnobFunction.ChangeActiveSlice:
                case KnobFunction.SplitActiveSlice:
                case KnobFunction.MOX:
                    break;
            }
        }

        /// <summary>
        /// Tunes the active slice by the tuning step according to <paramref name="direction"/>, using larger
        /// steps from the tuning step list when <paramref name="num_steps"/> is greater than one.
        /// </summary>
        /// <param name="direction">Is knob turned Left or Right</param>
        /// <param name="num_steps">Number of steps being taken</param>
        private void TuneSlice(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            // A locked slice is never retuned, and an empty step list or zero step leaves the
            // frequency alone.
            if (_mainViewModel.ActiveSlice.Lock) return;
            if (_mainViewModel.ActiveSlice.TuneStepList == null) return;
            // A zero step would divide by zero in the grid snap further down.
            if (_mainViewModel.ActiveSlice.TuneStep == 0) return;
            if (num_steps == 0) return;
            
            int dir = 1;

            // save center freq for edge panning
            double oldFreq = _mainViewModel.ActiveSlice.Freq;

            // so as to avoid rounding errors (like 14.0709 / .003), work
            // in integer units of Hz instead of double units
            long freq_i = (long)Math.Round(oldFreq * 1000000.0);
            // `TuneStep` is in Hz, matching the Hz-scaled `freq_i`.
            int tune_step = _mainViewModel.ActiveSlice.TuneStep;

            // A fast spin moves one larger step instead of several small ones. The code finds the
            // first list entry at least `tune_step`, then moves `num_steps - 1` entries up,
            // clamped to the last entry. For example, list {10, 50, 100, 250, 500, 1000}, step 100
            // and `num_steps` 3 gives index 2 + 2 = 4, which is a step of 500.
            if (num_steps > 1)
            {
                int tsllen = _mainViewModel.ActiveSlice.TuneStepList.Length;
                int tsli = -1;
                for (int i = 0; i < tsllen; i++)
                {
                    if (tune_step <= _mainViewModel.ActiveSlice.TuneStepList[i])
                    {
                        tsli = i;
                        break;
                    }
                }
                // If every entry is smaller than the current step, `tsli` stays -1 and the
                // original step is kept.
                if (tsli >= 0)
                {
                    tsli = Math.Min(tsli + (num_steps - 1), tsllen - 1);
                    tune_step = _mainViewModel.ActiveSlice.TuneStepList[tsli];
                }
            }

            bool lower = false;
            long old_freq_i = freq_i;
            // Integer division snaps down onto the step grid, since frequencies are positive. For
            // example, 14070950 with a step of 100 becomes 14070900, and `lower` is set.
            freq_i = (freq_i / tune_step) * tune_step;
            if (freq_i < old_freq_i)
                lower = true; // current freq is closer to lower step than higher

            // Off the grid, a left turn gives `dir` 1 - 1 = 0, which lands on the grid point just
            // below. For example, 14070950 goes to 14070900 and not 14070800. Right turns from off
            // the grid go to the next point up, 14071000.
            if (direction == FlexControl.RotateDirection.Left)
            {
                if (lower) dir--;
                dir = dir * -1;          // reverse tuning direction 
            }

            // On the grid, 14070900 with step 100 becomes 14071000 turning right and 14070800
            // turning left.
            freq_i = freq_i + tune_step * dir; // use the difference from dir to index next tuning step

            // Converts back to MHz, rounded to 6 decimals, which is whole Hz.
            double freq = Math.Round(freq_i * 0.000001, 6);

            // We need to set a slice member here so that if panafall center frequency events are
            // received, they are ignored in this case.
            if (_mainViewModel.ShouldTuneEdge(freq)) 
            {
                // The active pan's center moves by the same amount the slice moves.
                _mainViewModel.ActiveSlice.IgnorePanCenterFreqChanges = true;
                _mainViewModel.PanafallManager.ActivePan.CenterFreq += freq - oldFreq;
            }

            // The ignore flag is cleared once the new slice frequency has been set, so later
            // pan-center events are handled again.
            _mainViewModel.ActiveSlice.Freq = freq;
            _mainViewModel.ActiveSlice.IgnorePanCenterFreqChanges = false;
        }

        /// <summary>
        /// Calculates the new RIT value and then sets the slice's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustRIT(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            // Each detent changes the RIT offset by 10. For example, 3 steps to the left adds -30.
            int newVal = num_steps * 10;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            _mainViewModel.ActiveSlice.RITFreq += newVal;
            // RIT switches on once the offset is non-zero. Returning to 0 by turning does not
            // switch it off; only a button long press does that.
            if (_mainViewModel.ActiveSlice.RITFreq != 0 && !_mainViewModel.ActiveSlice.RITOn)
            {
                _mainViewModel.ActiveSlice.RITOn = true;
            }
        }

        /// <summary>
        /// Calculates the new XIT value and then sets the slice's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustXIT(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            // Works like `AdjustRIT` on the XIT offset: 10 per detent, and XIT switches on once
            // the offset is non-zero.
            int newVal = num_steps * 10;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            _mainViewModel.ActiveSlice.XITFreq += newVal;
            if (_mainViewModel.ActiveSlice.XITFreq != 0 && !_mainViewModel.ActiveSlice.XITOn)
            {
                _mainViewModel.ActiveSlice.XITOn = true;
            }
        }

        /// <summary>
        /// Calculates the new slice audio gain value and then sets the slice's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustSliceAF(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            // One unit per detent, negative for left turns. No range limit is applied in this
            // method.
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            _mainViewModel.ActiveSlice.AudioGain += newVal;
        }

        /// <summary>
        /// Calculates the new master audio gain value and then sets the remote audio gain if remote
        /// audio is on, otherwise the radio's line out gain.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustMasterAF(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null || _mainViewModel.RadioViewModel == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            // Adjusts the remote receive gain when the remote audio stream view model exists and
            // remote receive is on. Otherwise it adjusts the radio's line-out gain.
            OpusStreamViewModel vm = _mainViewModel.RadioViewModel.OpusStreamViewModel;
            if (vm != null && vm.RemoteRxOn) {
                vm.RXGain += newVal;
            } else {
                _mainViewModel.RadioViewModel.LineoutGain += newVal;
            }
        }

        /// <summary>
        /// Calculates the new headphone audio gain value and then sets the radio's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustHeadphoneVolume(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null || _mainViewModel.RadioViewModel == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            // One unit per detent added to the headphone gain. Only a radio view model is needed
            // here, but the rotation handler has already required an active slice.
            _mainViewModel.RadioViewModel.HeadphoneGain += newVal;
        }

        /// <summary>
        /// Calculates the new AGC-T value and then sets the slice's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustAGCT(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            // One unit per detent added to the active slice's AGC level.
            _mainViewModel.ActiveSlice.AGCLevel += newVal;
        }

        /// <summary>
        /// Calculates the new APF level value and then sets the slice's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustAPF(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            // One unit per detent added to the active slice's APF level. This is reached after an
            // APF click has made APF the knob function.
            _mainViewModel.ActiveSlice.APFLevel += newVal;
        }

        /// <summary>
        /// Calculates the new RF Power value and then sets the radio's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustRFPower(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null || _mainViewModel.RadioViewModel == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            // One unit per detent added to the radio's RF power.
            _mainViewModel.RadioViewModel.RFPower += newVal;
        }

        /// <summary>
        /// Calculates the new CW Speed value and then sets the radio's value.
        /// </summary>
        /// <param name="direction">Direction of rotary encoder, left or right</param>
        /// <param name="num_steps">Number of steps to move</param>
        private void AdjustCWSpeed(FlexControl.RotateDirection direction, int num_steps)
        {
            if (this._flexControl == null || _mainViewModel == null || _mainViewModel.RadioViewModel == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left)
            {
                newVal = -newVal;
            }
            // One unit per detent added to the radio's CW speed.
            _mainViewModel.RadioViewModel.CWSpeed += newVal;
        }

        /// <summary>
        /// Adds one unit per detent, negative for left turns, to the active slice's squelch level.
        /// </summary>
        private void AdjustSquelchLevel(FlexControl.RotateDirection direction, int num_steps) {
            if (this._flexControl == null || _mainViewModel == null) return;
            if (_mainViewModel.ActiveSlice == null) return;
            int newVal = num_steps;
            if (direction == FlexControl.RotateDirection.Left) {
                newVal = -newVal;
            }
            _mainViewModel.ActiveSlice.SquelchLevel += newVal;
        }

        #endregion

        #region Instance and Related Methods

        /// <summary>
        /// Runs the rescan on a background thread so the caller is not blocked. Marking it as a
        /// background thread means it does not keep the process alive. The view model and reason
        /// travel in a list because `ParameterizedThreadStart` accepts a single object.
        /// </summary>
        public static void FlexControlScan(MainViewModel mainViewModel, string reason)
        {
            Thread FlexControlScan_Thread = new Thread(new ParameterizedThreadStart(FlexControlScan_ThreadFunction));
            FlexControlScan_Thread.Name = "FlexControl Scan";
            FlexControlScan_Thread.IsBackground = true;
            FlexControlScan_Thread.Priority = ThreadPriority.Normal;
            List<Object> ThreadParams = new List<Object>();
            ThreadParams.Add((Object)mainViewModel);
            ThreadParams.Add((Object)reason);
            FlexControlScan_Thread.Start((Object)ThreadParams);

        }

        private static void FlexControlScan_ThreadFunction(Object obj)
        {
            List<Object> ThreadParams = (List<Object>)obj;

            MainViewModel mainViewModel = (MainViewModel)ThreadParams[0];
            string reason = (string)ThreadParams[1];

            bool success = false;
            int numRetries = 0;
            // The post-increment allows exactly three `Rescan` attempts, with `numRetries` at 0, 1
            // and 2, and stops early on the first success.
            while (!success && numRetries++ < 3)
            {
                success = FlexControlManager.Rescan(reason);
            }

            // The device count is checked whatever the rescans returned.
            if (FlexControlManager.DeviceCount == 0) return;

            // `_present` stops a second instance being built while a device is connected. The
            // instance is built on this scan thread from the first device, and `Present` is set
            // after the constructor has assigned `_mainViewModel`.
            if (!_present)
            {
                me = new FlexControlInterface(FlexControlManager.GetFlexControl(0), mainViewModel);
                FlexControlInterface.Present = true;
            }
        }

        public static void Cleanup()
        {
            // Turns the LEDs off before closing. After a disconnect `_flexControl` is null, and
            // the resulting exception is caught here, as any close failure is below.
            if (me != null) {
                try {
                    me._flexControl.SetLEDStatus(false, false, false);
                }
                catch (Exception) {

                }
            }
            
            try
            {

                FlexControlManager.Close();

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Null until a scan has found a device and built the instance.
        /// </summary>
        public static FlexControlInterface Singleton
        {
            get
            {
                return me;
            }
        }
        
        /// <summary>
        /// Static, so the scan thread can read it without an instance. `fc_Disconnected` clears it.
        /// </summary>
        private static bool _present = false;

        /// <summary>
        /// True while a control device is connected; updates the "not detected" indicator
        /// </summary>
        public static bool Present
        {
            get { return _present; }
            // Dereferences the static view model, so it relies on a constructor having run first.
            set
            {
                _present = value;
                if (_present)
                {
                    _mainViewModel.FlexControlNotDetectedVisibility = Visibility.Collapsed;
                }
                else
                {
                    _mainViewModel.FlexControlNotDetectedVisibility = Visibility.Visible;
                }
            }
        }

        // sets the function of one of the buttons or the knob
        public void SetButtonFunction(FlexControl.Button button, string knob_function_string) {
            // An unrecognized string becomes `TuneSlice`. The write goes through `me`, not `this`,
            // and the property setters update `CurrentKnobFunction` when the target button is the
            // current selection.
            KnobFunction kf = String2KnobFunction(knob_function_string);
            switch (button) {
                case FlexControl.Button.Left:
                    FlexControlInterface.me.ButtonLeftFunction = kf;
                    break;
                case FlexControl.Button.Right:
                    FlexControlInterface.me.ButtonRightFunction = kf;
                    break;
                case FlexControl.Button.Middle:
                    FlexControlInterface.me.ButtonMiddleFunction = kf;
                    break;
                case FlexControl.Button.Knob:
                    FlexControlInterface.me.PrimaryKnobFunction = kf;
                    break;
            }

        }

      
        /// <summary>
        /// These display strings drive the substring dispatch in `fc_ButtonClicked` and the
        /// exclusions in the setters. They must match `String2KnobFunction` and `KnobFunctionList`
        /// exactly, and any value without a case yields "Tune Slice".
        /// </summary>
        public string KnobFunction2String(KnobFunction kf)
        {
            string s = "Tune Slice";
            switch (kf) {
                case KnobFunction.TuneSlice:
                    s = "Tune Slice";
                    break;
                case KnobFunction.AdjustRIT:
                    s = "RIT";
                    break;
                case KnobFunction.AdjustXIT:
                    s = "XIT";
                    break;
                case KnobFunction.AdjustSliceAF:
                    s = "Slice AF";
                    break;
                case KnobFunction.AdjustMasterAF:
                    s = "Master AF";
                    break;
                case KnobFunction.AdjustHeadphoneVolume:
                    s = "Headphone Volume";
                    break;
                case KnobFunction.AdjustAGCT:
                    s = "AGCT";
                    break;
                case KnobFunction.AdjustAPF:
                    s = "APF";
                    break;
                case KnobFunction.ChangeActiveSlice:
                    s = "Change Active Slice";
                    break;
                case KnobFunction.SplitActiveSlice:
                    s = "Split Active Slice";
                    break;
                case KnobFunction.BandZoom:
                    s = "Band Zoom";
                    break;
                case KnobFunction.SegmentZoom:
                    s = "Segment Zoom";
                    break;
                case KnobFunction.MOX:
                    s = "MOX";
                    break;
                case KnobFunction.RFPower:
                    s = "RF Power";
                    break;
                case KnobFunction.CWSpeed:
                    s = "CW Speed";
                    break;
                case KnobFunction.CWX1:
                    s = "CWX 1";
                    break;
                case KnobFunction.CWX2:
                    s = "CWX 2";
                    break;
                case KnobFunction.CWX3:
                    s = "CWX 3";
                    break;
                case KnobFunction.CWX4:
                    s = "CWX 4";
                    break;
                case KnobFunction.CWX5:
                    s = "CWX 5";
                    break;
                case KnobFunction.CWX6:
                    s = "CWX 6";
                    break;
                case KnobFunction.CWX7:
                    s = "CWX 7";
                    break;
                case KnobFunction.CWX8:
                    s = "CWX 8";
                    break;
                case KnobFunction.CWX9:
                    s = "CWX 9";
                    break;
                case KnobFunction.CWX10:
                    s = "CWX 10";
                    break;
                case KnobFunction.CWX11:
                    s = "CWX 11";
                    break;
                case KnobFunction.CWX12:
                    s = "CWX 12";
                    break;
                case KnobFunction.SquelchEnabled:
                    s = "Squelch Enabled";
                    break;
                case KnobFunction.SquelchLevel:
                    s = "Squelch Level";
                    break;
                case KnobFunction.None:
                    s = "None";
                    break;
        }

            return s;
        }
        /// <summary>
        /// The inverse of `KnobFunction2String`. A null or unrecognized string matches no case and
        /// yields `TuneSlice`.
        /// </summary>
        public KnobFunction String2KnobFunction(string s) {
            KnobFunction kf = KnobFunction.TuneSlice;
            switch (s) {
                case "Tune Slice":
                    kf = KnobFunction.TuneSlice;
                    break;
                case "RIT":
                    kf = KnobFunction.AdjustRIT;
                    break;
                case "XIT":
                    kf = KnobFunction.AdjustXIT;
                    break;
                case "Slice AF":
                    kf = KnobFunction.AdjustSliceAF;
                    break;
                case "Master AF":
                    kf = KnobFunction.AdjustMasterAF;
                    break;
                case "Headphone Volume":
                    kf = KnobFunction.AdjustHeadphoneVolume;
                    break;
                case "AGCT":
                    kf = KnobFunction.AdjustAGCT;
                    break;
                case "APF":
                    kf = KnobFunction.AdjustAPF;
                    break;
                case "Change Active Slice":
                    kf = KnobFunction.ChangeActiveSlice;
                    break;
                case "Split Active Slice":
                    kf = KnobFunction.SplitActiveSlice;
                    break;
                case "Band Zoom":
                    kf = KnobFunction.BandZoom;
                    break;
                case "Segment Zoom":
                    kf = KnobFunction.SegmentZoom;
                    break;
                case "MOX":
                    kf = KnobFunction.MOX;
                    break;
                case "RF Power":
                    kf = KnobFunction.RFPower;
                    break;
                case "CW Speed":
                    kf = KnobFunction.CWSpeed;
                    break;
                case "CWX 1":
                    kf = KnobFunction.CWX1;
                    break;
                case "CWX 2":
                    kf = KnobFunction.CWX2;
                    break;
                case "CWX 3":
                    kf = KnobFunction.CWX3;
                    break;
                case "CWX 4":
                    kf = KnobFunction.CWX4;
                    break;
                case "CWX 5":
                    kf = KnobFunction.CWX5;
                    break;
                case "CWX 6":
                    kf = KnobFunction.CWX6;
                    break;
                case "CWX 7":
                    kf = KnobFunction.CWX7;
                    break;
                case "CWX 8":
                    kf = KnobFunction.CWX8;
                    break;
                case "CWX 9":
                    kf = KnobFunction.CWX9;
                    break;
                case "CWX 10":
                    kf = KnobFunction.CWX10;
                    break;
                case "CWX 11":
                    kf = KnobFunction.CWX11;
                    break;
                case "CWX 12":
                    kf = KnobFunction.CWX12;
                    break;
                case "Squelch Enabled":
                    kf = KnobFunction.SquelchEnabled;
                    break;
                case "Squelch Level":
                    kf = KnobFunction.SquelchLevel;
                    break;
                case "None":
                    kf = KnobFunction.None;
                    break;
            }

            return kf;
        }
        private void _sendCWXMacro(string s) {
            // s contains CWX #, where # = the macro to send
            int sentence = 0;
            // Parses the token after the first space as the macro number, so "CWX 12" sends macro
            // 12. A non-numeric token sends nothing.
            if (int.TryParse(s.Split(' ')[1], out sentence)) {
                _mainViewModel.CWXViewModel.SendMacro(sentence);
            }
        }
       /// <summary>
       /// Maps the saved button name back to the enum. A null or unknown name falls back to `Knob`.
       /// </summary>
       public FlexControl.Button String2Button(string s)
        {
            FlexControl.Button b = FlexControl.Button.Knob;
            switch (s) {
                case "Knob":
                    b = FlexControl.Button.Knob;
                    break;
                case "Left":
                    b = FlexControl.Button.Left;
                    break;
                case "Middle":
                    b = FlexControl.Button.Middle;
                    break;
                case "Right":
                    b = FlexControl.Button.Right;
                    break;
            }

            return b;
        }
        #endregion
        #region KnobFunction Enum

        /// <summary>
        /// Numbered from 0 in declaration order. `KnobFunctionList` lists the matching display
        /// strings in the same order, 30 entries in each.
        /// </summary>
        public enum KnobFunction
        {
            TuneSlice = 0,
            BandZoom,
            SegmentZoom,
            AdjustRIT,
            AdjustXIT,
            AdjustSliceAF,
            AdjustMasterAF,
            AdjustHeadphoneVolume,
            AdjustAGCT,
            AdjustAPF,
            ChangeActiveSlice,
            SplitActiveSlice,
            MOX,
            RFPower,
            CWSpeed,                        
            CWX1, CWX2, CWX3, CWX4, CWX5, CWX6, CWX7, CWX8, CWX9, CWX10, CWX11, CWX12,
            SquelchEnabled,
            SquelchLevel,
            None            
        }

        /// <summary>
        /// Entry i is the display string of the enum value i, and each string matches what
        /// `String2KnobFunction` accepts.
        /// </summary>
        public static List<string> KnobFunctionList = new List<string> { "Tune Slice", 
            "Band Zoom", "Segment Zoom", "RIT", "XIT", "Slice AF", "Master AF", "Headphone Volume",
            "AGCT", "APF", "Change Active Slice", "Split Active Slice", "MOX", "RF Power", "CW Speed", "CWX 1", "CWX 2", "CWX 3", "CWX 4", "CWX 5", 
            "CWX 6", "CWX 7", "CWX 8", "CWX 9", "CWX 10", "CWX 11", "CWX 12", "Squelch Enabled", "Squelch Level", "None" };


        #endregion
    }
}
