namespace Valrorio.Core.Model;

/// <summary>
/// Loss-free capture of one Current Wave run. RawShunt holds what the device returned;
/// Calibration converts it. Index i corresponds to device time
/// FirstReadTimeMicroseconds + i * ReadPeriodMicroseconds.
/// </summary>
public sealed class CurrentWaveData
{
    public int SampleRateSps { get; set; }

    /// <summary>Public read cadence.</summary>
    public int ReadPeriodMicroseconds { get; set; }

    /// <summary>Nominal ADC conversion period.</summary>
    public int ConversionTimeMicroseconds { get; set; }

    /// <summary>DRDY-asserted window inside one conversion. A sample is not an instantaneous trigger point.</summary>
    public int ApertureMicroseconds { get; set; }

    /// <summary>Capture alignment, on the conversion clock.</summary>
    public long PhaseLockTimeMicroseconds { get; set; }

    /// <summary>Firmware-measured conversion period, in nanoseconds. 0 = not measured; fall back to ConversionTimeMicroseconds.</summary>
    public long MeasuredConversionPeriodNanoseconds { get; set; }

    /// <summary>Device clock at the start of read 0. When present, sample i is at this time + i * ReadPeriodMicroseconds.</summary>
    public long FirstReadTimeMicroseconds { get; set; }

    /// <summary>Raw int16 reading per conversion.</summary>
    public short[] RawShunt { get; set; }

    /// <summary>Exception rows: sample index and (actual - expected) microseconds.</summary>
    public System.Collections.Generic.List<JitterException> JitterExceptions { get; set; }

    /// <summary>Indices to skip when segmenting the run.</summary>
    public System.Collections.Generic.List<int> SkippedIndices { get; set; }

    /// <summary>Sample index of the trigger; -1 when none is set.</summary>
    public int TriggerIndex { get; set; }

    public CalibrationSnapshot Calibration { get; set; }

    public CurrentWaveData()
    {
        RawShunt = new short[0];
        JitterExceptions = new System.Collections.Generic.List<JitterException>();
        SkippedIndices = new System.Collections.Generic.List<int>();
        TriggerIndex = -1;
    }

    /// <summary>
    /// A null array counts as zero samples here, but Validate throws on it.
    /// </summary>
    public int SampleCount
    {
        get { return RawShunt != null ? RawShunt.Length : 0; }
    }

    /// <summary>The conversion period actually measured, falling back to the nominal one only when absent.</summary>
    public double ConversionPeriodMicroseconds
    {
        get
        {
            // Zero or negative counts as not measured, so 20500 ns gives 20.5 us and 0 falls back
            // to the nominal whole microseconds.
            return MeasuredConversionPeriodNanoseconds > 0
                ? MeasuredConversionPeriodNanoseconds / 1000.0
                : ConversionTimeMicroseconds;
        }
    }

    public int RawSizeBytes
    {
        // Two bytes per int16 sample, so 1000 samples give 2000 bytes.
        get { return SampleCount * 2; }
    }

    /// <summary>
    /// Uses the same test as the measured period, so a phase lock is reported only when firmware
    /// measured the conversion period.
    /// </summary>
    public bool HasPhaseLock
    {
        get { return MeasuredConversionPeriodNanoseconds > 0; }
    }

    /// <summary>
    /// Only checks the raw array and the read period. An empty RawShunt passes.
    /// </summary>
    public void Validate()
    {
        if (RawShunt == null)
        {
            throw new System.InvalidOperationException("RawShunt is not set.");
        }
        if (ReadPeriodMicroseconds <= 0)
        {
            throw new System.InvalidOperationException("ReadPeriodMicroseconds must be greater than zero.");
        }
    }
}
