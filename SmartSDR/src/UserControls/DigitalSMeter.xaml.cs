/*
 * Draws an S-meter by sizing an inverse rectangle that covers the unlit right part of the grid,
 * plus a peak marker placed from DbmAverage. Both use the same two-segment dBm scale: -133 to -73
 * fills up to the right edge of rectS9Marker, and the next 60 dB fill the rest of the grid.
 * InputValue changes are copied into the inherited Value and resize rectMeterBarInverse,
 * DbmAverage changes move the peak marker, and IsSMeterBlanked collapses the whole grid. Handlers
 * return early while gridMeter is still null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// Interaction logic for DigitalSMeter.xaml
    /// </summary>
    public partial class DigitalSMeter : DigitalMeter
    {
        /// <summary>
        /// Set Min, Max and S9 values for meter
        /// </summary>
        private const double METER_MIN = -133.0;
        /// <summary>
        /// The segments are equal: S9 lies 60 dB above METER_MIN and METER_MAX 60 dB above S9,
        /// matching the 60 used as divisor below.
        /// </summary>
        private const double METER_MAX = -13.0;
        private const double METER_S9_VALUE = -73.0;   // S9 and MAX values in dbm, MIN is -133, S9 = -73 
                                                       // Bars are 6 dbm.

        public DigitalSMeter()
        {
            InitializeComponent();
        }

        #region Properties

        public static readonly DependencyProperty InputValueProperty =
            DependencyProperty.Register("InputValue", typeof(float), typeof(DigitalSMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnMeterInputValueChanged));
        /// <summary>
        /// Input value for the digital meter
        /// </summary>
        public float InputValue
        {
            get => (float)GetValue(InputValueProperty);
            set => SetValue(InputValueProperty, value);
        }

        private static void OnMeterInputValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalSMeter meter) return;
            if (meter.gridMeter == null) return;

            meter.Value = meter.InputValue;
            meter.rectMeterBarInverse.Width = meter.GetMeterWidth(meter.Value);
        }

        public static readonly DependencyProperty DbmAverageProperty =
            DependencyProperty.Register("DbmAverage", typeof(float), typeof(DigitalSMeter), new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.AffectsRender, OnDbmAverageChanged));
        public float DbmAverage
        {
            get => (float)GetValue(DbmAverageProperty);
            set => SetValue(DbmAverageProperty, value);
        }

        private static void OnDbmAverageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalSMeter meter) return;
            if (meter.gridMeter == null) return;

            meter.UpdatePeakMeter();
        }

        public static readonly DependencyProperty IsSMeterBlankedProperty =
            DependencyProperty.Register("IsSMeterBlanked", typeof(bool), typeof(DigitalSMeter), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsSMeterBlankedChanged));
        public bool IsSMeterBlanked
        {
            get => (bool)GetValue(IsSMeterBlankedProperty);
            set => SetValue(IsSMeterBlankedProperty, value);
        }

        private static void OnIsSMeterBlankedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DigitalSMeter meter) return;
            if (meter.gridMeter == null) return;

            // Collapsed removes the grid from layout, hiding bar and peak together.
            meter.gridMeter.Visibility = meter.IsSMeterBlanked ? Visibility.Collapsed : Visibility.Visible;
        }
        #endregion
     
        private void UpdatePeakMeter()
        {
            double newPeakWidth = 0;
            // The S9 boundary is the right edge of the S9 marker, taken from its left margin plus
            // its rendered width, so it is only meaningful once layout has run.
            double S9Boundary = rectS9Marker.Margin.Left + rectS9Marker.ActualWidth;

            if (DbmAverage < METER_S9_VALUE)
            {
                // Below S9 the position is linear up to the boundary: a DbmAverage of -103 is 30
                // dB above -133, so the peak lands halfway to the S9 boundary.
                newPeakWidth = (DbmAverage - METER_MIN) / 60 * S9Boundary;
            }
            else
            {
                newPeakWidth = S9Boundary + ((DbmAverage - METER_S9_VALUE) / 60 * (gridMeter.ActualWidth - S9Boundary));
            }
            
            // A position left of the scale, or a Value below -200, hides the marker.
            if (newPeakWidth < 0 || Value < -200)
            {
                rectMeterPeak.Visibility = Visibility.Hidden;
                rectMeterPeak.Margin = new Thickness(0, 0, 0.042, 0);
            }
            else
            {
                rectMeterPeak.Visibility = Visibility.Visible;
                // Subtracting the marker's own width places its right edge at the computed
                // position.
                rectMeterPeak.Margin = new Thickness((newPeakWidth - rectMeterPeak.ActualWidth), 0, 0.042, 0);
            }            
        }

        /// <summary>
        /// Returns the meterbar width of the provided value in dbm
        /// </summary>
        /// <param name="value">Input value to convert to dbm</param>
        /// <returns>Width of the meter </returns>
        public override double GetMeterWidth(double value)
        {
            double width = 0.0;
            double S9Boundary = rectS9Marker.Margin.Left + rectS9Marker.ActualWidth;

            if (value < METER_S9_VALUE)
            {
                // For example -103 dBm gives (-103 + 133) / 60 = 0.5 of S9Boundary.
                width = (value - METER_MIN) / 60 * S9Boundary;
            }
            else
            {
                // Above S9 the rest of the grid is spread over the next 60 dB, so -43 dBm lands
                // halfway between the S9 boundary and the grid's right edge.
                width = S9Boundary + ((value - METER_S9_VALUE) / 60 * (gridMeter.ActualWidth - S9Boundary));
            }

            // The result sizes the inverse rectangle, so it is what remains right of the lit
            // position: with Width 300 and a position of 200 it is 100. Below -133 the position is
            // negative and Math.Min caps the result at the full Width, keeping the whole meter
            // covered.
            double barWidth = Math.Min(gridMeter.Width, (gridMeter.Width - width));
            
            if (barWidth < 0)
            {
                // A position past the right edge would give a negative width, so it is floored at
                // 0 and the meter shows fully lit.
                barWidth = 0;
            }

            return barWidth;
        }
    }
}
