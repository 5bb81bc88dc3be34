using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Vendors;

/// <summary>
/// Helper bersama vendor inspector: baca prop dan rakit VendorInfo dengan sumber getprop.
/// </summary>
internal static class Detector
{
    private const string Command = "adb shell getprop";

    // Props the inspectors decide on; those present are cited and kept in Extra.
    private static readonly string[] VendorKeys = { "ro.soc.manufacturer", "ro.soc.model", "ro.hardware", "ro.board.platform" };

    /// <summary>The prop value, or "" when absent.</summary>
    public static string Get(IReadOnlyDictionary<string, string> props, string key)
        => props.TryGetValue(key, out var value) && value is not null ? value : "";

    /// <summary>
    /// Vendor claim rests on the props read; Other (no vendor matched) is Low, a matched vendor High
    /// when ro.soc.manufacturer says so, else Medium (hardware/platform prefix only).
    /// </summary>
    public static VendorInfo Build(VendorKind vendor, string platform, List<ServiceModeInfo> modes, IReadOnlyDictionary<string, string> props)
    {
        var sources = new List<SourceRef>();
        var extra = new Dictionary<string, Evidence<string>>();
        foreach (var key in VendorKeys)
        {
            var value = Get(props, key);
            if (value.Length == 0) continue;
            var source = Ref(key, value, Confidence.High);
            sources.Add(source);
            extra[key] = Evidence.Known(value, Confidence.High, source);
        }
        var confidence = vendor == VendorKind.Other ? Confidence.Low
            : Get(props, "ro.soc.manufacturer").Length > 0 ? Confidence.High : Confidence.Medium;
        var platformKey = Get(props, "ro.board.platform") == platform ? "ro.board.platform" : "ro.hardware";
        var platformEv = platform.Length > 0
            ? Evidence.Known(platform, Confidence.High, Ref(platformKey, platform, Confidence.High))
            : Evidence.Unknown<string>();
        return new VendorInfo(
            Evidence.Known(vendor, confidence, sources.ToArray()),
            platformEv,
            Evidence.Known<IReadOnlyList<ServiceModeInfo>>(modes, Confidence.Low),
            extra.Count == 0 ? VendorSpecificData.Empty : new VendorSpecificData(extra));
    }

    private static SourceRef Ref(string key, string value, Confidence confidence)
        => new(Command, $"[{key}]: [{value}]", value, SourceChannel.AdbGetprop, confidence);
}
