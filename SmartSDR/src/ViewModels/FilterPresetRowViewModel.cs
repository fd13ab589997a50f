/*
 * Holds one filter preset as editable text (name, low cut and high cut) and validates it through
 * IDataErrorInfo, so WPF bindings can show an error per field. The checks use context pushed in
 * from outside: the mode group, CW pitch and RTTY mark and shift, all nullable, and a null value
 * skips the limits that depend on it. Setters raise change notifications for the fields whose
 * checks they affect, so bound controls query the indexer again. IsValid and ValidationErrors
 * reuse that same indexer, and LowValue and HighValue give the parsed numbers for saving.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class FilterPresetRowViewModel : ObservableObject, IDataErrorInfo
    {
        private FilterPresetModeGroup? _modeGroup;
        public FilterPresetModeGroup? ModeGroup
        {
            get => _modeGroup;
            set
            {
                // Raises Low and High rather than ModeGroup, because the group matters only to
                // those two checks.
                _modeGroup = value;
                RaisePropertyChanged(nameof(Low));
                RaisePropertyChanged(nameof(High));
            }
        }

        private int? _cwPitch;
        public int? CWPitch
        {
            get => _cwPitch;
            set
            {
                _cwPitch = value;
                // The pitch is read only by the CW branch of the Low check, so other groups need
                // no re-check.
                if (_modeGroup == FilterPresetModeGroup.CW)
                    RaisePropertyChanged(nameof(Low));
            }
        }

        private int? _rttyMark;
        public int? RTTYMark
        {
            get => _rttyMark;
            set
            {
                _rttyMark = value;
                // In RTTY the mark bounds both Low and High, so both are announced.
                if (_modeGroup == FilterPresetModeGroup.RTTY)
                {
                    RaisePropertyChanged(nameof(Low));
                    RaisePropertyChanged(nameof(High));
                }
            }
        }

        private int? _rttyShift;
        public int? RTTYShift
        {
            get => _rttyShift;
            set
            {
                _rttyShift = value;
                // Shift is used by both checks, but only Low is announced here.
                if (_modeGroup == FilterPresetModeGroup.RTTY)
                {
                    RaisePropertyChanged(nameof(Low));
                }
            }
        }

        private string _name = "";
        private string _low = "";
        private string _high = "";

        public FilterPresetRowViewModel() { }

        /// <summary>
        /// Copies the filter straight into the fields, raising no notifications.
        /// </summary>
        public FilterPresetRowViewModel(Filter filter)
        {
            _name = filter.Name;
            _low = filter.LowCut.ToString();
            _high = filter.HighCut.ToString();
        }

        /// <summary>
        /// A null indexer result means no error, so the row is valid only when all three fields
        /// return null.
        /// </summary>
        public bool IsValid => this["Name"] == null && this["Low"] == null && this["High"] == null;

        /// <summary>
        /// Joins the field messages with newlines, for example "Name: Max 4 characters\nHigh: Must
        /// be a valid integer". It is empty for a valid row.
        /// </summary>
        public string ValidationErrors
        {
            get
            {
                var errors = new List<string>();
                var nameError = this["Name"];
                if (nameError != null) errors.Add($"Name: {nameError}");
                var lowError = this["Low"];
                if (lowError != null) errors.Add($"Low: {lowError}");
                var highError = this["High"];
                if (highError != null) errors.Add($"High: {highError}");
                return string.Join("\n", errors);
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged(nameof(Name));
            }
        }

        public string Low
        {
            get => _low;
            set
            {
                _low = value;
                // Each cut's check reads the other, so both are announced to re-validate the pair.
                RaisePropertyChanged(nameof(Low));
                RaisePropertyChanged(nameof(High));
            }
        }

        public string High
        {
            get => _high;
            set
            {
                _high = value;
                RaisePropertyChanged(nameof(High));
                RaisePropertyChanged(nameof(Low));
            }
        }

        /// <summary>
        /// Unparsable text yields 0 instead of throwing.
        /// </summary>
        public int LowValue => int.TryParse(_low, out int lowCut) ? lowCut : 0;
        public int HighValue => int.TryParse(_high, out int highCut) ? highCut : 0;

        #region IDataErrorInfo

        /// <summary>
        /// No row-level error is reported; every message comes per property from the indexer.
        /// </summary>
        public string Error => null;

        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "Name":
                        // A name of five or more characters is rejected.
                        if (Name.Length > 4)
                            return "Max 4 characters";
                        break;

                    case "Low":
                        if (!int.TryParse(Low, out int lowCut))
                            return "Must be a valid integer";
                        if (lowCut < -12000 || lowCut > 12000)
                            return "Must be within range -12000 to 12000";
                        // When High does not parse, the comparisons are skipped here and High's
                        // own check reports the problem.
                        if (!int.TryParse(High, out int highCutForLow))
                            break;
                        if (lowCut >= highCutForLow)
                            return $"Low Cut ({lowCut}) must be lower than High Cut ({highCutForLow})";
                        // For example, Low 100 with High 105 is rejected here.
                        if (highCutForLow - lowCut < 10)
                            return $"Low Cut ({lowCut}) and High Cut ({highCutForLow}) must be at least 10Hz apart";
                        if (_modeGroup == null)
                            break;
                        switch (_modeGroup.Value)
                        {
                            case FilterPresetModeGroup.USBLSB:
                                if (lowCut < 0)
                                    return $"Low Cut cannot be below zero {_modeGroup.Value}";
                                break;
                            case FilterPresetModeGroup.CW:
                                // With a pitch of 600, a Low of -601 is rejected and -600 is
                                // accepted.
                                if (_cwPitch != null && lowCut < -_cwPitch.Value)
                                    return $"Low Cut cannot be below -{_cwPitch.Value} (negative CW Pitch)";
                                break;
                            case FilterPresetModeGroup.RTTY:
                                if (_rttyMark != null && _rttyShift != null)
                                {
                                    // Shift/2 uses integer division. With mark 2125 and shift 170
                                    // it is 85, so a Low below -9790 fails the first test and a
                                    // Low above -125 fails the second.
                                    if (lowCut - _rttyShift.Value / 2 < -12000 + _rttyMark.Value)
                                        return $"Low Cut cannot be below {-12000 + _rttyMark.Value + _rttyShift.Value / 2} for RTTY";
                                    if (lowCut - _rttyShift.Value / 2 > -(40 + _rttyShift.Value))
                                        return $"Low Cut cannot be above {-(40 + _rttyShift.Value / 2)} (Lower Tone)";
                                }
                                break;
                        }
                        break;

                    case "High":
                        if (!int.TryParse(High, out int highCut))
                            return "Must be a valid integer";
                        if (highCut < -12000 || highCut > 12000)
                            return "Must be within range -12000 to 12000";
                        // The relational checks run only when Low parses; otherwise Low's own
                        // check reports it.
                        if (int.TryParse(Low, out int lowCutForHigh))
                        {
                            if (lowCutForHigh >= highCut)
                                return $"High Cut ({highCut}) must be greater than Low Cut ({lowCutForHigh})";
                            // For example, Low 100 with High 130 passes the Low check's 10 Hz gap
                            // but is rejected here.
                            if (highCut - lowCutForHigh < 50)
                                return $"Low Cut ({lowCutForHigh}) and High Cut ({highCut}) must be at least 50Hz apart";
                            if (_modeGroup == FilterPresetModeGroup.RTTY && _rttyMark != null && _rttyShift != null)
                            {
                                // With mark 2125 and shift 170, a High above 2210 fails the first
                                // test and a High below 125 fails the second.
                                if (highCut - _rttyShift.Value / 2 > _rttyMark.Value)
                                    return $"High Cut cannot be above {_rttyMark.Value + _rttyShift.Value / 2} (RTTY Mark + 1/2 RTTY Shift)";
                                if (highCut < 40 + _rttyShift.Value / 2)
                                    return $"High Cut cannot be below {40 + _rttyShift.Value / 2} (Upper Tone)";
                            }
                        }
                        break;
                }

                return null;
            }
        }

        #endregion
    }
}
