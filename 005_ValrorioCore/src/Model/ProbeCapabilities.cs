namespace Valrorio.Core.Model;

/// <summary>
/// What this unit can do right now. Separate from Device: a probe can be genuine hardware yet have no module.
/// </summary>
public sealed class ProbeCapabilities
{
    public bool CurrentWave { get; set; }

    public bool DiodeMode { get; set; }

    public DiodeUnavailableReason DiodeUnavailable { get; set; }

    public string ModuleHardwareRevision { get; set; }

    public string ModuleSerial { get; set; }

    public int MaxSampleRateSps { get; set; }

    public bool ProvidesDeviceTime { get; set; }

    public bool ProvidesRawCounts { get; set; }

    /// <summary>
    /// Reports ModuleAbsent as the reason and turns every other capability off.
    /// </summary>
    public static ProbeCapabilities None()
    {
        return new ProbeCapabilities
        {
            CurrentWave = false,
            DiodeMode = false,
            DiodeUnavailable = DiodeUnavailableReason.ModuleAbsent,
            MaxSampleRateSps = 0,
            ProvidesDeviceTime = false,
            ProvidesRawCounts = false
        };
    }

    /// <summary>Human line for the panel; kept here so tests can assert the wording.</summary>
    public string DescribeDiodeUnavailable()
    {
        // An unknown reason gives null, so callers must handle a missing line.
        switch (DiodeUnavailable)
        {
            case DiodeUnavailableReason.ModuleAbsent:
                return "Diode Mode module not fitted.";
            case DiodeUnavailableReason.CalibrationChecksumFailed:
                return "Module fitted, but its calibration checksum does not match. Diode Mode is disabled so it cannot report wrong values.";
            case DiodeUnavailableReason.SelfTestFailed:
                return "Module fitted, but the initial read self-test is out of range. Diode Mode is disabled.";
            case DiodeUnavailableReason.NotSupportedBySource:
                return "The connected firmware does not support Diode Mode yet.";
            default:
                return null;
        }
    }
}
