using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Rentang tegangan acuan per nama rail, untuk menilai hasil ukur: rail utama dikenal menurut
/// namanya, rail lain menurut tegangan yang tertulis di namanya (1V8, 3P3, 0V9 …) ±5%.
/// </summary>
public static class AcuanRail
{
    public enum Nilai { TanpaAcuan, Lulus, Menyimpang }

    /// <summary>Rail utama: pola nama → (min, maks) volt.</summary>
    private static readonly (Regex Pola, double Min, double Maks)[] utama =
    {
        (new Regex(@"VBUS|USB_IN|CHRIN|VCHG", RegexOptions.IgnoreCase), 4.4, 5.6),
        (new Regex(@"VBAT|BATT|VPH_PWR|VSYS|VDD_MAIN", RegexOptions.IgnoreCase), 3.3, 4.45),
        (new Regex(@"VCOIN|VRTC", RegexOptions.IgnoreCase), 2.5, 3.3),
    };

    /// <summary>Tegangan di nama: angka, lalu V atau P, lalu pecahan (1V8, 3P3, 0V75).</summary>
    private static readonly Regex teganganNama = new(@"(?<![0-9])([0-9])[VP]([0-9]{1,3})(?![0-9])", RegexOptions.IgnoreCase);

    private static bool Rentang(string net, out double min, out double maks)
    {
        min = maks = 0;
        if (string.IsNullOrEmpty(net)) return false;
        foreach (var u in utama)
            if (u.Pola.IsMatch(net)) { min = u.Min; maks = u.Maks; return true; }
        var m = teganganNama.Match(net);
        if (!m.Success) return false;
        double v = double.Parse(m.Groups[1].Value + "." + m.Groups[2].Value, CultureInfo.InvariantCulture);
        if (v <= 0) return false;
        min = v * 0.95; maks = v * 1.05;
        return true;
    }

    /// <summary>Nilai satu ukuran volt terhadap rentang rail; NaN atau rail tak dikenal = TanpaAcuan.</summary>
    public static Nilai NilaiVolt(string net, double volt)
    {
        if (double.IsNaN(volt) || !Rentang(net, out double min, out double maks)) return Nilai.TanpaAcuan;
        return volt >= min && volt <= maks ? Nilai.Lulus : Nilai.Menyimpang;
    }

    /// <summary>
    /// Nilai ukuran dioda terhadap acuan tertulis ("0.45" atau "0.40-0.50"): satu angka diberi
    /// toleransi ±15%, rentang dipakai apa adanya.
    /// </summary>
    public static Nilai NilaiDioda(string acuan, double dioda)
    {
        if (double.IsNaN(dioda) || string.IsNullOrWhiteSpace(acuan)) return Nilai.TanpaAcuan;
        var angka = Regex.Matches(acuan.Replace(',', '.'), @"[0-9]+(\.[0-9]+)?");
        if (angka.Count == 0) return Nilai.TanpaAcuan;
        double a = double.Parse(angka[0].Value, CultureInfo.InvariantCulture);
        double min = a * 0.85, maks = a * 1.15;
        if (angka.Count > 1)
        {
            double b = double.Parse(angka[1].Value, CultureInfo.InvariantCulture);
            min = Math.Min(a, b); maks = Math.Max(a, b);
        }
        return dioda >= min && dioda <= maks ? Nilai.Lulus : Nilai.Menyimpang;
    }

    /// <summary>Teks rentang acuan, mis. "1.71–1.89 V"; kosong bila rail tak dikenal.</summary>
    public static string Keterangan(string net)
    {
        if (!Rentang(net, out double min, out double maks)) return "";
        return min.ToString("0.00", CultureInfo.InvariantCulture) + "–" + maks.ToString("0.00", CultureInfo.InvariantCulture) + " V";
    }
}
