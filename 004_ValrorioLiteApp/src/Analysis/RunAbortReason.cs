namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Abort reasons where NotRecorded (0, the default) is kept apart from None (1).
/// </summary>
public enum RunAbortReason
{
    NotRecorded = 0,
    None = 1,
    Ocp = 2,
    User = 3,
    Timeout = 4,
    Unrecognized = 5
}
