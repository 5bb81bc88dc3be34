/*
 * Builds and queries an in-memory index that maps each board key to its chipset: brand, short and
 * full display names, and one or more vendor/family pairs. Susun reads the JSON list once per
 * catalog object and parses each board's brand with Urai and its helpers. It then runs two
 * whole-index passes: small vendors are merged into one group, and short names shared across
 * families are replaced with full names. The public tree functions (Vendor, Keluarga, Chipset,
 * Jumlah, Cocok) look up each board through Untuk and count or filter it. All shared state sits
 * behind one lock, and any board without an entry resolves to a single shared "unknown" record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valrorio.Lite.App.Analysis;

// Indeks tipe chipset (SoC) per kode papan. Teks daftar (VALRORIO-SOC-LIST.json) disusun
// sekali per katalog, lalu tiap analisis cukup baca dari RAM.
// Mengisi pohon vendor SoC → keluarga → seri.
//
// Daftarnya opsional: tanpa daftar atau tanpa entri, papan jatuh ke "(tidak diketahui)".
public static class IndeksSoc
{
    public const  string Daftar       = "VALRORIO-SOC-LIST.json";
    public const  string TanpaSoc     = "(tidak diketahui)";
    public const  string SeriLain     = "(seri lain)";
    public const  string VendorLain   = "(vendor lain)";
    public const  int    MinPapan     = 5;  // vendor dengan papan lebih sedikit → "(vendor lain)"

    /// <summary>
    /// One vendor/family pair. A Ciri holds one per distinct pair found in its brand, so a combined
    /// brand can count under two families.
    /// </summary>
    public sealed class Bagian
    {
        public string Vendor;
        public string Keluarga;
    }

    public sealed class Ciri
    {
        public string  Nama;    // merek mentah dari daftar
        public string  Pendek;  // merek tampilan ringkas, tanpa nama keluarga
        public string  Lengkap; // merek tampilan lengkap
        public Bagian[] Isi;    // minimal satu entri; umumnya satu, dua bila gabungan "P90 / G90T"
    }

    /// <summary>
    /// One tree row, holding a display name and how many boards fall under it.
    /// </summary>
    public sealed class Hitung
    {
        public string Nama;
        public int    Jumlah;
        public override string ToString () { return Nama + "   (" + Jumlah.ToString() + ")"; }
    }

    /// <summary>
    /// Shared sentinel for every board with no usable entry. Code tests for it with
    /// ReferenceEquals, and both index passes skip it so this single static instance is never
    /// rewritten.
    /// </summary>
    private static readonly Ciri TakDikenal = new Ciri
    {
        Nama    = TanpaSoc,
        Pendek  = TanpaSoc,
        Lengkap = TanpaSoc,
        Isi     = new Bagian[] { new Bagian { Vendor = TanpaSoc, Keluarga = TanpaSoc } }
    };

    /// <summary>
    /// Guards katalogTerakhir, indeks and jumlahBerchipset. Each property, Lupakan, Untuk and Susun
    /// takes it, so a lookup never sees a half-built index.
    /// </summary>
    private static readonly object gembok = new object();
    private static object katalogTerakhir;  // katalog terakhir yang disusun; ganti → susun ulang
    private static Dictionary<string, Ciri> indeks;
    /// <summary>
    /// Number of distinct keys whose Ciri is not the sentinel. Siap is true only when at least one
    /// board got a chipset.
    /// </summary>
    private static int jumlahBerchipset;

    // Kata nama vendor yang dibuang dari merek tampilan.
    private static readonly string[] KataVendor =
    {
        "qualcomm", "mediatek", "samsung", "apple", "hisilicon", "unisoc", "google", "intel",
        "broadcom", "nvidia", "marvell", "spreadtrum", "xiaomi", "jlq", "renesas"
    };

    // Kode paten chipset, mis. "SDM660", "MT6765".
    private static readonly Regex PolaKode = new Regex("^[A-Za-z]{2,4}[0-9]{3,5}[A-Za-z0-9\\-/\\.]*$", RegexOptions.Compiled);

    private static readonly string[] DaftarVendor =
    {
        "Qualcomm", "MediaTek", "Samsung", "Apple", "HiSilicon", "Unisoc", "Google", "Intel", "Broadcom", "Nvidia"
    };

    public static bool Siap { get { lock (gembok) { return jumlahBerchipset > 0; } } }
    public static int  Berchipset { get { lock (gembok) { return jumlahBerchipset; } } }
    public static int  Cacah { get { lock (gembok) { return indeks == null ? 0 : indeks.Count; } } }

    /// <summary>
    /// Clearing katalogTerakhir and indeks makes the next Susun rebuild even when it is given the
    /// same catalog object.
    /// </summary>
    public static void Lupakan ()
    {
        lock (gembok) { katalogTerakhir = null; indeks = null; jumlahBerchipset = 0; }
    }

    public static Ciri Untuk (string kunci)
    {
        lock (gembok)
        {
            Ciri c;
            // Never returns null: a missing index, a null key or an absent key all give the
            // sentinel.
            return (indeks != null && kunci != null && indeks.TryGetValue(kunci, out c)) ? c : TakDikenal;
        }
    }

    // Susun indeks sekali per katalog; katalog yang sama dilewati.
    public static void Susun (object katalog, string json, IList<string> kunci)
    {
        lock (gembok)
        {
            // Catalogs are compared by reference, so only the same object skips the rebuild. An
            // equal but different catalog rebuilds everything.
            if (indeks != null && katalogTerakhir == katalog) return;
            katalogTerakhir = katalog;
            indeks = new Dictionary<string, Ciri>(StringComparer.OrdinalIgnoreCase);
            jumlahBerchipset = 0;
            // An empty key list still leaves an empty, non-null index and records the catalog, so
            // repeat calls with that catalog return at the check above.
            if (kunci == null || kunci.Count == 0) return;

            var baris = BacaDaftar(json);  // dict: kunci normal → [merek, Vendor]
            for (int i = 0; i < kunci.Count; i++)
            {
                string k = kunci[i];
                // Keys compare case-insensitively, so "A/x" and "a/X" count as one board and the
                // first spelling wins.
                if (string.IsNullOrEmpty(k) || indeks.ContainsKey(k)) continue;
                Ciri c = CiriDari(k, baris);
                indeks[k] = c;
                if (!ReferenceEquals(c, TakDikenal)) jumlahBerchipset++;
            }
            // Both passes need the complete index. Vendor counts and short-name collisions are
            // only known after every board is parsed.
            GabungVendorKecil();
            PerbaikiPendek();  // merek pendek yang tabrakan antar keluarga → pakai yang lengkap
        }
    }

    private static Ciri CiriDari (string kunci, Dictionary<string, string[]> baris)
    {
        string[] h = null;
        if (baris != null) baris.TryGetValue(kunci, out h);
        // h[0] is the "soc" text and h[1] the "vendor" text. An empty soc makes Urai return the
        // sentinel.
        if (h != null) return Urai(h[0], h[1]);
        return TakDikenal;
    }

    private static Dictionary<string, string[]> BacaDaftar (string json)  // kunci → [merek, Vendor]
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Any parse failure returns null, which CiriDari treats the same as having no list. A root
        // that is not an object carrying a "devices" array also returns null.
        try
        {
            var bari = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            using (var doc = JsonDocument.Parse(json))
            {
                JsonElement akar = doc.RootElement;
                JsonElement pap;
                if (!akar.TryGetProperty("devices", out pap) || pap.ValueKind != JsonValueKind.Array) return null;
                foreach (JsonElement rec in pap.EnumerateArray())
                {
                    string kunci = Teks(rec, "path");
                    if (kunci.Length == 0) continue;
                    // Paths are stored with forward slashes. A later record with the same path, in
                    // any letter case, overwrites the earlier one.
                    bari[kunci.Replace('\\', '/')] = new string[] { Teks(rec, "soc"), Teks(rec, "vendor") };
                }
            }
            return bari;
        }
        catch { return null; }
    }

    private static string Teks (JsonElement rec, string nama)
    {
        JsonElement g;
        // A missing or non-string field reads as "", so a record without "path" is skipped and one
        // without "vendor" falls back to guessing.
        if (!rec.TryGetProperty(nama, out g) || g.ValueKind != JsonValueKind.String) return "";
        string h = g.GetString();
        return h == null ? "" : h.Trim();
    }

    // Vendor dengan terlalu sedikit papan jatuh ke "(vendor lain)", asal ada sedikitnya dua
    // vendor kecil dan dua vendor besar.
    private static void GabungVendorKecil ()
    {
        // Counts boards per vendor. SudahMuncul stops a board whose brand lists the same vendor
        // twice from being counted twice.
        var hit = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in indeks)
        {
            Ciri c = kvp.Value;
            for (int i = 0; i < c.Isi.Length; i++)
                if (!SudahMuncul(c, i, true, null))
                {
                    string v = c.Isi[i].Vendor;
                    int n;
                    hit[v] = hit.TryGetValue(v, out n) ? n + 1 : 1;
                }
        }

        var asing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int besar = 0;
        foreach (var kvp in hit)
        {
            if (string.Equals(kvp.Key, TanpaSoc, StringComparison.OrdinalIgnoreCase)) continue;
            if (kvp.Value < MinPapan) asing.Add(kvp.Key);
            else besar++;
        }
        // Example: Qualcomm 40, MediaTek 30, Nvidia 2, Intel 1 gives two small and two large
        // vendors, so Nvidia and Intel are renamed. With only one small vendor, nothing changes.
        if (asing.Count < 2 || besar < 2) return;

        foreach (var kvp in indeks)
        {
            Ciri c = kvp.Value;
            if (ReferenceEquals(c, TakDikenal)) continue;
            bool berubah = false;
            for (int i = 0; i < c.Isi.Length; i++)
                if (asing.Contains(c.Isi[i].Vendor))
                {
                    // The merged name goes through Bahasa.Translate, so the stored vendor is the
                    // translated text, not the VendorLain constant.
                    c.Isi[i].Vendor = Bahasa.Translate(VendorLain);
                    berubah = true;
                }
            // Two parts whose vendors both became the merged name may now be identical pairs.
            // BuangGanda keeps the first of each.
            if (berubah) c.Isi = BuangGanda(c.Isi);  // penggabungan vendor bisa menyisakan duplikat
        }
    }

    // Merek Pendek yang sama di keluarga berbeda diganti merek Lengkap, supaya pilihan
    // keluarga tak nyasar ke keluarga keliru.
    private static void PerbaikiPendek ()
    {
        // Maps each short name to the first family it was seen with. Any other family seen later
        // marks that short name as colliding.
        var keluarga = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tabrakan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in indeks)
        {
            Ciri c = kvp.Value;
            for (int i = 0; i < c.Isi.Length; i++)
            {
                string ada;
                if (!keluarga.TryGetValue(c.Pendek, out ada)) { keluarga[c.Pendek] = c.Isi[i].Keluarga; continue; }
                if (!string.Equals(ada, c.Isi[i].Keluarga, StringComparison.OrdinalIgnoreCase)) tabrakan.Add(c.Pendek);
            }
        }
        if (tabrakan.Count == 0) return;
        foreach (var kvp in indeks)
        {
            Ciri c = kvp.Value;
            if (ReferenceEquals(c, TakDikenal) || !tabrakan.Contains(c.Pendek)) continue;
            // Only colliding short names change. Chipset and Cocok match on Pendek, so a shared
            // short name would otherwise pull boards from the wrong family.
            c.Pendek = c.Lengkap;
        }
    }

    // Gabung bagian merek jadi teks tampilan; ringkas = nama keluarga dibuang dari tiap bagian.
    private static string Gabung (string[] bagian, bool ringkas)
    {
        var s = new StringBuilder();
        for (int i = 0; i < bagian.Length; i++)
        {
            string t = bagian[i].Trim();
            if (t.Length == 0) continue;
            if (s.Length > 0) s.Append(" / ");
            // In short mode each part drops the first word of its own family; in full mode only
            // vendor words are dropped.
            s.Append(Rapikan(t, ringkas ? KeluargaDari(t) : ""));
        }
        return s.ToString();
    }

    // Satu merek untuk tampilan: nama vendor dibuang, kata pertama keluarga dibuang, kode paten
    // (dalam kurung atau berbentuk kode) ditulis di belakang dalam kurung.
    private static string Rapikan (string merek, string keluarga)
    {
        string kode = "";
        string sisa = merek;
        // Only the first "(...)" pair is taken as the code. Its text is removed from the rest and
        // shown again at the end.
        int buka = sisa.IndexOf('(');
        int tutup = buka < 0 ? -1 : sisa.IndexOf(')', buka);
        if (tutup > buka)
        {
            kode = sisa.Substring(buka + 1, tutup - buka - 1).Trim();
            sisa = sisa.Substring(0, buka) + " " + sisa.Substring(tutup + 1);
        }
        // Example: for "Qualcomm Snapdragon 660 (SDM660)" with a family beginning "Snapdragon",
        // the code is SDM660. The remaining words drop "Qualcomm" as a vendor and "Snapdragon" as
        // the family word, leaving "660 (SDM660)".
        string awal = keluarga.Length == 0 ? "" : KataPertama(keluarga, 0);
        string[] kata = sisa.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var s = new StringBuilder();
        for (int i = 0; i < kata.Length; i++)
        {
            string w = kata[i].TrimEnd(',');
            if (w.Length == 0 || NamaVendor(w)) continue;
            if (awal.Length > 0 && string.Equals(w, awal, StringComparison.OrdinalIgnoreCase)) continue;
            // Without a parenthesised code, the first word shaped like a code, e.g. "MT6765",
            // becomes the code and is moved to the end.
            if (kode.Length == 0 && PolaKode.IsMatch(w))
            {
                kode = w;
                continue;
            }
            if (s.Length > 0) s.Append(' ');
            s.Append(w);
        }
        if (s.Length > 0) return kode.Length > 0 ? s.ToString() + " (" + kode + ")" : s.ToString();
        // When every word was dropped, the code alone is shown. With no code either, the raw brand
        // is returned unchanged, so the display name is never empty.
        return kode.Length > 0 ? kode : merek;
    }

    private static bool NamaVendor (string kata)
    {
        for (int i = 0; i < KataVendor.Length; i++)
            if (string.Equals(kata, KataVendor[i], StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Buang pasangan vendor/keluarga yang ganda.
    private static Bagian[] BuangGanda (Bagian[] isi)
    {
        var akhir = new List<Bagian>();
        for (int i = 0; i < isi.Length; i++) TambahBagian(akhir, isi[i].Vendor, isi[i].Keluarga);
        return akhir.ToArray();
    }

    // ===== API konsumen (pohon kiri) =====

    // Vendor papan-papan ini beserta jumlah papannya.
    public static List<Hitung> Vendor (IList<string> papan)
    {
        // Each board adds one to each distinct vendor in its brand, so a two-vendor board counts
        // under both rows.
        var hasil = new List<Hitung>();
        if (papan == null) return hasil;
        for (int i = 0; i < papan.Count; i++)
        {
            Ciri c = Untuk(papan[i]);
            for (int j = 0; j < c.Isi.Length; j++)
            {
                if (SudahMuncul(c, j, true, null)) continue;
                Tambah(hasil, c.Isi[j].Vendor);
            }
        }
        return Urutkan(hasil);
    }

    // Keluarga milik vendor ini. null = semua vendor.
    public static List<Hitung> Keluarga (IList<string> papan, string vendor)
    {
        var hasil = new List<Hitung>();
        if (papan == null) return hasil;
        for (int i = 0; i < papan.Count; i++)
        {
            Ciri c = Untuk(papan[i]);
            for (int j = 0; j < c.Isi.Length; j++)
            {
                // With vendor null every part qualifies. Otherwise only parts of that vendor
                // count, and a family repeated within that vendor counts once per board.
                if (!Sama(c.Isi[j].Vendor, vendor) || SudahMuncul(c, j, false, vendor)) continue;
                Tambah(hasil, c.Isi[j].Keluarga);
            }
        }
        return Urutkan(hasil);
    }

    // Seri chipset, disaring oleh vendor dan keluarga yang dipilih. null = bebas.
    public static List<Hitung> Chipset (IList<string> papan, string vendor, string keluarga)
    {
        var hasil = new List<Hitung>();
        if (papan == null) return hasil;
        for (int i = 0; i < papan.Count; i++)
        {
            Ciri c = Untuk(papan[i]);
            // Chipset rows are keyed by the short name, already made unique per family by
            // PerbaikiPendek.
            if (!Lolos(c, vendor, keluarga)) continue;
            Tambah(hasil, c.Pendek);
        }
        return Urutkan(hasil);
    }

    // Jumlah papan yang lolos saringan vendor/keluarga. null = bebas (= seluruh indeks).
    public static int Jumlah (IList<string> papan, string vendor, string keluarga)
    {
        if (papan == null) return 0;
        // With no filter the input count is returned directly, duplicates included, without
        // lookups.
        if (vendor == null && keluarga == null) return papan.Count;
        int n = 0;
        for (int i = 0; i < papan.Count; i++)
            if (Lolos(Untuk(papan[i]), vendor, keluarga)) n++;
        return n;
    }

    // Vendor (atau keluarga, di dalam vendor yang sama) entri ke-posisi sudah muncul di entri
    // sebelumnya? Supaya satu papan tak dihitung dua kali di baris yang sama.
    private static bool SudahMuncul (Ciri ciri, int posisi, bool pakaiVendor, string vendor)
    {
        // Only entries before the given position are checked, so the first occurrence counts and
        // later repeats report true.
        string sekarang = pakaiVendor ? ciri.Isi[posisi].Vendor : ciri.Isi[posisi].Keluarga;
        for (int j = 0; j < posisi; j++)
        {
            if (!pakaiVendor && !Sama(ciri.Isi[j].Vendor, vendor)) continue;
            string lain = pakaiVendor ? ciri.Isi[j].Vendor : ciri.Isi[j].Keluarga;
            if (string.Equals(sekarang, lain, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static void Tambah (List<Hitung> daftar, string nama)
    {
        // Linear, case-insensitive search: the first spelling of a name becomes the row's display
        // text.
        for (int i = 0; i < daftar.Count; i++)
            if (string.Equals(daftar[i].Nama, nama, StringComparison.OrdinalIgnoreCase))
            {
                daftar[i].Jumlah++;
                return;
            }
        daftar.Add(new Hitung { Nama = nama, Jumlah = 1 });
    }

    // Papan p masuk kumpulan (vendor, keluarga, chipset)? null = bebas.
    public static bool Cocok (string p, string vendor, string keluarga, string chipset)
    {
        if (vendor == null && keluarga == null && chipset == null) return true;
        Ciri c = Untuk(p);
        // The chipset filter matches the board's short name, the same text Chipset shows in its
        // rows.
        return Lolos(c, vendor, keluarga) && Sama(c.Pendek, chipset);
    }

    private static bool Lolos (Ciri ciri, string vendor, string keluarga)
    {
        for (int i = 0; i < ciri.Isi.Length; i++)
            if (Sama(ciri.Isi[i].Vendor, vendor) && Sama(ciri.Isi[i].Keluarga, keluarga)) return true;
        return false;
    }

    private static bool Sama (string nilai, string saring) { return saring == null || string.Equals(nilai, saring, StringComparison.OrdinalIgnoreCase); }

    private static List<Hitung> Urutkan (List<Hitung> daftar)
    {
        daftar.Sort(delegate (Hitung x, Hitung y)
        {
            // Kelompok kurung ("(tidak diketahui)", "(seri lain)") selalu di dasar, bukan A–Z.
            bool ak = x.Nama.Length > 0 && x.Nama[0] == '(';
            // Names beginning with "(" sort after all others. Within each group the natural
            // compare below decides the order.
            bool bk = y.Nama.Length > 0 && y.Nama[0] == '(';
            if (ak != bk) return ak ? 1 : -1;
            return Bandingkan(x.Nama, y.Nama);
        });
        return daftar;
    }

    // Urut alami: "JLQ10S" sebelum "JLQ4121" (10 < 4121). Deretan digit dibandingkan sebagai
    // angka bulat, huruf tak peka besar-kecil.
    private static int Bandingkan (string a, string b)
    {
        // Trace "JLQ10S" vs "JLQ4121": J, L and Q match, then the digit runs 10 and 4121 are read
        // as numbers and 10 < 4121 gives -1.
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                long x = 0, y = 0;
                while (i < a.Length && char.IsDigit(a[i])) x = x * 10 + (a[i++] - '0');
                while (j < b.Length && char.IsDigit(b[j])) y = y * 10 + (b[j++] - '0');
                if (x != y) return x < y ? -1 : 1;
                continue;
            }
            char x2 = char.ToUpperInvariant(a[i]), y2 = char.ToUpperInvariant(b[j]);
            if (x2 != y2) return x2 < y2 ? -1 : 1;
            i++;
            j++;
        }
        // When one string is exhausted, the one with fewer characters left sorts first.
        return (a.Length - i).CompareTo(b.Length - j);
    }

    // Urai merek mentah jadi Ciri. Merek gabungan "A / B" jadi beberapa Bagian; vendor dari
    // daftar hanya dipakai untuk merek tunggal, selain itu ditebak dari bentuk namanya.
    private static Ciri Urai (string merek, string vendor)
    {
        if (merek == null) merek = "";
        // A null or empty brand means the path is listed without a chipset, which is treated the
        // same as no entry.
        if (merek.Length == 0) return TakDikenal;  // path ada tapi tanpa merek = tanpa SoC
        // Only " / " with spaces splits a brand. "Unisoc/Spreadtrum" stays one part here and is
        // split later as a vendor name.
        string[] bagian = BuangKurungSiku(merek).Split(new[] { " / " }, StringSplitOptions.None);
        bool tunggal = bagian.Length == 1;
        var isi = new List<Bagian>();
        for (int i = 0; i < bagian.Length; i++)
        {
            string t = bagian[i].Trim();
            if (t.Length == 0) continue;
            // The listed vendor applies to a single-part brand only. Each part of a combined brand
            // has its vendor guessed from its own text.
            string[] v = VendorDari(tunggal ? vendor : "", t);
            string k = KeluargaDari(t);
            for (int j = 0; j < v.Length; j++) TambahBagian(isi, v[j], k);
        }
        // Reached when every part was blank, e.g. a brand that was only a bracket note.
        if (isi.Count == 0) return TakDikenal;
        return new Ciri
        {
            Nama    = merek,
            Pendek  = Gabung(bagian, true),
            Lengkap = Gabung(bagian, false),
            Isi     = isi.ToArray()
        };
    }

    // Catatan dalam kurung siku ("[GPU: Mali-...]") dibuang.
    private static string BuangKurungSiku (string merek)
    {
        // Tracks nesting depth, so "[a [b] c]" is removed whole. A stray "]" outside brackets is
        // dropped without changing the depth.
        if (merek.IndexOf('[') < 0) return merek;
        var s = new StringBuilder(merek.Length);
        int k = 0;
        for (int i = 0; i < merek.Length; i++)
        {
            char c = merek[i];
            if (c == '[') { k++; continue; }
            if (c == ']') { if (k > 0) k--; continue; }
            if (k == 0) s.Append(c);
        }
        return s.ToString();
    }

    private static void TambahBagian (List<Bagian> isi, string vendor, string keluarga)
    {
        for (int i = 0; i < isi.Count; i++)
            if (string.Equals(isi[i].Vendor, vendor, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(isi[i].Keluarga, keluarga, StringComparison.OrdinalIgnoreCase)) return;
        isi.Add(new Bagian { Vendor = vendor, Keluarga = keluarga });
    }

    // Vendor satu merek tunggal: dari daftar bila ada, selain itu ditebak dari nama mereknya.
    private static string[] VendorDari (string vendor, string merek)
    {
        string nama = (vendor == null ? "" : vendor).Trim();
        if (nama.Length == 0) nama = TebakVendor(merek);  // vendor tebakan = bentuk penamaan merek-nya
        if (nama.Length == 0) return new[] { TanpaSoc };
        // Example: "Unisoc/Spreadtrum" splits into Unisoc and Spreadtrum. VendorKanonis turns
        // Spreadtrum into Unisoc, and the duplicate is dropped, leaving one vendor.
        string[] potong = nama.Split('/');  // gabungan tanpa spasi, mis. "Unisoc/Spreadtrum"
        var akhir = new List<string>();
        for (int i = 0; i < potong.Length; i++)
        {
            string v = potong[i].Trim();
            if (v.Length == 0) continue;
            string d = VendorKanonis(v);
            if (!akhir.Contains(d)) akhir.Add(d);
        }
        return akhir.Count == 0 ? new[] { TanpaSoc } : akhir.ToArray();
    }

    // Ejaan longgar → nama vendor kanonis.
    private static string VendorKanonis (string vendor)
    {
        for (int i = 0; i < DaftarVendor.Length; i++)
            if (string.Equals(vendor, DaftarVendor[i], StringComparison.OrdinalIgnoreCase)) return DaftarVendor[i];
        if (Memuat(vendor, "spreadtrum")) return "Unisoc";
        if (Memuat(vendor, "exynos")) return "Samsung";
        if (Memuat(vendor, "kirin")) return "HiSilicon";
        return vendor;
    }

    // Tebakan vendor bila daftar tak menyebutnya: dari bentuk penamaan merek-nya.
    private static string TebakVendor (string merek)
    {
        // Rules are tried in order and the first match wins. Failing all of them, the brand's
        // first word becomes the vendor name.
        if (Memuat(merek, "snapdragon") || Memuat(merek, "qualcomm")) return "Qualcomm";
        if (Memuat(merek, "mediatek") || Memuat(merek, "helio") || Memuat(merek, "dimensity")) return "MediaTek";
        if (Memuat(merek, "exynos")) return "Samsung";
        if (Memuat(merek, "kirin")) return "HiSilicon";
        if (Memuat(merek, "apple")) return "Apple";
        if (Memuat(merek, "unisoc") || Memuat(merek, "spreadtrum")) return "Unisoc";
        if (Memuat(merek, "tensor")) return "Google";
        return KataPertama(merek, 0);  // selain itu kata pertama merek-nya
    }

    // Seri chipset. Yang tak dikenal jatuh ke (seri lain).
    private static string KeluargaDari (string merek)
    {
        if (merek.Length == 0) return TanpaSoc;
        int p = Posisi(merek, "snapdragon");
        // Each offset is the length of the matched word, so the family number is read from the
        // text that follows it.
        if (p >= 0) return KeluargaSnapdragon(merek, p + 10);
        p = Posisi(merek, "helio");
        if (p >= 0) return KeluargaHelio(merek, p + 5);
        p = Posisi(merek, "dimensity");
        if (p >= 0) return KeluargaBernomor("Dimensity", merek, p + 9);
        p = Posisi(merek, "exynos");
        if (p >= 0) return KeluargaBernomor("Exynos", merek, p + 6);
        p = Posisi(merek, "kirin");
        if (p >= 0) return KeluargaBernomor("Kirin", merek, p + 5);
        if (Memuat(merek, "tensor")) return "Tensor";
        if (Memuat(merek, "apple")) return "Apple A";
        if (Memuat(merek, "tiger") || Memuat(merek, "unisoc") || Memuat(merek, "spreadtrum")) return "Unisoc";
        // A bare MediaTek part number such as "MT6765" has no series name and gets its own family.
        if (Memuat(merek, "mt6") || Memuat(merek, "mt8")) return Bahasa.Translate("MediaTek MT (tanpa nama seri)");
        return Bahasa.Translate(SeriLain);
    }

    private static string KeluargaSnapdragon (string merek, int mulai)
    {
        string kata = KataPertama(merek, mulai);
        if (kata.Length == 0) return "Snapdragon " + Bahasa.Translate(SeriLain);
        // Example: "660" gives 6, rendered via "{0} {1}00-an"; "8 Gen 2" gives 8, the Gen family;
        // "S4" has letter prefix S, the old S series.
        int angka = AngkaAwal(kata);
        if (angka >= 100 && angka <= 999) return string.Format(Bahasa.Translate("{0} {1}00-an"), "Snapdragon", angka / 100);
        if (angka >= 1 && angka <= 99) return "Snapdragon Gen (8/7/6/4 Gen, Elite)";
        string awalan = HurufAwal(kata);
        if (awalan == "S") return Bahasa.Translate("Snapdragon S (seri lama)");
        if (awalan.Length > 0) return "Snapdragon " + awalan;
        // A short, all-letter word becomes its own family; anything else falls to "other series".
        return kata.Length <= 6 && SemuaHuruf(kata) ? "Snapdragon " + kata : "Snapdragon " + Bahasa.Translate(SeriLain);
    }

    private static string KeluargaBernomor (string nama, string merek, int mulai)  // nama sudah kanonis
    {
        string kata = KataPertama(merek, mulai);
        int angka = AngkaAwal(kata);
        // Example: "Kirin 980" gives 9 via the hundreds format and "Exynos 9611" gives 9 via the
        // thousands format. "Exynos W920" has prefix W and gets the watch family.
        if (angka >= 100 && angka <= 999) return string.Format(Bahasa.Translate("{0} {1}00-an"), nama, angka / 100);
        if (angka >= 1000 && angka <= 9999) return string.Format(Bahasa.Translate("{0} {1}000-an"), nama, angka / 1000);
        string awalan = HurufAwal(kata);
        if (awalan.Length == 0) return nama;
        if (awalan == "W" && nama == "Exynos") return Bahasa.Translate("Exynos W (jam tangan)");
        return nama + " " + awalan;
    }

    private static string KeluargaHelio (string merek, int mulai)
    {
        string kata = KataPertama(merek, mulai);
        if (kata.Length == 0) return "Helio " + Bahasa.Translate(SeriLain);
        char huruf = char.ToUpperInvariant(kata[0]);
        // The family is "Helio" plus the first letter, e.g. "Helio G90T" gives "Helio G". A word
        // starting with a digit goes to "other series".
        if (huruf < 'A' || huruf > 'Z') return "Helio " + Bahasa.Translate(SeriLain);
        return "Helio " + huruf;
    }

    private static string KataPertama (string teks, int mulai)
    {
        // Skips spaces and tabs from mulai, then returns the word up to the next space or tab. If
        // nothing follows, it returns "".
        int i = mulai;
        while (i < teks.Length && (teks[i] == ' ' || teks[i] == '\t')) i++;
        int j = i;
        while (j < teks.Length && teks[j] != ' ' && teks[j] != '\t') j++;
        return j > i ? teks.Substring(i, j - i) : "";
    }

    private static int AngkaAwal (string kata)
    {
        int n = 0;
        while (n < kata.Length && kata[n] >= '0' && kata[n] <= '9') n++;
        if (n == 0) return -1;
        int v;
        // Returns -1 when there are no leading digits or the digit run does not fit in an int.
        return int.TryParse(kata.Substring(0, n), out v) ? v : -1;
    }

    private static string HurufAwal (string kata)
    {
        int n = 0;
        while (n < kata.Length && char.IsLetter(kata[n])) n++;
        // Returns the letters only when a digit follows them: "W920" gives "W", but "Gen" or "990"
        // gives "".
        if (n == 0 || n >= kata.Length || !char.IsDigit(kata[n])) return "";
        return kata.Substring(0, n).ToUpperInvariant();
    }

    private static bool SemuaHuruf (string kata)
    {
        for (int i = 0; i < kata.Length; i++) if (!char.IsLetter(kata[i])) return false;
        // An empty word is not treated as all letters.
        return kata.Length > 0;
    }

    private static bool Memuat (string teks, string cari) { return Posisi(teks, cari) >= 0; }
    private static int Posisi (string teks, string cari) { return teks.IndexOf(cari, StringComparison.OrdinalIgnoreCase); }
}
