/*
 * Returns boot details and a storage medium in which every value is reported through
 * Evidence.NotSupported, so callers still get fully typed results.
 */
using System.Collections.Generic;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Engine;

public static class NotYetImplemented
{
    /// <summary>
    /// The eight arguments are positional, so their types and order must match the BootInfo
    /// constructor.
    /// </summary>
    public static BootInfo Boot() =>
        new(
            Evidence.NotSupported<string>(),
            Evidence.NotSupported<string>(),
            Evidence.NotSupported<IReadOnlyList<string>>(),
            Evidence.NotSupported<bool>(),
            Evidence.NotSupported<string>(),
            Evidence.NotSupported<string>(),
            Evidence.NotSupported<string>(),
            Evidence.NotSupported<IReadOnlyDictionary<string, string>>()
        );

    public static Evidence<StorageType> StorageMedium() =>
        Evidence.NotSupported<StorageType>();
}
