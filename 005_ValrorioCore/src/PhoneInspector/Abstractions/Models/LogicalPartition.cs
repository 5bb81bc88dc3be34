namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>A logical partition inside a super-block (Dynamic Partitions).</summary>
/// <param name="Name">Logical partition name (e.g. "system_a", "vendor_b").</param>
/// <param name="SizeBytes">Declared size in bytes.</param>
/// <param name="Group">Allocation group (e.g. "google_system_a").</param>
public sealed record LogicalPartition(
    Evidence<string> Name,
    Evidence<long> SizeBytes,
    Evidence<string> Group);
