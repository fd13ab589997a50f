/*
 * Abstract base for needle-style meters, built on BaseMeter's ballistics and direction. All
 * instances share one radial gradient brush, which the static constructor builds once from two
 * color stops. Subclasses turn a value into needle path data and react to ring changes through
 * SetRing. The Ring property calls SetRing only when the ring actually changes.
 */
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Path = System.Windows.Shapes.Path;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for AnalogMeter.xaml
    /// </summary>
    public abstract class AnalogMeter : BaseMeter
    {
        #region Private Fields

        // these should maybe be made configurable
        public const string METER_MIN_POSITION = "M10,0 L55,95";
        public const string METER_MAX_POSITION = "M10,0 L55,-95";

        private readonly static Color s_topBgColor = (Color)ColorConverter.ConvertFromString("#FF071219");
        protected Path needle;

        private readonly static Color s_bottomBgColor = (Color)ColorConverter.ConvertFromString("#FF0E2D40");
        /// <summary>
        /// In a radial gradient, offset 0 is the center and 1.0 is the outer edge, so the bottom
        /// color fills the middle and the top color the rim.
        /// </summary>
        private readonly static GradientStop s_topStop = new GradientStop(s_topBgColor, 1.0);
        private readonly static GradientStop s_bottomStop = new GradientStop(s_bottomBgColor, 0);
        /// <summary>
        /// Static field initializers run before this body, so both stops already exist when they
        /// are added.
        /// </summary>
        static AnalogMeter()
        {
            var gradientStopCol = new GradientStopCollection();
            gradientStopCol.Add(s_topStop);
            gradientStopCol.Add(s_bottomStop);
            s_topBackground = new RadialGradientBrush(gradientStopCol);
        }
        private readonly static RadialGradientBrush s_topBackground;

        private MeterRing _ring = MeterRing.Unknown;
        #endregion Private Fields

        #region Public Methods

        public abstract string GetMeterPathData(double value);

        #endregion Public Methods

        #region Protected Fields

        protected enum MeterRing { TopRing, BottomRing, Unknown }

        #endregion Protected Fields

        #region Protected Methods

        protected abstract void SetRing(MeterRing meterRing);

        #endregion Protected Methods

        #region Protected Properties

        protected string DefaultMeterPosition { get { return direction == MeterDirectionEnum.LeftToRight ? METER_MIN_POSITION : METER_MAX_POSITION; } }

        #endregion Protected Properties

        #region Protected Properties

        protected MeterRing Ring
        {
            get { return _ring; }
            set
            {
                // Ring starts as Unknown, so the first assignment of either real ring always
                // reaches SetRing; assigning the current ring again does nothing.
                if (value == _ring) return;
                _ring = value;
                SetRing(value);
            }
        }

        protected static RadialGradientBrush TopBackground { get { return s_topBackground; } }

        #endregion Protected Properties
    }
}
