using System.Collections.Generic;
using System.Linq;

namespace SmartSDR.Models
{
    /// <summary>
    /// The complete band plan for a region.
    /// Contains band allocations and sub-band segments.
    /// </summary>
    public class BandPlan
    {
        /// <summary>The region name.</summary>
        public string RegionName { get; }

        /// <summary>Band allocations for this region.</summary>
        public IReadOnlyList<Band> Bands { get; }

        /// <summary>Sub-band segments for this region.</summary>
        public IReadOnlyList<Segment> Segments { get; }

        /// <summary>Creates a new BandPlan.</summary>
        public BandPlan(string regionName, List<Band> bands, List<Segment> segments)
        {
            // The lists are kept by reference, so later changes to them show through Bands and
            // Segments.
            RegionName = regionName;
            Bands = bands;
            Segments = segments;
        }

        /// <summary>
        /// Gets bands that overlap the given frequency range.
        /// </summary>
        /// <param name="lowFreq">Range low in MHz.</param>
        /// <param name="highFreq">Range high in MHz.</param>
        /// <returns>Bands overlapping the range.</returns>
        public IEnumerable<Band> GetVisibleBands(double lowFreq, double highFreq)
        {
            // Both ends are inclusive: a 7.0–7.3 band still counts for a 7.3–7.5 range. The query
            // is lazy and reads the list only when enumerated.
            return Bands.Where(b => b.EndFreq >= lowFreq && b.StartFreq <= highFreq);
        }

        /// <summary>
        /// Gets segments that overlap the given frequency range.
        /// </summary>
        /// <param name="lowFreq">Range low in MHz.</param>
        /// <param name="highFreq">Range high in MHz.</param>
        /// <returns>Segments overlapping the range.</returns>
        public IEnumerable<Segment> GetVisibleSegments(double lowFreq, double highFreq)
        {
            // This is the same inclusive overlap rule as for bands, so a segment touching the
            // range edge is returned.
            return Segments.Where(s => s.EndFreq >= lowFreq && s.StartFreq <= highFreq);
        }

        /// <summary>
        /// Gets segments that fall within the given band's frequency range.
        /// </summary>
        /// <param name="band">The band to filter segments for.</param>
        /// <returns>Segments within the band.</returns>
        public IEnumerable<Segment> GetSegmentsForBand(Band band)
        {
            // This is containment, not overlap: a segment crossing either band edge is left out,
            // while edges equal to the band's are kept.
            return Segments.Where(s => s.StartFreq >= band.StartFreq && s.EndFreq <= band.EndFreq);
        }
    }
}
