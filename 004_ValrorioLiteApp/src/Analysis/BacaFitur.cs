/*
 * Runs a fixed series of shell commands on a connected Android device through IDeviceTransport and
 * turns the output into Inspeksi rows plus proven role keys. BacaAsync works in order through
 * getprop telephony properties, Wi-Fi/Bluetooth settings, dumpsys sensorservice, the kernel input
 * device list, dumpsys thermalservice and sm list-volumes. Each section appends rows to
 * HasilFitur.Baris. When the output shows a feature, BuktikanPeran marks role keys in
 * Keadaan.Peran as BlockState.Proven. Every command goes through BacaKernelAsync, which turns a
 * failed result, a thrown exception or "null" output into an empty string, so a missing answer
 * only skips that section.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
#nullable enable

namespace Valrorio.Lite.App.Analysis;

/// <summary>Satu baris Inspeksi.</summary>
public sealed class BarisInspeksi
{
    public string Label = "";
    public string Nilai = "";
    /// <summary>
    /// Every row created through TambahBaris sets this explicitly, so the default applies only to
    /// rows built elsewhere.
    /// </summary>
    public bool Terbaca = true;
}

/// <summary>Hasil scan fitur + keadaan koneksi + baris Inspeksi.</summary>
public sealed class HasilFitur
{
    public readonly List<BarisInspeksi> Baris = new();
    public readonly KeadaanDiagram Keadaan = new();
}

/// <summary>
/// Scan kemampuan perangkat fisik yang dibuktikan langsung dari Android lewat
/// perintah shell (getprop, settings, dumpsys, /proc).
/// </summary>
public static class BacaFitur
{
    public static async Task<HasilFitur> BacaAsync(IDeviceTransport t, DeviceHandle dev, CancellationToken ct)
    {
        var h = new HasilFitur();
        // A null transport or device gives an empty result with no rows and no proven roles, not
        // an exception.
        if (t == null || dev == null) return h;

        // ---- Telepon / Radio ----
        var simState = await BacaPropertyAsync(t, dev, "gsm.sim.state", ct);
        if (simState.Length > 0)
        {
            // Readiness is a case-insensitive substring test, so a combined value such as
            // "ABSENT,READY" counts as ready. A state without READY still adds a row, with Terbaca
            // false.
            var siap = simState.IndexOf("READY", StringComparison.OrdinalIgnoreCase) >= 0;
            TambahBaris(h, "SIM state", simState, siap);
            if (siap)
            {
                BuktikanPeran(h, "sim_kartu");
                BuktikanPeran(h, "perif_sim");
                BuktikanPeran(h, "sim_konektor");
            }
        }
        var bb = await BacaPropertyAsync(t, dev, "gsm.version.baseband", ct);
        if (bb.Length > 0)
        {
            TambahBaris(h, "Baseband", bb, true);
            BuktikanPeran(h, "perif_dsp_cell");
        }
        var opNum = await BacaPropertyAsync(t, dev, "gsm.operator.numeric", ct);
        var opName = await BacaPropertyAsync(t, dev, "gsm.operator.alpha", ct);
        // Only the numeric code decides whether the row appears; the name is prefixed when
        // present, so name "Op" with code "12345" shows as "Op  (12345)".
        if (opNum.Length > 0)
        {
            TambahBaris(h, "Operator", (opName.Length > 0 ? opName + "  " : "") + "(" + opNum + ")", true);
            foreach (var p in new[] { "part_radio", "perif_rf_front", "perif_rf_proc", "rf_antena" })
                BuktikanPeran(h, p);
        }
        var netType = await BacaPropertyAsync(t, dev, "gsm.network.type", ct);
        // The network type adds a row but proves no role.
        if (netType.Length > 0)
            TambahBaris(h, "Network type", netType, true);

        // ---- Konektivitas (settings get global) ----
        var wifiOn = await BacaKernelAsync(t, dev, "settings get global wifi_on", ct);
        var btOn = await BacaKernelAsync(t, dev, "settings get global bluetooth_on", ct);
        // Only the exact text "1" counts as on; "0", any other value and an empty answer all read
        // as off.
        var wifi = wifiOn.Trim() == "1";
        var bt = btOn.Trim() == "1";
        // When only one setting answered, the other still gets an "off" row, because its empty
        // text is not "1".
        if (wifiOn.Length > 0 || btOn.Length > 0)
        {
            TambahBaris(h, "Wi-Fi", wifi ? Bahasa.Translate("menyala") : Bahasa.Translate("mati"), wifi);
            TambahBaris(h, "Bluetooth", bt ? Bahasa.Translate("menyala") : Bahasa.Translate("mati"), bt);
            if (wifi || bt) BuktikanPeran(h, "kon_wifi_bt");
        }

        // ---- Sensor (dumpsys sensorservice) ----
        var sensor = await BacaKernelAsync(t, dev, "dumpsys sensorservice", ct);
        if (sensor.Length > 0)
        {
            // Each sensor gets a row whether found or not. The keyword may appear anywhere in the
            // whole dump text, regardless of case.
            JikaBacaSensor(h, sensor, "accelerometer", "Accelerometer", "sen_imu");
            JikaBacaSensor(h, sensor, "gyroscope", "Gyroscope", "sen_giro");
            JikaBacaSensor(h, sensor, "magnetic", "Magnetometer", "sen_kompas");
            JikaBacaSensor(h, sensor, "proximity", "Proximity", "sen_jarak");
            JikaBacaSensor(h, sensor, "light", "Light", "sen_cahaya");
            JikaBacaSensor(h, sensor, "pressure", "Barometer", "sen_barometer");
        }

        // ---- Input device (/proc/bus/input/devices) ----
        var input = await BacaKernelAsync(t, dev, "cat /proc/bus/input/devices", ct);
        if (input.Length > 0)
        {
            // The touchscreen counts as registered if any of these fragments appears anywhere in
            // the device list, regardless of case.
            var touchOk = Berisi(input, "touch") || Berisi(input, "ts_") || Berisi(input, "goodix")
                          || Berisi(input, "synaptics") || Berisi(input, "focaltech") || Berisi(input, "novatek");
            TambahBaris(h, "Touchscreen", touchOk ? Bahasa.Translate("terdaftar di kernel") : Bahasa.Translate("tidak terdaftar"), touchOk);
            if (touchOk) BuktikanPeran(h, "perif_sentuh");

            bool fpOk = Berisi(input, "fingerprint") || Berisi(input, "fpc") || Berisi(input, "goodix_fp")
                        || Berisi(input, "uinput-fpc");
            // Unlike the touchscreen, the fingerprint reader only gets a row when it is found, so
            // an absent reader leaves no row.
            if (fpOk)
            {
                TambahBaris(h, "Fingerprint", Bahasa.Translate("terdaftar di kernel"), true);
                BuktikanPeran(h, "ui_sidik_jari");
            }
        }

        // ---- Thermal (keberadaan sensor, bukan pengukuran suhu) ----
        var therm = await BacaKernelAsync(t, dev, "dumpsys thermalservice", ct);
        if (therm.Length > 0)
        {
            // Thermal rows appear only on a match; absence adds no row, and no temperature value
            // is read.
            if (Berisi(therm, "SKIN") || Berisi(therm, "skin"))
            {
                TambahBaris(h, Bahasa.Translate("Sensor suhu papan"), Bahasa.Translate("terbaca"), true);
                BuktikanPeran(h, "sen_suhu_papan");
            }
            if (Berisi(therm, "CPU") || Berisi(therm, "cpu") || Berisi(therm, "SOC") || Berisi(therm, "soc"))
            {
                TambahBaris(h, Bahasa.Translate("Sensor suhu SoC"), Bahasa.Translate("terbaca"), true);
                BuktikanPeran(h, "soc_tsens");
            }
        }

        // ---- Mount / SD (sm list-volumes) ----
        var volumes = await BacaKernelAsync(t, dev, "sm list-volumes all", ct);
        if (volumes.Length > 0)
        {
            // A card counts only when one line lists a public volume whose state word is exactly
            // "mounted".
            var sdOk = AdaPublikTermount(volumes);
            TambahBaris(h, "Memory Card", sdOk ? Bahasa.Translate("terpasang & ter-mount") : Bahasa.Translate("tidak ada kartu"), sdOk);
            if (sdOk) BuktikanPeran(h, "perif_sd");
        }

        return h;
    }

    /// <summary>
    /// Assignment by key means proving the same role twice just rewrites Proven. Nothing here sets
    /// any other state.
    /// </summary>
    private static void BuktikanPeran(HasilFitur h, string peran)
        => h.Keadaan.Peran[peran] = BlockState.Proven;

    /// <summary>
    /// Whole-word matching on each line keeps "unmounted" from counting. A line containing "public"
    /// and the word "mounted" gives true, while "public ... unmounted" gives false.
    /// </summary>
    private static bool AdaPublikTermount(string volumes)
    {
        foreach (var baris in volumes.Split('\n'))
        {
            if (!Berisi(baris, "public")) continue;
            foreach (var kata in baris.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(kata, "mounted", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static void TambahBaris(HasilFitur h, string label, string nilai, bool terbaca)
        => h.Baris.Add(new BarisInspeksi { Label = label, Nilai = nilai, Terbaca = terbaca });

    /// <summary>Pencarian kata tanpa membedakan huruf besar/kecil.</summary>
    private static bool Berisi(string teks, string kata)
        => teks.IndexOf(kata, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Every call adds exactly one row, found or not, and proves the role only when the keyword is
    /// present.
    /// </summary>
    private static void JikaBacaSensor(HasilFitur h, string dump, string kata, string label, string peran)
    {
        var ada = Berisi(dump, kata);
        TambahBaris(h, label, ada ? Bahasa.Translate("terdaftar") : Bahasa.Translate("tidak terdaftar"), ada);
        if (ada) BuktikanPeran(h, peran);
    }

    /// <summary>Baca properti sistem lewat <c>getprop</c>.</summary>
    private static async Task<string> BacaPropertyAsync(IDeviceTransport t, DeviceHandle dev, string nama, CancellationToken ct)
    {
        var baku = await BacaKernelAsync(t, dev, "getprop " + nama, ct);
        return baku.Trim();
    }

    /// <summary>Jalankan perintah shell: gagal, kosong atau "null" → "".</summary>
    private static async Task<string> BacaKernelAsync(IDeviceTransport t, DeviceHandle dev, string perintah, CancellationToken ct)
    {
        // Any exception from the transport also yields an empty string, so one failing command
        // does not stop the remaining sections.
        try
        {
            var r = await t.ExecuteAsync(dev, DeviceCommand.Shell(perintah), ct);
            // A result that is not Ok is treated the same as empty output.
            if (!r.Ok) return "";
            var s = (r.StdOut ?? "").Trim();
            // A literal "null" in any case counts as no value, so callers only need to test for an
            // empty string.
            return s.Length == 0 || string.Equals(s, "null", StringComparison.OrdinalIgnoreCase) ? "" : s;
        }
        catch { return ""; }
    }
}
