/*
 * RAM sizes in bytes, held as long so values beyond the int range fit.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record MemoryInfo(
    Evidence<long> RamTotalBytes,
    Evidence<long> RamAvailableBytes);
