/*
 * Records of what is known about a phone's vendor: its kind, platform, service modes and free-form
 * extra fields, each value wrapped in Evidence that carries a confidence.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record VendorInfo(Evidence<VendorKind> Vendor, Evidence<string> Platform,
    Evidence<IReadOnlyList<ServiceModeInfo>> ServiceModes, VendorSpecificData Extra);

public sealed record ServiceModeInfo(Evidence<string> ModeName, Evidence<Availability> Availability, Evidence<string> Notes)
{
    /// <summary>A vendor inspector's catalog entry: known from the SoC vendor, not seen on USB, so Low.</summary>
    public ServiceModeInfo(string modeName, Valrorio.Core.PhoneInspector.Abstractions.Availability availability, string notes)
        : this(Evidence.Known(modeName, Confidence.Low), Evidence.Known(availability, Confidence.Low), Evidence.Known(notes, Confidence.Low)) { }
}

public sealed record VendorSpecificData(IReadOnlyDictionary<string, Evidence<string>> Fields)
{
    /// <summary>
    /// A single shared instance wrapping an empty dictionary, created once and returned on every
    /// access.
    /// </summary>
    public static VendorSpecificData Empty { get; } = new(new Dictionary<string, Evidence<string>>());
}
