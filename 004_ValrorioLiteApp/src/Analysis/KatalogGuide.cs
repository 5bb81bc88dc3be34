/*
 * Builds two lookup catalogs from outside data and serves them to callers. The guide catalog
 * parses a JSON index from the current guide package into a sorted brand list, a sorted type list
 * per brand and a map from brand and type to a key, and it rebuilds all three whenever the package
 * object changes. The condition catalog finds a CSV file in or above the board catalog locations
 * and parses it once per process into per-board condition records. When that file is missing or
 * fails, it records a reason instead of throwing. Both catalogs keep their shared static state
 * behind a private lock and load on demand when looked up, and KondisiPapan holds one parsed row
 * and turns its percentages into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.App.Konten;
using System.Text.Json;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Katalog lampiran "panduan": merek -> tipe -> kunci lampiran, dibaca dari indeks
/// di dalam paket panduan yang diberikan <see cref="SumberKonten"/>. Daftar dimuat
/// ulang bila paket berganti.
/// </summary>
public static class KatalogGuide
{
    // Indeks panduan di dalam paket.
    private const string LetakIndeks = "GuideFiles/_index/index.json";

    // Dimuat secara malas: daftar dibaca dari paket saat pertama dipakai dan
    // dimuat ulang otomatis bila paket panduan berganti (mis. setelah diinstal).
    private static readonly object _gembok = new object();
    /// <summary>
    /// Replaced rather than cleared on reload, and Merek hands out copies, so callers never hold
    /// the cached list.
    /// </summary>
    private static List<string> _daftarMerek = new List<string>();
    /// <summary>
    /// Keyed by the brand text as written in the index, ignoring case; each value is that brand's
    /// type list, already sorted.
    /// </summary>
    private static readonly Dictionary<string, List<string>> _tipePerMerek =
        new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by normalized brand and type joined with '|', so "Brand X" with "Type 5-A" gives
    /// "BRANDX|TYPE5A"; a repeated pair keeps the last key read.
    /// </summary>
    private static readonly Dictionary<string, string> _kunciPanduan =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private static PaketPapan _paketTerakhir;  // paket terakhir yang dibaca

    /// <summary>Muat ulang bila paket panduan berganti sejak pembacaan terakhir.</summary>
    private static void MuatBilaBerganti()
    {
        // Read outside the lock; the reference comparison below decides whether to rebuild.
        PaketPapan paket = SumberKonten.PaketGuide;
        lock (_gembok)
        {
            // Object identity decides, not content: a different package object rebuilds even when
            // its index is unchanged.
            if (object.ReferenceEquals(paket, _paketTerakhir)) return;   // paket sama, pakai cache
            _paketTerakhir = paket;
            // State is reset before reading, so a package with no index or with invalid JSON
            // leaves an empty catalog that is not retried until the package object changes.
            _daftarMerek = new List<string>();
            _tipePerMerek.Clear();
            _kunciPanduan.Clear();
            byte[] data = paket == null ? null : paket.Ambil(LetakIndeks);
            if (data == null) return;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(data))
                {
                    // Without a "guide" array the catalog stays empty.
                    if (!doc.RootElement.TryGetProperty("guide", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                        return;
                    // SortedDictionary menjaga merek terurut abjad; tipe diurutkan per merek.
                    var acuan = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonElement el in list.EnumerateArray())
                    {
                        string merek = BacaTeks(el, "merek");
                        string tipe = BacaTeks(el, "tipe");
                        string kunci = BacaTeks(el, "kunci");
                        // Entries missing a brand or a type are skipped, but an entry missing only
                        // its key is still registered, with an empty key.
                        if (merek.Length == 0 || tipe.Length == 0) continue;
                        // Brands differing only in case share one entry, and the first spelling
                        // seen becomes the listed name.
                        if (!acuan.TryGetValue(merek, out List<string> daftarTipe))
                        {
                            daftarTipe = new List<string>();
                            acuan[merek] = daftarTipe;
                        }
                        // Duplicate types are not removed from the list.
                        daftarTipe.Add(tipe);
                        _kunciPanduan[Normalisasi(merek) + "|" + Normalisasi(tipe)] = kunci;
                    }
                    // Brand order comes from the SortedDictionary; each type list is sorted before
                    // it is published.
                    foreach (KeyValuePair<string, List<string>> pasangan in acuan)
                    {
                        pasangan.Value.Sort(StringComparer.OrdinalIgnoreCase);
                        _daftarMerek.Add(pasangan.Key);
                        _tipePerMerek[pasangan.Key] = pasangan.Value;
                    }
                }
            }
            catch (JsonException) { }
        }
    }

    public static List<string> Merek()
    {
        MuatBilaBerganti();
        lock (_gembok) return new List<string>(_daftarMerek);
    }

    public static List<string> Tipe(string merek)
    {
        MuatBilaBerganti();
        // The brand is matched case-insensitively on its raw text, unlike Ada and Kunci, which use
        // normalized keys; an unknown or null brand gives an empty list.
        lock (_gembok) return _tipePerMerek.TryGetValue(merek ?? "", out List<string> tipe) ? new List<string>(tipe) : new List<string>();
    }

    public static bool Ada(string merek, string tipe)
    {
        MuatBilaBerganti();
        // Normalizing both sides makes "brand x" and "Brand-X" match the same entry.
        lock (_gembok) return _kunciPanduan.ContainsKey(Normalisasi(merek) + "|" + Normalisasi(tipe));
    }

    public static string Kunci(string merek, string tipe)
    {
        MuatBilaBerganti();
        // An unknown pair gives an empty string rather than null.
        lock (_gembok) return _kunciPanduan.TryGetValue(Normalisasi(merek) + "|" + Normalisasi(tipe), out string k) ? k : "";
    }

    private static string BacaTeks(JsonElement v, string nama)
    {
        // Anything other than a string property on an object reads as empty, so numbers or nulls
        // in the index count as missing.
        return v.ValueKind == JsonValueKind.Object && v.TryGetProperty(nama, out JsonElement x) && x.ValueKind == JsonValueKind.String
            ? (x.GetString() ?? "") : "";
    }

    private static string Normalisasi(string nilai)
    {
        if (string.IsNullOrEmpty(nilai)) return "";
        var sb = new System.Text.StringBuilder(nilai.Length);
        // Keeps only letters and digits, upper-cased invariantly, so "Type 5-A" becomes "TYPE5A".
        foreach (char huruf in nilai)
            if (char.IsLetterOrDigit(huruf)) sb.Append(char.ToUpperInvariant(huruf));
        return sb.ToString();
    }
}

/// <summary>
/// One row of the condition CSV: three recorded values and their percentages, filled in by
/// KatalogKondisi.Urai.
/// </summary>
public sealed class KondisiPapan
{
    public string Netname = "";
    public string Komponen = "";
    public string Dioda = "";
    public double NetnamePersen;
    public double KomponenPersen;
    public double DiodaPersen;

    // Di atas ambang ini, sebuah persentase dianggap lengkap.
    public const double AmbangLengkap = 70d;

    // Nilai tampilan: label "LENGKAP" bila persentasenya di atas ambang,
    // selain itu nilai yang dicatat.
    public string NetnameTampil { get { return Tampil(Netname, NetnamePersen); } }
    public string DiodaTampil { get { return Tampil(Dioda, DiodaPersen); } }
    public string KomponenTampil { get { return Tampil(Komponen, KomponenPersen); } }
    /// <summary>
    /// Tampil("Partial", 85) gives "LENGKAP", but Tampil("Partial", 70) keeps "Partial" because the
    /// test is strictly greater than the threshold.
    /// </summary>
    public static string Tampil(string kata, double persen)
    {
        // Nilai yang memuat "ASAL" selalu ditampilkan apa adanya.
        string nilai = (kata ?? "").Trim().ToUpperInvariant();
        // The check uses a trimmed upper-case copy, but the untouched original is returned.
        if (nilai.Contains("ASAL")) return kata;
        return persen > AmbangLengkap ? "LENGKAP" : kata;
    }
}

/// <summary>
/// Kondisi papan dari berkas <c>Daftar_Boardview_Kondisi.csv</c>, dicari di tempat-tempat
/// katalog papan dan di folder induknya. Berkas dimuat sekali per proses; berkas yang
/// tidak ada atau gagal dibaca dicatat di <see cref="Masalah"/>.
/// </summary>
public static class KatalogKondisi
{
    public const string NamaBerkas = "Daftar_Boardview_Kondisi.csv";

    private static readonly object _gembok = new object();
    /// <summary>
    /// Set before the search starts, so a missing or unreadable file is not looked for again until
    /// MuatUlang runs.
    /// </summary>
    private static bool _sudahDimuat;
    private static string _letak = "";
    private static string _masalah = "";
    /// <summary>
    /// Keyed by trimmed brand and type joined with '|', compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, KondisiPapan> _kondisi =
        new Dictionary<string, KondisiPapan>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Berkas yang dibaca (kosong kalau tidak ada atau gagal), dan alasan kalau gagal.
    /// </summary>
    public static string Letak { get { lock (_gembok) { Muat(); return _letak; } } }
    /// <summary>
    /// Each property takes the lock and then calls Muat, which does no locking of its own.
    /// </summary>
    public static string Masalah { get { lock (_gembok) { Muat(); return _masalah; } } }
    public static bool Ada { get { lock (_gembok) { Muat(); return _kondisi.Count > 0; } } }

    /// <summary>Lupakan isi yang dimuat; pemakaian berikutnya mencari berkasnya lagi.</summary>
    public static void MuatUlang()
    {
        // Clearing the loaded flag also discards text installed by PasangDariTeks, so the next
        // access reads from disk again.
        lock (_gembok) { _sudahDimuat = false; _kondisi.Clear(); _letak = ""; _masalah = ""; }
    }

    /// <summary>
    /// Kondisi untuk sebuah papan. Bila merek kosong, merek ditebak dari katalog papan
    /// lewat <see cref="KatalogPapan.MerekUntukTipe"/>.
    /// </summary>
    public static KondisiPapan Untuk(string merek, string tipe)
    {
        // An empty type returns null without loading anything.
        if (string.IsNullOrEmpty(tipe)) return null;
        lock (_gembok)
        {
            Muat();
            KondisiPapan k;
            if (!string.IsNullOrEmpty(merek) && _kondisi.TryGetValue(KunciPapan(merek, tipe), out k)) return k;
            // The catalog guess is used only when no brand was given; a given brand with no match
            // returns null.
            if (string.IsNullOrEmpty(merek))
            {
                string m = KatalogPapan.MerekUntukTipe(tipe);
                if (!string.IsNullOrEmpty(m) && _kondisi.TryGetValue(KunciPapan(m, tipe), out k)) return k;
            }
            return null;
        }
    }

    /// <summary>
    /// Only trims; case is handled by the dictionary comparer, and unlike the guide catalog, spaces
    /// and punctuation inside names still matter.
    /// </summary>
    private static string KunciPapan(string merek, string tipe) { return (merek ?? "").Trim() + "|" + (tipe ?? "").Trim(); }

    /// <summary>Letak berkas yang dicari: di setiap tempat katalog papan dan di folder induknya.</summary>
    public static System.Collections.Generic.IList<string> DaftarTempat()
    {
        var hasil = new System.Collections.Generic.List<string>();
        // Order sets priority: for each catalog location, the file inside it comes before the one
        // in its parent folder.
        foreach (string dir in KatalogPapan.DaftarTempat())
        {
            // A path that Path.Combine rejects is skipped instead of ending the search.
            try { hasil.Add(System.IO.Path.Combine(dir, NamaBerkas)); } catch { }
            try
            {
                string induk = System.IO.Path.GetDirectoryName(dir);
                if (!string.IsNullOrEmpty(induk)) hasil.Add(System.IO.Path.Combine(induk, NamaBerkas));
            }
            catch { }
        }
        return hasil;
    }

    private static void Muat()
    {
        if (_sudahDimuat) return;
        _sudahDimuat = true;
        // The first existing path wins, and a File.Exists error only skips that path.
        System.Collections.Generic.IList<string> tempat = DaftarTempat();
        string ketemu = "";
        for (int i = 0; i < tempat.Count; i++)
        {
            try { if (System.IO.File.Exists(tempat[i])) { ketemu = tempat[i]; break; } }
            catch { }
        }
        if (ketemu.Length == 0)
        {
            _masalah = NamaBerkas + " was not found.";
            return;
        }
        try
        {
            // Urai can report an empty file or missing columns in _masalah without throwing, and
            // then the location is still recorded.
            BacaBerkas(ketemu);
            _letak = ketemu;
        }
        catch (Exception ex)
        {
            _masalah = NamaBerkas + " could not be read: " + ex.Message;
            // A read failure leaves no partial rows behind.
            _kondisi.Clear();
        }
    }

    /// <summary>
    /// Pasang isi berkas kondisi dari teks yang sudah diambil dari tempat lain;
    /// pembacaan cakram berikutnya tidak menimpanya.
    /// </summary>
    public static void PasangDariTeks(string teks, string asal)
    {
        lock (_gembok)
        {
            // Replaces whatever was loaded before, from disk or from earlier text.
            _kondisi.Clear();
            _masalah = "";
            _letak = "";
            _sudahDimuat = true; // jangan timpa dengan pembacaan cakram nanti
            try
            {
                Urai(teks);
                _letak = asal ?? "";
            }
            catch (Exception ex)
            {
                _masalah = NamaBerkas + " from " + (asal ?? "another source") + " could not be read: " + ex.Message;
                _kondisi.Clear();
            }
        }
    }

    private static void BacaBerkas(string letak)
    {
        Urai(System.IO.File.ReadAllText(letak));
    }

    private static void Urai(string isi)
    {
        string teks = isi ?? "";
        // Strips a leading byte order mark so the first header name matches.
        if (teks.Length > 0 && teks[0] == '\uFEFF') teks = teks.Substring(1);
        // CRLF and lone CR both become LF before splitting.
        string[] baris = teks.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Text with no line break counts as empty; a header followed by one newline passes here
        // and is then reported as having no board rows.
        if (baris.Length < 2) { _masalah = NamaBerkas + " is empty."; return; }

        System.Collections.Generic.List<string> kepala = PecahBaris(baris[0]);
        int iMerek = CariKolom(kepala, "Brand"), iTipe = CariKolom(kepala, "Type");
        int iNet = CariKolom(kepala, "Netname"), iNetP = CariKolom(kepala, "Netname %");
        int iKom = CariKolom(kepala, "Nama Komponen"), iKomP = CariKolom(kepala, "Nama Komponen %");
        int iDio = CariKolom(kepala, "Dioda Value"), iDioP = CariKolom(kepala, "Dioda %");
        // Only Brand and Type are required; an absent column has index -1, so Sel returns empty
        // and its percentage becomes 0.
        if (iMerek < 0 || iTipe < 0) { _masalah = NamaBerkas + " has no Brand/Type column."; return; }

        for (int i = 1; i < baris.Length; i++)
        {
            if (baris[i].Length == 0) continue;
            System.Collections.Generic.List<string> k = PecahBaris(baris[i]);
            // Rows too short to reach the Type column are skipped.
            if (k.Count <= iTipe) continue;
            string merek = Sel(k, iMerek), tipe = Sel(k, iTipe);
            if (tipe.Length == 0) continue;
            KondisiPapan kp = new KondisiPapan();
            kp.Netname = Sel(k, iNet);
            kp.Komponen = Sel(k, iKom);
            kp.Dioda = Sel(k, iDio);
            kp.NetnamePersen = Angka(Sel(k, iNetP));
            kp.KomponenPersen = Angka(Sel(k, iKomP));
            kp.DiodaPersen = Angka(Sel(k, iDioP));
            // When brand and type repeat, the first row read stays and later rows are dropped.
            _kondisi[KunciPapan(merek, tipe)] = _kondisi.ContainsKey(KunciPapan(merek, tipe)) ? _kondisi[KunciPapan(merek, tipe)] : kp;
        }
        if (_kondisi.Count == 0) _masalah = NamaBerkas + " contains no board rows.";
    }

    private static int CariKolom(System.Collections.Generic.List<string> kepala, string nama)
    {
        // Header names are trimmed and matched ignoring case, and the first matching column wins.
        for (int i = 0; i < kepala.Count; i++)
            if (string.Equals(kepala[i].Trim(), nama, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static string Sel(System.Collections.Generic.List<string> baris, int indeks)
    {
        // Indexes of -1 or past the row's end read as empty, which covers missing columns and
        // short rows.
        return indeks < 0 || indeks >= baris.Count ? "" : baris[indeks].Trim();
    }

    private static double Angka(string teks)
    {
        if (teks.Length == 0) return 0;
        double nilai;
        // NumberStyles.Float with the invariant culture accepts "85.5" but not "85,5". A trailing
        // "%" fails to parse, and unparseable text counts as 0.
        return double.TryParse(teks, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out nilai) ? nilai : 0;
    }

    /// <summary>
    /// Pecah satu baris CSV menjadi sel; sel berkutip dan <c>""</c> di dalam kutip dikenali.
    /// </summary>
    private static System.Collections.Generic.List<string> PecahBaris(string baris)
    {
        // Splitting a,"b,""c""",d gives a, then b,"c", then d: the comma inside quotes stays, and
        // each doubled quote becomes one.
        System.Collections.Generic.List<string> hasil = new System.Collections.Generic.List<string>();
        if (baris == null) return hasil;
        System.Text.StringBuilder sel = new System.Text.StringBuilder();
        bool dalamKutip = false;
        for (int i = 0; i < baris.Length; i++)
        {
            char c = baris[i];
            if (dalamKutip)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is a literal quote; any other quote closes the
                    // quoted part, and a later quote can reopen it within the same cell.
                    if (i + 1 < baris.Length && baris[i + 1] == '"') { sel.Append('"'); i++; }
                    else dalamKutip = false;
                }
                else sel.Append(c);
            }
            else if (c == '"') dalamKutip = true;
            else if (c == ',') { hasil.Add(sel.ToString()); sel.Length = 0; }
            else sel.Append(c);
        }
        // The last cell is always added, so an empty line yields one empty cell and a trailing
        // comma yields a trailing empty cell.
        hasil.Add(sel.ToString());
        return hasil;
    }
}
