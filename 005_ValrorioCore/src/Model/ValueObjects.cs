namespace Valrorio.Core.Model;

/// <summary>
/// Any value other than CurrentWave is checked as Diode Mode by IsAnalysisCandidate.
/// </summary>
public enum ToolKind
{
    CurrentWave,
    DiodeMode
}

/// <summary>
/// Any value other than Ok fails IsAnalysisCandidate.
/// </summary>
public enum SessionIntegrity
{
    Ok,
    Broken
}

public enum PointQuality
{
    Ok,
    Broken
}

public enum ReadingState
{
    Finite,
    AtCompliance
}

public enum LinkMode
{
    /// <summary>Link is set to Concurrent (default setting).</summary>
    Concurrent,
    /// <summary>Link is set to ManualOnly.</summary>
    ManualOnly
}

/// <summary>
/// Members are listed in falling full-scale order.
/// </summary>
public enum PgaRange
{
    Fs6144mV,
    Fs4096mV,
    Fs2048mV,
    Fs1024mV,
    Fs0512mV,
    Fs0256mV
}

public enum DiodeUnavailableReason
{
    /// <summary>No module in the connector.</summary>
    ModuleAbsent,
    /// <summary>Module fitted but its calibration checksum does not match.</summary>
    CalibrationChecksumFailed,
    /// <summary>The initial read self-test is unavailable or out of range.</summary>
    SelfTestFailed,
    /// <summary>The connected firmware does not support Diode Mode.</summary>
    NotSupportedBySource
}
