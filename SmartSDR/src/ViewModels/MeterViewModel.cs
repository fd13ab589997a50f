/*
 * Wraps a radio meter for display by subscribing to its DataReady event and storing each reading
 * in Value. Forward power is converted from dBm to watts and return loss from dB to SWR. A 0–100
 * FillPercentage is then derived from where Value sits between LowValue and HighValue, whose
 * setters keep a cached range for that division. Remove detaches from the meter, after which
 * readings are ignored and no further conversions apply.
 */
using System;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class MeterViewModel : ObservableObject
    {
        private double _range;
        private Meter _meter;
        public Meter Meter => _meter;
        private string _name;
        private double _lowValue;
        private double _highValue;
        private bool _isActive;
        /// <summary>
        /// Starts at double.MinValue so the first reading always differs and raises notifications,
        /// because a float reading can never equal it.
        /// </summary>
        private double _value = double.MinValue;
        private double _fillPercentage;

        public MeterViewModel(Meter meter)
        {
            _meter = meter;
            if (_meter != null)
            {
                _meter.DataReady += _meter_DataReady;

                Name = meter.Name;

                // Scales the FWD meter's dBm limits into watts so they match the converted Values.
                // For example, a High of 50 dBm becomes 10^2 = 100 W.
                if (meter.Name == "FWD" && meter.Units == MeterUnits.Dbm)
                {
                    LowValue = Math.Pow(10, (meter.Low - 30.0) / 10.0);
                    HighValue = Math.Pow(10, (meter.High - 30.0) / 10.0);
                }
                else
                {
                    LowValue = meter.Low;
                    HighValue = meter.High;
                }
            }
        }

        /// <summary>
        /// Unlike the other constructor, the supplied limits are used as given, even for a FWD dBm
        /// meter, so callers must pass them in the units Value will hold.
        /// </summary>
        public MeterViewModel(Meter meter, double lowValue, double highValue)
        {
            _meter = meter;
            if (_meter != null)
            {
                _meter.DataReady += _meter_DataReady;

                Name = meter.Name;
            }
            LowValue = lowValue;
            HighValue = highValue;
        }

        private void _meter_DataReady(Meter meter, float data)
        {
            // Ignores readings from any other meter and any that arrive after Remove has cleared
            // _meter.
            if (_meter == null || _meter != meter)
                return;

            Value = data;
        }

        public void Remove()
        {
            if (_meter == null)
                return;

            // Unsubscribing before clearing the field stops this instance receiving further data.
            _meter.DataReady -= _meter_DataReady;
            _meter = null;
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }

        public double LowValue
        {
            get => _lowValue;
            set
            {
                _lowValue = value;
                RaisePropertyChanged("LowValue");
                // Each limit setter recomputes _range, so once both are set it equals High minus
                // Low. FillPercentage is not recomputed until the next Value change.
                _range = _highValue - _lowValue;
            }
        }
        public double HighValue
        {
            get => _highValue;
            set
            {
                _highValue = value;
                RaisePropertyChanged("HighValue");
                _range = _highValue - _lowValue;
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    RaisePropertyChanged(nameof(IsActive));
                }
            }
        }

        public double Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    // Special case for forward power meter: convert dBm to watts
                    if (_meter?.Name == "FWD" && _meter.Units == MeterUnits.Dbm)
                    {
                        // For example, 40 dBm becomes 10^1 = 10 W.
                        _value = ConvertDbmToWatts(value);
                    }
                    // Special case for return loss meter: convert to SWR
                    else if (_meter?.Name == "RL" && _meter.Units == MeterUnits.Db)
                    {
                        _value = ConvertReturnLossToSWR(value);
                    }
                    else
                    {
                        _value = value;
                    }

                    RaisePropertyChanged(nameof(Value));
                    CalculateFillPercentage();
                }
            }
        }

        // Convert dBm to watts
        private double ConvertDbmToWatts(double dbm)
        {
            return Math.Pow(10, (dbm - 30.0) / 10.0);
        }

        // Convert return loss in dB to SWR
        private double ConvertReturnLossToSWR(double return_loss)
        {
            // For example, 20 dB return loss gives gamma 10^-1 = 0.1 and SWR 1.1/0.9 ≈ 1.22, while
            // 0 dB gives gamma 1 and infinite SWR.
            double gamma = Math.Pow(10, -return_loss / 20.0);  // Reflection coefficient
            return gamma == 1.0 ? double.PositiveInfinity : (1 + gamma) / (1 - gamma);
        }

        private void CalculateFillPercentage()
        {
            // Clamps to 0 or 100 outside the limits and is linear inside them. For example, Low 0,
            // High 100 W and Value 25 W give 25.0.
            if (_value <= _lowValue)
            {
                FillPercentage = 0.0;
            }
            else if (_value >= _highValue)
            {
                FillPercentage = 100.0;
            }
            else
            {
                FillPercentage = Math.Abs((_value - _lowValue) / _range) * 100.0;
            }
        }
        public double FillPercentage
        {
            get { return _fillPercentage; }
            set
            {
                if (_fillPercentage != value)
                {
                    _fillPercentage = value;
                    RaisePropertyChanged(nameof(FillPercentage));
                }
            }
        }
    }
}
