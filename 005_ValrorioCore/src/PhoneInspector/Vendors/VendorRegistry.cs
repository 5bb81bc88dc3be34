/*
 * Picks a vendor inspector by asking each inspector, in list order, whether it handles the
 * property set, then runs Inspect on the first match.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Vendors;

/// <summary>
/// Memilih vendor inspector berdasar SoC. Qualcomm dicoba duluan, lalu
/// MediaTek/Samsung/Unisoc, fallback ke Generic.
/// </summary>
public sealed class VendorRegistry
{
    private readonly IReadOnlyList<IVendorInspector> _inspectors;

    public VendorRegistry(IReadOnlyList<IVendorInspector>? inspectors = null)
    {
        // Order matters because the first match wins, so Generic must stay last as the catch-all.
        _inspectors = inspectors ?? new IVendorInspector[]
        {
            new QualcommInspector(),
            new MediaTekInspector(),
            new SamsungInspector(),
            new UnisocInspector(),
            new GenericVendorInspector(),
        };
    }

    /// <summary>
    /// First throws when no inspector matches. That can only happen with a supplied list that lacks
    /// a catch-all.
    /// </summary>
    public IVendorInspector Select(IReadOnlyDictionary<string, string> props)
        => _inspectors.First(i => i.CanHandle(props));

    public Abstractions.Models.VendorInfo Detect(IReadOnlyDictionary<string, string> props)
        => Select(props).Inspect(props);
}
