using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis;

/// <summary>Satu mata rute: peran yang dilalui.</summary>
public sealed class MataRute
{
    public string Peran = "";
}

/// <summary>Rute analisa: urutan peran yang dilalui satu jalur (mis. pengisian), dari hulu ke hilir.</summary>
public sealed class RuteAnalisa
{
    public string Id = "";
    /// <summary>Awalan id peran yang termasuk rute ini.</summary>
    public string Rumah = "";
    public List<MataRute> Mata = new();
}

/// <summary>Rute-rute analisa yang dikenal.</summary>
public static class Analisa
{
    /// <summary>Jalur pengisian: kabel masuk → proteksi → pengatur arus → rel sistem → baterai.</summary>
    private static readonly string[] rutePengisian =
    {
        "ifpm_deteksi_kabel", "ifpm_ovp", "ifpm_fet_in", "ifpm_shunt", "ifpm_deteksi_charger", "ifpm_ilim",
        "ifpm_charge_pump", "ifpm_buck", "ifpm_rel_sys", "ifpm_batfet", "ifpm_rel_bat", "ifpm_kendali",
    };

    /// <summary>Rute menurut id: "charging" (jalur pengisian) atau "boot" (rail menurut pangkat boot); lainnya null.</summary>
    public static RuteAnalisa Rute(string id)
    {
        if (string.Equals(id, "charging", StringComparison.Ordinal))
        {
            var r = new RuteAnalisa { Id = id, Rumah = "ifpm" };
            foreach (var p in rutePengisian) r.Mata.Add(new MataRute { Peran = p });
            return r;
        }
        if (string.Equals(id, "boot", StringComparison.Ordinal))
        {
            var peran = new List<PeranBlok>(BlockDiagram.Peran());
            peran.RemoveAll(p => BlockDiagram.PangkatBoot(p.Id) == int.MaxValue);
            peran.Sort((a, b) => BlockDiagram.PangkatBoot(a.Id).CompareTo(BlockDiagram.PangkatBoot(b.Id)));
            var r = new RuteAnalisa { Id = id };
            foreach (var p in peran) r.Mata.Add(new MataRute { Peran = p.Id });
            return r;
        }
        return null;
    }

    /// <summary>Peran termasuk rute: ada di matanya, atau rumahnya rumah rute itu.</summary>
    public static bool Anggota(PeranBlok peran, string rute)
    {
        if (peran == null || string.IsNullOrEmpty(peran.Id)) return false;
        RuteAnalisa r = Rute(rute);
        if (r == null) return false;
        if (r.Rumah.Length > 0 && peran.Id.StartsWith(r.Rumah + "_", StringComparison.Ordinal)) return true;
        return r.Mata.Exists(m => m.Peran == peran.Id);
    }
}
