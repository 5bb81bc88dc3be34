/*
 * Maps the source and load keys of the power-chain diagram to box labels and translates them
 * through Bahasa on each lookup. A key missing from the table passes through unchanged, so the
 * diagram still shows it.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis;

/// <summary>Nama tampilan kotak pada bagan rantai listrik (kunci sumber/beban RailPeta).</summary>
public static class RailGambar
{
    /// <summary>
    /// Keys compare ordinally, so case must match exactly: "ext_bat" finds "Baterai", but "EXT_BAT"
    /// misses and is shown as the raw key. Values are source-language strings, and translation
    /// happens per call, not here.
    /// </summary>
    private static readonly Dictionary<string, string> label = new(StringComparer.Ordinal)
    {
        ["ext_bat"] = "Baterai", ["ext_coin"] = "Baterai koin", ["ext_key"] = "Tombol power", ["ext_sns"] = "Sensor luar",
        ["ext_usb"] = "Port USB", ["ext_xtal"] = "Kristal", ["ind"] = "Induktor", ["sysnode"] = "Rel sistem",
        ["mem_dram"] = "DRAM", ["mem_stor"] = "Storage",
        ["per_amp"] = "Amplifier audio", ["per_bl"] = "Backlight", ["per_cam"] = "Kamera", ["per_cdc"] = "Codec audio",
        ["per_ddi"] = "Driver layar", ["per_fp"] = "Sidik jari", ["per_hap"] = "Getar", ["per_nfc"] = "NFC",
        ["per_sd"] = "Kartu SD", ["per_sns"] = "Sensor", ["per_ts"] = "Layar sentuh",
        ["pm_bc12"] = "Deteksi charger (BC1.2)", ["pm_boost"] = "Boost PMIC", ["pm_buck"] = "Buck PMIC", ["pm_bus"] = "Bus PMIC",
        ["pm_cc"] = "Kendali USB-C CC", ["pm_chg"] = "IC charger", ["pm_fet"] = "FET baterai", ["pm_fg"] = "Fuel gauge",
        ["pm_id"] = "ID baterai", ["pm_ldo"] = "LDO PMIC", ["pm_on"] = "Logika nyala PMIC", ["pm_pa"] = "Catu PA",
        ["pm_rtc"] = "RTC", ["pm_xo"] = "Osilator PMIC",
        ["rf_bb"] = "Baseband", ["rf_fem"] = "Front-end RF", ["rf_rffe"] = "Bus RFFE", ["rf_sim"] = "SIM",
        ["rf_trx"] = "Transceiver", ["rf_wcn"] = "WiFi / BT",
        ["soc_cpu"] = "CPU SoC", ["soc_dram"] = "Kendali DRAM SoC", ["soc_hold"] = "PS_HOLD SoC", ["soc_io"] = "IO SoC",
        ["soc_rffe"] = "RFFE SoC", ["soc_rst"] = "Reset SoC", ["soc_stor"] = "Kendali storage SoC", ["soc_usb"] = "USB SoC",
    };

    /// <summary>Label kotak; kunci tak dikenal kembali apa adanya, null jadi kosong.</summary>
    public static string LabelKotak(string kunci)
    {
        // Null and empty both return "" before the lookup, because Dictionary.TryGetValue throws
        // on a null key.
        if (string.IsNullOrEmpty(kunci)) return "";
        // Only a table hit goes through Bahasa.Translate; an unknown key such as "pm_xyz" comes
        // back verbatim and untranslated.
        return label.TryGetValue(kunci, out var l) ? Bahasa.Translate(l) : kunci;
    }
}
