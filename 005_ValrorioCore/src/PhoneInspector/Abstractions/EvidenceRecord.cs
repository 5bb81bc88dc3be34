using System;

namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Describes exactly what command was issued, what raw data was captured,
/// whether it was successful, and how we parsed it.
/// </summary>
public sealed record EvidenceRecord(
    string Field,
    string Command,
    string? RawOutput,
    string? ParsedValue,
    SourceChannel Channel,
    DateTimeOffset TimestampUtc,
    Confidence Confidence,
    Availability Availability,
    string? Error);
