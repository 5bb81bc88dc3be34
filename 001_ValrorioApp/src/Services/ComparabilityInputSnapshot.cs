namespace Valrorio.App.Services;

/// <summary>
/// An immutable snapshot of the top-level comparability inputs.
/// </summary>
public sealed class ComparabilityInputSnapshot
{
    /// <summary>
    /// Plain data with no checks: a null revision, a zero aperture or a zero sample rate is passed
    /// on exactly as set.
    /// </summary>
    public string ProbeHardwareRevision { get; set; }
    public int ApertureMicroseconds { get; set; }
    public bool HasRawCounts { get; set; }
    /// <summary>Whether verified integrity was captured for the evidence.</summary>
    public bool Intact { get; set; }
    /// <summary>The live sample rate, in samples per second.</summary>
    public int SampleRateSps { get; set; }
    /// <summary>A short note on the integrity check, for explanation entries.</summary>
    public string IntegrityDetail { get; set; }
}
