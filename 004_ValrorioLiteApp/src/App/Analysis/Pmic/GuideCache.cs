using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;

namespace App.Analysis.Pmic;

/// <summary>
/// Paket panduan foto per papan (merek + tipe) yang sudah diunduh. Paket null ikut dicatat,
/// supaya papan yang sudah dicoba tidak diunduh ulang terus.
/// </summary>
public static class GuideCache
{
    /// <summary>Satu halaman panduan: id, judul, jenis ("points" / "nets").</summary>
    public sealed class GuideEntry
    {
        public string Id = "";
        public string Title = "";
        public string Kind = "";
    }

    /// <summary>Paket panduan satu papan; Entries null sampai LoadEntriesAsync selesai.</summary>
    public sealed class GuideBundle
    {
        /// <summary>Kunci papan "merek/tipe", juga kunci cache BerkasGuide.</summary>
        public string Source = "";
        public PaketPapan Package;
        public IList<GuideEntry> Entries;

        /// <summary>Isi satu berkas paket: nama persis, atau entri yang berakhir "/nama".</summary>
        public byte[] GetFile(string name)
        {
            if (Package == null || string.IsNullOrEmpty(name)) return null;
            byte[] isi = Package.Ambil(name);
            if (isi != null) return isi;
            foreach (string entri in Package.Nama())
                if (entri.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)) return Package.Ambil(entri);
            return null;
        }
    }

    private static readonly object gembok = new();
    private static readonly Dictionary<string, GuideBundle> simpanan = new(StringComparer.OrdinalIgnoreCase);

    private static string Kunci(string merek, string tipe) => (merek ?? "").Trim() + "/" + (tipe ?? "").Trim();

    /// <summary>Catat paket papan ini; paket null dicatat sebagai "tidak ada".</summary>
    public static void Store(string merek, string tipe, PaketPapan paket)
    {
        string k = Kunci(merek, tipe);
        lock (gembok) simpanan[k] = paket == null ? null : new GuideBundle { Source = k, Package = paket };
    }

    /// <summary>Papan ini sudah pernah dicatat (berpaket atau tidak).</summary>
    public static bool Contains(string merek, string tipe)
    {
        lock (gembok) return simpanan.ContainsKey(Kunci(merek, tipe));
    }

    /// <summary>Paket papan ini; null bila belum dicatat atau tercatat tanpa paket.</summary>
    public static GuideBundle FindBundle(string merek, string tipe)
    {
        lock (gembok) return simpanan.TryGetValue(Kunci(merek, tipe), out var b) ? b : null;
    }

    /// <summary>Baca guide.json paket lalu isi Entries dengan halamannya (kosong bila tak terbaca).</summary>
    public static async Task LoadEntriesAsync(GuideBundle bundle)
    {
        if (bundle == null) return;
        BerkasGuide.Isi isi = await BerkasGuide.BacaAsync(bundle.Source, bundle.GetFile("guide.json"));
        var entries = new List<GuideEntry>();
        if (isi != null)
            foreach (var h in isi.Halaman.Values)
                entries.Add(new GuideEntry { Id = h.Id, Title = h.Nama, Kind = h.Jenis });
        bundle.Entries = entries;
    }
}
