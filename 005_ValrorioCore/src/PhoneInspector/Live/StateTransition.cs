namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// A recorded change of the service mode — timestamped so the UI can show how long
/// a device dwelt in each mode.
/// </summary>
public sealed record StateTransition(
    DateTimeOffset TimestampUtc,
    ServiceModeState From,
    ServiceModeState To);
