/*
 * Sealed record grouping bootloader state, slot layout and product details with the fastboot
 * variables, each wrapped in Evidence<T>.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record BootInfo(
    Evidence<string> BootloaderState,
    Evidence<string> CurrentSlot,
    Evidence<IReadOnlyList<string>> AvailableSlots,
    Evidence<bool> IsAbDevice,
    Evidence<string> Product,
    Evidence<string> Variant,
    Evidence<string> VersionBootloader,
    Evidence<IReadOnlyDictionary<string, string>> FastbootVars);
