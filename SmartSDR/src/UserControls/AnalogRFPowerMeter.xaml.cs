/*
 * Drives a dial-style RF power meter: the float InputValue feeds the inherited Value, which
 * GetMeterPathData turns into a straight needle path string that is parsed into the needle
 * geometry. Input changes redraw at once on the calling thread, while TriggerRedraw redraws
 * through the dispatcher. MaxPower is a plain field with no change notice. After changing it,
 * callers must call UpdateTicks to relabel the scale, and the needle uses the new scale only on
 * its next redraw.
 */
using Flex.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SmartSDR.UserControls
{
    public partial class AnalogRFPowerMeter : AnalogMeter
    {
        public static readonly DependencyProperty InputValueProperty = DependencyProperty.Register(
            "InputValue", typeof(float), typeof(AnalogRFPowerMeter),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        /// <summary>
        /// Full-scale power; the needle pegs at 1.2 times this, and tick labels are multiples of a
        /// tenth of it.
        /// </summary>
        public double MaxPower = 100;

        private const float METER_MIN = 0;
        private const float METER_MAX_MULTIPLIER = 1.2f;
        private const float METER_BASELINE_POWER_SCALE = 100f;
        private const double DEFAULT_DECAY_FACTOR = 0.2;
        /// <summary>
        /// With MaxPower 100 these give tick labels 40, 80, 100 and 120, in label index order.
        /// </summary>
        private static readonly List<int> TickMultipliers = [4, 8, 10, 12];

        public AnalogRFPowerMeter()
        {
            InitializeComponent();

            BallisticsEnabled = true;
            AttackBallisticsEnabled = true;
            DecayFactor = DEFAULT_DECAY_FACTOR;
            Value = 0.0;

            needle = needlePower;
            needle.Data = System.Windows.Media.Geometry.Parse(DefaultMeterPosition);
            Ring = MeterRing.BottomRing;
        }

        protected override async Task TriggerRedraw()
        {
            _ = await Dispatcher.InvokeAsync(() => needle.Data = System.Windows.Media.Geometry.Parse(GetMeterPathData(Value)), DispatcherPriority.Normal);
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalogRFPowerMeter meter)
                return;

            // A change that arrives before the constructor assigns needle is ignored.
            if (meter.needle == null)
                return;

            meter.Value = meter.InputValue;
            meter.needle.Data = System.Windows.Media.Geometry.Parse(meter.GetMeterPathData(meter.Value));
        }

        /// <summary>
        /// The value is scaled so that MaxPower spans 100 degrees past a 30 degree start. With
        /// MaxPower 100 and value 50 the angle is 80 degrees, putting the needle tip near
        /// 108.33,19.10; MaxPower 200 with value 100 gives the same angle. A MaxPower of 0 never
        /// reaches the division, since any positive value already meets the peg check.
        /// </summary>
        public override string GetMeterPathData(double value)
        {
            // Min Values
            if (value <= 0)
                return METER_MIN_POSITION;

            // Max Values
            if (value >= (MaxPower * METER_MAX_MULTIPLIER))
                return METER_MAX_POSITION;

            // Get a value Scaled according to Max Power
            double scaledValue = value / (MaxPower / METER_BASELINE_POWER_SCALE);

            // Draw needle, WinForm Helix Analog Meter offsets power values by 30 degrees
            double YVal = 110 * Math.Sin((Math.PI / 180) * (scaledValue + 30));
            double XVal = 110 * Math.Cos((Math.PI / 180) * (scaledValue + 30));
            return $"M10,0 L{YVal.DoubleToString()},{XVal.DoubleToString()}";
        }

        protected override void SetRing(MeterRing meterRing)
        {
            switch (meterRing)
            {
                case MeterRing.TopRing:
                    BottomRing.Visibility = Visibility.Hidden;
                    TopRing.Visibility = Visibility.Visible;
                    gridDisplay.Background = TopBackground;
                    break;

                case MeterRing.BottomRing:
                    TopRing.Visibility = Visibility.Hidden;
                    BottomRing.Visibility = Visibility.Visible;
                    gridDisplay.Background = null;
                    break;
            }
        }

        public void UpdateTicks()
        {
            for (int i = 0; i < TickMultipliers.Count; i++)
            {
                // FindName yields null for a missing name, which the check skips; index i selects
                // label 0 to 3 on each ring.
                var labelTopRing = (TextBlock)FindName($"txtRfPowerMeterTickTopRing{i:D}")!;
                if (labelTopRing is not null)
                    labelTopRing.Text = (TickMultipliers[i] * (MaxPower / 10)).ToString("0");

                var labelBottomRing = (TextBlock)FindName($"txtRfPowerMeterTickBottomRing{i:D}")!;
                if (labelBottomRing is not null)
                    labelBottomRing.Text = (TickMultipliers[i] * (MaxPower / 10)).ToString("0");
            }
        }
    }
}
