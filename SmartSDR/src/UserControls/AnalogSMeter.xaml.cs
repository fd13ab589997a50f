/*
 * Drives a dial-style S-meter for signal levels between -127 and -13. Input changes set Value and
 * redraw the needle at once, and TriggerRedraw redraws through the dispatcher. GetMeterPathData
 * maps the level to an angle, with a steeper scale below S9 than above it. Only the top ring face
 * is supported, and a UsePeak flag switches the caption text.
 */
using Flex.Util;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for AnalogSMeter.xaml
    /// </summary>
    public partial class AnalogSMeter : AnalogMeter
    {
        public static readonly DependencyProperty InputValueProperty = DependencyProperty.Register(
            "InputValue", typeof(float), typeof(AnalogSMeter),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

        #region Constructor

        public AnalogSMeter()
        {
            InitializeComponent();

            BallisticsEnabled = true;
            AttackBallisticsEnabled = true;
            DecayFactor = DEFAULT_DECAY_FACTOR;
            Value = METER_MIN;

            needle = needleSMeter;
            needle.Data = System.Windows.Media.Geometry.Parse(DefaultMeterPosition);
            // SetRing accepts only TopRing and throws for any other ring.
            Ring = MeterRing.TopRing;
        }

        #endregion

        private const double METER_MIN = -127;          // Min S-Meter Value
        private const double METER_MAX = -13;           // Max S-Meter Value
        private const double METER_S9_VALUE = -73;      // S9 Meter Value, used for dB breakpoint so we don't undershoot S9
        private const double DEFAULT_DECAY_FACTOR = 0.42;    // Low priority meter, be twice as slow to start

        #region Dependancy Properties

        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        /// <summary>
        /// Redraws from the current Value on the dispatcher thread, awaiting completion.
        /// </summary>
        protected override async Task TriggerRedraw()
        {
            _ = await Dispatcher.InvokeAsync(() => needle.Data = System.Windows.Media.Geometry.Parse(GetMeterPathData(Value)), DispatcherPriority.Normal);
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalogSMeter meter)
                return;

            // Ignored until the constructor assigns needle.
            if (meter.needle == null)
                return;

            // Value receives the input unchanged; this code limits it only when drawing, in
            // GetMeterPathData.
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

            // Below S9 the angle rises 1.25 degrees per unit: value -100 gives -100 + 163 + 21/4 =
            // 68.25 degrees, and values just under -73 approach 102 degrees.
            if (value < METER_S9_VALUE)
            {
                
                // S1 through S9 region
                double totalD = value + 163 + (value - METER_MIN - 6) / 4;
                
                // Sine becomes the first path coordinate and cosine the second, on a 110 unit
                // radius.
                YVal = 110 * Math.Sin((Math.PI / 180) * (totalD));
                XVal = 110 * Math.Cos((Math.PI / 180) * (totalD));
            }
            else
            {

                // S9 through S9+60 region
                double totalD = value + 178 - (value - METER_S9_VALUE) / 4;
                
                // Above S9 the angle rises 0.75 degrees per unit, starting at 105 degrees for -73
                // and reaching 150 at -13, where the max position already applies.
                YVal = 110 * Math.Sin((Math.PI / 180) * (totalD));
                XVal = 110 * Math.Cos((Math.PI / 180) * (totalD));
            }

            return $"M10,0 L{YVal.DoubleToString()},{XVal.DoubleToString()}";
        }

        protected override void SetRing(MeterRing meterRing)
        {
            switch (meterRing)
            {
                case MeterRing.TopRing:
                    // No Bottom Ring for S-Meter
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        #endregion

        #region UsePeak Property

        // Using a DependencyProperty as the backing store for UsePeakProperty.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty UsePeakProperty =
                DependencyProperty.Register("UsePeak", typeof(bool), typeof(AnalogSMeter),
                        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, OnUsePeakChanged));

        // Specify if the meter label shows the peak S-Meter reading
        public bool UsePeak
        {
            get { return (bool)GetValue(UsePeakProperty); }
            set { SetValue(UsePeakProperty, value); }
        }

        private static void OnUsePeakChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalogSMeter meter)
                return;

            if (meter.needle == null)
                return;

            // Runs only on a change, so while UsePeak keeps its default of true this caption text
            // is never set here; it is also skipped while needle is null.
            meter.SMeterLabel.Text = meter.UsePeak ? "S-Meter Peak" : "S-Meter";
        }

        #endregion
    }
    
}
