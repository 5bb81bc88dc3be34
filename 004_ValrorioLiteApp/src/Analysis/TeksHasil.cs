/*
 * Turns analysis result identifiers into display text. Pattern ids map to a name, a meaning and a
 * check list, all held in one table. Phase verdicts, anchor descriptions, caveats, flags and
 * segment kinds are built from fixed source strings. Every string goes through Bahasa.Translate at
 * call time, so each call uses the current language.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Teks tampilan hasil analisa: nama dan arti pola, daftar periksa, keterangan penanda fase,
/// catatan peta fase dan bendera rekaman. Semua lewat tabel terjemahan <see cref="Bahasa"/>.
/// </summary>
public static class TeksHasil
{
    /// <summary>Nama, arti dan daftar periksa tiap pola (id sama dengan PatternTable).</summary>
    private static readonly Dictionary<string, (string Nama, string Arti, string[] Periksa)> pola = new(StringComparer.Ordinal)
    {
        ["P1"] = ("No current", "Power is not reaching the board — fuse or rail open.",
            new[] { "Check the battery connector and the VBAT fuse/coil.", "Measure VBAT at the PMIC input." }),
        ["P1A"] = ("Always-on domain dead", "The rail is connected but nothing holds the power-key pad up.",
            new[] { "Measure the power-key pad against ground.", "Check the always-on LDO of the PMIC." }),
        ["P1B"] = ("Key press never reached the pad", "The tool asked for a press and the pad did not move — check the instrument before the board.",
            new[] { "Check the probe lead on the power-key pad.", "Repeat the press with the key itself." }),
        ["P1C"] = ("PMIC did not answer the key", "The press reached the PMIC and nothing started.",
            new[] { "Check the PMIC supply pins and crystal.", "Suspect the PMIC itself." }),
        ["P2"] = ("Rail short", "Short on the main VBAT/VPH rail — the input rail itself is pulled down.",
            new[] { "Inject voltage on VBAT/VPH and look for the warm part.", "Check capacitors on the main rail." }),
        ["P3"] = ("Leakage / soft short", "Leaky capacitor or IC. The magnitude points at the rail.",
            new[] { "Measure each output rail to ground.", "Thermal-check with low injected voltage." }),
        ["P4"] = ("Protection cycling", "A regulator is retrying at a FIXED amplitude.",
            new[] { "Find the rail that switches on and off with the cycle.", "Check the load on that rail for a short." }),
        ["P5"] = ("Boot loop", "The board keeps trying to boot and resetting.",
            new[] { "Note the phase where each attempt resets.", "Check storage and DRAM supplies." }),
        ["P6"] = ("Booted, then stopped", "Boot reached a stage and stopped there.",
            new[] { "Check the block of the phase where it stopped.", "Compare the phase current with a good board." }),
        ["P7"] = ("Boot completed", "Boot succeeded; there is a live load.",
            new[] { "Look at display, backlight and peripherals." }),
        ["P8"] = ("Powering down", "Time direction — this is not a boot recording.",
            new[] { "Record again from a cold start." }),
        ["P9"] = ("Not a boot recording", "Charging, or a steady load — nothing is starting up.",
            new[] { "Record again with the supply on the battery pads." }),
        ["P10"] = ("Not readable", "Measure again with a larger shunt.",
            new[] { "Use a larger shunt and record again." }),
        ["P11"] = ("Regulated short", "Short on a regulated rail (SMPS/LDO) — the regulator current-limits and short-protect shuts it down.",
            new[] { "Measure each regulator output to ground.", "Inject on the shorted rail at its own voltage." }),
    };

    /// <summary>Nama pola; id tak dikenal kembali apa adanya.</summary>
    public static string NamaPola(string id)
    {
        // A null or empty id gives "" before the lookup. An unknown id such as "P12" is returned
        // as it is, so the caller still has something to show.
        if (string.IsNullOrEmpty(id)) return "";
        return pola.TryGetValue(id, out var p) ? Bahasa.Translate(p.Nama) : id;
    }

    /// <summary>Arti pola; kosong bila tak dikenal.</summary>
    public static string PatternExplanation(string id) =>
        id != null && pola.TryGetValue(id, out var p) ? Bahasa.Translate(p.Arti) : "";

    /// <summary>Daftar periksa pola, satu butir per baris; kosong bila tak dikenal.</summary>
    public static string PatternChecklist(string id)
    {
        // The null check runs first because TryGetValue throws on a null key; an unknown id gives
        // "".
        if (id == null || !pola.TryGetValue(id, out var p)) return "";
        // Each check item is translated separately and then joined with newlines, so P1 yields two
        // lines and P7 yields one.
        var baris = new string[p.Periksa.Length];
        for (int i = 0; i < baris.Length; i++) baris[i] = Bahasa.Translate(p.Periksa[i]);
        return string.Join("\n", baris);
    }

    /// <summary>Dugaan untuk fase tempat boot berhenti, dengan nama fase platformnya.</summary>
    public static string AttemptVerdict(int fase, bool runtuh, string platform)
    {
        // Phase names come from the platform's map, so the valid range of fase depends on the
        // platform. Outside that range the result is "".
        string[] nama = BootPhaseMap.PhaseNamesFor(platform);
        if (fase < 0 || fase >= nama.Length) return "";
        string tahap = nama[fase];
        // The hint depends only on the index. Phases 0 to 4 each have their own hint, and every
        // later phase gets the userspace hint, whatever the platform calls it.
        string dugaan = fase switch
        {
            0 => "Check the PMIC power-on sequence and its reset line.",
            1 => "Check the SoC core rail, crystal and boot ROM strap.",
            2 => "Check DRAM supplies and the storage interface.",
            3 => "Check the bootloader: storage content or the display rail at the logo.",
            4 => "Check the kernel stage: storage data and peripheral rails.",
            _ => "Check userspace: software, then peripheral rails.",
        };
        // runtuh chooses between a current collapse and a boot stop. The phase name is not
        // translated. With fase 2 and runtuh false, the result is the translated "Boot stopped in
        // " + nama[2] + " — " + the translated DRAM and storage hint.
        string awal = runtuh ? "Current collapsed in " : "Boot stopped in ";
        return Bahasa.Translate(awal) + tahap + " — " + Bahasa.Translate(dugaan);
    }

    /// <summary>Keterangan satu penanda fase: label bila ada, selain itu teksnya.</summary>
    public static string AnchorDescription(PhaseAnchor p)
    {
        if (p == null) return "";
        // A non-empty Label wins over Text, and a null Text becomes "" before translation.
        string teks = !string.IsNullOrEmpty(p.Label) ? p.Label : p.Text ?? "";
        // An anchor that was not found gets a translated "not seen" suffix.
        return Bahasa.Translate(teks) + (p.Found ? "" : Bahasa.Translate(" (tidak terlihat)"));
    }

    /// <summary>Catatan peta fase lewat tabel terjemahan.</summary>
    public static string CaveatText(string catatan) => string.IsNullOrEmpty(catatan) ? "" : Bahasa.Translate(catatan);

    /// <summary>Bendera rekaman lewat tabel terjemahan.</summary>
    public static string Bendera(string bendera) => string.IsNullOrEmpty(bendera) ? "" : Bahasa.Translate(bendera);

    /// <summary>Nama jenis segmen gelombang.</summary>
    public static string SegmentKindLabel(SegmentKind jenis) => Bahasa.Translate(jenis switch
    {
        SegmentKind.Idle => "diam",
        SegmentKind.Plateau => "dataran",
        SegmentKind.Active => "aktif",
        SegmentKind.Ramp => "tanjakan",
        SegmentKind.Spike => "lonjakan",
        SegmentKind.Clipped => "terpotong",
        _ => "tak dikenal",
    });
}
