/*
 * Wraps three display readings, already extracted by the caller, into DisplayInfo evidence that
 * quotes the wm or dumpsys command each came from.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>Maps wm size / wm density / dumpsys display readings into DisplayInfo.</summary>
public static class DisplayMapper
{
    public static DisplayInfo Build(string? resolution, int? density, double? refresh)
    {
        // A null or empty resolution string becomes Unknown.
        Evidence<string> res = resolution is { Length: > 0 } r
            ? Evidence.Known(r, Confidence.High, new SourceRef("adb shell wm size", $"Physical size: {r}", r,
                SourceChannel.AdbShell, Confidence.High))
            : Evidence.Unknown<string>();

        Evidence<int> den = density is int d
            ? Evidence.Known(d, Confidence.High, new SourceRef("adb shell wm density", $"Physical density: {d}",
                d.ToString(), SourceChannel.AdbShell, Confidence.High))
            : Evidence.Unknown<int>();

        // Only a positive refresh rate counts, so zero or a negative value is treated like a
        // missing one. The parsed value keeps at most two decimals: 59.9999 is shown as "60",
        // while the raw text keeps full precision.
        Evidence<double> hz = refresh is double hv && hv > 0
            ? Evidence.Known(hv, Confidence.Medium, new SourceRef("adb shell dumpsys display",
                $"refresh≈{hv}", hv.ToString("0.##"), SourceChannel.AdbDumpsys, Confidence.Medium))
            : Evidence.Unavailable<double>(); // refresh rate is genuinely missing on some OEM HALs

        return new DisplayInfo(res, den, hz);
    }
}
