// Stands in for Flex.Util's HiPerfTimer: Start and Stop take Stopwatch time stamps; Duration is the seconds between them.
using System.Diagnostics;

namespace Flex.Util
{
    public class HiPerfTimer
    {
        private long _start;
        private long _stop;

        public void Start()
        {
            _start = Stopwatch.GetTimestamp();
            _stop = _start;
        }

        public void Stop()
        {
            _stop = Stopwatch.GetTimestamp();
        }

        /// <summary>Seconds from the last Start to the last Stop.</summary>
        public double Duration => (double)(_stop - _start) / Stopwatch.Frequency;
    }
}
