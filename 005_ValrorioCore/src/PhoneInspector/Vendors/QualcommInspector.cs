/*
 * Decides from a getprop dictionary whether a board carries a Qualcomm SoC, and if so describes
 * it. CanHandle tests lowercased prop values, then the key names. Inspect hands two fixed
 * restricted service modes and the uncased ro.board.platform value to Detector.Build, which sets
 * the confidence and cites the props.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Vendors;

/// <summary>
/// Matches on "qualcomm"/"qti" in the SoC manufacturer, "qcom" in hardware, a Snapdragon platform
/// prefix (msm/sdm/sm/apq/qcs), or any ro.qualcomm.* / ro.vendor.qti.* key; any one hit is enough.
/// </summary>
public sealed class QualcommInspector : IVendorInspector
{
    public VendorKind Vendor => VendorKind.Qualcomm;

    public bool CanHandle(IReadOnlyDictionary<string, string> props)
    {
        var soc = Detector.Get(props, "ro.soc.manufacturer").ToLowerInvariant();
        var hw = Detector.Get(props, "ro.hardware").ToLowerInvariant();
        var plat = Detector.Get(props, "ro.board.platform").ToLowerInvariant();
        if (soc.Contains("qualcomm") || soc.Contains("qti")) return true;
        if (hw.Contains("qcom") || plat.Contains("qcom")) return true;
        // Matched on the lowercased platform, so "SM8550" passes as "sm8550"; the short "sm"
        // prefix accepts any platform that begins with those letters.
        foreach (var p in new[] { "msm", "sdm", "sm", "apq", "qcs" })
            if (plat.StartsWith(p, StringComparison.Ordinal)) return true;
        // Key names are compared as read, not lowercased, unlike the values above.
        if (props.Keys.Any(k => k.StartsWith("ro.qualcomm.", StringComparison.Ordinal) || k.StartsWith("ro.vendor.qti.", StringComparison.Ordinal))) return true;
        return false;
    }

    public Abstractions.Models.VendorInfo Inspect(IReadOnlyDictionary<string, string> props)
    {
        var modes = new List<Abstractions.Models.ServiceModeInfo>
        {
            new("Qualcomm EDL (Emergency Download 9008)", Availability.Restricted,
                "USB VID 05C6 / PID 9008. Masuk EDL via test-point/adb reboot edl. Firehose/programmer butuh loader terautentikasi — TIDAK dilakukan (hanya identifikasi)."),
            new("Qualcomm Diag (900E)", Availability.Restricted,
                "USB VID 05C6 / PID 900E. Port diagnostik. Hanya identifikasi/enumerasi.")
        };
        // If the props hold only ro.board.platform=sm8550, the vendor claim is Medium because
        // ro.soc.manufacturer is empty, and the platform is cited from ro.board.platform.
        return Detector.Build(VendorKind.Qualcomm, Detector.Get(props, "ro.board.platform"), modes, props);
    }
}
