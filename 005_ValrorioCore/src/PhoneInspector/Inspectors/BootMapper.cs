/*
 * Turns two raw boot sources, a fastboot variable map and a getprop map, into BootInfo records
 * whose fields are each wrapped in Evidence with a SourceRef naming the command and the line it
 * came from. FromFastbootVars and FromProps are independent. Each fills the fields its own source
 * can answer and leaves the rest Unknown, while FromProps marks the fastboot-only fields
 * Unavailable. VarRef and PropRef build the provenance records, and FirstVar returns the first
 * non-empty value among fallback keys. Confidence drops from High to Medium or Low where a field
 * is inferred rather than read directly.
 */
using System.Globalization;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Boot posture mapping: lifts host-side <c>fastboot getvar all</c> output and the
/// <c>ro.boot.*</c> / <c>ro.build.ab_update</c> getprops into the unlock, slot, product and
/// bootloader fields of <see cref="BootInfo"/>.
/// </summary>
public static class BootMapper
{
    // The host-side command every fastboot-derived SourceRef names.
    private const string FastbootVarsCommand = "fastboot getvar all";

    /// <summary>Lifts a <c>getvar all</c> map into boot fields.</summary>
    public static BootInfo FromFastbootVars(IReadOnlyDictionary<string, string> v)
    {
        // Slot: current-slot is "a"/"b" (no underscore) on classic A/B; slot-count says how many.
        var active = FirstVar(["current-slot"], v);
        // Both stay Unknown when slot-count is missing, unparsable or not positive and
        // current-slot is also absent.
        var slots = Evidence.Unknown<IReadOnlyList<string>>();
        var slotSwitch = Evidence.Unknown<bool>();
        // Parsing uses the invariant culture so the count reads the same on any host; a count of
        // zero or below falls through to the current-slot branch.
        if (v.TryGetValue("slot-count", out var countStr)
            && int.TryParse(countStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
            && count > 0)
        {
            // Slot names are single letters counting up from 'a', capped at eight: slot-count "2"
            // gives a and b, while "12" gives a through h.
            slots = Evidence.Known<IReadOnlyList<string>>(
                Enumerable.Range(0, Math.Min(count, 8)).Select(i => ((char)('a' + i)).ToString()).ToList(),
                Confidence.High, VarRef("slot-count", countStr));
            // A count of 1 records the device as not A/B, even though the slot list still holds
            // "a".
            slotSwitch = Evidence.Known(count >= 2, Confidence.High, VarRef("slot-count", countStr));
        }
        else if (active.IsKnown)
        {
            // current-slot answered without slot-count → slot switching is inferred at Medium.
            slotSwitch = Evidence.Known(true, Confidence.Medium, VarRef("current-slot", active.Value!));
        }

        // Lock state: unlocked=yes ⇒ unlocked, any other answer ⇒ locked.
        Evidence<string> lockState = Evidence.Unknown<string>();
        // Any present value produces a verdict, including an empty string; only "yes", in any
        // letter case, maps to unlocked.
        if (v.TryGetValue("unlocked", out var uStr))
        {
            lockState = Evidence.Known(
                uStr.Equals("yes", StringComparison.OrdinalIgnoreCase) ? "unlocked" : "locked",
                Confidence.High, VarRef("unlocked", uStr));
        }

        // The whole variable map is kept as its own Evidence, so callers can reach keys the named
        // fields do not cover.
        return new BootInfo(
            BootloaderState: lockState,
            CurrentSlot: active,
            AvailableSlots: slots,
            IsAbDevice: slotSwitch,
            Product: FirstVar(["product"], v),
            Variant: FirstVar(["variant"], v),
            VersionBootloader: FirstVar(["version-bootloader", "version-baseband"], v),
            FastbootVars: Evidence.Known<IReadOnlyDictionary<string, string>>(
                v, Confidence.High,
                new SourceRef(FastbootVarsCommand, $"{v.Count} fastboot variables", $"{v.Count} vars", SourceChannel.Fastboot, Confidence.High)));
    }

    /// <summary>
    /// Lifts boot-relevant getprops. Absent props stay Unknown.
    /// </summary>
    public static BootInfo FromProps(IReadOnlyDictionary<string, string> p)
    {
        // Slot suffix is the cleanest slot signal; the slot list inferred from it alone is Low.
        Evidence<string> slot = p.TryGetValue("ro.boot.slot_suffix", out var s) && s.Length > 0
            ? Evidence.Known(s, Confidence.High, PropRef("ro.boot.slot_suffix", s))
            : Evidence.Unknown<string>();
        // Every branch below assigns this, which satisfies definite assignment without a default.
        Evidence<bool> abUpdate;
        Evidence<IReadOnlyList<string>> slots = Evidence.Unknown<IReadOnlyList<string>>();
        // An explicit ab_update takes precedence over the slot suffix; "false" gives a known false
        // and leaves the slot list Unknown.
        if (p.TryGetValue("ro.build.ab_update", out var ab))
        {
            var isAb = ab.Equals("true", StringComparison.OrdinalIgnoreCase);
            abUpdate = Evidence.Known(isAb, Confidence.High, PropRef("ro.build.ab_update", ab));
            if (isAb)
            {
                // These slot names carry the underscore prefix, unlike the bare letters built from
                // fastboot's slot-count.
                slots = Evidence.Known<IReadOnlyList<string>>(["_a", "_b"], Confidence.Medium, PropRef("ro.build.ab_update", ab));
            }
        }
        else if (slot.IsKnown)
        {
            abUpdate = Evidence.Known(true, Confidence.Medium, PropRef("ro.boot.slot_suffix", slot.Value!));
            slots = Evidence.Known<IReadOnlyList<string>>(["_a", "_b"], Confidence.Low, PropRef("ro.boot.slot_suffix", slot.Value!));
        }
        else
        {
            abUpdate = Evidence.Unknown<bool>();
        }

        Evidence<string> lockState = Evidence.Unknown<string>();
        // After trimming, "1" reads as locked and any other value, such as "0" or "", reads as
        // unlocked.
        if (p.TryGetValue("ro.boot.flash.locked", out var fl))
        {
            lockState = Evidence.Known(fl.Trim() == "1" ? "locked" : "unlocked", Confidence.High, PropRef("ro.boot.flash.locked", fl));
        }
        else if (p.TryGetValue("ro.boot.verifiedbootstate", out var vb) && vb.Length > 0)
        {
            // Secondary surface only — verifiedbootstate is corroboration, not a lock verdict.
            lockState = Evidence.Known(vb, Confidence.Medium, PropRef("ro.boot.verifiedbootstate", vb));
        }

        // An empty ro.bootloader counts as absent.
        var bl = p.TryGetValue("ro.bootloader", out var b) && b.Length > 0
            ? Evidence.Known(b, Confidence.High, PropRef("ro.bootloader", b))
            : Evidence.Unknown<string>();

        // Product, variant and the fastboot map have no getprop source here, so they are
        // Unavailable rather than Unknown.
        return new BootInfo(
            BootloaderState: lockState,
            CurrentSlot: slot,
            AvailableSlots: slots,
            IsAbDevice: abUpdate,
            Product: Evidence.Unavailable<string>(),
            Variant: Evidence.Unavailable<string>(),
            VersionBootloader: bl,
            FastbootVars: Evidence.Unavailable<IReadOnlyDictionary<string, string>>());
    }

    /// <summary>
    /// The payload copies the "(bootloader) key: value" line shape, and the parsed value is stored
    /// separately.
    /// </summary>
    internal static SourceRef VarRef(string key, string val) =>
        new(FastbootVarsCommand, $"(bootloader) {key}: {val}", val, SourceChannel.Fastboot, Confidence.High);

    /// <summary>
    /// Keys are tried in order and empty values are skipped, so version-baseband fills
    /// VersionBootloader only when version-bootloader is missing or empty.
    /// </summary>
    private static Evidence<string> FirstVar(string[] keys, IReadOnlyDictionary<string, string> v)
    {
        foreach (var key in keys)
        {
            if (v.TryGetValue(key, out var val) && val.Length > 0)
            {
                return Evidence.Known(val, Confidence.High, VarRef(key, val));
            }
        }

        // Reached when no listed key has a non-empty value, including when the key array is empty.
        return Evidence.Unknown<string>();
    }

    /// <summary>
    /// The payload uses the "[prop]: [value]" form of a getprop listing line.
    /// </summary>
    internal static SourceRef PropRef(string prop, string val) =>
        new("adb shell getprop", $"[{prop}]: [{val}]", val, SourceChannel.AdbGetprop, Confidence.High);
}
