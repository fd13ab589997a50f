/*
 * Drives an editor for the six filter presets of one mode group: it loads them from the radio,
 * validates each row and saves or resets them. The constructor builds six empty rows and re-raises
 * CanSave whenever any row changes. Choosing a mode group, directly or through
 * SetModeGroupFromSlice, reloads the rows from the radio. Loading then pushes the mode group, the
 * CW pitch and the active slice's RTTY mark and shift into every row. Radio changes to presets, CW
 * pitch or active slice, and slice changes to RTTY mark or shift, refresh that same context. Save
 * writes all six rows only when every row is valid; Reset passes the selected group to the radio.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class FilterPresetMenuViewModel : ObservableObject
    {
        private readonly Radio _radio;
        /// <summary>
        /// The slice whose PropertyChanged is hooked at present, kept so the handler can be
        /// detached again when the active slice changes.
        /// </summary>
        private Slice _subscribedSlice;

        public FilterPresetMenuViewModel(Radio radio)
        {
            _radio = radio;
            // Exactly six rows, matching the indices 0 to 5 that LoadPresetsFromRadio and
            // SavePresets walk; the list is never resized here.
            _filterPresetRows = new List<FilterPresetRowViewModel>()
            {
                new FilterPresetRowViewModel(),
                new FilterPresetRowViewModel(),
                new FilterPresetRowViewModel(),
                new FilterPresetRowViewModel(),
                new FilterPresetRowViewModel(),
                new FilterPresetRowViewModel(),
            };

            foreach (var row in _filterPresetRows)
            {
                // Any row edit can flip that row's validity, so CanSave is announced again for
                // anything bound to it.
                row.PropertyChanged += (s, e) => RaisePropertyChanged(nameof(CanSave));
            }

            _radio.PropertyChanged += Radio_PropertyChanged;
            // Goes through the setter, so when USBLSB differs from the field's default the presets
            // for it load at once.
            SelectedModeGroup = FilterPresetModeGroup.USBLSB;
        }

        private void Radio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Radio.FilterPresets):
                    LoadPresetsFromRadio();
                    break;
                case nameof(Radio.CWPitch):
                case nameof(Radio.ActiveSlice):
                    // Both the pitch and the slice feed row validation; a new active slice also
                    // needs the slice subscription moved.
                    UpdateRowValidationContext();
                    break;
            }
        }

        private void ActiveSlice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Slice.RTTYMark) || e.PropertyName == nameof(Slice.RTTYShift))
            {
                UpdateRowValidationContext();
            }
        }

        /// <summary>
        /// Keeps at most one slice subscription by unhooking the old slice before hooking the new
        /// one, then copies the context into every row. With no active slice, RTTY mark and shift
        /// become null and the rows skip their RTTY limits.
        /// </summary>
        private void UpdateRowValidationContext()
        {
            var slice = _radio.ActiveSlice;
            if (!ReferenceEquals(_subscribedSlice, slice))
            {
                if (_subscribedSlice != null)
                    _subscribedSlice.PropertyChanged -= ActiveSlice_PropertyChanged;
                _subscribedSlice = slice;
                if (_subscribedSlice != null)
                    _subscribedSlice.PropertyChanged += ActiveSlice_PropertyChanged;
            }

            foreach (var row in _filterPresetRows)
            {
                row.ModeGroup = _selectedModeGroup;
                row.CWPitch = _radio.CWPitch;
                row.RTTYMark = slice?.RTTYMark;
                row.RTTYShift = slice?.RTTYShift;
            }

            RaisePropertyChanged(nameof(CanSave));
        }

        /// <summary>
        /// Every enum value, offered as the choices for the mode-group picker.
        /// </summary>
        public IEnumerable<FilterPresetModeGroup> FilterPresetModes => Enum.GetValues(typeof(FilterPresetModeGroup)).Cast<FilterPresetModeGroup>();

        private FilterPresetModeGroup _selectedModeGroup;
        public FilterPresetModeGroup SelectedModeGroup
        {
            get => _selectedModeGroup;
            set
            {
                if (_selectedModeGroup == value) return;

                _selectedModeGroup = value;
                RaisePropertyChanged(nameof(SelectedModeGroup));
                LoadPresetsFromRadio();
            }
        }

        private List<FilterPresetRowViewModel> _filterPresetRows;
        public List<FilterPresetRowViewModel> FilterPresetRows
        {
            get { return _filterPresetRows; }
            private set
            {
                _filterPresetRows = value;
                RaisePropertyChanged(nameof(FilterPresetRows));
            }
        }

        /// <summary>
        /// Evaluated on each read; true only when every row passes its Name, Low and High checks.
        /// </summary>
        public bool CanSave => _filterPresetRows.All(row => row.IsValid);

        /// <summary>
        /// Builds text such as "Filter 2:\nLow: Must be a valid integer" for each invalid row,
        /// numbered from 1 and separated by blank lines. It returns an empty string when all rows
        /// are valid.
        /// </summary>
        public string GetAllValidationErrors()
        {
            var errors = new List<string>();
            for (int i = 0; i < _filterPresetRows.Count; i++)
            {
                var row = _filterPresetRows[i];
                if (!row.IsValid)
                    errors.Add($"Filter {i + 1}:\n{row.ValidationErrors}");
            }
            return string.Join("\n\n", errors);
        }

        private ICommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // The can-execute delegate reads CanSave each time it is queried, so it
                    // follows the rows' current validity.
                    _saveCommand = new RelayCommand<object>(
                        _ => SavePresets(),
                        _ => CanSave);
                }
                return _saveCommand;
            }
        }

        private ICommand _resetCommand;
        public ICommand ResetCommand
        {
            get
            {
                if (_resetCommand == null)
                {
                    _resetCommand = new RelayCommand<object>(
                        _ => ResetPresets());
                }
                return _resetCommand;
            }
        }

        /// <summary>
        /// A null mode changes nothing, and a mode the helper rejects with ArgumentException falls
        /// back to USBLSB.
        /// </summary>
        public void SetModeGroupFromSlice(string demodMode)
        {
            if (demodMode == null)
                return;

            FilterPresetModeGroup modeGroup;
            try
            {
                modeGroup = FilterPresetEnumHelpers.GetModeGroupFromSliceMode(demodMode);
            }
            catch (ArgumentException)
            {
                modeGroup = FilterPresetModeGroup.USBLSB;
            }

            // The setter returns early on an equal value without loading, so the radio's current
            // presets are reloaded explicitly here.
            if (_selectedModeGroup == modeGroup)
            {
                LoadPresetsFromRadio();
                return;
            }

            SelectedModeGroup = modeGroup;
        }

        /// <summary>
        /// Asks the radio for indices 0 to 5 of the selected group. A null preset leaves that row's
        /// previous text in place. Numbers are turned into strings because the rows edit and
        /// validate text. The validation context is refreshed last, so checks see the current
        /// group.
        /// </summary>
        public void LoadPresetsFromRadio()
        {
            if (_radio == null)
                return;

            for (int i = 0; i < 6; i++)
            {
                var preset = _radio.GetFilterPreset(_selectedModeGroup, (uint)i);
                if (preset != null)
                {
                    _filterPresetRows[i].Name = preset.Name;
                    _filterPresetRows[i].Low = preset.LowCut.ToString();
                    _filterPresetRows[i].High = preset.HighCut.ToString();
                }
            }

            RaisePropertyChanged(nameof(FilterPresetRows));
            UpdateRowValidationContext();
        }

        private void SavePresets()
        {
            // CanSave is checked again so invalid rows are not sent even when the method is
            // reached without the command's guard.
            if (_radio == null || !CanSave)
                return;

            for (int i = 0; i < 6; i++)
            {
                var row = _filterPresetRows[i];
                // LowValue and HighValue are the parsed integers; a row that passed validation
                // always parses.
                _radio.SaveFilterPreset(_selectedModeGroup, (uint)i, row.Name, row.LowValue, row.HighValue);
            }
        }

        /// <summary>
        /// Only the radio is told; the rows are not touched here and reload only if the radio then
        /// raises a FilterPresets change.
        /// </summary>
        private void ResetPresets()
        {
            if (_radio == null)
                return;

            _radio.ResetFilterPreset(_selectedModeGroup);
        }
    }
}
