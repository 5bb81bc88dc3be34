/*
 * Gathers a read-only health report from an Android device by running shell commands through the
 * context's transport and turning their text output into a LogDiagnosis. BuildAsync first passes
 * the crash logcat, dmesg and post-mortem kernel logs to LogAnalyzer as findings. It then reads
 * many small values into VitalGroups, and a group is added only when it got at least one row.
 * Three Shell overloads are layered: a plain run that returns an empty string on failure, a run
 * that retries blank output through su, and a list of candidates that returns the first non-blank
 * trimmed output. The static parsers turn raw output into rows and have no state of their own.
 */
using System.Text.RegularExpressions;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Diagnostics;

/// <summary>
/// Kumpulkan log (logcat crash, dmesg, last_kmsg, pstore) lewat shell, lalu
/// gabungkan jadi <see cref="LogDiagnosis"/> (temuan dasar + baterai + kesehatan Android).
/// Read-only.
/// </summary>
public sealed class LogDiagnosisBuilder
{
    /// <summary>
    /// Commands run one after another, each awaited before the next. A failed or missing command
    /// becomes an empty string, so it only drops a row or group and never throws here.
    /// </summary>
    public async Task<LogDiagnosis> BuildAsync(InspectionContext ctx, CancellationToken ct = default)
    {
        // Read once and passed as the root-fallback flag to the reads that often need privileges.
        // It is also stored in the result.
        bool rootAccess = ctx.Capabilities.Has(InspectionCapability.CanRunAsRoot);

        var findings = new List<LogFinding>();
        // The crash buffer is dumped without blocking (-d) and limited to its last 300 lines (-t
        // 300). This read has no root fallback. The first argument labels where each finding came
        // from.
        findings.AddRange(LogAnalyzer.Analyze("logcat/crash", await Shell(ctx, "logcat -b crash -d -t 300", ct), 40));
        // The kernel ring buffer is often unreadable without root, so a blank result is retried
        // through su when root is available.
        findings.AddRange(LogAnalyzer.Analyze("dmesg", await Shell(ctx, "dmesg", rootAccess, ct), 40));
        // post-mortem kernel panic survives reboot
        findings.AddRange(LogAnalyzer.Analyze("last_kmsg",
            await Shell(ctx, "cat /proc/last_kmsg", rootAccess, ct), 40));
        // The ramoops files exist only when the kernel kept a record from the previous boot. When
        // a file is absent, an empty string is analyzed.
        findings.AddRange(LogAnalyzer.Analyze("pstore/console",
            await Shell(ctx, "cat /sys/fs/pstore/console-ramoops-0", rootAccess, ct), 40));
        findings.AddRange(LogAnalyzer.Analyze("pstore/dmesg",
            await Shell(ctx, "cat /sys/fs/pstore/dmesg-ramoops-0", rootAccess, ct), 40));

        // ---- vitals sistem ----
        var groups = new List<VitalGroup>();

        // sistem / boot
        var sys = new List<VitalRow>();
        // Trimmed so that the trailing newline from getprop does not break the comparison with
        // "1".
        string bootCompleted = (await Shell(ctx, "getprop sys.boot_completed", ct)).Trim();
        // This is a three-way result: empty output becomes null (unknown, no row), "1" becomes
        // true, and any other value becomes false. It is also passed into LogDiagnosis.
        bool? bootDone = bootCompleted.Length == 0 ? null : bootCompleted == "1";
        if (bootDone is not null) sys.Add(new VitalRow("Boot completed", bootDone.Value ? "Ya" : "TIDAK"));
        // The four properties are tried in order and the first non-blank value wins. An unset
        // property prints nothing, so the search moves on to the next one.
        string bootReason = await Shell(ctx, ct, rootAccess,
            "getprop ro.boot.bootreason", "getprop sys.boot.reason",
            "getprop ro.boot.boot_reason", "getprop persist.sys.boot.reason.last");
        if (bootReason.Length > 0) sys.Add(new VitalRow("Alasan boot terakhir", bootReason));
        string selinux = (await Shell(ctx, "getenforce", ct)).Trim();
        if (selinux.Length > 0) sys.Add(new VitalRow("SELinux", selinux));
        string kernel = (await Shell(ctx, "uname -r", ct)).Trim();
        if (kernel.Length > 0) sys.Add(new VitalRow("Kernel", kernel));
        // Returns null when /proc/uptime could not be read or parsed, which leaves out the row.
        string? uptime = FormatUptime(await Shell(ctx, "cat /proc/uptime", ct));
        if (uptime is not null) sys.Add(new VitalRow("Uptime", uptime));
        if (sys.Count > 0) groups.Add(new VitalGroup("Sistem / Boot", "🧩", sys));

        // keamanan / enkripsi
        var sec = new List<VitalRow>();
        string bootloader = (await Shell(ctx, "getprop ro.boot.flash.locked", ct)).Trim();
        // Any non-empty value other than "1" is shown as UNLOCKED.
        if (bootloader.Length > 0)
            sec.Add(new VitalRow("Bootloader", bootloader == "1" ? "LOCKED" : "UNLOCKED"));
        string vbState = (await Shell(ctx, "getprop ro.boot.verifiedbootstate", ct)).Trim();
        if (vbState.Length > 0) sec.Add(new VitalRow("Verified boot", vbState));
        string verity = (await Shell(ctx, "getprop ro.boot.veritymode", ct)).Trim();
        if (verity.Length > 0) sec.Add(new VitalRow("dm-verity", verity));
        string crypto = (await Shell(ctx, "getprop ro.crypto.state", ct)).Trim();
        if (crypto.Length > 0) sec.Add(new VitalRow("Enkripsi", crypto));
        string cryptoType = (await Shell(ctx, "getprop ro.crypto.type", ct)).Trim();
        // Only "file" and "block" get friendly names. Any other value is shown as it was read.
        if (cryptoType.Length > 0)
            sec.Add(new VitalRow("Tipe enkripsi",
                cryptoType == "file" ? "FBE (file-based)"
                : cryptoType == "block" ? "FDE (full-disk)"
                : cryptoType));
        if (sec.Count > 0) groups.Add(new VitalGroup("Keamanan / Enkripsi", "🔒", sec));

        // baterai
        var bat = new List<VitalRow>();
        string dump = await Shell(ctx, "dumpsys battery", ct);
        // The output is wrapped as a successful result even if Shell returned an empty string
        // because the command failed, so the parser decides. A failed parse leaves battery null
        // and skips every dumpsys row.
        var batteryResult = new DumpsysBatteryParser().Parse(CommandResult.Success("dumpsys battery", dump));
        var battery = batteryResult.Ok ? batteryResult.Value : null;
        if (battery is not null)
        {
            if (battery.Level is int lvl) bat.Add(new VitalRow("Level", lvl + "%"));
            if (battery.VoltageMilliVolt is int mv) bat.Add(new VitalRow("Voltase", mv + " mV"));
            if (battery.TemperatureC is double tc)
                bat.Add(new VitalRow("Suhu", tc.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " °C"));
            if (battery.CurrentNowMicroAmp is int mA) bat.Add(new VitalRow("Arus", mA + " µA"));
            // Status and health rows are always added once parsing succeeds, unlike the optional
            // fields above, which appear only when present.
            bat.Add(new VitalRow("Status", BatteryReadings.StatusText(battery.StatusCode)));
            bat.Add(new VitalRow("Health (dumpsys)", BatteryReadings.HealthText(battery.HealthCode)));
        }

        // The battery node is tried before the bms node, with root fallback for each.
        string cycleStr = await Shell(ctx, ct, rootAccess,
            "cat /sys/class/power_supply/battery/cycle_count", "cat /sys/class/power_supply/bms/cycle_count");
        int? cycle = ParseInt(cycleStr);
        string fullStr = await Shell(ctx, ct, rootAccess,
            "cat /sys/class/power_supply/battery/charge_full", "cat /sys/class/power_supply/bms/charge_full");
        long? fullUah = ParseLong(fullStr);
        string designStr = await Shell(ctx, ct, rootAccess,
            "cat /sys/class/power_supply/battery/charge_full_design", "cat /sys/class/power_supply/bms/charge_full_design");
        long? designUah = ParseLong(designStr);
        // Health is computed only if at least one of the three sysfs values parsed. Otherwise null
        // goes into the result.
        var health = (cycle is not null || fullUah is not null || designUah is not null)
            ? LogAnalyzer.ComputeBatteryHealth(cycle, fullUah, designUah) : null;
        if (health is not null)
        {
            if (health.CycleCount is int cc) bat.Add(new VitalRow("Cycle count", cc.ToString()));
            // sysfs charge values are in µAh, and integer division by 1000 gives mAh. For example,
            // 3800000 and 4000000 become "3800 / 4000 mAh". A design value alone produces no
            // capacity row.
            if (fullUah is long f && designUah is long d)
                bat.Add(new VitalRow("Kapasitas", $"{f / 1000} / {d / 1000} mAh (health {health.HealthPercent}%)"));
            else if (fullUah is long f2)
                bat.Add(new VitalRow("Kapasitas sekarang", $"{f2 / 1000} mAh"));
        }

        string chargerType = await Shell(ctx, ct, rootAccess,
            "cat /sys/class/power_supply/usb/real_type", "cat /sys/class/power_supply/usb/type");
        if (chargerType.Length > 0) bat.Add(new VitalRow("Charger", chargerType));
        // Values are in µA. For example, 3000000 divided by 1000 gives "3000 mA". The first
        // non-blank of the two nodes is used.
        string chargerMaxStr = await Shell(ctx, ct, rootAccess,
            "cat /sys/class/power_supply/usb/current_max", "cat /sys/class/power_supply/usb/input_current_now");
        long? chargerMaxUa = ParseLong(chargerMaxStr);
        if (chargerMaxUa is long cm) bat.Add(new VitalRow("Arus charger maks", $"{cm / 1000} mA"));
        string usbOnline = (await Shell(ctx, "cat /sys/class/power_supply/usb/online", ct)).Trim();
        if (usbOnline.Length > 0) bat.Add(new VitalRow("USB tersambung", usbOnline == "1" ? "Ya" : "Tidak"));
        if (bat.Count > 0) groups.Add(new VitalGroup("Baterai", "🔋", bat));

        // CPU
        var cpu = new List<VitalRow>();
        string cores = (await Shell(ctx, "nproc", ct)).Trim();
        if (cores.Length > 0) cpu.Add(new VitalRow("Core", cores));
        // cpufreq reports kHz, so integer division by 1000 truncates to MHz. For example, 1804800
        // becomes 1804 MHz. The maximum is shown only when the current frequency was read.
        long? curFreq = ParseLong(await Shell(ctx, "cat /sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq", ct));
        long? maxFreq = ParseLong(await Shell(ctx, "cat /sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq", ct));
        if (curFreq is long cf)
            cpu.Add(new VitalRow("CPU0 freq",
                $"{cf / 1000} MHz" + (maxFreq is long mf ? $" / maks {mf / 1000} MHz" : "")));
        string gov = (await Shell(ctx, "cat /sys/devices/system/cpu/cpu0/cpufreq/scaling_governor", ct)).Trim();
        if (gov.Length > 0) cpu.Add(new VitalRow("Governor", gov));
        if (cpu.Count > 0) groups.Add(new VitalGroup("CPU", "⚡", cpu));

        // thermal
        string thermNames = await Shell(ctx, "cat /sys/class/thermal/thermal_zone*/type", rootAccess, ct);
        // Both globs expand the zones in the same order, so line i of the names matches line i of
        // the temperatures. ParseThermal relies on this pairing.
        string thermVals = await Shell(ctx, "cat /sys/class/thermal/thermal_zone*/temp", rootAccess, ct);
        var therm = ParseThermal(thermNames, thermVals);
        // dumpsys thermalservice is used only when sysfs gave no usable pairs.
        if (therm.Count == 0)
            therm = ParseThermServiceDump(await Shell(ctx, "dumpsys thermalservice", ct));
        if (therm.Count > 0) groups.Add(new VitalGroup("Thermal (6 terpanas)", "🌡", therm));

        // memori
        var mem = new List<VitalRow>();
        var memParser = new Parsers.MeminfoParser();
        // /proc/meminfo values are in kB, and division by 1024 gives MB. Either key may be missing
        // on its own.
        var meminfo = memParser.Parse(CommandResult.Success("meminfo", await Shell(ctx, "cat /proc/meminfo", ct)));
        if (meminfo.Ok && meminfo.Value is not null)
        {
            var m = meminfo.Value;
            if (m.TryGetValue("MemTotal", out long totalKb))
                mem.Add(new VitalRow("RAM total", $"{totalKb / 1024} MB"));
            if (m.TryGetValue("MemAvailable", out long availKb))
                mem.Add(new VitalRow("RAM tersedia", $"{availKb / 1024} MB"));
        }
        string load = (await Shell(ctx, "cat /proc/loadavg", ct)).Trim();
        if (load.Length > 0)
            mem.Add(new VitalRow("Load average", string.Join(" ", load.Split(' ').Take(3))));
        if (mem.Count > 0) groups.Add(new VitalGroup("Memori", "🧠", mem));

        // sinyal / SIM
        var net = new List<VitalRow>();
        string op = (await Shell(ctx, "getprop gsm.operator.alpha", ct)).Trim();
        string sim = (await Shell(ctx, "getprop gsm.sim.state", ct)).Trim();
        if (op.Length > 0) net.Add(new VitalRow("Operator", op));
        if (sim.Length > 0) net.Add(new VitalRow("SIM state", sim));
        if (net.Count > 0) groups.Add(new VitalGroup("Sinyal / SIM", "📶", net));

        // storage health
        var storage = new List<VitalRow>();
        // Read with root fallback. The value is shown trimmed with a reading hint appended, and
        // nothing is parsed.
        string ufsLife = await Shell(ctx, "cat /sys/class/block/sda/device/health_descriptor/life_time_estimation_a", rootAccess, ct);
        if (ufsLife.Trim().Length > 0)
            storage.Add(new VitalRow("UFS life A", ufsLife.Trim() + " (tiap 0x1 ≈ 10% terpakai)"));
        string eolInfo = await Shell(ctx, "cat /sys/class/block/mmcblk0/device/pre_eol_info", rootAccess, ct);
        if (eolInfo.Trim().Length > 0)
            storage.Add(new VitalRow("eMMC pre-EOL", eolInfo.Trim() + " (0x1 normal · 0x2 warning · 0x3 urgent)"));
        if (storage.Count > 0) groups.Add(new VitalGroup("Storage health", "💾", storage));

        // fitur hardware / sensor
        var feat = ParseFeatures(await Shell(ctx, "pm list features", ct));
        if (feat.Count > 0) groups.Add(new VitalGroup("Fitur Hardware / Sensor", "📡", feat));

        // jaringan
        var conn = new List<VitalRow>();
        string wifi = (await Shell(ctx, "settings get global wifi_on", ct)).Trim();
        // Only "0" or "1" produce a row. Other output, such as "null" for an unset setting, is
        // ignored.
        if (wifi == "0" || wifi == "1") conn.Add(new VitalRow("Wi-Fi", wifi == "1" ? "ON" : "OFF"));
        string mobile = (await Shell(ctx, "settings get global mobile_data", ct)).Trim();
        if (mobile == "0" || mobile == "1") conn.Add(new VitalRow("Data seluler", mobile == "1" ? "ON" : "OFF"));
        string wlanOut = await Shell(ctx, "ip -f inet addr show wlan0", ct);
        string ip = ParseWlanIp(wlanOut);
        if (ip.Length > 0) conn.Add(new VitalRow("IP wlan0", ip));
        string mac = (await Shell(ctx, "cat /sys/class/net/wlan0/address", ct)).Trim();
        if (mac.Length > 0) conn.Add(new VitalRow("MAC wlan0", mac));
        if (conn.Count > 0) groups.Add(new VitalGroup("Jaringan / Wi-Fi", "🌐", conn));

        // top proses
        var procOut = await Shell(ctx, "dumpsys cpuinfo", ct);
        var procs = ParseTopProcs(procOut);
        if (procs.Count > 0) groups.Add(new VitalGroup("Top Proses (CPU)", "📈", procs));

        // bootDone and health may be null here. groups keeps the order in which the groups were
        // added above.
        return new LogDiagnosis(findings, health, bootDone, rootAccess, groups);
    }

