/*
 * Decides from Android system properties which SoC vendor a device belongs to and describes that
 * vendor's service modes. Each specific CanHandle lowercases ro.soc.manufacturer, ro.hardware and
 * ro.board.platform read through Detector.Get, then matches substrings or prefixes. The generic
 * inspector accepts every property set. Inspect assembles a fixed list of ServiceModeInfo entries
 * and passes it, with a platform name and the props, to Detector.Build. The mode entries are
 * descriptive text only, and no device is contacted here.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Vendors;

public sealed class MediaTekInspector : IVendorInspector
{
    public VendorKind Vendor => VendorKind.MediaTek;

    public bool CanHandle(IReadOnlyDictionary<string, string> props)
    {
        // The values are lowercased so that ordinal matching ignores case. For example, "MT6765"
        // becomes "mt6765" and matches the "mt" prefix below.
        var soc = Detector.Get(props, "ro.soc.manufacturer").ToLowerInvariant();
        var hw = Detector.Get(props, "ro.hardware").ToLowerInvariant();
        var plat = Detector.Get(props, "ro.board.platform").ToLowerInvariant();
        if (soc.Contains("mediatek") || soc.Contains("mtk")) return true;
        // This prefix test is broad: any hardware or platform value beginning with "mt" is claimed
        // as MediaTek.
        if (hw.StartsWith("mt", StringComparison.Ordinal) || plat.StartsWith("mt", StringComparison.Ordinal)) return true;
        // Unlike the value checks, this key test is case-sensitive.
        if (props.Keys.Any(k => k.StartsWith("ro.mediatek.", StringComparison.Ordinal))) return true;
        return false;
    }

    /// <summary>
    /// Inspect does not call CanHandle itself. It trusts that a caller such as VendorRegistry chose
    /// this inspector.
    /// </summary>
    public Abstractions.Models.VendorInfo Inspect(IReadOnlyDictionary<string, string> props)
    {
        var modes = new List<Abstractions.Models.ServiceModeInfo>
        {
            new("MediaTek BROM (Boot ROM Download)", Availability.Restricted,
                "USB VID 0E8D / PID 0003. Masuk BROM via test-point/tombol. Akses Download Agent butuh DA terautentikasi — TIDAK dilakukan (hanya identifikasi)."),
            new("MediaTek Preloader", Availability.Restricted,
                "USB VID 0E8D / PID 2000/2001. Muncul singkat saat boot. Hanya identifikasi/enumerasi.")
        };
        // The platform value is passed as read, without lowercasing.
        return Detector.Build(VendorKind.MediaTek, Detector.Get(props, "ro.board.platform"), modes, props);
    }
}

public sealed class SamsungInspector : IVendorInspector
{
    public VendorKind Vendor => VendorKind.Samsung;

    public bool CanHandle(IReadOnlyDictionary<string, string> props)
    {
        var soc = Detector.Get(props, "ro.soc.manufacturer").ToLowerInvariant();
        var hw = Detector.Get(props, "ro.hardware").ToLowerInvariant();
        var plat = Detector.Get(props, "ro.board.platform").ToLowerInvariant();
        if (soc.Contains("samsung")) return true;
        if (hw.Contains("exynos") || hw.Contains("samsungexynos")) return true;
        // A platform such as "s5e9925" matches through the "s5e" prefix, and "exynos2100" matches
        // through "exynos".
        foreach (var p in new[] { "exynos", "universal", "s5e" })
            if (plat.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    public Abstractions.Models.VendorInfo Inspect(IReadOnlyDictionary<string, string> props)
    {
        var modes = new List<Abstractions.Models.ServiceModeInfo>
        {
            new("Samsung Download Mode (Odin)", Availability.Restricted,
                "Masuk via kombinasi tombol. Identifikasi via USB. Flashing butuh Odin/kredensial terautorisasi — TIDAK dilakukan (hanya identifikasi).")
        };
        return Detector.Build(VendorKind.Samsung, Detector.Get(props, "ro.board.platform"), modes, props);
    }
}

public sealed class UnisocInspector : IVendorInspector
{
    public VendorKind Vendor => VendorKind.Unisoc;

    public bool CanHandle(IReadOnlyDictionary<string, string> props)
    {
        var soc = Detector.Get(props, "ro.soc.manufacturer").ToLowerInvariant();
        var hw = Detector.Get(props, "ro.hardware").ToLowerInvariant();
        var plat = Detector.Get(props, "ro.board.platform").ToLowerInvariant();
        if (soc.Contains("unisoc") || soc.Contains("spreadtrum")) return true;
        // Hardware and platform are each tested against every prefix. For example, hardware
        // "ums512" returns true even when the platform is empty.
        foreach (var p in new[] { hw, plat })
            foreach (var q in new[] { "ums", "sc9", "sc7", "sp9" })
                if (p.StartsWith(q, StringComparison.Ordinal)) return true;
        return false;
    }

    public Abstractions.Models.VendorInfo Inspect(IReadOnlyDictionary<string, string> props)
    {
        var modes = new List<Abstractions.Models.ServiceModeInfo>
        {
            new("Unisoc/Spreadtrum Download Mode (SPD)", Availability.Restricted,
                "USB VID 1782 (Spreadtrum). Masuk via kombinasi tombol (Vol saat colok USB). Flashing butuh tool ResearchDownload/SPD + kadang autentikasi — TIDAK dilakukan (hanya identifikasi).")
        };
        return Detector.Build(VendorKind.Unisoc, Detector.Get(props, "ro.board.platform"), modes, props);
    }
}

public sealed class GenericVendorInspector : IVendorInspector
{
    public VendorKind Vendor => VendorKind.Other;
    /// <summary>
    /// Accepting every input makes this inspector a catch-all, so it must come after all specific
    /// inspectors in any list.
    /// </summary>
    public bool CanHandle(IReadOnlyDictionary<string, string> props) => true;

    public Abstractions.Models.VendorInfo Inspect(IReadOnlyDictionary<string, string> props)
    {
        var modes = new List<Abstractions.Models.ServiceModeInfo>
        {
            new("(mode servis vendor tidak dienumerasi)", Availability.NotSupported,
                "Vendor SoC tidak teridentifikasi dari properti; mode servis khusus tidak dikarang.")
        };
        var plat = Detector.Get(props, "ro.board.platform");
        // If ro.board.platform is empty, ro.hardware is used instead. For example, an empty
        // platform with hardware "foo" builds the entry with "foo".
        if (plat.Length == 0) plat = Detector.Get(props, "ro.hardware");
        return Detector.Build(VendorKind.Other, plat, modes, props);
    }
}
