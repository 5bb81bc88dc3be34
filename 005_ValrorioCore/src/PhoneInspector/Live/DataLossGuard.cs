using System;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// Blocks any operation that could destroy phone data or violate the inspector's read-only access.
/// Allowed: observing. Denied: unlocking the bootloader, flashing/erasing/formatting partitions,
/// bypass, key/credential-extraction and exploit steps, repartitioning, slot switching and deletion.
/// Operations matching none of these keywords are treated as observing.
/// </summary>
public static class DataLossGuard
{
    /// <summary>
    /// Matching is by lower-case substring, so any operation that merely contains one of these
    /// words, like "undelete", is denied too.
    /// </summary>
    private static readonly string[] Forbidden = {
        // workflow & generic storage writes
        "unlock", "erase", "format", "wipe", "factory reset", "factoryreset", "bypass", "frp",
        "secure boot", "secureboot", "flash", "oem unlock",
        // credential-extraction / exploit vectors
        "extract credential", "extract key", "extract-key", "exploit",
        "repartition",                           // writes a new partition table
        "set_active", "set-active", "delete"     // A/B slot switching, deletion
    };

    /// <summary>Classifies an operation string so the UI can decide whether to gate it.</summary>
    public static OperationKind Classify(string? operation)
    {
        // Null or blank input counts as observing and is allowed.
        if (string.IsNullOrWhiteSpace(operation)) return OperationKind.Observe;
        var lower = operation.ToLowerInvariant();
        foreach (var bad in Forbidden)
            if (lower.Contains(bad)) return OperationKind.Modify;
        return OperationKind.Observe;
    }

    /// <summary>
    /// Only Observe passes; every other kind is denied.
    /// </summary>
    public static bool IsAllowed(OperationKind kind) => kind == OperationKind.Observe;
    public static bool IsAllowed(string operation) => IsAllowed(Classify(operation));
}
