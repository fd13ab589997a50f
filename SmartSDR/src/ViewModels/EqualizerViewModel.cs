/*
 * Keeps a two-way copy of one radio Equalizer's enable flag and its nine band levels. EQ_select
 * chooses which equalizer via Radio.FindEqualizerByEQSelect and saves the choice in user settings;
 * the constructor restores it. Attaching an equalizer rehooks its PropertyChanged and copies all
 * values in through UpdateSettings. Band and enable setters write to the equalizer, and the
 * equalizer's events feed values back through those same setters.
 */
using System;
using System.ComponentModel;

using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class EqualizerViewModel : ObservableObject
    {
        // Properties
        private Radio _radio;

        private Equalizer _equalizer;
        /// <summary>
        /// Only a different instance triggers the rehook and reload. A null value detaches the
        /// handler but leaves the last shown values in place.
        /// </summary>
        internal Equalizer Equalizer
        {
            get => _equalizer;
            set
            {
                if (_equalizer != value)
                {
                    if (_equalizer != null)
                        _equalizer.PropertyChanged -= Equalizer_PropertyChanged;

                    _equalizer = value;

                    if (_equalizer != null)
                        _equalizer.PropertyChanged += Equalizer_PropertyChanged;
                    UpdateSettings();
                }
            }
        }

        private bool _eq_enabled;
        public bool EQ_enabled
        {
            get => _eq_enabled;
            set
            {
                // Stored even without an equalizer, but the change is only raised when one is
                // attached. There is no equality check, so every set writes to the equalizer.
                _eq_enabled = value;
                if(_equalizer != null)
                {
                    _equalizer.EQ_enabled = _eq_enabled;
                    RaisePropertyChanged("EQ_enabled");
                }
            }
        }

        private EqualizerSelect _eq_select;
        public EqualizerSelect EQ_select
        {
            get => _eq_select;
            set
            {
                // Also runs when the value is unchanged but no equalizer is attached. This lets
                // the constructor's restore, or a later re-selection, retry the lookup.
                if (_eq_select != value || _equalizer == null)
                {
                    _eq_select = value;

                    // Without a radio the selection is still saved, but no equalizer is attached.
                    if (_radio != null)
                        Equalizer = _radio.FindEqualizerByEQSelect(_eq_select);

                    // save the equalizer selection
                    if (Properties.Settings.Default.EQ_select != _eq_select.ToString())
                    {
                        Properties.Settings.Default.EQ_select = _eq_select.ToString();
                        Properties.Settings.Default.Save();
                    }

                    RaisePropertyChanged("EQ_select");
                }
            }
        }

        private int _level_32Hz;
        /// <summary>
        /// All nine band setters follow the same pattern: store the value, then write it to the
        /// equalizer and raise the change only if one is attached.
        /// </summary>
        public int level_32Hz
        {
            get => _level_32Hz;
            set
            {
                _level_32Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_32Hz = _level_32Hz;
                    RaisePropertyChanged("level_32Hz");
                }
            }
        }

        private int _level_63Hz;
        public int level_63Hz
        {
            get => _level_63Hz;
            set
            {
                _level_63Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_63Hz = _level_63Hz;
                    RaisePropertyChanged("level_63Hz");
                }
            }
        }

        private int _level_125Hz;
        public int level_125Hz
        {
            get => _level_125Hz;
            set
            {
                _level_125Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_125Hz = _level_125Hz;
                    RaisePropertyChanged("level_125Hz");
                }
            }
        }

        private int _level_250Hz;
        public int level_250Hz
        {
            get => _level_250Hz;
            set
            {
                _level_250Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_250Hz = _level_250Hz;
                    RaisePropertyChanged("level_250Hz");
                }
            }
        }

        private int _level_500Hz;
        public int level_500Hz
        {
            get => _level_500Hz;
            set
            {
                _level_500Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_500Hz = _level_500Hz;
                    RaisePropertyChanged("level_500Hz");
                }
            }
        }

        private int _level_1000Hz;
        public int level_1000Hz
        {
            get => _level_1000Hz;
            set
            {
                _level_1000Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_1000Hz = _level_1000Hz;
                    RaisePropertyChanged("level_1000Hz");
                }
            }
        }

        private int _level_2000Hz;
        public int level_2000Hz
        {
            get => _level_2000Hz;
            set
            {
                _level_2000Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_2000Hz = _level_2000Hz;
                    RaisePropertyChanged("level_2000Hz");
                }
            }
        }

        private int _level_4000Hz;
        public int level_4000Hz
        {
            get => _level_4000Hz;
            set
            {
                _level_4000Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_4000Hz = _level_4000Hz;
                    RaisePropertyChanged("level_4000Hz");
                }
            }
        }

        private int _level_8000Hz;
        public int level_8000Hz
        {
            get => _level_8000Hz;
            set
            {
                _level_8000Hz = value;
                if(_equalizer != null)
                {
                    _equalizer.level_8000Hz = _level_8000Hz;
                    RaisePropertyChanged("level_8000Hz");
                }
            }
        }
        
        private double _eqSliderOpacity = 1.0;
        /// <summary>
        /// Only raised on an actual change; it isn't tied to the equalizer at all.
        /// </summary>
        public double EqCompOpacity
        {
            get => _eqSliderOpacity;
            set
            {
                if (_eqSliderOpacity != value)
                {
                    _eqSliderOpacity = value;
                    RaisePropertyChanged("EqCompOpacity");
                }
            }
        }

        // Methods
        public EqualizerViewModel(Radio radio)
        {
            _radio = radio;            

            // If the saved text doesn't parse as an EqualizerSelect, no selection is made and no
            // equalizer is attached until EQ_select is set.
            if (Enum.TryParse(Properties.Settings.Default.EQ_select, out EqualizerSelect ees))
            {
                EQ_select = ees;
            }
        }

        private void Equalizer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // If no equalizer is attached, the sender is adopted without subscribing or reloading
            // settings.
            if (_equalizer == null)
            {
                if (sender is Equalizer eq)
                    _equalizer = eq;
            }

            if (_equalizer == null)
                return;

            switch (e.PropertyName)
            {
                case "RadioAck":
                    // A positive acknowledgement reloads every value from the equalizer.
                    if (_equalizer.RadioAck)
                        UpdateSettings();
                    break;

                case "EQ_select":
                    // Going through the setter may switch this view model to a different equalizer
                    // and save that choice.
                    EQ_select = _equalizer.EQ_select;
                    break;

                case "EQ_enabled":
                    EQ_enabled = _equalizer.EQ_enabled;
                    break;

                case "level_32Hz":
                    // Writing back through the setter also sends the same value back to the
                    // equalizer.
                    level_32Hz = _equalizer.level_32Hz;
                    break;

                case "level_63Hz":
                    level_63Hz = _equalizer.level_63Hz;
                    break;

                case "level_125Hz":
                    level_125Hz = _equalizer.level_125Hz;
                    break;

                case "level_250Hz":
                    level_250Hz = _equalizer.level_250Hz;
                    break;

                case "level_500Hz":
                    level_500Hz = _equalizer.level_500Hz;
                    break;

                case "level_1000Hz":
                    level_1000Hz = _equalizer.level_1000Hz;
                    break;

                case "level_2000Hz":
                    level_2000Hz = _equalizer.level_2000Hz;
                    break;

                case "level_4000Hz":
                    level_4000Hz = _equalizer.level_4000Hz;
                    break;

                case "level_8000Hz":
                    level_8000Hz = _equalizer.level_8000Hz;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Public so callers can force a full resync. Each assignment goes through the setters,
        /// which also write back to the equalizer.
        /// </summary>
        public void UpdateSettings()
        {
            if (_equalizer == null)
                return;

            EQ_enabled = _equalizer.EQ_enabled;
            level_32Hz = _equalizer.level_32Hz;
            level_63Hz = _equalizer.level_63Hz;
            level_125Hz = _equalizer.level_125Hz;
            level_250Hz = _equalizer.level_250Hz;
            level_500Hz = _equalizer.level_500Hz;
            level_1000Hz = _equalizer.level_1000Hz;
            level_2000Hz = _equalizer.level_2000Hz;
            level_4000Hz = _equalizer.level_4000Hz;
            level_8000Hz = _equalizer.level_8000Hz;
        }
    }
}
