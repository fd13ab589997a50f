/*
 * Shows an SWR reading as the width of a grid bar. The reading is scaled from 1 up to MaxSWR onto
 * the span 0 to FullWidth. Setting InputValue passes the reading to the DigitalMeter base through
 * Value and resizes the bar straight away. A change to FullWidth or MaxSWR recomputes the width
 * from the current Value. The TriggerRedraw override does the same resize, but runs it on the
 * control's dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for SAmpVSWRMeter.xaml
    /// </summary>
    public partial class SAmpVSWRMeter : DigitalMeter
    {
        #region Properties

        /// <summary>
        /// Assigned only after InitializeComponent, so property callbacks that run before that find
        /// it null and return without resizing.
        /// </summary>
        protected readonly System.Windows.Controls.Grid meterBar;//for the meter

        /// <summary>
        /// Bottom of the scale: a reading of 1 gives zero width.
        /// </summary>
        private const double MIN_SWR = 1;

        //Default DecayFactor
        private const double DEFAULT_DECAY_FACTOR = 0.3;

        #endregion

        #region Constructor

        public SAmpVSWRMeter()
        {
            InitializeComponent();

            BallisticsEnabled = true;
            // Applied along with BallisticsEnabled; how it is used is up to the DigitalMeter base.
            DecayFactor = DEFAULT_DECAY_FACTOR;

            meterBar = this.gridSWRMeter;
            // The bar starts empty until the first reading or layout property arrives.
            this.meterBar.Width = 0;
        }

        #endregion

        #region Dependency Properties

        public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register("InputValue", typeof(float), typeof(SAmpVSWRMeter),
              new FrameworkPropertyMetadata((float)0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnMeterInputValueChanged)));
        /// <summary>
        /// Value at which the needle should be positioned
        /// </summary>
        public float InputValue
        {
            get { return (float)GetValue(InputValueProperty); }
            set { SetValue(InputValueProperty, value); }
        }
        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SAmpVSWRMeter meter = d as SAmpVSWRMeter;
            if (meter == null)
                return;
            if (meter.meterBar == null)
                return;

            // The width below is taken from Value, not from the raw input, so it reflects whatever
            // the base stores on assignment.
            meter.Value = meter.InputValue;

            meter.meterBar.Width = meter.GetMeterWidth(meter.Value);
        }


        public static readonly DependencyProperty FullWidthProperty =
              DependencyProperty.Register("FullWidth", typeof(double), typeof(SAmpVSWRMeter),
              new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnFullWidthChanged)));
        public double FullWidth
        {
            get { return (double)GetValue(FullWidthProperty); }
            set { SetValue(FullWidthProperty, value); }
        }

        private static void OnFullWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SAmpVSWRMeter SWRMeter = d as SAmpVSWRMeter;
            if (SWRMeter == null)
                return;
            if (SWRMeter.meterBar == null)
                return;

            // Rescales the existing reading to the new width; the reading itself is unchanged.
            SWRMeter.meterBar.Width = SWRMeter.GetMeterWidth(SWRMeter.Value);

        }


        public static readonly DependencyProperty MaxSWRProperty =
              DependencyProperty.Register("MaxSWR", typeof(double), typeof(SAmpVSWRMeter),
              new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsRender, new PropertyChangedCallback(OnMaxSWRChanged)));
        public double MaxSWR
        {
            get { return (double)GetValue(MaxSWRProperty); }
            set { SetValue(MaxSWRProperty, value); }
        }

        private static void OnMaxSWRChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SAmpVSWRMeter SWRMeter = d as SAmpVSWRMeter;
            if (SWRMeter == null)
                return;
            if (SWRMeter.meterBar == null)
                return;

            // A new scale top moves the bar for the same reading.
            SWRMeter.meterBar.Width = SWRMeter.GetMeterWidth(SWRMeter.Value);

        }

        #endregion

        protected override async Task TriggerRedraw()
        {
            // Runs on the dispatcher because the bar is a WPF element and may only be changed on
            // its own thread.
            await Dispatcher.InvokeAsync(() => meterBar.Width = GetMeterWidth(Value));
        }

        public override double GetMeterWidth(double value)
        {

                // Example: MaxSWR 3, FullWidth 200 and value 2 give (2 - 1) / (3 - 1) * 200 = 100.
                var width = ((value - MIN_SWR) / (MaxSWR - MIN_SWR)) * FullWidth;
                // Clamps the result: readings above MaxSWR fill the bar, and readings below 1
                // leave it empty.
                if (width > FullWidth) width = FullWidth;
                else if (width < 0) width = 0;
                return width;
        }
    }
}
