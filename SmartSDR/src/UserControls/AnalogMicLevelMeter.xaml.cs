/*
 * Draws a bottom-ring mic-level needle meter, turning a level between -40 and +3 into a line path
 * from a pivot at 10,0 to a point 110 units out. New readings arrive through InputValue, are
 * copied into the base Value and drawn at once, while TriggerRedraw redraws from Value on the
 * dispatcher. The constructor enables ballistics with attack and a 0.2 decay factor.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace SmartSDR.UserControls
{
    public partial class AnalogMicLevelMeter : AnalogMeter
    {
        #region Dependency Properties

        public static readonly DependencyProperty InputValueProperty = 
            DependencyProperty.Register("InputValue", typeof(float), typeof(AnalogMicLevelMeter),
            new FrameworkPropertyMetadata(METER_MIN, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

        #endregion

        #region Properties

        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        #endregion

        #region Constructor
        public AnalogMicLevelMeter() : base()
        {
            // InitializeComponent has to come before the needle assignment, because it creates
            // needleMicLevel.
            InitializeComponent();

            BallisticsEnabled = true;           
            AttackBallisticsEnabled = true;
            DecayFactor = DEFAULT_DECAY_FACTOR;
            Value = METER_MIN;            
                     
            needle = needleMicLevel;
            needle.Data = Geometry.Parse(DefaultMeterPosition); 
			
			Ring = MeterRing.BottomRing;
        }
        #endregion

        const float METER_MIN = -40f;
        const float METER_MAX = 3f;
        const double DEFAULT_DECAY_FACTOR = 0.2;

        protected override async Task TriggerRedraw()
        {
            // The path update is marshalled to the control's dispatcher, whose thread owns the
            // needle geometry.
            await Dispatcher.InvokeAsync(() => needle.Data = Geometry.Parse(GetMeterPathData(Value)));
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is AnalogMicLevelMeter meter)) return;
            // A change can arrive before the constructor assigns needle, for instance while
            // InitializeComponent applies XAML values, so drawing is skipped until then.
            if (meter.needle == null) return;

            meter.Value = meter.InputValue;

            meter.needle.Data = Geometry.Parse(meter.GetMeterPathData(meter.Value));
        }

        public override string GetMeterPathData(double value)
        {
            // Clamp value to max and min
            if (value <= METER_MIN) return METER_MIN_POSITION;
            // Values at or beyond either end return the base class's fixed end positions without
            // any trigonometry.
            if (value >= METER_MAX) return METER_MAX_POSITION;

            double meterdbAngle;
            double x, y;

            // Below 0 the angle simplifies to 30 - 3 × value. For example, -20 gives 90°, x = 110,
            // y = 0 and the path "M10,0 L110,0"; -10 gives 60°, x ≈ 95.26 and y = -55.
            if (value < 0)
            {
                meterdbAngle = value + 40 + (value * -4 - 10);
                x = 110 * Math.Sin(Math.PI / 180 * meterdbAngle);
                y = -110 * Math.Cos(Math.PI / 180 * meterdbAngle);
            }
            else
            {
                // From 0 up to the maximum, the angle is value + 146 and y uses a positive cosine.
                // For example, 1 gives 147°, x ≈ 59.91 and y ≈ -92.25.
                meterdbAngle = value + 146;
                x = 110 * Math.Sin(Math.PI / 180 * meterdbAngle);
                y = 110 * Math.Cos(Math.PI / 180 * meterdbAngle);
            }

            string NewMeterPostion = $"M10,0 L{Flex.Util.StringHelper.DoubleToString(x)},{Flex.Util.StringHelper.DoubleToString(y)}";

            return NewMeterPostion;
        }

        protected override void SetRing(MeterRing meterRing)
        {
            // The top ring paints TopBackground behind the display, while the bottom ring sets the
            // background to null so whatever lies underneath shows through.
            if (meterRing == MeterRing.TopRing)
            {
                BottomRing.Visibility = Visibility.Collapsed;
                TopRing.Visibility = Visibility.Visible;

                gridDisplay.Background = AnalogMeter.TopBackground;
            }
            else
            {
                TopRing.Visibility = Visibility.Collapsed;
                BottomRing.Visibility = Visibility.Visible;

                gridDisplay.Background = null;
            }
        }
    }
}
