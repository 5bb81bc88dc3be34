namespace Valrorio.Core.Similarity;

/// <summary>
/// Reasons a score is withheld before any wave-shape work.
/// </summary>
public enum ComparabilityRejectionReason
{
    /// <summary>
    /// Each value names one check that stops a comparison from being graded, so no score is
    /// produced.
    /// </summary>
    NoReferenceProfile,
    ProbeHardwareTooOld,
    ApertureMismatch,
    SupplyOutOfTolerance,
    AmbientTemperatureOutOfTolerance,
    BatteryStateMismatch,
    BoardStateNotAllowed,
    JitterTooHigh,
    SessionIntegrityBroken,
    RecordingTooShort,
    RequiredConditionMissing,
    RawCountsUnavailable,
    GridRateMismatch,
}
