/*
 * Keeps evidence records in a list in arrival order; All exposes that same list read-only, so
 * later records appear through it.
 */
using System.Collections.Generic;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Engine;

/// <summary>Append-only evidence collector.</summary>
public sealed class EvidenceCollector : IEvidenceSink
{
    private readonly List<EvidenceRecord> _records = new();
    public void Record(EvidenceRecord record) => _records.Add(record);
    public IReadOnlyList<EvidenceRecord> All => _records;
}
