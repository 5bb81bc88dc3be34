namespace Valrorio.Core.Model;

/// <summary>
/// Linear conversion of raw ADC counts for one channel: (raw - OffsetCounts) * ScalePerCount.
/// </summary>
public sealed class ChannelCalibration
{
    public double OffsetCounts { get; set; }

    public double ScalePerCount { get; set; }

    public static ChannelCalibration Identity()
    {
        return new ChannelCalibration { OffsetCounts = 0, ScalePerCount = 1.0 };
    }

    /// <summary>
    /// No clamping or rounding is done; a raw of 1010 with offset 10 and scale 0.5 gives 500.
    /// </summary>
    public double Apply(int rawCounts)
    {
        return (rawCounts - OffsetCounts) * ScalePerCount;
    }

    /// <summary>
    /// Returns an independent copy so a frozen snapshot is not changed by later edits to the live
    /// calibration.
    /// </summary>
    public ChannelCalibration Clone()
    {
        return new ChannelCalibration { OffsetCounts = OffsetCounts, ScalePerCount = ScalePerCount };
    }
}
