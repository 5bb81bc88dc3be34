/*
 * Bundles an inspection's data, status, optional message and evidence records; Success and Fail
 * build it, using an empty list when no evidence is given.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Encapsulates inspection outcomes, combining data, status, and evidence.
/// </summary>
public sealed record InspectionResult<T>(
    T? Data,
    InspectionStatus Status,
    string? Message,
    IReadOnlyList<EvidenceRecord> Evidence)
{
    /// <summary>
    /// Any status other than Ok makes this false.
    /// </summary>
    public bool Ok => Status == InspectionStatus.Ok;

    public static InspectionResult<T> Success(T data, IReadOnlyList<EvidenceRecord>? evidence = null)
        => new(data, InspectionStatus.Ok, null, evidence ?? Array.Empty<EvidenceRecord>());

    /// <summary>
    /// Data is left at default, so check Ok before reading it.
    /// </summary>
    public static InspectionResult<T> Fail(InspectionStatus status, string message, IReadOnlyList<EvidenceRecord>? evidence = null)
        => new(default, status, message, evidence ?? Array.Empty<EvidenceRecord>());
}
