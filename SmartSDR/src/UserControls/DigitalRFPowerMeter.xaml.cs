/*
 * Shows RF power as a bar whose width is the inherited Value scaled to FullWidth, with full scale
 * at 1.2 × MaxPower, and labels four tick texts as fractions of MaxPower. Changes to InputValue,
 * FullWidth or MaxPower, and TriggerRedraw on the dispatcher thread, all recompute the width
 * through GetMeterWidth. A MaxPower change also rewrites the tick labels first. Handlers do
 * nothing until the constructor has stored meterBar after InitializeComponent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for DigitalRFPowerMeter.xaml
    /// </summary>
    public partial class DigitalRFPowerMeter : DigitalMeter
    {
        public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register("InputValue", typeof(float), typeof(DigitalRFPowerMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));
        
        public static readonly DependencyProperty FullWidthProperty =
            DependencyProperty.Register("FullWidth", typeof(double), typeof(DigitalRFPowerMeter), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnFullWidthChanged));
        
        public static readonly DependencyProperty MaxPowerProperty =
            DependencyProperty.Register("MaxPower", typeof(double), typeof(DigitalRFPowerMeter), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnMaxPowerChanged));

        private const double DEFAULT_DECAY_FACTOR = 0.3;
        protected readonly System.Windows.Controls.Grid meterBar;
        /// <summary>
        /// Tick labels are these multipliers times MaxPower / 10; with MaxPower 100 they read 40,
        /// 80, 100 and 120, and the last one matches full scale.
        /// </summary>
        private static readonly List<int> TickMultipliers = new(4) { 4, 8, 10, 12 };

        public DigitalRFPowerMeter()
        {
            InitializeComponent();
            BallisticsEnabled = true;
            DecayFactor = DEFAULT_DECAY_FACTOR;

            meterBar = gridRFPowerMeter;
            meterBar.Width = 0d;
        }

        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalRFPowerMeter meter) return;
            if (meter.meterBar == null) return;

            // The value goes into the inherited Value first, since the width and later redraws are
            // computed from Value.
            meter.Value = meter.InputValue;
            meter.meterBar.Width = meter.GetMeterWidth(meter.Value);
        }

        public double FullWidth
        {
            get => (double)GetValue(FullWidthProperty);
            set => SetValue(FullWidthProperty, value);
        }

        protected override async Task TriggerRedraw()
        {
            // Sets the width on the dispatcher thread, so a redraw can be triggered from other
            // threads.
            await Dispatcher.InvokeAsync(()=> meterBar.Width=GetMeterWidth(Value) );
        }

        private static void OnFullWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalRFPowerMeter meter) return;
            if (meter.meterBar == null) return;

            meter.meterBar.Width = meter.GetMeterWidth(meter.Value);
        }

        public double MaxPower
        {
            get => (double)GetValue(MaxPowerProperty);
            set => SetValue(MaxPowerProperty, value);
        }

        private static void OnMaxPowerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalRFPowerMeter meter) return;
            if (meter.meterBar == null) return;

            // Labels are rewritten before the width so both reflect the new MaxPower at once.
            meter.UpdateTicks();
            meter.meterBar.Width = meter.GetMeterWidth(meter.Value);
        }

        public void UpdateTicks()
        {
            for (int i = 0; i < TickMultipliers.Count; i++)
            {
                // Labels are looked up by the names txtRfPowerMeterTick0 to txtRfPowerMeterTick3;
                // a name that is missing or not a TextBlock is skipped.
                if (FindName("txtRfPowerMeterTick" + i.ToString("D")) is System.Windows.Controls.TextBlock meterTick)
                {
                    meterTick.Text = (TickMultipliers[i] * MaxPower / 10).ToString("0");
                }
            }
        }

        /// <summary>
        /// Returns the new meter Width of InputValue relative to the provided value 
        /// </summary>
        /// <param name="value">Input value to convert</param>
        /// <returns>New meter Width of InputValue relative to the given value</returns>
        public override double GetMeterWidth(double value)
        {
            // Full scale sits at 120% of MaxPower: with MaxPower 100 and FullWidth 240, a value of
            // 50 gives 50 × 240 / 120 = 100.
            double meterWidth = (value) * FullWidth / (MaxPower * 1.2);
            // Clamping keeps over-range or negative readings within 0..FullWidth.
            if (meterWidth > FullWidth)
            {
                meterWidth = FullWidth;
            }
            else if (meterWidth < 0)
            {
                meterWidth = 0;
            }
            return meterWidth;
        }
    }
}
