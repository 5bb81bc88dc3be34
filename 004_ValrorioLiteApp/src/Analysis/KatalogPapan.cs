/*
 * Loads a board catalogue from a CSV file taken from the first candidate folder that holds it,
 * keeps its rows in a static list, and answers brand, type, category, requirement and
 * schematic-path queries from that list. Loading is lazy: each public query takes the shared lock
 * and calls Muat, which reads the file only while the list is null, so MuatUlang just clears the
 * list to force a reread. A missing or unreadable file, or one with no usable rows, leaves an
 * empty list and a reason in Masalah instead of throwing. Brand and type are matched through
 * CsvRingkas.Kunci, while returned names keep the catalogue's own spelling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Katalog papan dari berkas <c>Daftar_Boardview.csv</c>, dicari di tempat yang sama dengan basis
/// data lain (lihat <see cref="DaftarTempat"/>). Kolom:
/// <c>Brand,Type,Kategori,Syarat,Multilayer,Skema</c> — Syarat dan Multilayer dipisah titik koma
/// (Syarat: Boardview;RailCheck;Dioda;Pmic;Skema;Buku), Skema = jalur berkas skema relatif
/// terhadap folder katalog. Folder skema yang diharapkan: <c>SchematicsFiles/MEREK/TIPE/</c> di
/// samping berkas katalog.
/// </summary>
public static class KatalogPapan
{
    public const string NamaBerkas = "Daftar_Boardview.csv";
    public const string BerkasSkemaBaku = "Schematic.pdf";

    /// <summary>
    /// One catalogue row; string fields start empty so lookups and length checks need no null
    /// tests.
    /// </summary>
    private sealed class Entri
    {
        public string Merek = "", Tipe = "", Kategori = "", Skema = "";
        /// <summary>
        /// Flag combination built by OR-ing every requirement name parsed from the Syarat column.
        /// </summary>
        public SyaratPapan Syarat;
        public string[] Multilayer = Array.Empty<string>();
    }

    /// <summary>
    /// Guards daftar, folder and masalah; Muat and Cari do not lock, so their callers must already
    /// hold it.
    /// </summary>
    private static readonly object gembok = new();
    /// <summary>
    /// Null means not loaded yet; an empty list means loaded with nothing usable.
    /// </summary>
    private static List<Entri> daftar;
    /// <summary>
    /// Directory of the file actually read, and the base for relative Skema paths; empty when no
    /// file was found or reading failed.
    /// </summary>
    private static string folder = "";
    private static string masalah = "";

    /// <summary>Sebab katalog kosong; kosong bila termuat.</summary>
    public static string Masalah { get { lock (gembok) { Muat(); return masalah; } } }

    /// <summary>Folder tempat katalog dicari, menurut urutan prioritas.</summary>
    public static IList<string> DaftarTempat()
    {
        // Order is priority: Muat takes the first folder that contains the file. Each lookup has
        // its own try so a location that throws on this platform does not drop the others.
        var hasil = new List<string>();
        try
        {
            string md = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(md)) hasil.Add(Path.Combine(md, "Valrorio"));
        }
        catch { }
        try
        {
            // The base directory adds two candidates, its profil-referensi subfolder before the
            // directory itself.
            string bd = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(bd)) { hasil.Add(Path.Combine(bd, "profil-referensi")); hasil.Add(bd); }
        }
        catch { }
        try
        {
            string ad = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
            if (!string.IsNullOrEmpty(ad)) hasil.Add(Path.Combine(ad, "profil-referensi"));
        }
        catch { }
        return hasil;
    }

    /// <summary>Buang isi supaya dibaca ulang pada pemakaian berikutnya.</summary>
    public static void MuatUlang() { lock (gembok) daftar = null; }

    /// <summary>
    /// Caller must hold gembok. State is reset first so a reload after MuatUlang keeps no folder or
    /// problem from the last load.
    /// </summary>
    private static void Muat()
    {
        if (daftar != null) return;
        // The list is set before reading, so a failed load is not retried on every query; only
        // MuatUlang allows another attempt.
        daftar = new List<Entri>();
        folder = "";
        masalah = "";
        string path = "";
        foreach (string t in DaftarTempat())
        {
            // An error checking one candidate is swallowed and the search moves to the next
            // folder.
            try { if (File.Exists(Path.Combine(t, NamaBerkas))) { path = Path.Combine(t, NamaBerkas); break; } }
            catch { }
        }
        if (path.Length == 0) { masalah = Bahasa.Translate("Daftar papan tidak ketemu: ") + NamaBerkas; return; }
        List<string[]> rows = CsvRingkas.Baca(path, out string m);
        // A read error from CsvRingkas leaves the list empty and folder empty, so path queries
        // fall back to the candidate folders.
        if (m.Length > 0) { masalah = m; return; }
        folder = Path.GetDirectoryName(path) ?? "";
        for (int i = 0; i < rows.Count; i++)
        {
            string[] k = rows[i];
            // The first row is skipped only when its first cell is "Brand" in any case; otherwise
            // it is read as a board.
            if (i == 0 && string.Equals(CsvRingkas.Kolom(k, 0), "Brand", StringComparison.OrdinalIgnoreCase)) continue;
            var e = new Entri
            {
                Merek = CsvRingkas.Kolom(k, 0), Tipe = CsvRingkas.Kolom(k, 1), Kategori = CsvRingkas.Kolom(k, 2),
                Multilayer = CsvRingkas.BelahTitikKoma(CsvRingkas.Kolom(k, 4)), Skema = CsvRingkas.Kolom(k, 5),
            };
            // Names parse case-insensitively and unknown ones are ignored, so "boardview;Pmic;foo"
            // yields Boardview | Pmic.
            foreach (string s in CsvRingkas.BelahTitikKoma(CsvRingkas.Kolom(k, 3)))
                if (Enum.TryParse(s, true, out SyaratPapan f)) e.Syarat |= f;
            // Rows lacking brand or type are dropped.
            if (e.Merek.Length > 0 && e.Tipe.Length > 0) daftar.Add(e);
        }
        if (daftar.Count == 0) masalah = NamaBerkas + Bahasa.Translate(" terbaca tetapi tidak berisi satu pun papan.");
    }

    /// <summary>
    /// Caller holds the lock. Returns the first match, so later duplicate rows for the same board
    /// are never seen here.
    /// </summary>
    private static Entri Cari(string merek, string tipe)
    {
        Muat();
        string km = CsvRingkas.Kunci(merek), kt = CsvRingkas.Kunci(tipe);
        return daftar.Find(e => CsvRingkas.Kunci(e.Merek) == km && CsvRingkas.Kunci(e.Tipe) == kt);
    }

    private static IList<string> Urut(IEnumerable<string> isi)
    {
        var hasil = new List<string>();
        // Drops case-insensitive duplicates keeping the first spelling, then sorts: {"b","A","a"}
        // keeps "b" and "A", skips "a", and gives {"A","b"}.
        foreach (string s in isi) if (!hasil.Exists(h => string.Equals(h, s, StringComparison.OrdinalIgnoreCase))) hasil.Add(s);
        hasil.Sort(StringComparer.OrdinalIgnoreCase);
        return hasil;
    }

    public static int CacahPapan() { lock (gembok) { Muat(); return daftar.Count; } }

    public static int CacahPapanBerpmic() { lock (gembok) { Muat(); return daftar.FindAll(e => (e.Syarat & SyaratPapan.Pmic) != 0).Count; } }

    /// <summary>Papan ikut daftar PMIC: bertanda Pmic, atau semua papan bila belum ada yang bertanda.</summary>
    private static bool IkutPmic(Entri e) => (e.Syarat & SyaratPapan.Pmic) != 0 || !daftar.Exists(x => (x.Syarat & SyaratPapan.Pmic) != 0);

    /// <summary>
    /// Through IkutPmic, when no board carries the Pmic flag every brand is listed.
    /// </summary>
    public static IList<string> MerekPmic() { lock (gembok) { Muat(); return Urut(daftar.FindAll(IkutPmic).ConvertAll(e => e.Merek)); } }

    public static IList<string> TipeMilikPmic(string merek)
    {
        lock (gembok)
        {
            Muat();
            string km = CsvRingkas.Kunci(merek);
            return Urut(daftar.FindAll(e => CsvRingkas.Kunci(e.Merek) == km && IkutPmic(e)).ConvertAll(e => e.Tipe));
        }
    }

    /// <summary>Tipe merek ini dalam kategori itu yang memenuhi semua syarat.</summary>
    public static IList<string> TipeMemenuhi(string merek, SyaratPapan syarat, string kategori)
    {
        lock (gembok)
        {
            Muat();
            string km = CsvRingkas.Kunci(merek);
            // All requested flags must be present; a syarat of zero matches every board of that
            // brand and category.
            return Urut(daftar.FindAll(e => CsvRingkas.Kunci(e.Merek) == km && (e.Syarat & syarat) == syarat
                && KategoriPapan.Sama(e.Kategori, kategori)).ConvertAll(e => e.Tipe));
        }
    }

    /// <summary>Tipe merek ini yang hanya punya papan multilayer, tanpa boardview.</summary>
    public static IList<string> TipeHanyaMultilayer(string merek)
    {
        lock (gembok)
        {
            Muat();
            string km = CsvRingkas.Kunci(merek);
            return Urut(daftar.FindAll(e => CsvRingkas.Kunci(e.Merek) == km && e.Multilayer.Length > 0
                && (e.Syarat & SyaratPapan.Boardview) == 0).ConvertAll(e => e.Tipe));
        }
    }

    /// <summary>Model multilayer papan ini; kosong bila tidak ada.</summary>
    public static IList<string> Multilayer(string merek, string tipe)
    {
        // A new list is returned so callers cannot alter the stored array.
        lock (gembok) { var e = Cari(merek, tipe); return e == null ? new List<string>() : new List<string>(e.Multilayer); }
    }

    /// <summary>Kunci papan "Merek/Tipe" (ejaan katalog); kosong bila tidak ada.</summary>
    public static string JalurPapan(string merek, string tipe)
    {
        lock (gembok) { var e = Cari(merek, tipe); return e == null ? "" : e.Merek + "/" + e.Tipe; }
    }

    /// <summary>Kunci semua papan katalog.</summary>
    public static IList<string> JalurPapan()
    {
        // Unlike the sorted queries, this keeps catalogue order and any duplicates.
        lock (gembok) { Muat(); return daftar.ConvertAll(e => e.Merek + "/" + e.Tipe); }
    }

    public static string SamakanMerek(string merek)
    {
        lock (gembok)
        {
            Muat();
            string km = CsvRingkas.Kunci(merek);
            // An empty key returns empty without searching, so it cannot match a row whose brand
            // key is also empty.
            if (km.Length == 0) return "";
            var e = daftar.Find(x => CsvRingkas.Kunci(x.Merek) == km);
            return e == null ? "" : e.Merek;
        }
    }

    public static string SamakanTipe(string merek, string tipe)
    {
        lock (gembok) { var e = Cari(merek, tipe); return e == null ? "" : e.Tipe; }
    }

    /// <summary>Merek papan pertama bertipe ini; kosong bila tidak ada.</summary>
    public static string MerekUntukTipe(string tipe)
    {
        lock (gembok)
        {
            Muat();
            string kt = CsvRingkas.Kunci(tipe);
            if (kt.Length == 0) return "";
            var e = daftar.Find(x => CsvRingkas.Kunci(x.Tipe) == kt);
            return e == null ? "" : e.Merek;
        }
    }

    public static string Kategori(string merek, string tipe)
    {
        lock (gembok) { var e = Cari(merek, tipe); return e == null ? "" : e.Kategori; }
    }

    /// <summary>Folder skema yang diharapkan untuk papan ini.</summary>
    public static string FolderSkemaDiharapkan(string merek, string tipe)
    {
        string akar;
        lock (gembok)
        {
            Muat();
            // With no catalogue file, the path is built under the first candidate folder, or is
            // relative when there are no candidates.
            akar = folder.Length > 0 ? folder : (DaftarTempat().Count > 0 ? DaftarTempat()[0] : "");
        }
        return Path.Combine(akar, "SchematicsFiles", (merek ?? "").Trim(), (tipe ?? "").Trim());
    }

    /// <summary>Papan punya folder <paramref name="pohon"/> berisi berkas di samping katalog.</summary>
    public static bool PunyaPohon(string merek, string tipe, string pohon)
    {
        string akar;
        // The root is copied under the lock and the disk checks run outside it.
        lock (gembok) { Muat(); akar = folder; }
        if (akar.Length == 0) return false;
        try
        {
            string d = Path.Combine(akar, pohon ?? "", (merek ?? "").Trim(), (tipe ?? "").Trim());
            // True only if some file exists at any depth; MoveNext stops at the first file instead
            // of walking the whole tree, and an empty folder counts as absent.
            return Directory.Exists(d) && Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).GetEnumerator().MoveNext();
        }
        catch { return false; }
    }

    /// <summary>Berkas skema papan: kolom Skema katalog, atau Schematic.pdf di folder yang diharapkan; kosong bila tidak ada.</summary>
    public static string BerkasSkema(string merek, string tipe)
    {
        string tertulis = "";
        lock (gembok)
        {
            var e = Cari(merek, tipe);
            // Skema is joined to the catalogue folder; a rooted Skema value replaces that folder
            // under Path.Combine.
            if (e != null && e.Skema.Length > 0) tertulis = Path.Combine(folder, e.Skema);
        }
        try
        {
            // The catalogue's own path wins only if the file exists; otherwise Schematic.pdf in
            // the expected folder is tried.
            if (tertulis.Length > 0 && File.Exists(tertulis)) return tertulis;
            string baku = Path.Combine(FolderSkemaDiharapkan(merek, tipe), BerkasSkemaBaku);
            return File.Exists(baku) ? baku : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Cari skema papan; null bila tidak ada. Dengan <paramref name="scaffold"/> folder yang
    /// diharapkan dibuat lebih dulu supaya pengguna tinggal menyalin berkasnya.
    /// </summary>
    public static Task<string> CariSkemaAsync(string merek, string tipe, bool scaffold) => Task.Run(() =>
    {
        // Runs on a thread-pool thread; BerkasSkema and FolderSkemaDiharapkan take the lock
        // themselves.
        string ada = BerkasSkema(merek, tipe);
        if (ada.Length > 0) return ada;
        // Creation errors are ignored, and the result is null either way, so a freshly created
        // folder still reports no schematic.
        if (scaffold)
            try { Directory.CreateDirectory(FolderSkemaDiharapkan(merek, tipe)); } catch { }
        return (string)null;
    });
}
