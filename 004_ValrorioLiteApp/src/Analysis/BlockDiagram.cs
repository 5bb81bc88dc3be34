using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Model blok-diagram: blok fungsional per fase boot, peran (dari jalur daya KeadaanGelombang)
/// yang dikelompokkan ke rumah menurut awalan id-nya, dan pangkat boot tiap peran.
/// </summary>
public static class BlockDiagram
{
    /// <summary>Awalan id peran = kunci rumah; urut dari hulu ke hilir.</summary>
    public static readonly string[] RumahKeys =
    {
        "ifpm", "pmu", "soc", "dram", "ufs", "boot", "part", "os", "perif", "ui", "sen", "kon", "sim", "rf", "sinyal",
    };

    /// <summary>Nama tampilan tiap rumah, sejajar dengan RumahKeys.</summary>
    public static readonly string[] RumahLabels =
    {
        "IC pengisian (IF PMIC)", "PMIC", "SoC", "DRAM", "Storage UFS/eMMC", "Bootloader", "Partisi", "Android",
        "Periferal", "Antarmuka pengguna", "Sensor", "Konektivitas", "SIM", "RF", "Sinyal beban",
    };

    /// <summary>Blok fungsional dan fase boot yang membuktikannya (sejajar BootPhaseMap).</summary>
    private static readonly (string Id, string Label, int Phase, string[] Measure)[] blok =
    {
        ("batt", "Baterai & jalur masuk", 0, new[] { "VBAT", "VPH_PWR / VSYS" }),
        ("pmic", "PMIC", 0, new[] { "Buck & LDO PMIC" }),
        ("seq", "Urutan nyala & reset", 0, new[] { "PS_HOLD / RESETB", "XO 19.2/26 MHz" }),
        ("core", "Inti SoC & Boot ROM", 1, new[] { "VDD_CORE / VDD_CX" }),
        ("storage", "Storage", 2, new[] { "VCC UFS/eMMC", "VCCQ" }),
        ("dram", "DRAM", 2, new[] { "VDD2 / VDDQ" }),
        ("kernel", "Kernel & Android", 4, new[] { "Arus kerja stabil" }),
    };

    public static DiagramBlock[] Blocks()
    {
        var hasil = new DiagramBlock[blok.Length];
        for (int i = 0; i < blok.Length; i++)
            hasil[i] = new DiagramBlock { Id = blok[i].Id, Label = Bahasa.Translate(blok[i].Label), Phase = blok[i].Phase, Measure = blok[i].Measure };
        return hasil;
    }

    /// <summary>Katalog peran: salinan baru tiap panggilan, dengan label, rumah dan garis alurnya.</summary>
    public static PeranBlok[] Peran()
    {
        PeranBlok[] peran = KeadaanGelombang.JalurDaya();
        foreach (var p in peran)
        {
            p.Rumah = RumahDari(p.Id);
            p.Label = LabelDari(p.Id);
            p.Garis = GarisDari(p.Id);
            p.ButuhLcd = p.Id.Contains("lcd", StringComparison.Ordinal) || p.Id.Contains("layar", StringComparison.Ordinal) || p.Id == "ui_backlight";
        }
        return peran;
    }

    private static string RumahDari(string id)
    {
        int i = id.IndexOf('_');
        string awal = i > 0 ? id.Substring(0, i) : id;
        return Array.IndexOf(RumahKeys, awal) >= 0 ? awal : "";
    }

    private static string LabelDari(string id)
    {
        int i = id.IndexOf('_');
        string sisa = i > 0 ? id.Substring(i + 1) : id;
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(sisa.Replace('_', ' '));
    }

    private static GarisAlur GarisDari(string id)
    {
        if (id.Contains("bus", StringComparison.Ordinal) || id.Contains("phy", StringComparison.Ordinal) || id.StartsWith("kon_", StringComparison.Ordinal)
            || id.StartsWith("part_", StringComparison.Ordinal) || id.StartsWith("os_", StringComparison.Ordinal)) return GarisAlur.Data;
        if (id.Contains("rel", StringComparison.Ordinal) || id.Contains("ldo", StringComparison.Ordinal) || id.Contains("buck", StringComparison.Ordinal)
            || id.Contains("boost", StringComparison.Ordinal) || id.Contains("fet", StringComparison.Ordinal) || id.Contains("smps", StringComparison.Ordinal)) return GarisAlur.Tegangan;
        return GarisAlur.Kendali;
    }

    /// <summary>Model baru: semua blok dan peran dengan keadaan awal.</summary>
    public static BlockDiagramModel Build()
    {
        var m = new BlockDiagramModel();
        m.Blocks.AddRange(Blocks());
        m.Peran.AddRange(Peran());
        return m;
    }

    /// <summary>
    /// Rumah berisi peran model, urut RumahKeys. Keadaan rumah: ada tersangka → Suspect; ada imbas →
    /// Imbas; semua terbukti → Proven; sebagian terbukti → Proven + Sebagian; selain itu keadaan
    /// peran pertamanya.
    /// </summary>
    public static List<RumahBlok> Rumah(BlockDiagramModel m)
    {
        var hasil = new List<RumahBlok>();
        if (m == null) return hasil;
        for (int i = 0; i < RumahKeys.Length; i++)
        {
            var r = new RumahBlok { Id = RumahKeys[i], Label = i < RumahLabels.Length ? Bahasa.Translate(RumahLabels[i]) : RumahKeys[i] };
            foreach (var p in m.Peran)
                if (p != null && p.Rumah == r.Id) r.Peran.Add(p);
            if (r.Peran.Count == 0) continue;
            int terbukti = 0;
            bool curiga = false, imbas = false;
            foreach (var p in r.Peran)
            {
                if (p.State == BlockState.Proven) terbukti++;
                if (p.State == BlockState.Suspect) curiga = true;
                if (p.State == BlockState.Imbas) imbas = true;
                if (p.Garis == GarisAlur.Tegangan) r.AdaTegangan = true;
                if (p.Garis == GarisAlur.Kendali) r.AdaKendali = true;
                if (p.Garis == GarisAlur.Data) r.AdaData = true;
            }
            r.State = curiga ? BlockState.Suspect : imbas ? BlockState.Imbas : terbukti > 0 ? BlockState.Proven : r.Peran[0].State;
            r.Sebagian = !curiga && !imbas && terbukti > 0 && terbukti < r.Peran.Count;
            hasil.Add(r);
        }
        return hasil;
    }

    /// <summary>
    /// Pangkat peran pada rantai boot: rail (golongan Alpha) menurut fase lalu urutan katalog;
    /// peran lain dan id tak dikenal int.MaxValue.
    /// </summary>
    public static int PangkatBoot(string id)
    {
        if (string.IsNullOrEmpty(id)) return int.MaxValue;
        PeranBlok[] peran = KeadaanGelombang.JalurDaya();
        for (int i = 0; i < peran.Length; i++)
            if (peran[i].Id == id)
                return peran[i].Gol == GolonganPeran.Alpha ? peran[i].Phase * 1000 + i : int.MaxValue;
        return int.MaxValue;
    }
}
