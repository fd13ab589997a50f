/*
 * Draws an SWR meter as a bar whose width grows linearly from SWR 1.0 up to MaxSWR across
 * FullWidth. A change to InputValue, FullWidth or MaxSWR recomputes the bar width from the current
 * Value through GetMeterWidth. TriggerRedraw, an override from the DigitalMeter base, does the
 * same on the dispatcher. The bar is the gridSWRMeter element created by InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for DigitalSWRMeter.xaml
    /// </summary>
    public partial class DigitalSWRMeter : DigitalMeter
    {
       
        private const double MIN_SWR = 1.0;
        private const double DEFAULT_DECAY_FACTOR = 0.3;

        protected readonly Grid meterBar;

        public DigitalSWRMeter()
        {
            InitializeComponent();
            // Ballistics is switched on with a 0.3 decay factor; both settings belong to the
            // DigitalMeter base.
            BallisticsEnabled = true;
            DecayFactor = DEFAULT_DECAY_FACTOR;



            // meterBar is assigned only after InitializeComponent has created gridSWRMeter, and
            // the property callbacks skip sizing while it is still null. A starting width of 0
            // shows an empty bar.
            meterBar = gridSWRMeter;
            meterBar.Width = 0;            
        }


		
		public static readonly DependencyProperty InputValueProperty =
			DependencyProperty.Register("InputValue", typeof(float), typeof(DigitalSWRMeter),
				new FrameworkPropertyMetadata((float)0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));

		public float InputValue
		{
			get
			{
				return (float)this.GetValue(InputValueProperty);
			}
			set
			{
				SetValue(InputValueProperty, value);
			}
		}

		private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if ((d as DigitalSWRMeter) == null) return;
			DigitalSWRMeter obj = d as DigitalSWRMeter;

			if (obj.meterBar == null) return;
			// The incoming reading is copied into the base Value before sizing, so the other
			// callbacks and TriggerRedraw work from the latest reading.
			obj.Value = obj.InputValue;
			obj.meterBar.Width = obj.GetMeterWidth(obj.Value);
		}

		

		public static readonly DependencyProperty FullWidthProperty =
			DependencyProperty.Register("FullWidth", typeof(double), typeof(DigitalSWRMeter),
				new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnFullWidthChanged));

		public double FullWidth
		{
			get
			{
				return (double)this.GetValue(FullWidthProperty);
			}
			set
			{
				SetValue(FullWidthProperty, value);
			}
		}

		private static void OnFullWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if ((d as DigitalSWRMeter) == null) return;
			DigitalSWRMeter obj = d as DigitalSWRMeter;

			if (obj.meterBar == null) return;
			// Resizing the scale redraws the existing reading straight away, without waiting for a
			// new one.
			obj.meterBar.Width = obj.GetMeterWidth(obj.Value);
		}

		
		public static readonly DependencyProperty MaxSWRProperty =
			DependencyProperty.Register("MaxSWR", typeof(double), typeof(DigitalSWRMeter),
				new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMaxSWRChanged));

		public double MaxSWR
		{
			get
			{
				return (double)this.GetValue(MaxSWRProperty);
			}
			set
			{
				SetValue(MaxSWRProperty, value);
			}
		}

		private static void OnMaxSWRChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if ((d as DigitalSWRMeter) == null) return;
			DigitalSWRMeter obj = d as DigitalSWRMeter;

			if (obj.meterBar == null) return;
			// Changing the top of the scale redraws the current reading against the new range.
			obj.meterBar.Width = obj.GetMeterWidth(obj.Value);
		}

		protected override async Task TriggerRedraw()
		{
			// InvokeAsync queues the width update on the control's UI thread, so callers can await
			// a redraw without touching the element themselves.
			await Dispatcher.InvokeAsync(() => meterBar.Width = GetMeterWidth(Value));
		}

		public override double GetMeterWidth(double value)
		{
			// With MaxSWR 3 and FullWidth 200, an SWR of 2 gives (2 - 1) / (3 - 1) * 200 = 100. An
			// SWR of 4 gives 300, which is clamped to 200, and any reading below 1.0 gives a
			// negative width, clamped to 0. MaxSWR must be above 1.0 for the scale to run upward.
			double tmpWidth = (value - MIN_SWR) / (MaxSWR - MIN_SWR) * this.FullWidth;

			if (tmpWidth > this.FullWidth)
			{
				tmpWidth = this.FullWidth;
			}
            else if (tmpWidth < 0d)
            {
                tmpWidth = 0d;
            }

			return tmpWidth;
		}
	}

}
