/*
 * Assembles CpuInfo from getprop properties and optional /proc/cpuinfo readings. Each field
 * becomes Known, with a SourceRef naming the command and a rebuilt raw line, or Unknown when the
 * input lacks it. The platform falls back from ro.hardware to the cpuinfo Hardware line at a lower
 * confidence.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>Maps CPU-related getprop + /proc/cpuinfo into a CpuInfo model.</summary>
public static class CpuMapper
{
    public static CpuInfo Build(IReadOnlyDictionary<string, string> p, CpuinfoReadings? cpuinfo)
    {
        Evidence<string> abi = GetpropEvidence.First(p, "ro.product.cpu.abi");
        // ABI list from ro.product.cpu.abilist — only when present.
        Evidence<IReadOnlyList<string>> abiList;
        // An empty property value counts as absent. Splitting drops blank entries and trims
        // spaces, so "arm64-v8a, armeabi-v7a," yields two ABIs.
        if (p.TryGetValue("ro.product.cpu.abilist", out string? abilist) && abilist.Length > 0)
        {
            string[] list = abilist.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var r = new SourceRef("adb shell getprop", $"[ro.product.cpu.abilist]: [{abilist}]", abilist,
                SourceChannel.AdbGetprop, Confidence.High);
            abiList = Evidence.Known<IReadOnlyList<string>>(list, Confidence.High, r);
        }
        else abiList = Evidence.Unknown<IReadOnlyList<string>>();

        Evidence<int> cores;
        // A null cpuinfo or a count of zero leaves the core count Unknown rather than reporting 0
        // cores.
        if (cpuinfo is not null && cpuinfo.CoreCount > 0)
        {
            var r = new SourceRef("adb shell cat /proc/cpuinfo", $"{cpuinfo.CoreCount} processor entries",
                cpuinfo.CoreCount.ToString(), SourceChannel.AdbShellProc, Confidence.High);
            cores = Evidence.Known<int>(cpuinfo.CoreCount, Confidence.High, r);
        }
        else cores = Evidence.Unknown<int>();

        // Vendor platform string — ro.hardware, else "Hardware" line in /proc/cpuinfo.
        Evidence<string> platform = GetpropEvidence.First(p, "ro.hardware");
        // The fallback runs only when ro.hardware gave nothing and the cpuinfo Hardware value is
        // non-empty. It is recorded at Medium confidence, below the High used for properties.
        if (!platform.IsKnown && cpuinfo?.Hardware is { Length: > 0 } hw)
        {
            var r = new SourceRef("adb shell cat /proc/cpuinfo", $"Hardware\t: {hw}", hw,
                SourceChannel.AdbShellProc, Confidence.Medium);
            platform = Evidence.Known<string>(hw, Confidence.Medium, r);
        }

        // ro.soc.* properties.
        var socProps = p.Where(kv => kv.Key.StartsWith("ro.soc.", StringComparison.Ordinal))
                        .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        Evidence<IReadOnlyDictionary<string, string>> soc;
        if (socProps.Count > 0)
        {
            // All matching properties are quoted in one raw string joined by "; ", and the parsed
            // value records only their count.
            string raw = string.Join("; ", socProps.Select(kv => $"[{kv.Key}]: [{kv.Value}]"));
            var r = new SourceRef("adb shell getprop", raw, $"{socProps.Count} ro.soc.* props",
                SourceChannel.AdbGetprop, Confidence.High);
            soc = Evidence.Known<IReadOnlyDictionary<string, string>>(socProps, Confidence.High, r);
        }
        else soc = Evidence.Unknown<IReadOnlyDictionary<string, string>>();

        return new CpuInfo(abi, abiList, cores, platform, soc);
    }
}
