using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// Evidence row captured from a live source (host command output, USB inventory, etc).
/// </summary>
public sealed record LiveEvidence(
    DateTimeOffset TimestampUtc,
    SourceChannel Source,
    string Property,
    string Value,
    ServiceModeState ServiceMode,
    Confidence Confidence);