    /// <summary>
    /// The first field of /proc/uptime is seconds since boot. For example, "3725.4 1234.5" gives 1
    /// h 2 m, shown as "1j 2m", and 125 s gives "2m 5d". Because TotalHours is cast to int, days
    /// fold into hours, so 90000 s gives "25j 0m". Unparseable or empty input returns null.
    /// </summary>
    private static string? FormatUptime(string procUptime)
    {
        string first = procUptime.Trim().Split(' ').FirstOrDefault() ?? "";
        if (!double.TryParse(first, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double secs))
            return null;
        TimeSpan ts = TimeSpan.FromSeconds(secs);
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}j {ts.Minutes}m"
            : $"{ts.Minutes}m {ts.Seconds}d";
    }

    /// <summary>
    /// This is a fixed list of features to check. Its order sets the order of the rows.
    /// </summary>
    private static readonly (string Sensor, string Label)[] s_keyFeatures =
    {
        ("android.hardware.sensor.accelerometer", "Accelerometer"),
        ("android.hardware.sensor.gyroscope", "Gyroscope"),
        ("android.hardware.sensor.compass", "Magnetometer/Kompas"),
        ("android.hardware.sensor.proximity", "Proximity"),
        ("android.hardware.sensor.light", "Light"),
        ("android.hardware.sensor.barometer", "Barometer"),
        ("android.hardware.sensor.stepcounter", "Step counter"),
        ("android.hardware.fingerprint", "Fingerprint"),
        ("android.hardware.nfc", "NFC"),
        ("android.hardware.camera.flash", "Camera flash"),
        ("android.hardware.telephony", "Telephony"),
        ("android.hardware.wifi", "Wi-Fi"),
        ("android.hardware.bluetooth", "Bluetooth"),
    };

    /// <summary>
    /// Ringkas daftar fitur hardware dari `pm list features`
    /// (baris `feature:android.hardware.sensor.accelerometer`, dst.).
    /// </summary>
    internal static List<VitalRow> ParseFeatures(string featuresOutput)
    {
        var rows = new List<VitalRow>();
        // A blank output returns no rows. Without this check, every feature would be marked as
        // missing.
        if (string.IsNullOrWhiteSpace(featuresOutput)) return rows;
        foreach (var (sensor, label) in s_keyFeatures)
        {
            // This is an ordinal substring test. A longer feature name that starts with the key
            // also counts as present.
            bool supported = featuresOutput.IndexOf("feature:" + sensor, StringComparison.Ordinal) >= 0;
            // Every listed feature gets a row, present or not, so any non-blank output yields 13
            // rows.
            rows.Add(new VitalRow(label, supported ? "✓ ada" : "✗ tidak"));
        }
        return rows;
    }

    internal static string ParseWlanIp(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return "";
        var m = s_wlanInetRx.Match(output);
        return m.Success ? m.Groups[1].Value : "";
    }

    private static readonly Regex s_wlanInetRx = new(@"inet\s+([0-9.]+)", RegexOptions.Compiled);

    internal static List<VitalRow> ParseThermal(string typeNames, string tempNames)
    {
        // Blank lines are dropped from both lists before they are paired by index.
        var types = typeNames.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        var temps = tempNames.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        var list = new List<(string Name, double T)>();
        // Pairs only up to the shorter list, so extra names or temperatures are ignored.
        int n = Math.Min(types.Length, temps.Length);
        for (int i = 0; i < n; i++)
        {
            // A temperature that is not an integer is skipped along with its name.
            if (!long.TryParse(temps[i], out long v))
                continue;
            // sysfs reports millidegrees Celsius. For example, 42500 becomes 42.5.
            list.Add((types[i], v / 1000.0));
        }
        // Keeps the six hottest zones, hottest first, formatted with at most one decimal place.
        return list.OrderByDescending(x => x.T).Take(6).Select(x =>
            new VitalRow(x.Name, x.T.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " °C")).ToList();
    }

    /// <summary>
    /// Captures mValue and then lazily the next mName on the same line, since '.' does not cross
    /// newlines. For example, "mValue=38.2, mType=0, mName=battery" gives battery at 38.2.
    /// </summary>
    private static readonly Regex s_thermRx = new(@"mValue=([-\d.]+).*?mName=([\w\-./]+)", RegexOptions.Compiled);

    internal static List<VitalRow> ParseThermServiceDump(string dumpOutput)
    {
        var list = new List<(string Name, double T)>();

        // Blank output returns an empty list, which leaves out the thermal group.
        if (string.IsNullOrWhiteSpace(dumpOutput)) return new List<VitalRow>();

        foreach (Match m in s_thermRx.Matches(dumpOutput))
        {
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double t))
                continue;

            // The reading is kept in the degrees reported by the dump, with no scaling, unlike the
            // sysfs millidegrees.
            list.Add((m.Groups[2].Value, t));
        }
        return list.OrderByDescending(x => x.T).Take(6).Select(x =>
            new VitalRow(x.Name, x.T.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " °C")).ToList();
    }

    /// <summary>
    /// Matches lines such as "12.5% 1234/com.example.app:". Group 1 is the percent, group 2 is the
    /// pid, and group 3 is the name up to the first colon.
    /// </summary>
    private static readonly Regex s_topRx = new(@"(\d+(?:\.\d+)?)%\s+(\d+)/([^:]+):", RegexOptions.Compiled);

    internal static List<VitalRow> ParseTopProcs(string dumpOutput)
    {
        var list = new List<(double Pct, string Pkg, string Pid)>();
        if (string.IsNullOrWhiteSpace(dumpOutput)) return new List<VitalRow>();
        foreach (Match m in s_topRx.Matches(dumpOutput))
        {
            // The percent group only matches digits with an optional fraction; a value that does not parse is skipped.
            if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double pct)) continue;
            // Stored as percent, name and pid. The name is trimmed, and the pid is kept as text.
            list.Add((pct, m.Groups[3].Value.Trim(), m.Groups[2].Value));
        }
        // Only the five busiest processes are kept, ordered by percent.
        return list.OrderByDescending(x => x.Pct).Take(5)
            .Select(x => new VitalRow(x.Pkg, $"{x.Pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% (pid {x.Pid})")).ToList();
    }

    private static async Task<string> Shell(InspectionContext ctx, string cmd, CancellationToken ct)
    {
        // ConfigureAwait(false) keeps continuations off the caller's context.
        var r = await ctx.Transport.ExecuteAsync(ctx.Device, DeviceCommand.Shell(cmd), ct).ConfigureAwait(false);
        // A failed execution is treated like empty output, so callers only check for blank
        // strings.
        return r.Ok ? r.StdOut : "";
    }

    /// <summary>
    /// Jalankan perintah; kalau hasilnya kosong dan <paramref name="rootFallback"/> aktif,
    /// ulangi lewat `su 0 sh -c`.
    /// </summary>
    private static async Task<string> Shell(InspectionContext ctx, string cmd, bool rootFallback, CancellationToken ct)
    {
        string outp = await Shell(ctx, cmd, ct);
        // Retries only when the output is blank and root fallback was requested. Non-blank output
        // is returned untrimmed.
        if (outp.Trim().Length > 0 || !rootFallback) return outp;
        // The whole command runs inside sh -c as uid 0, so globs and redirections expand in the
        // root shell.
        var r = await ctx.Transport
            .ExecuteAsync(ctx.Device, DeviceCommand.ShellRaw("su 0 sh -c '" + cmd + "'"), ct)
            .ConfigureAwait(false);
        // If the su attempt also fails, the original blank output is returned.
        return r.Ok ? r.StdOut : outp;
    }

    /// <summary>
    /// Coba tiap kandidat berurutan; hasil pertama yang tidak kosong dipakai.
    /// </summary>
    private static async Task<string> Shell(InspectionContext ctx, CancellationToken ct, bool rootFallback, params string[] cmds)
    {
        // Each candidate gets the same root fallback, so one candidate may run two commands before
        // the next one is tried.
        foreach (var cmd in cmds)
        {
            string outp = (await Shell(ctx, cmd, rootFallback, ct)).Trim();
            // Returns trimmed output, unlike the single-command overloads. If every candidate is
            // blank, an empty string is returned.
            if (outp.Length > 0) return outp;
        }
        return "";
    }

    /// <summary>
    /// Trims first so that sysfs newlines do not fail the parse. Empty or non-numeric text gives
    /// null.
    /// </summary>
    private static int? ParseInt(string s)
        => int.TryParse(s.Trim(), out int v) ? v : null;

    /// <summary>
    /// Same as ParseInt but for values such as µAh and kHz, which may not fit an int.
    /// </summary>
    private static long? ParseLong(string s)
        => long.TryParse(s.Trim(), out long v) ? v : null;
}
