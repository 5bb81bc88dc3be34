/*
 * Sealed record pairing total and available byte counts with the mount list.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record StorageInfo(
    Evidence<long> TotalBytes,
    Evidence<long> AvailableBytes,
    Evidence<IReadOnlyList<MountEntry>> Mounts);
