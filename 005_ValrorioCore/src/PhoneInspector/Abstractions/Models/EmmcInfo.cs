namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>
/// eMMC flash identity + per-area sizes.
/// </summary>
public sealed record EmmcInfo(
    Evidence<string> Cid,
    Evidence<long> UserAreaBytes,
    Evidence<long> BootAreaBytes,
    Evidence<bool> HasRpmb,
    Evidence<string> PartitionConfig);
