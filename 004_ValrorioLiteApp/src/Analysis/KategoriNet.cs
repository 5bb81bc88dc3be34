/*
 * Maps a net name to a category by trying rules in a fixed order, and the first match wins. The
 * order is no-connect names, ground, sense/feedback, power rails, then the bus and signal
 * families, RF, GPIO and control, with OTHER as the fallback. The name is trimmed and upper-cased,
 * then split into tokens at underscores, dashes, spaces, dots, slashes and brackets. Some rules
 * need an exact token and others accept a token that starts with a keyword. Warna turns a category
 * into a pin colour from PinIcDrawable.
 */
using System;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Kelompokkan nama net mentah dari schematic (PP1V8_AP, FPC_I2C_SCL, VP_SNSZ) ke kategori.
/// </summary>
public static class KategoriNet
{
    public const string Power = "POWER";
    public const string Ground = "GROUND";
    public const string Nc = "NC";
    public const string Other = "OTHER";

    public static string Dari(string? net)
    {
        string n = (net ?? "").Trim().ToUpperInvariant();
        // NET followed only by digits, such as NET123, counts as NC; NET alone and NETWORK do not.
        if (n.Length == 0 || n == Nc || n.StartsWith("NC_", StringComparison.Ordinal)
            || n.Contains("NO_CONNECT") || n.Contains("UNCONNECTED")
            || (n.StartsWith("NET", StringComparison.Ordinal) && AdaDigitSaja(n[3..])))
            return Nc;

        // Empty pieces are dropped, so A__B gives the tokens A and B.
        string[] pisah = n.Split(Pisah, StringSplitOptions.RemoveEmptyEntries);

        // Ground needs an exact token such as AGND, or a name starting with GND. So GNDA is ground
        // but XGND is not.
        if (PunyaToken(pisah, Tanah) || n.StartsWith("GND", StringComparison.Ordinal))
            return Ground;

        // Sense dicek sebelum daya, supaya net sense berawalan rel tidak dianggap daya
        if (PunyaToken(pisah, Sense))
            return "SENSE / FEEDBACK";

        // PP1V8_AP ends up here through the PP prefix, after failing the ground and sense checks.
        if (AdaRel(n))
            return Power;

        // The order settles overlaps: FPC_I2C_SCL stops at I2C, and a DPHY token is MIPI because
        // MIPI is tested before the DP keyword of USB.
        if (COcok(pisah, I2cSpmi)) return "I2C / SPMI";
        if (COcok(pisah, Spi)) return "SPI";
        if (COcok(pisah, Mipi)) return "MIPI";
        if (COcok(pisah, UsbCc)) return "USB";
        if (COcok(pisah, DataMem)) return "MEMORY";
        if (COcok(pisah, Serial)) return "UART";
        if (COcok(pisah, Clk)) return "CLOCK";
        if (COcok(pisah, Audio)) return "AUDIO";
        if (PunyaToken(pisah, Rf)) return "RF";
        if (COcok(pisah, Gpio)) return "GPIO";
        // Control takes an exact token such as RESET or EN, or any name ending in _L.
        if (PunyaToken(pisah, Kontrol) || n.EndsWith("_L", StringComparison.Ordinal)) return "CONTROL";
        return Other;
    }

    /// <summary>
    /// A null or unknown category gives PinIcDrawable.TanpaWarna.
    /// </summary>
    public static Color Warna(string? kategori)
        => PinIcDrawable.WarnaPin.TryGetValue(kategori ?? "", out Color? c) ? c : PinIcDrawable.TanpaWarna;

    private static readonly char[] Pisah = { '_', '-', ' ', '.', '/', '(', ')', '[', ']' };

    private static readonly string[] Tanah = { "GND", "VSS", "AGND", "DGND", "PGND", "GROUND", "VSSA", "VSSD" };

    private static readonly string[] Sense = { "SENSE", "SNS", "VSNS", "ISNS", "ISENSE", "VSENSE", "FB", "FEEDBACK",
        "NTC", "THERM", "THM", "TEMP", "ADC", "CSP", "CSN", "BATT_ID", "BSI" };

    // Awalan nama rel daya
    private static readonly string[] Rel = { "PP", "VDD", "VCC", "VBAT", "VBUS", "VSYS", "VPH", "VREG",
        "AVDD", "DVDD", "IOVDD", "VIN", "VOUT", "VCORE", "VIO", "LDO", "BUCK", "BOOST", "VRECT", "VCHG",
        "VMAIN", "LX", "SW_", "VAA", "VPP", "VCAM", "VLCD", "VDDQ", "VPA", "PWR_", "POWER_" };

