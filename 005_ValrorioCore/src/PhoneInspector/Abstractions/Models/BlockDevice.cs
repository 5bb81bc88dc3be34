/*
 * Sealed record describing one block device; every field, including the nullable Parent name, is
 * wrapped in Evidence<T>.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record BlockDevice(
    Evidence<string> Name,
    Evidence<int> Major,
    Evidence<int> Minor,
    Evidence<long> SizeBytes,
    Evidence<int> LogicalBlockSize,
    Evidence<int> PhysicalBlockSize,
    Evidence<bool> ReadOnly,
    Evidence<bool> Removable,
    Evidence<string?> Parent);
