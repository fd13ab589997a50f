namespace SmartSDR.Models
{
    /// <summary>
    /// A single amateur radio band allocation.
    /// </summary>
    public class Band
    {
        /// <summary>Gets the start frequency in MHz.</summary>
        public double StartFreq { get; }

        /// <summary>Gets the end frequency in MHz.</summary>
        public double EndFreq { get; }

        /// <summary>Gets a value indicating whether transmission is permitted in this band.</summary>
        public bool TxEnable { get; }

        /// <summary>
        /// Gets a display name when frequency is inside a known amateur radio band.
        /// </summary>
        public string Name
        {
            // Only StartFreq is tested, against half-open ranges: 14.0 gives "20m", 14.5 gives
            // "Unknown". The ranges do not overlap, so their order does not matter.
            get
            {
                if (StartFreq >= 0.1357 && StartFreq < 0.2000)
                    return "2200m";

                if (StartFreq >= 0.472 && StartFreq < 0.5)
                    return "630m";

                if (StartFreq >= 1.8 && StartFreq < 2.1)
                    return "160m";

                if (StartFreq >= 3.5 && StartFreq < 4.1)
                    return "80m";

                if (StartFreq >= 5.0 && StartFreq < 5.5)
                    return "60m";

                if (StartFreq >= 7.0 && StartFreq < 8.0)
                    return "40m";

                if (StartFreq >= 10.0 && StartFreq < 10.2)
                    return "30m";

                if (StartFreq >= 13.9 && StartFreq < 14.5)
                    return "20m";

                if (StartFreq >= 18.0 && StartFreq < 18.2)
                    return "17m";

                if (StartFreq >= 21.0 && StartFreq < 21.5)
                    return "15m";

                if (StartFreq >= 24.0 && StartFreq < 25.0)
                    return "12m";

                if (StartFreq >= 28.0 && StartFreq < 30.0)
                    return "10m";

                if (StartFreq >= 50.0 && StartFreq < 55.0)
                    return "6m";

                if (StartFreq >= 144.0 && StartFreq < 150.0)
                    return "2m";

                // Any start outside every range, including negative or NaN values, lands here,
                // because comparisons with NaN are always false.
                return "Unknown";
            }
        }

        /// <summary>Creates a new band allocation.</summary>
        public Band(double startFreq, double endFreq, bool txEnable)
        {
            // Values are stored as given, and nothing checks that start is below end.
            StartFreq = startFreq;
            EndFreq = endFreq;
            TxEnable = txEnable;
        }
    }
}
