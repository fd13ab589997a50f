/*
 * Draws a needle-style compression meter. A float set on InputValue becomes the base meter's
 * Value, then becomes a WPF path-markup string for the needleCompression Path. Readings are
 * negated and clamped to a -25..0 span, then mapped to a needle angle. AllowMeterUpdates can hold
 * the needle at its default position. SetRing chooses which ring and background are shown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Flex.Util;

namespace SmartSDR.UserControls
{
    public partial class AnalogCompressionMeter : AnalogMeter
    {
        #region Constructor
        public AnalogCompressionMeter()
        {
            InitializeComponent();

            this.BallisticsEnabled = true;
            this.AttackBallisticsEnabled = true;
            this.DecayFactor = DEFAULT_DECAY_FACTOR;
            this.Value = 0;
            this.direction = MeterDirectionEnum.RightToLeft;

            // The needle field must be set before any path is drawn. The InputValue callback skips
            // all work while it is still null.
            this.needle = needleCompression;
            this.needle.Data = Geometry.Parse(this.DefaultMeterPosition);

            // set for compression
            this.Ring = MeterRing.BottomRing;
        }
        #endregion Constructor

        #region Private Fields
        /// <summary>
        /// These bounds apply to the negated reading, so an InputValue from 0 to 25 covers the
        /// dial.
        /// </summary>
        private const float METER_MIN = -25f;
        private const float METER_MAX = 0;
        private const double DEFAULT_DECAY_FACTOR = 0.2;
        #endregion Private Fields
        #region Dependency properties

        public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register("InputValue", typeof(float), typeof(AnalogCompressionMeter), new FrameworkPropertyMetadata(0.0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

        public float InputValue
        {
            get { return (float)GetValue(InputValueProperty); }
            set { SetValue(InputValueProperty, value); }
        }

        /// <summary>
        /// Rebuilds the needle geometry on the Dispatcher's thread and completes once the path has
        /// been set.
        /// </summary>
        protected override async Task TriggerRedraw()
        {
            await Dispatcher.InvokeAsync(() => needle.Data = Geometry.Parse(GetMeterPathData(Value)));
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalogCompressionMeter meter)
                return;

            // InitializeComponent runs before needle is assigned. A callback in that window
            // changes neither Value nor the needle.
            if (meter.needle == null)
                return;

            meter.Value = meter.InputValue;
            meter.needle.Data = Geometry.Parse(meter.GetMeterPathData(meter.Value));                       
        }

        public static readonly DependencyProperty AllowMeterUpdatesProperty =
            DependencyProperty.Register("AllowMeterUpdates", typeof(bool), typeof(AnalogCompressionMeter), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, OnAllowMeterUpdatesChanged));

        public bool AllowMeterUpdates
        {
            get { return (bool)GetValue(AllowMeterUpdatesProperty); }
            set { SetValue(AllowMeterUpdatesProperty, value); }
        }

        private static void OnAllowMeterUpdatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not AnalogCompressionMeter meter)
                return;

            // Finds the needle by name rather than through the needle field, then redraws it.
            // Turning updates off moves it to the default position, and turning them on restores
            // the current Value.
            if (!((Path)meter.FindName("needleCompression") is Path pathMeterNeedle))
                return;

            pathMeterNeedle.Data = Geometry.Parse(meter.GetMeterPathData(meter.Value));
        }
        #endregion Dependency properties

        #region Public Methods
        public override string GetMeterPathData(double value)
        {
            if (!AllowMeterUpdates)
                return DefaultMeterPosition;

            // Negation turns a positive reading into the meter's negative scale, so larger
            // readings move toward METER_MIN.
            value *= -1;

            if (value <= METER_MIN)
                return METER_MIN_POSITION;
            else if (value >= METER_MAX)
                return METER_MAX_POSITION;
            else
            {
                double x, y;
                // Maps the open span -25..0 onto 150..30 degrees. For example, InputValue 10 gives
                // value -10 and deg 78, so x ≈ 107.6 and y ≈ -22.9. The needle then runs from
                // (10,0) to that point, 110 units out.
                double deg = value * -4.8 + 30;

                x = 110 * Math.Sin(Math.PI / 180 * deg);
                // Angles are measured clockwise from straight up. Cosine is negated because screen
                // y grows downward.
                y = -(110 * Math.Cos(Math.PI / 180 * deg));

                return "M10,0 L" + StringHelper.DoubleToString(x) + "," + StringHelper.DoubleToString(y);
            }
        }
        #endregion Public Methods

        protected override void SetRing(MeterRing meterRing)
        {
            if (meterRing == MeterRing.TopRing)
            {
                this.BottomRing.Visibility = Visibility.Hidden;
                this.TopRing.Visibility = Visibility.Visible;
                // Only the top ring gets a background. The bottom ring branch clears it to null.
                this.gridDisplay.Background = AnalogMeter.TopBackground;
            }
            else
            {
                this.TopRing.Visibility = Visibility.Hidden;
                this.BottomRing.Visibility = Visibility.Visible;
                this.gridDisplay.Background = null;
            }
        }
    }
}
