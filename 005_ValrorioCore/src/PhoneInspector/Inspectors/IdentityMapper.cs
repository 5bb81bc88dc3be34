// Pure prop-map → Models mappers for the PhoneIdentity and AndroidInfo contract fields.
#nullable enable
using System.Globalization;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Each field takes the first non-empty prop from its key list, so ro.product.model wins over
/// ro.product.system.model. ro.product.device can fill both Codename and Device, the latter only
/// when ro.build.product is missing or empty.
/// </summary>
public static class IdentityMapper
{
    public static PhoneIdentity Build(IReadOnlyDictionary<string, string> p) => new(
        Manufacturer: GetpropEvidence.First(p, "ro.product.manufacturer", "ro.product.system.manufacturer"),
        Brand: GetpropEvidence.First(p, "ro.product.brand", "ro.product.system.brand"),
        Model: GetpropEvidence.First(p, "ro.product.model", "ro.product.system.model"),
        Codename: GetpropEvidence.First(p, "ro.product.device"),
        Product: GetpropEvidence.First(p, "ro.product.name"),
        Board: GetpropEvidence.First(p, "ro.product.board", "ro.board.platform"),
        Hardware: GetpropEvidence.First(p, "ro.hardware"),
        Device: GetpropEvidence.First(p, "ro.build.product", "ro.product.device"),
        Serial: GetpropEvidence.First(p, "ro.serialno", "ro.boot.serialno"));
}

/// <summary>
/// SdkLevel is the only integer field; it stays Unknown when the prop is absent or not a plain
/// integer.
/// </summary>
public static class AndroidMapper
{
    /// <summary>The kernel version is supplied by the caller and passed through unchanged.</summary>
    public static AndroidInfo Build(IReadOnlyDictionary<string, string> p, Evidence<string> kernel) => new(
        AndroidVersion: GetpropEvidence.First(p, "ro.build.version.release"),
        SdkLevel: GetpropEvidence.Int(p, "ro.build.version.sdk"),
        BuildId: GetpropEvidence.First(p, "ro.build.id"),
        BuildFingerprint: GetpropEvidence.First(p, "ro.build.fingerprint", "ro.system.build.fingerprint"),
        SecurityPatch: GetpropEvidence.First(p, "ro.build.version.security_patch"),
        KernelVersion: kernel);
}

// Evidence with getprop provenance.
internal static class GetpropEvidence {
    /// <summary>
    /// Every SourceRef built in this class names this command.
    /// </summary>
    const string Command = "adb shell getprop";

    public static Evidence<string> First(IReadOnlyDictionary<string, string> c, params string[] keys) {
        foreach (var key in keys) {
            // Null and empty values are skipped, so a blank primary key falls through to the next
            // one.
            if (c.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)) {
                var source = new SourceRef(Command, $"[{key}]: [{value}]", value, SourceChannel.AdbGetprop, Confidence.High);
                return Evidence.Known(value, Confidence.High, source);
            }
        }

        return Evidence.Unknown<string>();
    }

    /// <summary>
    /// d is the prop key. Parsing uses the invariant culture: "34" gives 34, while "34a" or ""
    /// gives Unknown.
    /// </summary>
    public static Evidence<int> Int(IReadOnlyDictionary<string, string> c, string d) {
        if (c.TryGetValue(d, out var value) && int.TryParse(value, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) {
            var source = new SourceRef(Command, $"[{d}]: [{value}]", value, SourceChannel.AdbGetprop, Confidence.High);
            // The SourceRef keeps the raw string, while the Evidence holds the parsed number.
            return Evidence.Known(number, Confidence.High, source);
        }

        return Evidence.Unknown<int>();
    }

}
