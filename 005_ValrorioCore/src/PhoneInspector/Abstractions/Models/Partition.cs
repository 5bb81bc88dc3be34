/*
 * Sealed record placing a partition by parent device, start offset and size in bytes.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record Partition(
    Evidence<string> Name,
    Evidence<string?> ByNameLink,
    Evidence<string?> ParentBlockDevice,
    Evidence<long> StartOffsetBytes,
    Evidence<long> SizeBytes,
    Evidence<PartitionKind> Kind);
