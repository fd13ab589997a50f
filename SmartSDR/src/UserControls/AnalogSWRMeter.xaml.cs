/*
 * Drives a dial-style SWR meter for ratios from 1 to 3, with both InputValue and the inherited
 * Value starting at 1. Input changes set Value and redraw the needle at once, and TriggerRedraw
 * does the same through the dispatcher. GetMeterPathData converts the ratio to a linear angle and
 * a straight needle path. SetRing swaps between top and bottom ring faces, starting on the bottom
 * one.
 */
using Flex.Util;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for AnalogSWRMeter.xaml
    /// </summary>
    public partial class AnalogSWRMeter : AnalogMeter
    {
        /// <summary>
        /// A default of 1 is the lowest ratio, so an unset meter rests at the minimum position.
        /// </summary>
        public static readonly DependencyProperty InputValueProperty = DependencyProperty.Register(
            "InputValue", typeof(float), typeof(AnalogSWRMeter),
            new FrameworkPropertyMetadata(1f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

        #region Constructor

        public AnalogSWRMeter()
        {
            InitializeComponent();

            BallisticsEnabled = true;
            AttackBallisticsEnabled = true;
            DecayFactor = DEFAULT_DECAY_FACTOR;
            Value = 1d;

            needle = needleSWR;
            needle.Data = System.Windows.Media.Geometry.Parse(DefaultMeterPosition);
            Ring = MeterRing.BottomRing;
        }

        #endregion

        private const float METER_MIN = 1;              // Min SWR Value
        private const float METER_MAX = 3;              // Max SWR Value
        private const double DEFAULT_DECAY_FACTOR = 0.2;     // Default decay factor, .2 was used to match WinForms version

        #region Dependancy Properties

        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        protected override async Task TriggerRedraw()
        {
            _ = await Dispatcher.InvokeAsync(() => needle.Data = System.Windows.Media.Geometry.Parse(GetMeterPathData(Value)), DispatcherPriority.Normal);
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalogSWRMeter meter)
                return;

            // Ignored until the constructor assigns needle.
            if (meter.needle == null)
                return;

            // Value receives the raw ratio; only drawing clamps it between 1 and 3.
            meter.Value = meter.InputValue;
            meter.needle.Data = System.Windows.Media.Geometry.Parse(meter.GetMeterPathData(meter.Value));
        }

        public override string GetMeterPathData(double value)
        {
            if (value <= METER_MIN)
                return METER_MIN_POSITION;

            if (value >= METER_MAX)
                return METER_MAX_POSITION;

            double YVal; double XVal;

            // Draw needle, WinForm Helix Analog Meter offsets SWR values by 30 degrees
            double angle = (value * 30) + ((value - METER_MIN) * 30);

            // The angle simplifies to 60 times value minus 30, so 1 maps to 30 degrees, 2 to 90
            // and 3 to 150. Value 1.5 gives 60 degrees, with sine 95.26 and cosine 55.
            YVal = 110 * Math.Sin((Math.PI / 180) * (angle));
            XVal = 110 * Math.Cos((Math.PI / 180) * (angle));
            
            // WPF path markup allows the space after the comma, so the string parses like the
            // other meters' paths.
            return $"M10,0 L{YVal.DoubleToString()}, {XVal.DoubleToString()}";
        }

        protected override void SetRing(MeterRing meterRing)
        {
            // A ring value other than the two cases leaves the faces as they are.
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

        #endregion
    }
}
