using System.Collections.Generic;
using System.Linq;

namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Mutable set of capabilities discovered for a device. Populated by IDeviceTransport implementations
/// during initialization, consumed by modules to decide whether their sources are worth querying.
/// </summary>
public sealed class CapabilitySet
{
    /// <summary>
    /// Holds only capabilities currently set true; absence and an explicit false look the same to
    /// Has.
    /// </summary>
    private readonly HashSet<InspectionCapability> _capabilities = new();

    /// <summary>
    /// Idempotent: setting true twice or false on an absent capability changes nothing.
    /// </summary>
    public void Set(InspectionCapability cap, bool value)
    {
        if (value) _capabilities.Add(cap);
        else _capabilities.Remove(cap);
    }

    public bool Has(InspectionCapability cap) => _capabilities.Contains(cap);

    /// <summary>
    /// Returns a snapshot array, so callers can enumerate while Set keeps mutating the set.
    /// </summary>
    public IReadOnlyCollection<InspectionCapability> All => _capabilities.ToArray();
}

/// <summary>
/// Dependencies Inspector modules need to collect evidence. Kept small intentionally:
/// modules do NOT hold references to UI controls or ViewModels.
/// </summary>
public sealed record InspectionContext(
    IDeviceTransport Transport,
    DeviceHandle Device,
    CapabilitySet Capabilities,
    IEvidenceSink Evidence);
