/*
 * Draws a microphone level bar and a peak marker whose widths and colour follow dB dependency
 * properties. Every property change, and every TriggerRedraw call, goes through the same two
 * steps. First, setMeterWidths turns Value, PeakValue, the level range and the widths into cached
 * width, margin and brush fields. Then Redraw copies those cached fields onto gridLevelMeter and
 * rectPeak. Handlers ignore changes until the constructor has stored meterBar, so values applied
 * during InitializeComponent draw nothing, and TriggerRedraw moves both steps onto the dispatcher
 * thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for DigitalMicLevelMeter.xaml
    /// </summary>
    public partial class DigitalMicLevelMeter : DigitalMeter
    {
        #region Properties

        //float  MicLevel in Meter scale
        public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register("InputValue", typeof(float), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));
        /// <summary>
        /// Gets or sets the input value of the digital meter.
        /// </summary>
        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        /// <summary>
        /// Copies the new InputValue into the inherited Value before recomputing, because
        /// setMeterWidths reads Value, not InputValue.
        /// </summary>
        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            // meterBar is assigned only after InitializeComponent returns, so changes applied
            // while the XAML loads stop here instead of touching elements that are not yet stored;
            // the other handlers use the same guard.
            if (meter.meterBar == null) return;

            meter.Value = meter.InputValue;
            meter.setMeterWidths();
            meter.Redraw();
        }

        //float -40 -- 0 dB
        public static readonly DependencyProperty PeakValueProperty =
            DependencyProperty.Register("PeakValue", typeof(float), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnPeakValueChanged));
        public float PeakValue
        {
            get => (float)GetValue(PeakValueProperty);
            set => SetValue(PeakValueProperty, value);
        }
        /// <summary>
        /// Unlike the input handler, a peak change leaves Value untouched and only recomputes the
        /// peak position and colour.
        /// </summary>
        private static void OnPeakValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        /// <summary>
        /// Full meter bar width
        /// </summary>
        public static readonly DependencyProperty FullWidthProperty =
            DependencyProperty.Register("FullWidth", typeof(double), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnFullWidthChanged));
        public double FullWidth
        {
            get => (double)GetValue(FullWidthProperty);
            set => SetValue(FullWidthProperty, value);
        }
        private static void OnFullWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        /// <summary>
        /// Peak Margin Y
        /// </summary>
        public static readonly DependencyProperty PeakMarginYProperty =
            DependencyProperty.Register("PeakMarginY", typeof(double), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnPeakMarginYChanged));
        public double PeakMarginY
        {
            get => (double)GetValue(PeakMarginYProperty);
            set => SetValue(PeakMarginYProperty, value);
        }
        private static void OnPeakMarginYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        /// <summary>
        /// Peak Width
        /// </summary>
        public static readonly DependencyProperty MicPeakWidthProperty =
            DependencyProperty.Register("MicPeakWidth", typeof(double), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnMicPeakWidthChanged));
        public double MicPeakWidth
        {
            get => (double)GetValue(MicPeakWidthProperty);
            set => SetValue(MicPeakWidthProperty, value);
        }
        private static void OnMicPeakWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        /// <summary>
        /// Minimum dB value.
        /// </summary>
        public static readonly DependencyProperty MinLevelProperty =
            DependencyProperty.Register("MinLevel", typeof(float), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMinLevelChanged));
        /// <summary>
        /// Gets or sets the minimum dB value.
        /// </summary>
        public float MinLevel
        {
            get => (float)GetValue(MinLevelProperty);
            set => SetValue(MinLevelProperty, value);
        }
        private static void OnMinLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        /// <summary>
        /// Gets or sets the maximum dB value.
        /// </summary>
        public static readonly DependencyProperty MaxLevelProperty =
            DependencyProperty.Register("MaxLevel", typeof(float), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMaxLevelChanged));
        public float MaxLevel
        {
            get => (float)GetValue(MaxLevelProperty);
            set => SetValue(MaxLevelProperty, value);
        }
        private static void OnMaxLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        /// <summary>
        /// Defaults to true; switching it to false makes the next recompute blank the bar and hide
        /// the peak marker rather than keep the last reading.
        /// </summary>
        public static readonly DependencyProperty AllowMeterUpdatesProperty =
            DependencyProperty.Register("AllowMeterUpdates", typeof(bool), typeof(DigitalMicLevelMeter), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, OnAllowMeterUpdatesChanged));
        public bool AllowMeterUpdates
        {
            get => (bool)GetValue(AllowMeterUpdatesProperty);
            set => SetValue(AllowMeterUpdatesProperty, value);
        }
        private static void OnAllowMeterUpdatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalMicLevelMeter meter) return;
            if (meter.meterBar == null) return;

            meter.setMeterWidths();
            meter.Redraw();
        }

        #endregion

        #region Animation

        private const double DEFAULT_DECAY_FACTOR = 0.6; //speed at which the meter bar is animated toward target value, smaller for faster response

        /// <summary>
        /// Output of setMeterWidths, held between computing and drawing so that Redraw only assigns
        /// and does no arithmetic of its own.
        /// </summary>
        double LastValueWidth = double.NaN;
        double LastPeak = double.NaN;
        Thickness LastPeakMargin = new Thickness(0d, 0d, 0d, 0d);
        SolidColorBrush LastPeakFill;

        /// <summary>
        /// Fixed peak colours chosen by setMeterWidths; the transparent brush hides the marker
        /// without changing its layout.
        /// </summary>
        private readonly SolidColorBrush peak_brush_transparent = new(Color.FromArgb(0, 0, 0, 0));
        private readonly SolidColorBrush peak_brush_green = new(Color.FromArgb(255, 38, 212, 38));
        private readonly SolidColorBrush peak_brush_yellow = new(Colors.Yellow);
        private readonly SolidColorBrush peak_brush_red = new(Colors.Red);

        #endregion

        protected readonly Grid meterBar;

        public DigitalMicLevelMeter()
        {
            InitializeComponent();
            BallisticsEnabled = false;
            DecayFactor = DEFAULT_DECAY_FACTOR;

            // populate meter vars
            meterBar = gridLevelMeter;
            // Starting at zero width keeps the bar empty until the first value is drawn.
            gridLevelMeter.Width = 0d;

            //freeze brushes
            peak_brush_transparent.Freeze();
            // Freezing makes the brushes read-only, so the same instances can be reassigned to
            // rectPeak on every redraw.
            peak_brush_green.Freeze();
            peak_brush_yellow.Freeze();
            peak_brush_red.Freeze();
        }

        /// <summary>
        /// Computes the cached bar width, peak margin and peak brush from the current properties
        /// without touching any UI element; Redraw applies them afterwards.
        /// </summary>
        private void setMeterWidths()
        {
            if (!AllowMeterUpdates)
            {
                // With updates disabled the bar drops to zero width and the peak marker moves to
                // the left edge in transparent, keeping the configured vertical offset.
                LastValueWidth = 0d;
                LastPeakMargin = new Thickness(0d, PeakMarginY, 0d, 0d);
                LastPeakFill = peak_brush_transparent;
                return;
            }

            // Levels up to 0 dB share this first part of the bar and levels above 0 dB the
            // remaining thirtieth; with FullWidth 300 that is 290 and 10.
            double fullWidthWithoutPeak = 0.9666666666666667 * FullWidth;
            double newValueWidth = 0d;
            double newPeakWidth = 0d;
            // Determine Mic Level Meter value widths
            if (Value <= 0)
            {
                // Linear from MinLevel to 0, with MinLevel negative so that -1 * MinLevel is the
                // span: with MinLevel -40 and Value -20, (-20 + 40) / 40 × 290 = 145.
                newValueWidth = (Value - MinLevel) / (-1 * MinLevel) * fullWidthWithoutPeak;
            }
            else
            {
                // Above 0 dB the value scales against MaxLevel into the short top segment: with
                // MaxLevel 10 and Value 5, 5 / 10 × 10 + 290 = 295.
                newValueWidth = (Value) / (MaxLevel) * (FullWidth - (fullWidthWithoutPeak)) + (fullWidthWithoutPeak);
            }

            // Determine mic peak value width
            if (PeakValue <= 0)
            {
                // The peak uses the same two-segment mapping as the level.
                newPeakWidth = (PeakValue - MinLevel) / (-1 * MinLevel) * fullWidthWithoutPeak;
            }
            else
            {
                newPeakWidth = (PeakValue) / (MaxLevel) * (FullWidth - (fullWidthWithoutPeak)) + (fullWidthWithoutPeak);
            }

            // Check Mic Level Meter value width boundaries
            if (newValueWidth > FullWidth)
            {
                // Clamping keeps a level beyond MaxLevel or below MinLevel inside 0..FullWidth.
                newValueWidth = FullWidth;
            }
            else if (newValueWidth < 0)
            {
                newValueWidth = 0;
            }

            // Check Mic Level Meter peak value width boundaries
            if (Double.IsNaN(newPeakWidth) || newPeakWidth < 0)
            {
                // NaN, which 0 / 0 gives when PeakValue and MinLevel are both 0, is reset to the
                // left edge along with negative widths.
                newPeakWidth = 0;
            }
            else if (newPeakWidth > (FullWidth - MicPeakWidth))
            {
                // The peak width becomes the marker's left margin, so it is capped at FullWidth
                // minus MicPeakWidth to keep the whole marker inside the bar; with 300 and 4 the
                // cap is 296.
                newPeakWidth = FullWidth - MicPeakWidth;
            }

            LastValueWidth = newValueWidth;
            LastPeak = newPeakWidth;
            // PeakMarginY only sets the marker's top offset; right and bottom margins stay 0.
            Thickness newPeakMargin = new Thickness(newPeakWidth, PeakMarginY, 0d, 0d);
            LastPeakMargin = newPeakMargin;
            SolidColorBrush newPeakFill;
            // Colour bands by peak dB: at or below -40 the marker is transparent, up to -10 green,
            // up to -0.5 yellow, and red above that; a peak of -3 is yellow.
            if (PeakValue <= -40f)
            {
                newPeakFill = peak_brush_transparent;
            }
            else if (PeakValue <= -10f)
            {
                newPeakFill = peak_brush_green;
            }
            else if (PeakValue <= -0.5f)
            {
                newPeakFill = peak_brush_yellow;
            }
            else
            {
                newPeakFill = peak_brush_red;
            }
            LastPeakFill = newPeakFill;
        }

        /// <summary>
        /// Only assigns the cached values, so it must follow setMeterWidths and run on the UI
        /// thread because it touches UI elements.
        /// </summary>
        protected void Redraw() // update UI elements in reaction to data layer changes
        {
            gridLevelMeter.Width = LastValueWidth;
            rectPeak.Fill = LastPeakFill;
            rectPeak.Margin = LastPeakMargin;
        }

        protected override async Task TriggerRedraw() // Invokes Redraw on the UI thread.
        {
            // InvokeAsync runs both steps on the control's dispatcher thread, in order, so
            // TriggerRedraw can be called from other threads; the await finishes once they have
            // run.
            await Dispatcher.InvokeAsync(() =>
            {
                setMeterWidths();
                Redraw();
            });
        }

        public override double GetMeterWidth(double value) // Obsolete, method remains for abstract correspondence
        {
            // Ignores its argument and returns the bar's current width.
            return gridLevelMeter.Width;
        }
    }
}
