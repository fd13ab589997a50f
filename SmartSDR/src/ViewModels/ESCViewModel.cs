/*
 * Mirrors one Slice's ESC settings (enabled flag, gain, phase shift) into bindable properties and
 * maps gain and phase onto a selector point on a circular bullseye, and back again. UI writes go
 * through the public setters, which push each value to the slice and reposition the selector.
 * Slice events write the backing fields directly, so radio-side changes are shown without being
 * written back. Moving the selector runs setParamsFromBullseye, which turns the point into phase
 * and gain; setBullseye turns them back into coordinates. On a diversity parent, its ESCEnabled is
 * copied to the partner slice, and the controls are shown only there.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using Util;

namespace SmartSDR.ViewModels
{
    public class ESCViewModel : ObservableObject
    {
        /// <summary>
        /// Only the Slice setter takes this lock, so swapping slices is serialized with itself but
        /// not with _slice_PropertyChanged.
        /// </summary>
        private object _sliceLock = new object();
        private Slice _slice;
        public Slice Slice
        {
            get => _slice;
            set
            {
                lock (_sliceLock)
                {
                    // Unhook the old slice first so its later events can't overwrite values read
                    // from the new one. Fields are reset directly, not through the setters, so the
                    // defaults are never written to the old slice.
                    if (_slice != null)
                    {
                        _slice.PropertyChanged -= _slice_PropertyChanged;
                        _escEnabled = false;
                        _escGain = 1.0;
                        _escPhaseShiftRadians = 0;
                        ESCControlsVisible = false;
                    }

                    _slice = value;

                    if (_slice != null)
                    {
                        _slice.PropertyChanged += _slice_PropertyChanged;
                        // Backing fields are filled directly so loading a slice doesn't echo its
                        // values back to it; the RaisePropertyChanged calls below announce them
                        // afterwards.
                        _escEnabled = _slice.ESCEnabled;

                        // make sure the slice partner is in sync with the parent
                        if (!_slice.DiversityChild && _slice.DiversitySlicePartner != null)
                            _slice.DiversitySlicePartner.ESCEnabled = _slice.ESCEnabled;

                        _escGain = _slice.ESCGain;
                        _escPhaseShiftRadians = _slice.ESCPhaseShift;

                        // update the bullseye
                        setBullseye(_escPhaseShiftRadians, _escGain);

                        // Controls show only when diversity is on and this slice is the parent,
                        // not the child.
                        ESCControlsVisible = _slice.DiversityOn && !_slice.DiversityChild;
                    }

                    // A null slice skips setBullseye, so the selector keeps its last position even
                    // though gain and phase were reset.
                    RaisePropertyChanged("ESCEnabled");
                    RaisePropertyChanged("ParentESCEnabled");
                    RaisePropertyChanged("ESCGain");
                    RaisePropertyChanged("ESCPhaseShiftRadians");
                    RaisePropertyChanged("ESCPhaseShiftDegrees");
                }
            }
        }

        private bool _escControlsVisible;
        public bool ESCControlsVisible
        {
            get => _escControlsVisible;
            set
            {
                if (value == _escControlsVisible)
                    return;
                _escControlsVisible = value;
                RaisePropertyChanged("ESCControlsVisible");
            }
        }

        private bool _escEnabled;
        public bool ESCEnabled
        {
            get => _escEnabled;
            // Writes through to the slice. ParentESCEnabled is raised too because on a parent
            // slice it reads the same flag.
            set
            {
                if (value == _escEnabled)
                    return;
                _escEnabled = value;
                _slice.ESCEnabled = ESCEnabled;
                RaisePropertyChanged("ESCEnabled");
                RaisePropertyChanged("ParentESCEnabled");
            }
        }

        /// <summary>
        /// On a parent this is the slice's own flag; on a diversity child it is the partner's flag.
        /// It is false when there is no slice, or when a child has no partner.
        /// </summary>
        public bool ParentESCEnabled
        {
            get
            {
                if (_slice == null) return false;
                if (!_slice.DiversityChild)
                {
                    return _slice.ESCEnabled;
                }
                else
                {
                    return _slice.DiversitySlicePartner?.ESCEnabled ?? false;
                }
            }
        }

        /// <summary>
        /// A gain of 1.0 puts the selector halfway out: 40 * 1.0 / 2 = 20 units from the origin.
        /// </summary>
        private double _escGain = 1.0;
        public double ESCGain
        {
            get => _escGain;
            set
            {
                if (value == _escGain)
                    return;
                _escGain = value;
                // The slice is updated first, then the selector moves to match the new gain at the
                // current phase.
                _slice.ESCGain = ESCGain;
                RaisePropertyChanged("ESCGain");

                setBullseye(ESCPhaseShiftRadians, ESCGain);
            }
        }

        private double _escPhaseShiftRadians;
        public double ESCPhaseShiftRadians
        {
            get => _escPhaseShiftRadians;
            set
            {
                if (value == _escPhaseShiftRadians)
                    return;
                _escPhaseShiftRadians = value;
                // The degree view depends on the same field, so both names are raised.
                _slice.ESCPhaseShift = _escPhaseShiftRadians;
                RaisePropertyChanged("ESCPhaseShiftRadians");
                RaisePropertyChanged("ESCPhaseShiftDegrees");
                setBullseye(ESCPhaseShiftRadians, ESCGain);
            }
        }

        public uint ESCPhaseShiftDegrees
        {
            // Convert.ToUInt32 rounds to the nearest whole degree, so PI/2 gives 90 and 0.0175 rad
            // gives 1. Phases from the bullseye lie in [0, 2PI), which gives 0..360.
            get => Convert.ToUInt32(MathHelper.RadiansToDegrees(ESCPhaseShiftRadians));
            set
            {
                // The incoming whole degree is compared with the unrounded stored angle, so the
                // early return only triggers on an exact match.
                if (value == MathHelper.RadiansToDegrees(ESCPhaseShiftRadians))
                    return;
                ESCPhaseShiftRadians = MathHelper.DegreesToRadians(value);
            }
        }

        // ESC Bullseye values
        private double _escSelectorX = 70;
        /// <summary>
        /// Selector coordinates start at (70, 50), which is where setBullseye places gain 1.0 at
        /// phase 0: 50 + 20 * cos 0 = 70.
        /// </summary>
        public double ESCSelectorX
        {
            get => _escSelectorX;
            set
            {
                if (value == _escSelectorX)
                    return;
                _escSelectorX = value;
                RaisePropertyChanged("ESCSelectorX");
                // The setBullseye calls made by the phase and gain setters write the selector
                // fields directly, so this setter is not re-entered. The point then snaps to the
                // position recomputed from gain and phase.
                setParamsFromBullseye(ESCSelectorX, ESCSelectorY);
            }
        }

        private double _escSelectorY = 50;
        /// <summary>
        /// Y grows downward, as in screen coordinates, so a point above the origin has a smaller Y
        /// and a positive phase.
        /// </summary>
        public double ESCSelectorY
        {
            get => _escSelectorY;
            set
            {
                if (value == _escSelectorY)
                    return;
                _escSelectorY = value;
                RaisePropertyChanged("ESCSelectorY");
                setParamsFromBullseye(ESCSelectorX, ESCSelectorY);
            }
        }

        ICommand _escAddOffsetCommand;
        public ICommand ESCAddOffsetCommand
        {
            get
            {
                if (_escAddOffsetCommand == null)
                {
                    _escAddOffsetCommand = new RelayCommand<Object>(
                        (param) =>
                        {
                            // Adds half a turn and keeps the result below 2PI. For example 1.0
                            // becomes 4.14, while 4.0 (since 4.0 + PI >= 2PI) becomes 0.86.
                            if (ESCPhaseShiftRadians + Math.PI < 2 * Math.PI)
                                ESCPhaseShiftRadians += Math.PI;
                            else
                                ESCPhaseShiftRadians -= Math.PI;
                        }
                    );
                }
                return _escAddOffsetCommand;
            }
            set => _escAddOffsetCommand = value;
        }

        public ESCViewModel(Slice slc)
        {
            Slice = slc;
        }

        /// <summary>
        /// Radio-side changes update the backing fields directly so they are not written back to
        /// the slice.
        /// </summary>
        private void _slice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // if the Slice.DiversityChild changes, update the state of the controls on the parent
                case "DiversityOn":
                case "DiversityChild":
                    // The diversity role can change after the slice is attached, so visibility and
                    // the enabled flags are recomputed here.
                    ESCControlsVisible = _slice.DiversityOn && !_slice.DiversityChild;
                    _escEnabled = _slice.ESCEnabled;
                    // Only a parent pushes its flag to its partner, which keeps the child in step
                    // with the parent.
                    if(_slice?.DiversitySlicePartner != null && !_slice.DiversityChild)
                        _slice.DiversitySlicePartner.ESCEnabled = _slice.ESCEnabled;
                    RaisePropertyChanged("ESCEnabled");
                    RaisePropertyChanged("ParentESCEnabled");
                    break;

                case "ESCEnabled":
                    _escEnabled = _slice.ESCEnabled;
                    if (_slice?.DiversitySlicePartner != null && !_slice.DiversityChild)
                        _slice.DiversitySlicePartner.ESCEnabled = _slice.ESCEnabled;
                    RaisePropertyChanged("ESCEnabled");
                    RaisePropertyChanged("ParentESCEnabled");
                    break;

                case "ESCPhaseShift":
                    _escPhaseShiftRadians = _slice.ESCPhaseShift;
                    RaisePropertyChanged("ESCPhaseShiftRadians");
                    RaisePropertyChanged("ESCPhaseShiftDegrees");
                    // The selector is moved using the new phase and the current gain.
                    setBullseye(ESCPhaseShiftRadians, ESCGain);
                    break;

                case "ESCGain":
                    _escGain = _slice.ESCGain;
                    RaisePropertyChanged("ESCGain");
                    setBullseye(ESCPhaseShiftRadians, ESCGain);
                    break;
            }
        }

        /// <summary>
        /// Sets the X and Y coordinates on the Bullseye from a radian angle.
        /// </summary>
        private void setBullseye(double phase, double gain)
        {
            // Radius is gain * 40 / 2, so the maximum gain of 2 reaches the full 40-unit radius.
            // For example gain 2 at PI/2 gives X = 50 + 40 * 0 = 50 and Y = 50 - 40 = 10.
            _escSelectorX = ((gain * RADIUS) / 2) * Math.Cos(phase) + ORIGIN_X;
            _escSelectorY = ORIGIN_Y - ((gain * RADIUS) / 2) * Math.Sin(phase);

            RaisePropertyChanged("ESCSelectorX");
            RaisePropertyChanged("ESCSelectorY");
        }

        /// <summary>
        /// Returns a gain from a given X and Y coordinate.
        /// The gain is twice the distance from the origin, scaled by the radius.
        /// </summary>
        /// <param name="x">The X Coordinate on the Bullseye.</param>
        /// <param name="y">The Y Coordinate on the Bullseye.</param>
        /// <returns>This function returns the ESCGain value.</returns>
        private double gainFromCoordinates(double x, double y)
        {
            // Example: (70, 50) gives numX = 0.5 and numY = 0, so gain = 2 * 0.5 = 1.0, which is
            // the inverse of setBullseye.
            double numX = (x - ORIGIN_X) / RADIUS;
            double numY = (y - ORIGIN_Y) / RADIUS;
            return 2 * Math.Sqrt(Math.Pow(numX, 2) + Math.Pow(numY, 2));
        }

        private const double MIN_GAIN = 0.0;
        private const double MAX_GAIN = 2.0;
        /// <summary>
        /// The bullseye centre is at (50, 50) and the gain-2 ring is 40 units out.
        /// </summary>
        private const double ORIGIN_X = 50;
        private const double ORIGIN_Y = 50;
        private const double RADIUS = 40;

        /// <summary>
        /// This function will take the X and Y coordinates that are the representation of ESC Gain and Phase Shift on the Bullseye.
        /// It will then set the ESCGain and ESCPhaseShift from them.
        /// </summary>
        private void setParamsFromBullseye(double x, double y)
        {
            double calc_gain = gainFromCoordinates(x, y);
            double calc_phase = 0.0;
            // Points on either axis are handled separately, so exact angles (0, PI/2, PI, 3PI/2)
            // come out without floating-point drift.
            if (x == ORIGIN_X)
            {
                // At the origin the phase defaults to 0
                if (y == ORIGIN_Y)
                {
                    calc_phase = 0.0;
                }
                else if (y < ORIGIN_Y)
                {
                    calc_phase = Math.PI / 2;
                }
                else
                {
                    // Below the origin is 3PI/2, keeping the result in [0, 2PI) rather than -PI/2.
                    calc_phase = 3 * Math.PI / 2;
                }
            }
            else if (y == ORIGIN_Y)
            {
                // On the horizontal axis through the origin (50, 50): right of it the phase is 0, left of it PI.
                calc_phase = x > ORIGIN_X ? 0.0 : Math.PI;
            }
            else if (x > ORIGIN_X)
            {
                // Y is flipped (ORIGIN_Y - y) so that up is positive. Upper right gives Atan2 in
                // (0, PI/2); for example (70, 30) gives Atan2(20, 20) = PI/4.
                if (y < ORIGIN_Y)
                {
                    calc_phase = Math.Atan2(ORIGIN_Y - y, x - ORIGIN_X);
                }
                else
                {
                    // Lower right: Atan2 is in (-PI/2, 0), and adding 2PI maps it to (3PI/2, 2PI).
                    calc_phase = Math.Atan2(ORIGIN_Y - y, x - ORIGIN_X) + (2 * Math.PI);
                }
            }
            else
            {
                if (y < ORIGIN_Y)
                {
                    // Upper left: Atan2 is already positive, in (PI/2, PI).
                    calc_phase = Math.Atan2(ORIGIN_Y - y, x - ORIGIN_X);
                }
                else
                {
                    // Lower left: Atan2 is in (-PI, -PI/2), and adding 2PI gives (PI, 3PI/2).
                    calc_phase = Math.Atan2(ORIGIN_Y - y, x - ORIGIN_X) + (2 * Math.PI);
                }
            }
            // Phase is set before gain. Each setter writes to the slice and repositions the
            // selector, so the final position comes from the new phase and the new gain together.
            ESCPhaseShiftRadians = calc_phase;
            ESCGain = calc_gain;
        }
    }
}
