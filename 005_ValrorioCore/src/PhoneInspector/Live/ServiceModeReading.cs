using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// Observed service mode reading.
/// </summary>
public sealed record ServiceModeReading(
    ServiceModeState State,
    Confidence Confidence,
    string? DeviceSerial,
    string? Detail,
    IReadOnlyList<SourceRef> Sources,
    DateTimeOffset TimestampUtc);
