using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// One host-side service-mode transition event.
/// </summary>
public sealed record ServiceModeEvent(
    DateTimeOffset TimestampUtc,
    ServiceModeEventType Type,
    ServiceModeState PreviousState,
    ServiceModeState CurrentState,
    Confidence Confidence,
    string Detail,
    IReadOnlyList<SourceRef> Sources);
