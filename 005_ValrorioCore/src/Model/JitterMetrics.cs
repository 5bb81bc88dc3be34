namespace Valrorio.Core.Model;

/// <summary>
/// Conversion-clock regularity over the completed read array.
/// P99Microseconds is the percentile of |actual - expected|, not of |actual - mean|.
/// </summary>
public sealed class JitterMetrics
{
    public int P99Microseconds { get; set; }

    public int MaxMicroseconds { get; set; }

    public int SkippedConversions { get; set; }

    public int DuplicateReads { get; set; }

    /// <summary>
    /// Values are printed as stored. The p99 and max figures are in microseconds.
    /// </summary>
    public override string ToString()
    {
        return "p99=" + P99Microseconds + "us max=" + MaxMicroseconds + "us skipped=" + SkippedConversions
            + " dup=" + DuplicateReads;
    }
}
