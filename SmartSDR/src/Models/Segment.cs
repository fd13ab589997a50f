namespace SmartSDR.Models
{
    /// <summary>
    /// A sub-band segment within a band, typically bandplan related.
    /// </summary>
    public class Segment
    {
        /// <summary>Gets the start frequency in MHz.</summary>
        public double StartFreq { get; }

        /// <summary>Gets the end frequency in MHz.</summary>
        public double EndFreq { get; }

        /// <summary>Gets the label for the segment.</summary>
        public string Label { get; }

        /// <summary>Gets the color name for the segment.</summary>
        public string ColorName { get; }

        /// <summary>Creates a new segment.</summary>
        public Segment(double startFreq, double endFreq, string label, string colorName)
        {
            StartFreq = startFreq;
            EndFreq = endFreq;
            // A null label or colour becomes an empty string, so readers never get null from these
            // properties.
            Label = label ?? "";
            ColorName = colorName ?? "";
        }
    }
}