    // Rel daya: awalan dikenal, V diikuti angka (V1P8), atau angka diikuti V (3V3, 12V)
    private static bool AdaRel(string n)
    {
        // Prefixes are plain starts of the whole name, so VDDQ, VBAT_MAIN and LX1 all count. V1P8
        // passes as V plus a digit; 3V3 and 12V0 pass as digits then V, while a bare 3V or 12V is
        // too short for these checks.
        foreach (string r in Rel)
            if (n.StartsWith(r, StringComparison.Ordinal)) return true;
        if (n.Length > 2 && n[0] == 'V' && char.IsDigit(n[1])) return true;
        if (n.Length > 2 && char.IsDigit(n[0]) &&
            (n[1] == 'V' || (char.IsDigit(n[1]) && n.Length > 3 && n[2] == 'V'))) return true;
        return false;
    }

    private static readonly string[] I2cSpmi = { "I2C", "I3C", "SDA", "SCL", "SPMI", "SMBUS", "IIC", "SDATA", "SCLK_PMU" };
    private static readonly string[] Spi = { "SPI", "QSPI", "MOSI", "MISO", "SCK", "SCLK" };
    private static readonly string[] Mipi = { "MIPI", "DSI", "CSI", "DPHY", "CPHY" };
    private static readonly string[] UsbCc = { "USB", "DP", "DM", "CC1", "CC2", "SBU" };
    private static readonly string[] DataMem = { "DDR", "LPDDR", "NAND", "EMMC", "UFS", "SDIO", "SDC",
        "DQ", "DQS", "DRAM", "FLASH", "MEM", "DMI" };
    private static readonly string[] Serial = { "UART", "TXD", "RXD", "UTX", "URX" };
    private static readonly string[] Clk = { "CLK", "CLOCK", "XTAL", "XO", "OSC", "32K", "24M", "26M", "38M4", "19M2", "RTC", "MCLK", "REFCLK" };
    private static readonly string[] Audio = { "AUDIO", "SPK", "MIC", "I2S", "PCM", "CODEC", "EAR", "RCV",
        "HPH", "HP", "TDM", "AMP", "SPKR", "LINEOUT" };
    private static readonly string[] Rf = { "RF", "ANT", "PA", "LNA", "WLAN", "WIFI", "BT", "GPS", "GNSS",
        "NFC", "LTE", "NR", "TX", "RX", "CELL", "WCDMA", "GSM", "MMW", "UWB", "TRX", "FEM", "MIPI_RFFE", "RFFE" };
    private static readonly string[] Gpio = { "GPIO", "GPI", "GPO", "IO" };
    private static readonly string[] Kontrol = { "RESET", "RST", "RESETB", "RSTB", "EN", "ENABLE", "IRQ",
        "INT", "WAKE", "KEY", "PWRKEY", "BOOT", "HOLD", "ALERT", "READY", "RDY", "STATUS", "DET", "SEL",
        "CTRL", "CTL", "ON", "OFF", "BUTTON", "VOL", "FORCE", "SHDN", "PG", "PGOOD", "PWRON", "SLEEP", "STBY", "MODE", "OE", "CS", "BL" };

    private static bool PunyaToken(string[] koin, string[] kata)
    {
        // Exact ordinal match; the tokens are already upper-case.
        foreach (string t in koin)
            if (Array.IndexOf(kata, t) >= 0) return true;
        return false;
    }

    private static bool COcok(string[] koin, string[] kata)
    {
        // A token matches a keyword when it starts with it and either equals it, goes on with a
        // digit, or the keyword has at least four letters. CC1 and DP2 match, USBC does not match
        // USB, and SPMIX matches SPMI.
        foreach (string t in koin)
            foreach (string k in kata)
                if (t.StartsWith(k, StringComparison.Ordinal)
                    && (t.Length == k.Length || char.IsDigit(t[k.Length]) || k.Length >= 4))
                    return true;
        return false;
    }

    private static bool AdaDigitSaja(string s)
    {
        // Empty text does not count as all digits, which keeps a bare NET out of NC.
        if (s.Length == 0) return false;
        foreach (char c in s) if (!char.IsDigit(c)) return false;
        return true;
    }
}
