/*
 * Draws the band-plan bar as one filled rectangle per segment that overlaps the span shown, with
 * the segment's label inside it. OnRender works out the span from CenterFreq and Bandwidth, asks
 * the BandPlan for the segments that fall in it, and maps each segment's frequencies to pixels
 * across ActualWidth. Segments are clipped to the control's edges. Each label is clipped to its
 * own rectangle. A colour name that cannot be parsed is drawn in gray, so one bad entry still
 * leaves a bar.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SmartSDR.Models;

namespace SmartSDR.UserControls
{
    /// <summary>
    /// The band-plan bar along the panadapter: each segment of the band plan in view drawn in its colour with its label.
    /// </summary>
    public class BandPlanBarOverlay : FrameworkElement
    {
        /// <summary>
        /// All three properties are registered with AffectsRender, so changing any of them
        /// schedules a new OnRender pass.
        /// </summary>
        public static readonly DependencyProperty BandPlanProperty = DependencyProperty.Register("BandPlan", typeof(BandPlan),
            typeof(BandPlanBarOverlay), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CenterFreqProperty = DependencyProperty.Register("CenterFreq", typeof(double),
            typeof(BandPlanBarOverlay), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty BandwidthProperty = DependencyProperty.Register("Bandwidth", typeof(double),
            typeof(BandPlanBarOverlay), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public BandPlan BandPlan
        {
            get { return (BandPlan)GetValue(BandPlanProperty); }
            set { SetValue(BandPlanProperty, value); }
        }

        public double CenterFreq
        {
            get { return (double)GetValue(CenterFreqProperty); }
            set { SetValue(CenterFreqProperty, value); }
        }

        public double Bandwidth
        {
            get { return (double)GetValue(BandwidthProperty); }
            set { SetValue(BandwidthProperty, value); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            var bandPlan = BandPlan;
            // With a Bandwidth of zero or less the pixel scale would be infinite or negative, so
            // nothing is drawn.
            if (bandPlan == null || Bandwidth <= 0)
                return;

            // Example: CenterFreq 14.2, Bandwidth 0.2 and ActualWidth 400 give low 14.1 and 2000
            // pixels per unit of frequency, so 14.15 maps to x = 100.
            var low = CenterFreq - Bandwidth / 2;
            var pixelsPerMHz = ActualWidth / Bandwidth;

            foreach (var segment in bandPlan.GetVisibleSegments(low, low + Bandwidth))
            {
                // Both edges are clamped to the control. A segment from 14.15 to 14.35 in the
                // example above becomes left 100 and right min(400, 500) = 400.
                var left = Math.Max(0, (segment.StartFreq - low) * pixelsPerMHz);
                var right = Math.Min(ActualWidth, (segment.EndFreq - low) * pixelsPerMHz);
                // A segment that clamps to zero width or less is skipped, so it draws neither a
                // rectangle nor a label.
                if (right <= left)
                    continue;

                var rect = new Rect(left, 0, right - left, ActualHeight);
                dc.DrawRectangle(SegmentBrush(segment.ColorName), null, rect);

                // The DPI scale is taken from this element, so the text renders sharply on scaled
                // displays.
                var label = new FormattedText(segment.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The clip keeps a label longer than a narrow segment from running into the next
                // one. The Pop that follows removes the clip before the next segment is drawn.
                dc.PushClip(new RectangleGeometry(rect));
                dc.DrawText(label, new Point(left + 2, (ActualHeight - label.Height) / 2));
                dc.Pop();
            }
        }

        /// <summary>
        /// A null or unknown colour name makes the conversion or the cast throw. That exception is
        /// caught, and the segment is drawn in gray.
        /// </summary>
        private static Brush SegmentBrush(string colorName)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorName));
            }
            catch (Exception)
            {
                return Brushes.Gray;
            }
        }
    }
}
