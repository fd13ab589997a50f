/*
 * Drives a horizontal bar whose width shows a forward-power reading, mapped linearly from 0 to
 * 1000 onto the current FullWidth and clamped at both ends. A change to InputValue copies the
 * reading into the inherited Value and resizes the bar at once. A change to FullWidth resizes the
 * bar from the current Value. The TriggerRedraw override reapplies the width on the dispatcher
 * thread. The constructor turns on the base meter's ballistics with a decay factor of 0.3.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for SAmpFwdPowerMeter.xaml
    /// </summary>
    public partial class SAmpFwdPowerMeter :  DigitalMeter
    {
        private const double METER_MIN_WIDTH = 0d;  // A zero length bar

        /// <summary>
        /// Readings at or below METER_MIN give a zero-width bar and readings at or above METER_MAX
        /// fill FullWidth; their span of 1000 is the divisor in GetMeterWidth.
        /// </summary>
        private const float METER_MIN = 0f;
        private const float METER_MAX = 1000f;

        private const double DEFAULT_DECAY_FACTOR = 0.3;

        /// <summary>
        /// Named grid from the XAML, taken in the constructor; both property callbacks return early
        /// while it is still null.
        /// </summary>
        protected readonly Grid meterBar;

        #region Construction
        public SAmpFwdPowerMeter()
        {
            InitializeComponent();

            this.BallisticsEnabled = true;
            this.DecayFactor = DEFAULT_DECAY_FACTOR;

            // Assigned after InitializeComponent, because the named element only exists once the
            // XAML has loaded.
            meterBar = this.gridFwdPwrMeter;
            meterBar.Width = METER_MIN_WIDTH;
        }

        #endregion

        #region SAmpFwdPower Dependency Property
        /// <summary>
        /// Represents the input value for the SAmpFwdPower meter. This is a dependency
        /// property.
        /// </summary>
        public static readonly DependencyProperty InputValueProperty = DependencyProperty.Register("InputValue", typeof(float), typeof(SAmpFwdPowerMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

        public float InputValue
        {
            get { return (float)GetValue(InputValueProperty); }
            set { SetValue(InputValueProperty, value); }
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ourMeter = d as SAmpFwdPowerMeter; if (ourMeter == null) return;
            if (ourMeter.meterBar == null) return;
            // The width is computed from Value, not from InputValue, so it follows whatever Value
            // holds after the assignment.
            ourMeter.Value = ourMeter.InputValue;
            ourMeter.meterBar.Width = ourMeter.GetMeterWidth(ourMeter.Value);
        }

        #endregion

        public double FullWidth
        {
            get { return (double)GetValue(FullWidthProperty); }
            set { SetValue(FullWidthProperty, value); }
        }

        public static readonly DependencyProperty FullWidthProperty = DependencyProperty.Register("FullWidth", typeof(double), typeof(SAmpFwdPowerMeter), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, OnFullWidthChanged));

        protected override async Task TriggerRedraw()
        {
            // Dispatcher.InvokeAsync moves the width update onto the UI thread, so a redraw may be
            // requested from any thread.
            await Dispatcher.InvokeAsync(() => meterBar.Width = GetMeterWidth(Value));
        }

        private static void OnFullWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ourMeter = d as SAmpFwdPowerMeter; if (ourMeter == null) return;
            if (ourMeter.meterBar == null) return;
            ourMeter.meterBar.Width = ourMeter.GetMeterWidth(ourMeter.Value);
        }

        /// <summary>
        /// Gets the meter width for a given value.
        /// </summary>
        public override double GetMeterWidth(double value)
        {
            // Example with FullWidth 300: value 250 gives 0.25*300 = 75, value 1500 gives 450
            // which is clamped to 300, and a negative value is clamped to 0. With the default
            // FullWidth of 0, every value gives 0.
            var meterWidth = ((value - METER_MIN) / (METER_MAX - METER_MIN)) * FullWidth;

            if (meterWidth > FullWidth) return FullWidth;
            if (meterWidth < 0d) return 0d;
            return meterWidth;
        }
    }
}
