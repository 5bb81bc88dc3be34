using Valrorio.Core.Model;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// Result of a reconstruction of a time axis — plain data holder, no I/O.
    /// </summary>
    public sealed class ReconstructedTimeline
    {
        public long[] TimeMicroseconds { get; set; }
        public long[] ConversionIndex { get; set; }
        public bool[] IsDuplicate { get; set; }
        public JitterMetrics Metrics { get; set; }
        public bool UsedPhaseLock { get; set; }

        /// <summary>How many timestamps the timeline holds.</summary>
        public int Count
        {
            // Count depends on TimeMicroseconds alone; a null array gives 0 whatever the other
            // arrays hold.
            get { return TimeMicroseconds == null ? 0 : TimeMicroseconds.Length; }
        }
    }
}
