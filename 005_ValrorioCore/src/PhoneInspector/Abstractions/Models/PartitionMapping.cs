using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>
/// Physical-partition-name → device-node map.
/// </summary>
public sealed record PartitionMapping(
    Evidence<IReadOnlyDictionary<string, string>> ByNameToDevNode);
