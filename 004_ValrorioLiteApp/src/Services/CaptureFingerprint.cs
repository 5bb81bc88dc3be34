/*
 * Holds the identity of a board capture (brand, model, chipset, complaint, test procedure and
 * bench setup) and turns it into a file name, a short label and the "# nx." key : value header
 * that opens a saved capture. Normalize runs Clean over most fields. The header writers copy
 * fields into line-based text as stored, so cleaning first is what keeps a newline in those fields
 * from splitting a header line. WriteHeader emits schema 2, or schema 3 when a RunInfo is passed.
 * Schema 3 adds named time windows built from the run's first and last sample times and its
 * rail-on, key-press or trigger marks. The platform comes from the typed field when set; otherwise
 * it is guessed from the chipset prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.Services;

public sealed class CaptureFingerprint
{
    /// <summary>
    /// Each Keys array has the same length as its Labels array. This one has seven of each, ending
    /// in "unknown" whose label is the not-recorded choice.
    /// </summary>
    public static readonly string[] ProcedureKeys = {
        "power_on", "psu_on", "idle", "charge_insert", "key_combo", "trigger", "unknown" };
    public static readonly string[] ProcedureLabels = {
        Bahasa.Translate("Tombol power ditekan pada t=0"),
        Bahasa.Translate("Catu dinyalakan pada t=0, tombol tidak disentuh"),
        Bahasa.Translate("Papan diam — tidak ada tindakan (arus bocor)"),
        Bahasa.Translate("Charger dicolok pada t=0"),
        Bahasa.Translate("Kombinasi tombol (recovery / download)"),
        Bahasa.Translate("Dipicu arus — t=0 ditetapkan papannya sendiri"),
        Bahasa.Translate("Tidak tercatat") };

    /// <summary>
    /// Twenty-one keys against twenty-one labels. "unknown" comes first, matching the not-yet-known
    /// label.
    /// </summary>
    public static readonly string[] ConditionKeys = {
        "unknown", "known_good", "dead", "no_display", "stuck_logo", "bootloop",
        "short", "charge_fault", "after_repair",
        "backlight", "usb_data", "sinyal", "otg", "audio", "kamera",
        "sensor", "sidik_jari", "wifi_bt", "sdcard", "sim", "emmc" };
    public static readonly string[] ConditionLabels = {
        Bahasa.Translate("Belum diketahui"),
        Bahasa.Translate("SEHAT — terbukti boot normal"),
        Bahasa.Translate("Mati total — tidak ada reaksi"),
        Bahasa.Translate("Arus jalan, layar tetap gelap"),
        Bahasa.Translate("Berhenti di logo"),
        Bahasa.Translate("Menyala lalu mati, berulang"),
        Bahasa.Translate("Korslet"),
        Bahasa.Translate("Tidak mengisi / mengisi palsu"),
        Bahasa.Translate("Sesudah perbaikan"),
        Bahasa.Translate("Layar hidup tetapi gelap — lampu latar mati"),
        Bahasa.Translate("Tidak terbaca komputer / tidak bisa flash"),
        Bahasa.Translate("Tidak dapat sinyal"),
        Bahasa.Translate("OTG tidak jalan"),
        Bahasa.Translate("Suara tidak keluar / pecah"),
        Bahasa.Translate("Kamera tidak jalan / gelap"),
        Bahasa.Translate("Sensor tidak berfungsi"),
        Bahasa.Translate("Sidik jari tidak terbaca"),
        Bahasa.Translate("Wi-Fi atau Bluetooth mati"),
        Bahasa.Translate("SD card tidak terbaca"),
        Bahasa.Translate("SIM tidak terbaca"),
        Bahasa.Translate("eMMC/UFS tidak terbaca / gagal flash") };

    // Battery topology. The labels are English, display-only text.
    public static readonly string[] BatteryKeys = { "unknown", "out", "bms_only", "in" };
    /// <summary>
    /// Unlike most label arrays here, these strings are not passed through Bahasa.Translate.
    /// </summary>
    public static readonly string[] BatteryLabels = {
        "Not recorded",
        "Battery REMOVED — nothing on the connector, supply feeds the board",
        "CELL removed, BMS still fitted — the protection board is on",
        "Battery FITTED — cell and BMS both on, transients are buffered" };

    /// <summary>
    /// Five keys, "unknown" plus four numbered architectures, each paired with one of the five
    /// labels below.
    /// </summary>
    public static readonly string[] PolaKeys =
        { "unknown", "pola_1", "pola_2", "pola_3", "pola_4" };
    public static readonly string[] PolaLabels = {
        Bahasa.Translate("Belum diketahui"),
        Bahasa.Translate("ARSITEKTUR 1 — IF PM terpisah, gauge dan I2C di dalamnya"),
        Bahasa.Translate("ARSITEKTUR 2 — IF PM lengkap: boost LCD & flash LED, SPMI, USB CC"),
        Bahasa.Translate("ARSITEKTUR 3 — charging melebur ke PMU, ditambah PMU kedua"),
        Bahasa.Translate("ARSITEKTUR 4 — seperti arsitektur 2, penyimpanan UFS + buck-boost VDD_BOB") };

    public static readonly string[] RailInputKeys = { "unknown", "usb", "battery" };
    public static readonly string[] RailInputLabels = {
        Bahasa.Translate("Tidak tercatat"),
        Bahasa.Translate("Lewat USB — daya masuk lewat port pengisian"),
        Bahasa.Translate("Lewat Baterai — daya masuk langsung ke terminal baterai") };

    public static readonly string[] LcdKeys = { "unknown", "connected", "disconnected" };
    public static readonly string[] LcdLabels = {
        Bahasa.Translate("Tidak tercatat"),
        Bahasa.Translate("LCD TERSAMBUNG — undakan layar seharusnya terlihat"),
        Bahasa.Translate("LCD TIDAK tersambung — undakan layar memang tidak diharapkan") };

    public static readonly string[] UsbPcKeys = { "unknown", "pc", "no_pc" };
    public static readonly string[] UsbPcLabels = {
        Bahasa.Translate("Tidak tercatat"),
        Bahasa.Translate("TERSAMBUNG ke PC — bootloader bisa menunggu PC"),
        Bahasa.Translate("TIDAK ke PC — charger dinding, PSU, atau tanpa kabel") };

    public static readonly string[] BootloaderKeys = { "unknown", "locked", "unlocked" };
    public static readonly string[] BootloaderLabels = {
        Bahasa.Translate("Tidak tercatat"),
        Bahasa.Translate("TERKUNCI (locked) — tanpa layar peringatan"),
        Bahasa.Translate("TERBUKA (unlocked) — layar peringatan menambah 5–10 detik") };

    public static readonly string[] SetupKeys = { "unknown", "board_only", "board_lcd", "full" };
    public static readonly string[] SetupLabels = {
        "Not recorded", "Bare board — no display, no peripherals",
        "Board + display", "Complete phone, assembled" };

    /// <summary>
    /// The empty first key pairs with a label saying the platform comes from the chipset, matching
    /// EffectivePlatform, which falls back to PlatformFromChipset when Platform is "".
    /// </summary>
    public static readonly string[] PlatformKeys = { "", "MTK", "QCOM", "EXYNOS", "UNISOC", "KIRIN", "APPLE", "OTHER" };
    public static readonly string[] PlatformLabels = {
        Bahasa.Translate("(dari chipset)"), "MediaTek", "Qualcomm", "Exynos", "Unisoc / Spreadtrum", "Kirin", "Apple", "Other" };

    /// <summary>
    /// Free-text and key fields default to "", and IsComplete treats an empty Brand, Model or
    /// Condition as missing, so a fresh instance is incomplete.
    /// </summary>
    public string Brand = "";
    public string Model = "";
    public string Platform = "";
    public string Chipset = "";
    public string Condition = "";
    public string Procedure = "";
    public string Note = "";
    /// <summary>
    /// These fields default to the "unknown" key rather than "", so the header shows "unknown" when
    /// nothing was chosen.
    /// </summary>
    public string Battery = "unknown";
    public string Lcd = "unknown";
    public string RailInput = "";
    public string Pola = "";
    public string Setup = "unknown";
    public string UsbPc = "unknown";
    public string Bootloader = "unknown";
    /// <summary>
    /// NaN means no supply voltage was recorded, and WriteHeader then leaves nx.supply_v empty.
    /// </summary>
    public double SupplyVolts = double.NaN;

    /// <summary>
    /// Written as nx.identity by WriteHeader unless Brand and Model are both empty, in which case
    /// "none" is written instead.
    /// </summary>
    public string IdentitySource = "typed";

    /// <summary>
    /// Each limit is the longest text Clean keeps for that field. Lcd, Setup and IdentitySource are
    /// not passed through here.
    /// </summary>
    public void Normalize()
    {
        Brand = Clean(Brand, 40);
        Model = Clean(Model, 48);
        Platform = Clean(Platform, 16);
        Chipset = Clean(Chipset, 24);
        Condition = Clean(Condition, 24);
        Procedure = Clean(Procedure, 24);
        Battery = Clean(Battery, 12);
        RailInput = Clean(RailInput, 12);
        Pola = Clean(Pola, 12);
        UsbPc = Clean(UsbPc, 12);
        Bootloader = Clean(Bootloader, 12);
        Note = Clean(Note, 160);
    }

    // Value copy of every identity field.
    public CaptureFingerprint Copy() => new CaptureFingerprint
    {
        Brand = Brand, Model = Model, Platform = Platform, Chipset = Chipset,
        Condition = Condition, Procedure = Procedure, Battery = Battery,
        RailInput = RailInput, Pola = Pola, Lcd = Lcd, Setup = Setup,
        UsbPc = UsbPc, Bootloader = Bootloader, Note = Note,
        SupplyVolts = SupplyVolts, IdentitySource = IdentitySource
    };

    /// <summary>
    /// Only Brand, Model and Condition are checked. Model is reported as "Type", so with all three
    /// empty the out string is "Brand, Type, " followed by the translated complaint word.
    /// </summary>
    public bool IsComplete(out string missing)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(Brand)) list.Add("Brand");
        if (string.IsNullOrEmpty(Model)) list.Add("Type");
        if (string.IsNullOrEmpty(Condition)) list.Add(Bahasa.Translate("Keluhan"));
        missing = string.Join(", ", list);
        return list.Count == 0;
    }

    /// <summary>
    /// An explicit Platform always wins, even if it disagrees with the chipset.
    /// </summary>
    public string EffectivePlatform() =>
        !string.IsNullOrEmpty(Platform) ? Platform : PlatformFromChipset(Chipset);

    /// <summary>
    /// Matching is on the trimmed, upper-cased text and the families are tried in order. For
    /// example, " mt1234" gives "MTK", "SM1234" gives "QCOM", and "S5E1234" gives "EXYNOS".
    /// </summary>
    public static string PlatformFromChipset(string chipset)
    {
        // Null or empty chipset yields "", the same as the empty first PlatformKeys entry.
        if (string.IsNullOrEmpty(chipset)) return "";
        var s = chipset.Trim().ToUpperInvariant();
        if (StartsWithAny(s, "MT", "HELIO", "DIMENSITY"))
            return "MTK";
        if (StartsWithAny(s, "SM", "MSM", "SDM", "QCM", "QCS", "APQ", "SNAPDRAGON"))
            return "QCOM";
        if (StartsWithAny(s, "EXYNOS", "S5E"))
            return "EXYNOS";
        if (StartsWithAny(s, "SC", "UMS", "UNISOC", "SPRD", "T6", "T7"))
            return "UNISOC";
        if (StartsWithAny(s, "KIRIN", "HI3", "HI6"))
            return "KIRIN";
        if (s.StartsWith("APPLE", StringComparison.Ordinal))
            return "APPLE";
        // Catches names like "A15": an A followed by a digit. "APQ…" has already matched Qualcomm
        // above, because its second letter is not a digit.
        if (s.Length >= 2 && s[0] == 'A' && s[1] >= '0' && s[1] <= '9')
            return "APPLE";
        // Any non-empty chipset that matches no prefix still gets a platform: "OTHER".
        return "OTHER";
    }

    /// <summary>
    /// Ordinal comparison, so it relies on the caller having upper-cased the input.
    /// </summary>
    private static bool StartsWithAny(string s, params string[] prefixes)
    {
        foreach (var prefix in prefixes)
            if (s.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    // Control characters and newlines become single spaces; runs of spaces
    // collapse to one, and the result is cut at maxLength.
    public static string Clean(string value, int maxLength)
    {
        // Null and empty both become "", so callers never see null back.
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        bool lastSpace = false;
        foreach (char c in value)
        {
            char k = c;
            // Characters at 0x80 and above are kept; only ASCII control codes and DEL are
            // replaced.
            if (k < 0x20 || k == 0x7f) k = ' ';                  // control chars: space
            if (k == ' ')
            {
                if (lastSpace) continue;
                lastSpace = true;
            }
            else lastSpace = false;
            sb.Append(k);
            // The limit is checked after appending, and Trim runs after the cut. For example,
            // "a\t\tb  c" with maxLength 40 becomes "a b c", and trailing spaces at the cut point
            // are removed, so the result can be shorter than maxLength.
            if (sb.Length >= maxLength) break;
        }
        return sb.ToString().Trim();
    }

    // Manufacturer / model slug: lowercase ASCII, dash-separated.
    public static string Slug(string value, int maxLength)
    {
        // Only ASCII letters and digits survive. Every other run of characters, including
        // non-ASCII letters, becomes one dash.
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        bool dash = true;   // no leading dash
        foreach (char c in value)
        {
            // The length check comes before appending, so the slug never exceeds maxLength. A
            // trailing dash left by the cut is removed below.
            if (sb.Length >= maxLength) break;
            // Adding 32 maps 'A'..'Z' onto 'a'..'z' in ASCII.
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); dash = false; }
            else if (c >= 'A' && c <= 'Z') { sb.Append((char)(c + 32)); dash = false; }
            else if (!dash) { sb.Append('-'); dash = true; }
        }
        string r = sb.ToString();
        // For example, "  M 10 Pro!" becomes "m-10-pro". The leading spaces produce nothing
        // because dash starts true, and the trailing "!" dash is dropped here.
        return r.EndsWith("-", StringComparison.Ordinal) ? r.Substring(0, r.Length - 1) : r;
    }

    // Default filename for a saved capture.
    public string SuggestedFileName(string timeStamp)
    {
        var sb = new StringBuilder(80);
        // Each part is slugged with its own cap (16, 22, 14, 14), which bounds the name before the
        // timestamp.
        string b = Slug(Brand, 16), m = Slug(Model, 22);
        string cond = Slug(Condition, 14), proc = Slug(Procedure, 14);
        // Each non-empty part gets a trailing dash, which separates it from the timestamp. Brand
        // "ab", Model "M 10", Condition "dead", Procedure "power_on" give "ab-m-10-dead-power-on-"
        // followed by timeStamp.
        if (b.Length > 0) { sb.Append(b); sb.Append('-'); }
        if (m.Length > 0) { sb.Append(m); sb.Append('-'); }
        if (cond.Length > 0) { sb.Append(cond); sb.Append('-'); }
        if (proc.Length > 0) { sb.Append(proc); sb.Append('-'); }
        // With all four parts empty, the name is "currentscope-" followed by the timestamp.
        if (sb.Length == 0) sb.Append("currentscope-");
        sb.Append(timeStamp);
        return sb.ToString();
    }

    /// <summary>
    /// A shorter schema 2 block. It has no capture id, battery, setup, supply voltage, note or
    /// probe lines, and nx.identity is always "typed" whatever IdentitySource holds.
    /// </summary>
    public void WriteIdentitas(TextWriter w)
    {
        w.Write("# nx.schema         : 2\n");
        // The board id is computed from Model, the effective platform and Chipset, so it depends
        // on the chipset fallback when Platform is empty.
        w.Write("# nx.board_id       : " + CaptureMeta.ComputeBoardId(Model, EffectivePlatform(), Chipset) + "\n");
        w.Write("# nx.brand          : " + Brand + "\n");
        w.Write("# nx.model          : " + Model + "\n");
        w.Write("# nx.platform       : " + EffectivePlatform() + "\n");
        w.Write("# nx.chipset        : " + Chipset + "\n");
        w.Write("# nx.condition      : " + Condition + "\n");
        w.Write("# nx.procedure      : " + Procedure + "\n");
        w.Write("# nx.rail_input     : " + RailInput + "\n");
        w.Write("# nx.pola           : " + Pola + "\n");
        w.Write("# nx.lcd            : " + Lcd + "\n");
        w.Write("# nx.usb_pc         : " + UsbPc + "\n");
        w.Write("# nx.bootloader     : " + Bootloader + "\n");
        w.Write("# nx.identity       : typed\n");
    }

    // `run` non-null: schema 3 — additive timing block (tail timestamps + window ranges).
    public void WriteHeader(TextWriter w, string captureId,
        double shuntCeilingMilliAmps, int sampleRateSps,
        string probeHardwareRevision)
        => WriteHeader(w, captureId, shuntCeilingMilliAmps, sampleRateSps, probeHardwareRevision, null);

    public void WriteHeader(TextWriter w, string captureId,
        double shuntCeilingMilliAmps, int sampleRateSps, string probeHardwareRevision, RunInfo run)
    {
        // The schema number tells a reader whether the timing block written below is present.
        w.Write("# nx.schema         : " + (run != null ? "3" : "2") + "\n");
        // Only captureId and the probe revision are cleaned here; all other fields are written as
        // they are stored.
        w.Write("# nx.capture_id     : " + Clean(captureId, 32) + "\n");
        w.Write("# nx.board_id       : " + Valrorio.Lite.App.Analysis.CaptureMeta.ComputeBoardId(Model, EffectivePlatform(), Chipset) + "\n");
        w.Write("# nx.brand          : " + Brand + "\n");
        w.Write("# nx.model          : " + Model + "\n");
        w.Write("# nx.platform       : " + EffectivePlatform() + "\n");
        w.Write("# nx.chipset        : " + Chipset + "\n");
        w.Write("# nx.condition      : " + Condition + "\n");
        w.Write("# nx.procedure      : " + Procedure + "\n");
        w.Write("# nx.battery        : " + Battery + "\n");
        w.Write("# nx.rail_input     : " + RailInput + "\n");
        w.Write("# nx.pola           : " + Pola + "\n");
        w.Write("# nx.lcd            : " + Lcd + "\n");
        w.Write("# nx.setup          : " + Setup + "\n");
        w.Write("# nx.usb_pc         : " + UsbPc + "\n");
        w.Write("# nx.bootloader     : " + Bootloader + "\n");
        // Written with up to three decimals in invariant culture, so 3.8 becomes "3.8" and 5
        // becomes "5", never with a comma.
        w.Write("# nx.supply_v       : " + (double.IsNaN(SupplyVolts)
            ? "" : SupplyVolts.ToString("0.###", CultureInfo.InvariantCulture)) + "\n");
        w.Write("# nx.identity       : " +
            (string.IsNullOrEmpty(Brand) && string.IsNullOrEmpty(Model)
                ? "none" : IdentitySource) + "\n");
        w.Write("# nx.note           : " + Note + "\n");
        // At least one decimal is kept: 100 becomes "100.0" and 2.5 becomes "2.5".
        w.Write("# nx.shunt_ceiling_ma : "
            + shuntCeilingMilliAmps.ToString("0.0##", CultureInfo.InvariantCulture) + "\n");
        w.Write("# nx.sample_rate_sps : " + sampleRateSps.ToString(CultureInfo.InvariantCulture) + "\n");
        w.Write("# nx.probe_hw_rev   : " + Clean(probeHardwareRevision, 24) + "\n");

        if (run != null)
            WriteSchema3Timing(w, captureId, run);
    }

    /// <summary>
    /// dtSeconds is one sample period, used to place the capture tail just past the last sample. At
    /// 1000 sps with LastSeconds 9.999, dt is 0.001 and the tail is 10.0.
    /// </summary>
    private static void WriteSchema3Timing(TextWriter w, string captureId, RunInfo run)
    {
        double dtSeconds = 0;
        // A stated sample rate takes priority. Otherwise the period is averaged from the span, for
        // example 5 samples from 0 to 2 s gives 0.5 s. With neither, dt stays 0 and the tail
        // equals the last sample time.
        if (run.SampleRateSps > 0)
            dtSeconds = 1.0 / run.SampleRateSps;
        else if (run.SampleCount > 1 && run.LastSeconds > run.FirstSeconds)
            dtSeconds = (run.LastSeconds - run.FirstSeconds) / (run.SampleCount - 1);

        double captureTail = run.LastSeconds + dtSeconds;

        // Only the exact string "trigger" selects the trigger layout. Every other Mode value is
        // written as "run".
        if (run.Mode == "trigger")
        {
            WriteSchema3TimingTrigger(w, captureId, run, captureTail);
            return;
        }

        bool leakPresent = !double.IsNaN(run.RailOnSeconds);
        bool bootPresent = !double.IsNaN(run.KeyPressSeconds);
        // A rail-on mark counts only strictly inside the capture; a mark at or after the tail
        // leaves a single rail_off window. A mark at or before the first sample means the whole
        // capture was recorded with the rail on: no window is named, and a reader takes the whole
        // span as boot, as for a capture that names none.
        bool railOnAtStart = leakPresent && run.RailOnSeconds <= run.FirstSeconds;
        bool leakEffective = leakPresent && run.RailOnSeconds > run.FirstSeconds
            && run.RailOnSeconds < captureTail;
        // Boot needs a valid leak window and a key press strictly after rail-on and before the
        // tail. A key press before rail-on leaves the leak window running to the tail.
        bool bootEffective = leakEffective && bootPresent
            && run.KeyPressSeconds > run.RailOnSeconds
            && run.KeyPressSeconds < captureTail;

        // Example: first 0, tail 10, rail-on 2, key 3 gives "rail_off,leak,boot". With rail-on at
        // or before the first sample the list is empty and no nx.win lines are written.
        var runWindows = railOnAtStart ? "" : "rail_off";
        if (leakEffective) runWindows += ",leak";
        if (leakEffective && bootEffective) runWindows += ",boot";

        w.Write("#\n");
        w.Write("# nx.run.id         : " + Clean(captureId, 32) + "\n");
        w.Write("# nx.run.mode       : run\n");
        w.Write("# nx.run.windows    : " + runWindows + "\n");

        // Rail_off ends where leak starts, so the windows cover the span without gaps or overlap.
        // In the example above this gives 0–2, 2–3 and 3–10.
        double railOffEnd = leakEffective ? run.RailOnSeconds : captureTail;
        if (!railOnAtStart)
            w.Write("# nx.win.rail_off   : " + FormatWin(run.FirstSeconds) + ","
                + FormatWin(railOffEnd) + "\n");

        if (leakEffective)
        {
            double leakEnd = bootEffective ? run.KeyPressSeconds : captureTail;
            w.Write("# nx.win.leak       : " + FormatWin(run.RailOnSeconds) + ","
                + FormatWin(leakEnd) + "\n");
            if (bootEffective)
                w.Write("# nx.win.boot       : " + FormatWin(run.KeyPressSeconds) + ","
                    + FormatWin(captureTail) + "\n");
        }

        // The raw marks are written whenever present, even when they fell outside the capture and
        // produced no window.
        w.Write("# nx.run.rail_on_s  : " + (leakPresent ? FormatWin(run.RailOnSeconds) : "") + "\n");
        w.Write("# nx.run.key_press_s : " + (bootPresent ? FormatWin(run.KeyPressSeconds) : "") + "\n");
        // The hold time is written only with a key press. Without one the line stays empty.
        w.Write("# nx.run.key_hold_ms : " + (bootPresent
            ? run.KeyHoldMillis.ToString(CultureInfo.InvariantCulture) : "") + "\n");
        w.Write("# nx.run.abort      : " + Clean(run.Abort, 16) + "\n");
        w.Write("# nx.run.abort_s    : " + (double.IsNaN(run.AbortSeconds)
            ? "" : FormatWin(run.AbortSeconds)) + "\n");
        w.Write("# nx.run.ocp_limit_ma : \n");

        w.Write("#\n");
        w.Write("# nx.chan.1         : shunt_ma\n");
        w.Write("# nx.chan.2         : rail_v\n");
        // The third channel line appears only when key sensing was recorded. Channels 1 and 2 are
        // always declared.
        if (run.KeySensePresent)
            w.Write("# nx.chan.3         : key_sense_v\n");
    }

    private static void WriteSchema3TimingTrigger(TextWriter w, string captureId,
        RunInfo run, double captureTail)
    {
        // A trigger strictly inside the capture splits it into pre and boot. A NaN trigger, or one
        // at or outside the first sample or the tail, leaves a single boot window from the first
        // sample.
        bool preEffective = !double.IsNaN(run.TriggerSeconds)
            && run.TriggerSeconds > run.FirstSeconds
            && run.TriggerSeconds < captureTail;
        double bootStart = preEffective ? run.TriggerSeconds : run.FirstSeconds;

        w.Write("#\n");
        w.Write("# nx.run.id         : " + Clean(captureId, 32) + "\n");
        w.Write("# nx.run.mode       : trigger\n");
        w.Write("# nx.run.windows    : " + (preEffective ? "pre,boot" : "boot") + "\n");

        if (preEffective)
            w.Write("# nx.win.pre        : " + FormatWin(run.FirstSeconds) + ","
                + FormatWin(run.TriggerSeconds) + "\n");
        w.Write("# nx.win.boot       : " + FormatWin(bootStart) + ","
            + FormatWin(captureTail) + "\n");

        // The rail and key fields stay in the block but are left empty, so both layouts carry the
        // same run keys.
        w.Write("# nx.run.rail_on_s  : \n");
        w.Write("# nx.run.key_press_s : \n");
        w.Write("# nx.run.key_hold_ms : \n");
        // Written as the boot start, not the raw TriggerSeconds, so a trigger outside the capture
        // is reported as the first sample time.
        w.Write("# nx.run.trigger_s  : " + FormatWin(bootStart) + "\n");
        // Up to six decimals. NaN leaves the value empty.
        w.Write("# nx.run.trigger_ma : " + (double.IsNaN(run.TriggerMilliAmps)
            ? "" : run.TriggerMilliAmps.ToString("0.######", CultureInfo.InvariantCulture)) + "\n");
        w.Write("# nx.run.trigger_armed_above : "
            + (run.ArmedAbove ? "true" : "false") + "\n");
        w.Write("# nx.run.abort      : " + Clean(run.Abort, 16) + "\n");
        w.Write("# nx.run.abort_s    : " + (double.IsNaN(run.AbortSeconds)
            ? "" : FormatWin(run.AbortSeconds)) + "\n");
        w.Write("# nx.run.ocp_limit_ma : \n");

        w.Write("#\n");
        w.Write("# nx.chan.1         : shunt_ma\n");
        w.Write("# nx.chan.2         : rail_v\n");
        if (run.KeySensePresent)
            w.Write("# nx.chan.3         : key_sense_v\n");
    }

    /// <summary>
    /// Always six fixed decimals with a dot, for example 2 becomes "2.000000", independent of the
    /// machine's culture.
    /// </summary>
    private static string FormatWin(double v)
        => v.ToString("0.000000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: Brand "ab", Model "", Condition "dead" gives "ab (no model) · dead". An empty brand
    /// adds nothing, not even the space.
    /// </summary>
    public string ShortLabel()
    {
        var sb = new StringBuilder(48);
        if (Brand.Length > 0) { sb.Append(Brand); sb.Append(' '); }
        sb.Append(Model.Length > 0 ? Model : "(no model)");
        if (Condition.Length > 0) { sb.Append(" · "); sb.Append(Condition); }
        return sb.ToString();
    }
}
