using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>
/// Dynamic-Partition (super-block) fingerprint. <see cref="SuperDevice"/>
/// is the device label ("super"); <see cref="Logical"/> are the logical
/// partitions nested inside it (system_a/vendor_a/product_a, etc.).
/// </summary>
public sealed record DynamicPartitionInfo(
    Evidence<string> SuperDevice,
    Evidence<long> SuperSizeBytes,
    Evidence<IReadOnlyList<LogicalPartition>> Logical);
