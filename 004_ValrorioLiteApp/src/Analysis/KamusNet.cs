/*
 * Turns one netname into a structured description (Uraian) by combining three sources: concepts
 * from a JSON dictionary supplied by SumberKonten, the PMIC parser's rails and pin rows, and the
 * loaded board's nets and pads. Siap parses the dictionary lazily under a lock, compiles each
 * concept's include and exclude patterns and the simplification rules, and keeps the results in
 * static lists until the package object from SumberKonten changes or Lupakan is called. Cari picks
 * a concept by name first, then by PMIC function and type, then from the general concepts. Urai
 * calls Cari and then fills in value, active state, path, board lines, diode readings and series
 * chains, preferring PMIC data over dictionary knowledge wherever both exist. Every public lookup
 * calls Siap before reading the static lists or isi, so no other path builds that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Valrorio.Lite.App.BoardViewer;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Penerjemah teknis: cara membaca sebuah "netname".
    ///
    /// Pengurai PMIC bekerja dari urutan nama rail, nilai, dan jumlah IC. Lapisan ini
    /// memberi makna teknik pada arti nama sinyal, termasuk nama standar dan
    /// pembantu PCB.
    ///
    /// Seluruh pengetahuan disimpan di kamus-netname.json. Kode ini hanya membaca struktur;
    /// isi teknis tidak dibangun di dalam aplikasi.
    /// </summary>
    public static class KamusNet
    {
        /// <summary>Nama berkas kamus di dalam paket jembatan.</summary>
        public const string NamaBerkas = "kamus-netname.json";

        /// <summary>Folder tempat kamus ditempatkan di dalam paket.</summary>
        public const string Folder = "KamusFiles";

        // ===================================================================
        // Berkas kamus
        // ===================================================================

        private static readonly object Gembok = new object();
        /// <summary>
        /// Set true at the start of each load attempt, so a failed parse is not retried on every
        /// call; it is cleared only by empty source text, a changed package, or Lupakan.
        /// </summary>
        private static bool dimuat;
        /// <summary>
        /// Parsed dictionary; when a load was already attempted, Siap reports success as isi !=
        /// null.
        /// </summary>
        private static Berkas isi;
        /// <summary>
        /// The SumberKonten.PaketKamus object the current cache was built from; it is compared by
        /// reference, not by content.
        /// </summary>
        private static object paket;

        /// <summary>
        /// Concepts with Umum false, searched first by Cari; within each list the first match in
        /// file order wins.
        /// </summary>
        private static readonly List<Konsep> konsepNama = new List<Konsep>();
        /// <summary>
        /// Concepts with Umum true, searched only after the PMIC function mapping has failed.
        /// </summary>
        private static readonly List<Konsep> konsepUmum = new List<Konsep>();
        /// <summary>
        /// Every concept with an Id, in file order, as returned by Semua.
        /// </summary>
        private static readonly List<Konsep> semuaKonsep = new List<Konsep>();
        /// <summary>
        /// Ordinal, case-sensitive lookup by Id; a duplicate Id overwrites the earlier entry here,
        /// while both copies stay in the lists above.
        /// </summary>
        private static readonly Dictionary<string, Konsep> perId =
            new Dictionary<string, Konsep>(StringComparer.Ordinal);

        /// <summary>
        /// Last load problem, reset to empty after a successful load.
        /// </summary>
        private static string masalah = "";
        /// <summary>
        /// Compiled simplification rules in file order; the whole array is swapped at once, and
        /// Sederhanakan takes its own reference before iterating.
        /// </summary>
        private static KeyValuePair<Regex, string>[] aturan = new KeyValuePair<Regex, string>[0];
        /// <summary>
        /// Case-insensitive pattern for tool-generated names such as NET12 or N5, names starting
        /// with $ or UNCONNECTED, designator-plus-pin names such as U1234_5 or R1001, bare numbers,
        /// and hole names; a match only sets Uraian.TanpaNama.
        /// </summary>
        private static readonly Regex polaAnonim = new Regex(
            "^(NET|N)\\d+$|^\\$|^UNCONNECTED|^((U|UCP|J|CN|TP|FL|HDC|PAD)\\d{2,6}|(R|C|L|D|Q|X|Y|T)\\d{3,6})[A-Z]?([_-]?\\d{1,3}|_[A-Z]{1,2}\\d{1,3})?#?$|^\\d+$|^(S|B|NEW)?NET(_?EMPTY|[A-Z])?\\d*$|^BRN\\d+$|^[RT]\\d{1,2}$|^(BOSS|BOTH)HOLE\\d*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Kode tegangan di dalam nama net, mis. "SW5V7_PRIMARY" -> 5.7, "A1P35VS__R" -> 1.35.
        private static readonly Regex polaTegangan = new Regex(
            @"(?:^|[_A-Z])(\d{1,2})[PV](\d{1,3})(?:V|_|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Masalah saat kamus terakhir dibuka, kosong bila tidak ada.</summary>
        public static string Masalah { get { Siap(); return masalah; } }

        /// <summary>
        /// Siapkan kamus lalu bangun petanya. Akan panggil <see cref="SumberKonten.MintaKamus"/>
        /// bila berkas belum ada, sehingga unduhan berjalan di latar belakang.
        /// </summary>
        public static bool Siap()
        {
            // The whole check-and-load runs under Gembok, so two callers cannot build the lists at
            // the same time.
            lock (Gembok)
            {
                // Rakitan kamus lama hanya disimpan di memori, sedangkan cache berkas dapat
                // tetap terisi ketika server menyajikan isi yang berubah. Ikuti identitas
                // paket agar pembaruan kosakata benar-benar diterapkan.
                object ltg = SumberKonten.PaketKamus;
                // A different package object means the server delivered new content; the cache is
                // dropped, and Lupakan re-enters the same lock, which a Monitor allows on the
                // owning thread.
                if (dimuat && ltg != paket)
                {
                    dimuat = false;
                    Lupakan();
                }

                // An attempt was already made with this package: return its outcome without
                // parsing again.
                if (dimuat) return isi != null;
                // Marked before parsing so that an exception or a null document below leaves
                // dimuat true and does not trigger a reparse on every call.
                dimuat = true;
                paket = ltg;

                try
                {
                    string teks = SumberKonten.TeksKamusNet();
                    // Empty text means the file has not arrived yet, not that it is broken.
                    if (teks.Length == 0)
                    {
                        dimuat = false;                 // beri kesempatan mengulang setelah unduhan
                        SumberKonten.MintaKamus();
                        masalah = Bahasa.Translate("Kamus netname belum diterima dari server.");
                        return false;
                    }

                    // Malformed JSON throws here and is handled by the catch below, which records
                    // the exception text.
                    Berkas data = JsonSerializer.Deserialize<Berkas>(teks);
                    // A null document or a missing konsep array counts as failure; dimuat stays
                    // true, so this message persists until the package changes or Lupakan runs.
                    if (data == null || data.Konsep == null)
                    {
                        masalah = Bahasa.Translate("Kamus netname tidak terbaca.");
                        return false;
                    }

                    foreach (Konsep k in data.Konsep)
                    {
                        // Concepts without an Id are skipped completely: they are never matched
                        // and cannot be found by Per.
                        if (k == null || string.IsNullOrEmpty(k.Id)) continue;
                        // Pola and Kecuali each become one combined regex or null; a null include
                        // matcher makes the concept unmatchable in CocokBentuk.
                        k.includeMatcher = GabungPola(k.Pola);
                        k.excludeMatcher = GabungPola(k.Kecuali);
                        perId[k.Id] = k;
                        semuaKonsep.Add(k);
                        if (k.Umum) konsepUmum.Add(k);
                        else konsepNama.Add(k);
                    }

                    // Missing maps become empty so that DariPmic can query them without null
                    // checks.
                    if (data.PetaFungsi == null) data.PetaFungsi = new Dictionary<string, string>();
                    if (data.PetaJenis == null) data.PetaJenis = new Dictionary<string, string>();
                    if (data.FungsiBerjenis == null) data.FungsiBerjenis = new List<string>();
                    // Invalid rule patterns are dropped inside SiapkanAturan rather than failing
                    // the load.
                    SiapkanAturan(data.Sederhana);

                    // isi is assigned only after every part is built, so a true result from Siap
                    // means all lists and rules are ready.
                    isi = data;
                    masalah = "";
                    return true;
                }
                catch (Exception ex)
                {
                    // Partial lists are cleared by Bersih, while dimuat stays true, so callers
                    // keep getting false with this message until the next reset.
                    masalah = Bahasa.Translate("Kamus netname tidak terbaca: ") + ex.Message;
                    Bersih();
                    return false;
                }
            }
        }

        /// <summary>Buang cache memori dan ambil ulang dari server saat dipanggil berikutnya.</summary>
        public static void Lupakan()
        {
            // Clearing dimuat makes the next Siap read the text from SumberKonten again.
            lock (Gembok)
            {
                dimuat = false;
                Bersih();
            }
        }

        /// <summary>
        /// The caller must hold Gembok; dimuat and masalah are left unchanged.
        /// </summary>
        private static void Bersih()
        {
            isi = null;
            konsepNama.Clear();
            konsepUmum.Clear();
            semuaKonsep.Clear();
            perId.Clear();
            aturan = new KeyValuePair<Regex, string>[0];
        }

        /// <summary>
        /// Turns the file's replacement rules into regex pairs for Sederhanakan; a null list yields
        /// an empty rule set.
        /// </summary>
        private static void SiapkanAturan(List<AturanNama> daftar)
        {
            List<KeyValuePair<Regex, string>> hasil = new List<KeyValuePair<Regex, string>>();
            if (daftar != null)
            {
                foreach (AturanNama atu in daftar)
                {
                    if (atu == null || string.IsNullOrEmpty(atu.Pola)) continue;
                    try
                    {
                        // Each rule is compiled on its own, so an invalid pattern
                        // (ArgumentException) drops only that rule; a null Ganti becomes "", which
                        // deletes the matched text.
                        Regex re = new Regex(atu.Pola, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        hasil.Add(new KeyValuePair<Regex, string>(re, atu.Ganti ?? ""));
                    }
                    catch (ArgumentException) { }
                }
            }
            aturan = hasil.ToArray();
        }

        /// <summary>
        /// Merges a concept's patterns into one alternation regex; for example, ["VBAT","VPH_PWR"]
        /// becomes "(?:VBAT)|(?:VPH_PWR)".
        /// </summary>
        private static Regex GabungPola(List<string> daftar)
        {
            // Pola dipasang dalam tanda kurung agar susunan "a|b" tidak melebar
            // ke luar batas yang dimaksud.
            List<string> hasil = new List<string>();
            // A null list gives null, which means never matches as an include and never vetoes as
            // an exclude.
            if (daftar == null) return null;
            foreach (string pola in daftar)
            {
                if (string.IsNullOrEmpty(pola)) continue;
                try
                {
                    // Each pattern is validated alone first, so one broken entry is skipped
                    // instead of breaking the combined expression.
                    new Regex(pola, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    hasil.Add("(?:" + pola + ")");
                }
                catch (ArgumentException) { }
            }
            if (hasil.Count == 0) return null;
            // If the joined text still fails to compile, the concept gets null, the same as having
            // no patterns.
            try { return new Regex(string.Join("|", hasil), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>Label teks untuk kode keluhan dalam bahasa yang sedang dipakai.</summary>
        public static string LabelKeluhan(string kode)
        {
            // Before the dictionary is ready, or for an empty code, the code itself is returned,
            // and null becomes "".
            if (!Siap() || string.IsNullOrEmpty(kode) || isi.LabelKeluhan == null) return kode ?? "";

            Dictionary<string, string> peta;
            string hasil;
            // Lookup order is the active language, then "id", then the raw code; empty
            // translations count as missing.
            if (isi.LabelKeluhan.TryGetValue(KodeBahasa(), out peta) && peta != null &&
                peta.TryGetValue(kode, out hasil) && !string.IsNullOrEmpty(hasil))
                return hasil;
            if (isi.LabelKeluhan.TryGetValue("id", out peta) && peta != null &&
                peta.TryGetValue(kode, out hasil) && !string.IsNullOrEmpty(hasil))
                return hasil;
            return kode;
        }

        /// <summary>Kode bahasa bagi berkas kamus yang memiliki teks Indonesia dan Inggris.</summary>
        public static string KodeBahasa()
        {
            // Any language other than English maps to "id".
            return Bahasa.Kini != BahasaKind.Inggris ? "id" : "en";
        }

        // ===================================================================
        // Konsep
        // ===================================================================

        /// <summary>Konsep menurut kuncinya. Kunci merupakan identitas yang stabil.</summary>
        public static Konsep Per(string id)
        {
            // The lookup is ordinal and case-sensitive, so the id must match the file's spelling
            // exactly; a null id returns null.
            if (!Siap() || string.IsNullOrEmpty(id)) return null;
            Konsep k;
            return perId.TryGetValue(id, out k) ? k : null;
        }

        /// <summary>Seluruh konsep di dalam kamus.</summary>
        public static IReadOnlyList<Konsep> Semua()
        {
            // Returns the live internal list, which Lupakan or a package change clears in place.
            if (!Siap()) return Array.Empty<Konsep>();
            return semuaKonsep;
        }

        /// <summary>
        /// Konsep kamus yang dipilih pengguna, disajikan dalam bentuk uraian.
        /// </summary>
        public static Uraian UraianKonsep(Konsep k)
        {
            // Builds a description from the concept alone, with no PMIC or board data, and marks
            // it as a name match.
            Uraian u = new Uraian();
            if (k == null) return u;
            u.Konsep = k;
            u.Asal = Asal.Nama;
            u.Kelompok = k.Kelompok ?? "";
            u.Aktif = k.Aktif ?? "";
            u.Sub = k.SubT ?? "";
            u.Jalur = k.ArahT ?? "";
            // Uses the localized display name when present; otherwise the raw Id.
            u.Net = !string.IsNullOrEmpty(k.LocalText.Nama) ? k.LocalText.Nama : k.Id;
            return u;
        }

        /// <summary>
        /// Produces the name forms tried by matching: "12_VBAT_CONN" gives ["12_VBAT_CONN","VBAT"],
        /// while "VBAT" gives just ["VBAT"]; null gives [""].
        /// </summary>
        private static string[] BentukNama(string net)
        {
            string id = (net ?? "").Trim().ToUpperInvariant();
            // Strips at most one leading prefix of two or three digits followed by an underscore.
            string bersih = System.Text.RegularExpressions.Regex.Replace(id, @"^\d{2,3}_", "");
            bersih = System.Text.RegularExpressions.Regex.Replace(bersih, @"(_CONN|_FILT)$", "");
            // The cleaned form is added only if cleaning changed the name and left something
            // behind.
            return bersih.Length > 0 && !string.Equals(bersih, id, StringComparison.Ordinal)
                ? new string[] { id, bersih } : new string[] { id };
        }

        /// <summary>
        /// Lepaskan imbuhan bawaan skema; balikkan null jika tak ada huruf tersisa atau nama tidak berubah.
        /// </summary>
        private static string Sederhanakan(string[] bentuk)
        {
            // Own copy of the array reference, so a concurrent Bersih swapping aturan does not
            // affect this loop.
            KeyValuePair<Regex, string>[] atu = aturan;
            if (atu.Length == 0) return null;

            // Rules run on the last form, which is the cleaned form when BentukNama produced one.
            string s = bentuk[bentuk.Length - 1];
            foreach (KeyValuePair<Regex, string> ganti in atu)
                s = ganti.Key.Replace(s, ganti.Value);
            s = s.Trim();

            bool huruf = false;
            // The result must still contain an A–Z letter; a result such as "_12" gives null.
            foreach (char ch in s)
                if (ch >= 'A' && ch <= 'Z') { huruf = true; break; }
            if (!huruf) return null;
            // A result identical to any existing form adds nothing new, so null is returned.
            foreach (string v in bentuk)
                if (string.Equals(v, s, StringComparison.Ordinal)) return null;
            return s;
        }

        /// <summary>Periksa sebuah konsep terhadap beberapa bentuk nama sekaligus.</summary>
        private static bool CocokBentuk(Konsep konsep, string[] bentuk)
        {
            if (konsep.includeMatcher == null) return false;
            bool cocok = false;
            // Any form matching the include pattern is enough, but any form matching the exclude
            // pattern vetoes the concept, even if another form would pass.
            foreach (string id in bentuk)
                if (konsep.includeMatcher.IsMatch(id)) { cocok = true; break; }
            if (!cocok) return false;
            if (konsep.excludeMatcher != null)
                foreach (string id in bentuk)
                    if (konsep.excludeMatcher.IsMatch(id)) return false;
            return true;
        }

        /// <summary>
        /// Reads isi directly and is only reached from Cari after Siap succeeded; functions listed
        /// in FungsiBerjenis use the type map first, then fall back to the function map when jenis
        /// is missing or unmapped.
        /// </summary>
        private static Konsep DariPmic(string fungsi, string jenis)
        {
            if (string.IsNullOrEmpty(fungsi)) return null;
            string id;
            if (isi.FungsiBerjenis.Contains(fungsi) && !string.IsNullOrEmpty(jenis)
                && isi.PetaJenis.TryGetValue(jenis, out id))
                return Per(id);
            return isi.PetaFungsi.TryGetValue(fungsi, out id) ? Per(id) : null;
        }

        /// <summary>
        /// Cari konsep yang menamai sebuah net.
        ///
        /// Sumber pertama adalah netname yang sebenarnya. Hanya setelah itu gagal,
        /// fungsi dan jenis dari pengurai PMIC digunakan sebagai bantuan.
        /// </summary>
        public static Konsep Cari(string net, string fungsi, string jenis, out Asal asal)
        {
            // asal is reset first so every early return reports Tidak.
            asal = Asal.Tidak;
            if (!Siap()) return null;

            string[] bentuk = BentukNama(net);
            // A blank net returns null even when fungsi is given, so PMIC hints alone never name
            // an empty net.
            if (bentuk[0].Length == 0) return null;
            // The simplified form is a second chance, tried in each list only after all the real
            // forms have failed there.
            string bawa = Sederhanakan(bentuk);
            string[] bentukBawa = bawa == null ? null : new string[] { bawa };

            Konsep k = CariDi(konsepNama, bentuk, bentukBawa);
            if (k != null) { asal = Asal.Nama; return k; }

            // PMIC declarations outrank the general concepts, because those carry no name-specific
            // evidence.
            k = DariPmic(fungsi, jenis);
            if (k != null) { asal = Asal.Pmic; return k; }

            k = CariDi(konsepUmum, bentuk, bentukBawa);
            if (k != null) asal = Asal.Umum;
            return k;
        }

        /// <summary>
        /// Two passes: every concept against the real forms, then every concept against the
        /// simplified form. A later concept matching the real name therefore beats an earlier one
        /// that matches only after simplification.
        /// </summary>
        private static Konsep CariDi(List<Konsep> daftar, string[] bentuk, string[] bentukBawa)
        {
            foreach (Konsep k in daftar)
                if (CocokBentuk(k, bentuk)) return k;
            if (bentukBawa == null) return null;
            foreach (Konsep k in daftar)
                if (CocokBentuk(k, bentukBawa)) return k;
            return null;
        }

        /// <summary>Apakah konsep tertentu cocok dengan sebuah net?</summary>
        public static bool Cocok(Konsep k, string net)
        {
            // Same matching as Cari for a single concept; it does not call Siap, so the simplified
            // form is used only if the rules have already been built.
            if (k == null || k.includeMatcher == null) return false;
            string[] bentuk = BentukNama(net);
            if (CocokBentuk(k, bentuk)) return true;
            string bawa = Sederhanakan(bentuk);
            return bawa != null && CocokBentuk(k, new string[] { bawa });
        }

        // ===================================================================
        // Pengurai PMIC dan papan
        // ===================================================================

        /// <summary>Sumber data teknis yang dapat digabungkan saat membaca satu netname.</summary>
        public sealed class Konteks
        {
            /// <summary>Hasil pengurai PMIC.</summary>
            public BerkasPmic.BoardDocument Pmic;

            /// <summary>Papan yang dimuat saat ini.</summary>
            public BoardData Papan;
        }

        /// <summary>
        /// Uraian lengkap sebuah net, dikelompokkan per sumber.
        /// </summary>
        public sealed class Uraian
        {
            /// <summary>Konsep kamus yang cocok, null bila tidak ada.</summary>
            public Konsep Konsep;

            /// <summary>Sumber konsep itu.</summary>
            public Asal Asal;

            /// <summary>True jika nilai diambil dari angka di namanya, bukan dari PMIC.</summary>
            public bool NilaiDariNama;

            /// <summary>True jika status aktif diambil dari data PMIC, bukan dari kamus.</summary>
            public bool AktifDariPapan;

            /// <summary>True jika nama netnya anonim, mis. nama bawaan alat gambar.</summary>
            public bool TanpaNama;

            /// <summary>Nama net.</summary>
            public string Net = "";

            /// <summary>Kelompok teknis (Power, Enable &amp; Control, Data, Clock).</summary>
            public string Kelompok = "";

            /// <summary>Fungsi teknis.</summary>
            public string Fungsi = "";

            /// <summary>Ringkasan, jalur, nilai, dan status aktif.</summary>
            public string Sub = "", Jalur = "", Nilai = "", Aktif = "";

            /// <summary>
            /// Readable board lines filled by SusunPapan: producer, consumers, up to six pins, an
            /// overflow count, and a pad count.
            /// </summary>
            public List<string> Papan = new List<string>();
            /// <summary>
            /// Diode-mode reading, either as "0.412" or as a range "0.412 – 0.455"; empty when no
            /// reading exists.
            /// </summary>
            public string Dioda = "";
            /// <summary>
            /// Series chains such as "R1 → NETB", taken from PMIC rows or, failing that, from
            /// two-pad board parts.
            /// </summary>
            public List<string> Seri = new List<string>();
        }

        /// <summary>
        /// Uraikan sebuah net menjadi keterangan faktual per sumber.
        /// </summary>
        public static Uraian Urai(string net, Konteks konteks)
        {
            Uraian u = new Uraian();
            u.Net = (net ?? "").Trim();
            // A blank net returns an empty Uraian with only Net set to "".
            if (u.Net.Length == 0) return u;

            if (polaAnonim.IsMatch(u.Net)) u.TanpaNama = true;

            // A null konteks is allowed; the PMIC and board steps then find nothing, and only the
            // dictionary and the name are used.
            BerkasPmic.BoardDocument pmic = konteks == null ? null : konteks.Pmic;
            BoardData papan = konteks == null ? null : konteks.Papan;
            // Rail and row lookups ignore case, matching the net as trimmed above.
            BerkasPmic.Rail rail = CariRail(pmic, u.Net);
            List<BerkasPmic.Baris> baris = CariBaris(pmic, u.Net);

            // ---- PMIC: fungsi, pin, dan arah
            string fungsi = rail == null ? null : rail.Fungsi;
            string jenis = rail == null ? null : rail.Jenis;
            string kelompok = rail == null ? null : rail.Kelompok;
            // Without a rail function, the first row that has one is used, and jenis and kelompok
            // come from that same row so the three stay consistent.
            if (string.IsNullOrEmpty(fungsi))
            {
                // Net yang tidak berlabel rail tetap mengikuti arti pin pada baris deklarasinya.
                foreach (BerkasPmic.Baris b in baris)
                    if (!string.IsNullOrEmpty(b.Fungsi))
                    { fungsi = b.Fungsi; jenis = b.Jenis; kelompok = b.Kelompok; break; }
            }

            // ---- Kamus: konsepnya.
            Asal asal;
            // Cari receives the PMIC function and type so it can fall back to them when no name
            // concept matches.
            u.Konsep = Cari(u.Net, fungsi, jenis, out asal);
            u.Asal = asal;
            // The PMIC group wins; the concept's group is used only when PMIC gave none.
            u.Kelompok = string.IsNullOrEmpty(kelompok) ? (u.Konsep == null ? "" : u.Konsep.Kelompok ?? "") : kelompok;
            u.Fungsi = string.IsNullOrEmpty(fungsi) ? (u.Konsep == null ? "" : u.Konsep.SubT ?? "") : fungsi;

            // ---- nilai: deklarasi PMIC dahulu; bila tidak ada, dari angka di nama
            // hanya untuk kelompok power, karena "P18V" pada net digital menyesatkan sebagai 18 V.
            string nilai = rail == null ? null : rail.Nilai;
            // Value order is the rail value first, then the first row that carries a value.
            if (string.IsNullOrEmpty(nilai))
                foreach (BerkasPmic.Baris b in baris)
                    if (!string.IsNullOrEmpty(b.Nilai)) { nilai = b.Nilai; break; }
            // TulisNilai turns "var" into translated text and otherwise appends " V", so "1.8"
            // becomes "1.8 V".
            if (!string.IsNullOrEmpty(nilai))
                u.Nilai = TulisNilai(nilai);
            else
            {
                string dariNama = NilaiDariNama(u.Net);
                // For example, "SW5V7_PRIMARY" with no PMIC value and an empty or POWER group
                // yields "5.7 V", flagged as taken from the name.
                if (dariNama.Length > 0 && (u.Kelompok == "POWER" || u.Kelompok.Length == 0))
                {
                    u.Nilai = dariNama;
                    u.NilaiDariNama = true;
                }
            }

            // ---- aktif: data PMIC dahulu, lalu pengetahuan konsep
            string aktif = rail == null ? null : rail.Aktif;
            if (string.IsNullOrEmpty(aktif))
                foreach (BerkasPmic.Baris b in baris)
                    if (!string.IsNullOrEmpty(b.Aktif)) { aktif = b.Aktif; break; }
            // Active state from PMIC data takes precedence over the concept's general knowledge
            // and is flagged as coming from the board.
            if (!string.IsNullOrEmpty(aktif))
            {
                u.Aktif = aktif;
                u.AktifDariPapan = true;
            }
            else if (u.Konsep != null && !string.IsNullOrEmpty(u.Konsep.Aktif))
                u.Aktif = u.Konsep.Aktif;

            // ---- varian per keluarga berdasarkan status aktif yang terbaca.
            if (u.Konsep != null && u.AktifDariPapan)
            {
                // Variants apply only when the active state came from PMIC; if AnakUntuk finds no
                // child, Per(null) returns null and the parent concept is kept. Kelompok and
                // Fungsi were already set from the parent.
                Konsep varian = Per(u.Konsep.AnakUntuk(u.Aktif));
                if (varian != null) u.Konsep = varian;
            }

            // ---- papan: penghasil, pemakai, gelombang diode
            SusunPapan(u, pmic, rail, baris, papan);

            // ---- ringkasan satu baris. Konsep memiliki prioritas; fungsi PMIC hanya
            // dipakai bila tidak ada konsep, agar sinyal terkendali tidak berkesan rel catu.
            if (u.Konsep != null && u.Asal == Asal.Nama && !string.IsNullOrEmpty(u.Konsep.SubT))
                u.Sub = u.Konsep.SubT;
            else if (!string.IsNullOrEmpty(fungsi))
                u.Sub = ArtiFungsi(fungsi) + (string.IsNullOrEmpty(jenis) ? "" : " · " + jenis);
            else if (u.Konsep != null)
                u.Sub = u.Konsep.SubT ?? "";
            // The PMIC path comes first; the concept's direction text fills in only when PMIC has
            // no path.
            u.Jalur = SusunJalur(pmic, rail, baris);
            // Jalur dari kamus hanya bantuan visual, bukan lintasan kabel nyata.
            if (u.Jalur.Length == 0 && u.Konsep != null) u.Jalur = u.Konsep.ArahT ?? "";

            return u;
        }

        /// <summary>
        /// An exact net match across all rails is tried before any alias in Ruas, so a rail named
        /// after the net wins over an earlier rail that only lists it.
        /// </summary>
        private static BerkasPmic.Rail CariRail(BerkasPmic.BoardDocument dokumen, string net)
        {
            if (dokumen == null || dokumen.Rail == null) return null;
            foreach (BerkasPmic.Rail r in dokumen.Rail)
                if (r != null && string.Equals(r.Net, net, StringComparison.OrdinalIgnoreCase)) return r;
            foreach (BerkasPmic.Rail r in dokumen.Rail)
                if (r != null && r.Ruas != null)
                    foreach (string nama in r.Ruas)
                        if (string.Equals(nama, net, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        /// <summary>
        /// All rows for the net, in document order; the result is never null, so callers can
        /// iterate it directly.
        /// </summary>
        private static List<BerkasPmic.Baris> CariBaris(BerkasPmic.BoardDocument dokumen, string net)
        {
            List<BerkasPmic.Baris> hasil = new List<BerkasPmic.Baris>();
            if (dokumen == null || dokumen.Baris == null) return hasil;

            foreach (BerkasPmic.Baris b in dokumen.Baris)
            {
                if (b != null && string.Equals(b.Netname, net, StringComparison.OrdinalIgnoreCase))
                    hasil.Add(b);
            }
            return hasil;
        }

        /// <summary>
        /// Long IC label: "battery" becomes the translated word, and a known chip gives "ref (class
        /// part)", or just the ref when both fields are empty; an unknown ref is returned
        /// unchanged.
        /// </summary>
        private static string NamaIcLengkap(BerkasPmic.BoardDocument dokumen, string rujukan)
        {
            if (string.IsNullOrEmpty(rujukan)) return "";
            if (string.Equals(rujukan, "battery", StringComparison.OrdinalIgnoreCase))
                return Bahasa.Translate("baterai");

            if (dokumen != null && dokumen.Ic != null)
                foreach (BerkasPmic.ChipEntry ic in dokumen.Ic)
                {
                    if (ic == null || !string.Equals(ic.Ref, rujukan, StringComparison.OrdinalIgnoreCase)) continue;
                    string kelas = ic.Kelas ?? "";
                    string part = ic.Part ?? "";
                    string detail = (kelas + " " + part).Trim();
                    return detail.Length > 0 ? rujukan + " (" + detail + ")" : rujukan;
                }
            return rujukan;
        }

        /// <summary>
        /// Short IC label, "ref class", taken from the first chip with that ref that has a
        /// non-empty class; otherwise the bare ref.
        /// </summary>
        private static string NamaIcPendek(BerkasPmic.BoardDocument dokumen, string rujukan)
        {
            if (string.IsNullOrEmpty(rujukan)) return "";
            if (string.Equals(rujukan, "battery", StringComparison.OrdinalIgnoreCase))
                return Bahasa.Translate("baterai");

            if (dokumen != null && dokumen.Ic != null)
                foreach (BerkasPmic.ChipEntry ic in dokumen.Ic)
                    if (ic != null && string.Equals(ic.Ref, rujukan, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(ic.Kelas)) return rujukan + " " + ic.Kelas;
            return rujukan;
        }

        /// <summary>Tulis hasil PMIC: rail dulu, lalu baris pin bila tidak ada railnya.</summary>
        private static string SusunJalur(BerkasPmic.BoardDocument dokumen, BerkasPmic.Rail rail, List<BerkasPmic.Baris> baris)
        {
            // Without a rail, the first "out" row's IC becomes the source and each distinct "in"
            // IC becomes a consumer; rows with other directions or no IC are ignored.
            string dari = "";
            List<string> ke = new List<string>();

            if (rail != null)
            {
                dari = rail.Dari ?? "";
                if (rail.Ke != null) ke.AddRange(rail.Ke);
            }
            else
            {
                foreach (BerkasPmic.Baris b in baris)
                {
                    if (string.IsNullOrEmpty(b.Ic)) continue;
                    if (string.Equals(b.Arah, "out", StringComparison.OrdinalIgnoreCase) && dari.Length == 0)
                        dari = b.Ic;
                    else if (string.Equals(b.Arah, "in", StringComparison.OrdinalIgnoreCase)
                        && !ke.Contains(b.Ic))
                        ke.Add(b.Ic);
                }
            }

            // With no source and no consumers there is no path, and "" lets Urai fall back to the
            // concept's direction text.
            if (dari.Length == 0 && ke.Count == 0) return "";

            List<string> tampilKe = new List<string>();
            // At most two consumers are named: Ke [U2,U3,U4,U5] from U1 gives "U1  →  U2, U3  +2",
            // and a missing side shows "?".
            for (int i = 0; i < ke.Count && i < 2; i++) tampilKe.Add(NamaIcPendek(dokumen, ke[i]));
            string lebih = ke.Count > 2 ? "  +" + (ke.Count - 2) : "";

            return (dari.Length > 0 ? NamaIcPendek(dokumen, dari) : "?") + "  →  " +
                   (tampilKe.Count > 0 ? string.Join(", ", tampilKe) + lebih : "?");
        }

        // ===================================================================
        // Terjemahan arti fungsi, teknis
        // ===================================================================

        /// <summary>Arti sebuah fungsi dari pengurai.</summary>
        public static string ArtiFungsi(string fungsi)
        {
            // Matching is exact and case-sensitive on the parser's labels; unknown labels pass
            // through unchanged, and some labels are returned without translation.
            switch (fungsi ?? "")
            {
                case "Input": return Bahasa.Translate("catu masuk IC");
                case "Output": return Bahasa.Translate("keluaran regulator");
                case "LDO output": return Bahasa.Translate("keluaran LDO");
                case "SMPS output": return Bahasa.Translate("keluaran buck");
                case "Switching node": return Bahasa.Translate("switching node (LX)");
                case "Feedback & sense": return "feedback / sense";
                case "Bypass / internal LDO": return Bahasa.Translate("bypass / LDO internal");
                case "Reference": return Bahasa.Translate("referensi");
                case "Battery": return Bahasa.Translate("baterai");
                case "Enable": return "enable";
                case "Interrupt & status": return Bahasa.Translate("interupsi / status");
                case "Reset & power sequence": return Bahasa.Translate("reset / urutan nyala");
                case "Power-on trigger": return Bahasa.Translate("pemicu power-on");
                case "Watchdog": return "watchdog";
                case "Mode / select": return Bahasa.Translate("pemilih mode");
                case "Charging control": return Bahasa.Translate("kendali charging");
                case "Power path / BATFET": return "power path / BATFET";
                case "Gate driver": return "gate driver";
                case "Control bus": return Bahasa.Translate("bus kendali (I2C/SPI)");
                case "Memory bus": return Bahasa.Translate("bus memori");
                case "Serial": return "UART";
                case "USB": return "USB data";
                case "MIPI": return "MIPI";
                case "PCIe": return "PCIe";
                case "Audio": return Bahasa.Translate("jalur audio");
                case "RF baseband": return Bahasa.Translate("baseband RF");
                case "GPIO": return "GPIO";
                case "Debug": return "debug";
                case "Analog mux / ADC": return "ADC";
                case "Reference clock": return Bahasa.Translate("clock referensi");
                case "Crystal / XO": return Bahasa.Translate("kristal");
                case "Clock enable": return Bahasa.Translate("permintaan clock");
                case "32 kHz": return "clock 32 kHz";
                default: return fungsi ?? "";
            }
        }

        /// <summary>
        /// Unknown or empty directions pass through unchanged, with null turned into "".
        /// </summary>
        private static string ArtiArah(string arah)
        {
            if (string.Equals(arah, "in", StringComparison.OrdinalIgnoreCase)) return Bahasa.Translate("masuk");
            if (string.Equals(arah, "out", StringComparison.OrdinalIgnoreCase)) return Bahasa.Translate("keluar");
            if (string.Equals(arah, "bidirectional", StringComparison.OrdinalIgnoreCase)) return Bahasa.Translate("dua arah");
            return arah ?? "";
        }

        // ===================================================================
        // Papan, bagian PCB-nya
        // ===================================================================

        /// <summary>Susun isi bagian PCB: penghasil, pemakai, pin IC, dan gelombang diode.</summary>
        private static void SusunPapan(Uraian uraian, BerkasPmic.BoardDocument dokumen, BerkasPmic.Rail rail,
                              List<BerkasPmic.Baris> baris, BoardData papan)
        {
            // A named producer gets a full IC label; when there is none, the raw candidate list
            // Calon is shown instead.
            if (rail != null)
            {
                string jsnis = string.IsNullOrEmpty(rail.Jenis) ? "" : "  ·  " + rail.Jenis;
                if (!string.IsNullOrEmpty(rail.Dari))
                    uraian.Papan.Add(Bahasa.Translate("Penghasil: ") + NamaIcLengkap(dokumen, rail.Dari) + jsnis);
                else if (rail.Calon != null && rail.Calon.Count > 0)
                    uraian.Papan.Add(Bahasa.Translate("Calon penghasil: ") + string.Join(", ", rail.Calon));

                if (rail.Ke != null && rail.Ke.Count > 0)
                {
                    List<string> ke = new List<string>();
                    // Up to six consumers are named, followed by "+N" for the rest.
                    for (int i = 0; i < rail.Ke.Count && i < 6; i++) ke.Add(NamaIcLengkap(dokumen, rail.Ke[i]));
                    uraian.Papan.Add(Bahasa.Translate("Pemakai: ") + string.Join(", ", ke) +
                        (rail.Ke.Count > 6 ? "  +" + (rail.Ke.Count - 6) : ""));
                }
            }

            // Sorting a copy keeps the caller's list in document order for the diode and series
            // loops below.
            List<BerkasPmic.Baris> salinan = new List<BerkasPmic.Baris>(baris);
            // "out" rows sort first, then rows are ordered by IC ref ordinally, with a null ref
            // treated as "".
            salinan.Sort(delegate (BerkasPmic.Baris s, BerkasPmic.Baris t)
            {
                int keluarS = string.Equals(s.Arah, "out", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                int keluarT = string.Equals(t.Arah, "out", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                if (keluarS != keluarT) return keluarS - keluarT;
                return string.CompareOrdinal(s.Ic ?? "", t.Ic ?? "");
            });

            int tampil = 0;
            foreach (BerkasPmic.Baris b in salinan)
            {
                if (tampil >= 6) break;
                // Long pin lists are cut to 34 characters by Potong.
                string pin = string.IsNullOrEmpty(b.Pin) ? "" : "  ·  pin " + Potong(b.Pin, 34);
                string arah = string.IsNullOrEmpty(b.Arah) ? "" : "  ·  " + ArtiArah(b.Arah);
                uraian.Papan.Add(NamaIcLengkap(dokumen, b.Ic) + pin + arah);
                tampil++;
            }
            // Reports how many rows beyond the first six were not shown.
            if (salinan.Count > 6) uraian.Papan.Add("+" + (salinan.Count - 6) + Bahasa.Translate(" IC lain"));

            // Gelombang diode: jangkauan beberapa pemakaian, bukan nilai tunggal.
            List<double> volts = new List<double>();
            // Diode readings are collected from every PMIC row for this net; entries outside (0,
            // 3] are discarded by TambahDioda.
            foreach (BerkasPmic.Baris b in baris)
                if (b.Dioda != null)
                    foreach (string s in b.Dioda) TambahDioda(volts, s);

            // Only the first two entries of a row's Seri are used; duplicate chains are skipped.
            foreach (BerkasPmic.Baris b in baris)
                if (b.Seri != null && b.Seri.Count >= 2)
                {
                    string rantai = b.Seri[0] + " → " + b.Seri[1];
                    if (!uraian.Seri.Contains(rantai)) uraian.Seri.Add(rantai);
                }

            // ---- net-nya dari papan: ukuran, dan bila PMIC tak menyebut, nilai dioda
            NetInfo net = CariNet(papan, uraian.Net);
            if (net != null)
            {
                string luas = global::PmicDiagram.BoardLabels.OtherComponents(net, null);
                uraian.Papan.Add(net.Pads.Count + " pad" + (luas.Length > 0 ? "  ·  " + luas : ""));
                // Board pad readings are used only when PMIC gave none, so the two sources are
                // never mixed in one range.
                if (volts.Count == 0)
                    foreach (Pad pd in net.Pads) TambahDioda(volts, pd.Dioda);
                // Board-derived series chains are searched only when PMIC supplied none.
                if (uraian.Seri.Count == 0) CariSeri(net, uraian.Seri);
            }

            if (volts.Count > 0)
            {
                // Sorted so the first and last entries give the range; for example, 0.455 and
                // 0.412 give "0.412 – 0.455", and values within 0.0005 of each other print once.
                volts.Sort();
                double rendah = volts[0], tinggi = volts[volts.Count - 1];
                uraian.Dioda = Math.Abs(tinggi - rendah) < 0.0005
                    ? rendah.ToString("0.000", CultureInfo.InvariantCulture)
                    : rendah.ToString("0.000", CultureInfo.InvariantCulture) + " – " +
                      tinggi.ToString("0.000", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Text that does not parse under the invariant culture, such as "0,45" with a comma
        /// decimal, is skipped, as is any value that is zero, negative, or above 3.
        /// </summary>
        private static void TambahDioda(List<double> lb, string teks)
        {
            if (string.IsNullOrWhiteSpace(teks)) return;
            double hasil;
            if (!double.TryParse(teks.Trim(), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out hasil)) return;
            if (hasil <= 0 || hasil > 3) return;
            lb.Add(hasil);
        }

        /// <summary>Net di papan menurut namanya, tanpa membedakan huruf besar-kecil.</summary>
        public static NetInfo CariNet(BoardData papan, string nama)
        {
            // A linear scan of all nets returning the first case-insensitive name match.
            if (papan == null || string.IsNullOrEmpty(nama)) return null;
            foreach (NetInfo n in papan.Nets.Values)
                if (string.Equals(n.Name, nama, StringComparison.OrdinalIgnoreCase)) return n;
            return null;
        }

        /// <summary>Resistor, induktor, dan filter dua pad yang duduk pada net ini.</summary>
        private static void CariSeri(NetInfo net, List<string> seri)
        {
            // Collects up to four chains from two-pad parts on this net whose reference starts
            // with R, L, FB or FL, each pointing to the net on the part's other pad.
            foreach (Pad p in net.Pads)
            {
                if (seri.Count >= 4) break;
                ComponentInfo ci = p.Component;
                if (ci == null || ci.Pads.Count != 2) continue;
                string rujukan = ci.Name.ToUpperInvariant();
                if (!(rujukan.StartsWith("R", StringComparison.Ordinal)
                    || rujukan.StartsWith("L", StringComparison.Ordinal)
                    || rujukan.StartsWith("FB", StringComparison.Ordinal)
                    || rujukan.StartsWith("FL", StringComparison.Ordinal))) continue;
                // The opposite pad of the two-pad part, found by reference comparison.
                Pad lain = ci.Pads[0] == p ? ci.Pads[1] : ci.Pads[0];
                // Ground, unnamed nets, and parts with both pads on this same net are skipped.
                if (lain.Net == null || lain.Net.IsGround || lain.Net.Name.Length == 0
                    || string.Equals(lain.Net.Name, net.Name, StringComparison.OrdinalIgnoreCase)) continue;
                string rantai = ci.Name + " → " + lain.Net.Name;
                if (!seri.Contains(rantai)) seri.Add(rantai);
            }
        }

        /// <summary>
        /// Cuts long text and appends an ellipsis: 40 characters with panjang 34 give 33 characters
        /// plus "…".
        /// </summary>
        private static string Potong(string teks, int panjang)
        {
            if (teks == null) return "";
            return teks.Length > panjang ? teks.Substring(0, panjang - 1) + "…" : teks;
        }

        private static string TulisNilai(string nilai)
        {
            return string.Equals(nilai, "var", StringComparison.OrdinalIgnoreCase)
                ? Bahasa.Translate("berubah-ubah")
                : nilai + " V";
        }

        // ===================================================================
        // Nilai dan tampilan
        // ===================================================================

        /// <summary>
        /// Baca kode tegangan yang tertanam di dalam nama, mis. <c>SW5V7</c> → 5.7,
        /// <c>A1P35VS</c> → 1.35, <c>BSTVOUT_LED5V9</c> → 5.9.
        ///
        /// Batas atas 25 V menolak penggalan angka yang bukan tegangan, misalnya
        /// frekuensi. Nama berawalan PN dianggap bertegangan negatif.
        /// </summary>
        public static string NilaiDariNama(string net)
        {
            // Null or empty input gives "", so callers can test Length.
            if (string.IsNullOrEmpty(net)) return "";
            // The digits must sit at the start or after a letter or underscore: "A1P35VS" reads 1
            // and 35, and "SW5V7" reads 5 and 7.
            Match m = polaTegangan.Match(net.ToUpperInvariant());
            if (!m.Success) return "";

            double nilai;
            // The two digit groups are joined with a point, so "1" and "35" become 1.35.
            if (!double.TryParse(m.Groups[1].Value + "." + m.Groups[2].Value,
                                 NumberStyles.Float, CultureInfo.InvariantCulture, out nilai))
                return "";
            // Zero and values above 25 are rejected as not being voltages.
            if (nilai <= 0 || nilai > 25) return "";

            // "0.###" drops trailing zeros, so "5V70" prints "5.7".
            string hasil = nilai.ToString("0.###", CultureInfo.InvariantCulture);
            // A PN prefix marks a negative rail: "PN1P8V" gives "-1.8 V".
            if (net.StartsWith("PN", StringComparison.OrdinalIgnoreCase)) hasil = "-" + hasil;
            return hasil + " V";
        }

        /// <summary>Etiket kelompok untuk ditampilkan.</summary>
        public static string LabelKelompok(string kelompok)
        {
            // Only the exact uppercase group keys are recognised; anything else gives "".
            switch (kelompok ?? "")
            {
                case "POWER": return "Power";
                case "ENABLE & CONTROL": return "Control";
                case "DATA": return "Data";
                case "CLOCK": return "Clock";
                default: return "";
            }
        }

        /// <summary>Warna kelompok untuk ditampilkan.</summary>
        public static string WarnaKelompok(string kelompok)
        {
            // Any other group, including an empty one, gets the last color.
            switch (kelompok ?? "")
            {
                case "POWER": return "#FF7A7A";
                case "ENABLE & CONTROL": return "#FFA8DC";
                case "DATA": return "#8CC6FF";
                case "CLOCK": return "#C3C9D4";
                default: return "#9AA7B8";
            }
        }

        /// <summary>Arti sebuah status aktif dengan bahasa biasa.</summary>
        public static string ArtiAktif(string aktif)
        {
            // Unknown states give "", which lets callers leave the explanation out.
            switch (aktif ?? "")
            {
                case "Always On": return Bahasa.Translate("hidup selama baterai terpasang");
                case "Boot": return Bahasa.Translate("menyala di urutan power-on");
                case "On Demand": return Bahasa.Translate("dinyalakan software saat dipakai");
                case "RF Active": return Bahasa.Translate("saat modem / RF bekerja");
                case "Charging": return Bahasa.Translate("saat charger dicolok");
                case "Sleep Retained": return Bahasa.Translate("tetap hidup saat HP tidur");
                default: return "";
            }
        }

        // ===================================================================
        // Model data kamus
        // ===================================================================

        /// <summary>Sumber sebuah uraian.</summary>
        public enum Asal
        {
            /// <summary>Tidak ada konsep yang cocok.</summary>
            Tidak,
            /// <summary>Dari kamus netname, cocok dengan namanya.</summary>
            Nama,
            /// <summary>Turunan dari deklarasi pengurai PMIC.</summary>
            Pmic,
            /// <summary>Arti umum, tanpa nama khusus sebagai bukti.</summary>
            Umum,
        }

        /// <summary>Teks satu konsep dalam satu bahasa.</summary>
        public sealed class Teks
        {
            /// <summary>
            /// Each property mirrors an optional key in one language block of the file and is null
            /// when absent.
            /// </summary>
            [JsonPropertyName("nama")] public string Nama { get; set; }
            [JsonPropertyName("peran")] public string Peran { get; set; }
            [JsonPropertyName("aktif")] public string Aktif { get; set; }
            [JsonPropertyName("gejala")] public List<string> Gejala { get; set; }
            [JsonPropertyName("langkah")] public List<string> Langkah { get; set; }
            [JsonPropertyName("sub")] public string Sub { get; set; }
            [JsonPropertyName("arah")] public string Arah { get; set; }
            [JsonPropertyName("buku")] public string Buku { get; set; }
            [JsonPropertyName("ukur")] public string Ukur { get; set; }
            [JsonPropertyName("caraTahu")] public string CaraTahu { get; set; }
        }

        /// <summary>Satu konsep teknis.</summary>
        public sealed class Konsep
        {
            /// <summary>
            /// Required key: concepts without it are skipped by Siap; it is also the case-sensitive
            /// target of Per and of PerAktif values.
            /// </summary>
            [JsonPropertyName("id")] public string Id { get; set; }
            [JsonPropertyName("kelompok")] public string Kelompok { get; set; }
            [JsonPropertyName("sub")] public string Sub { get; set; }
            [JsonPropertyName("arah")] public string Arah { get; set; }
            [JsonPropertyName("aktif")] public string Aktif { get; set; }
            /// <summary>
            /// Case-insensitive patterns combined by GabungPola into includeMatcher.
            /// </summary>
            [JsonPropertyName("pola")] public List<string> Pola { get; set; }
            /// <summary>
            /// Patterns that veto the concept when any name form matches.
            /// </summary>
            [JsonPropertyName("kecuali")] public List<string> Kecuali { get; set; }
            [JsonPropertyName("terkait")] public List<string> Terkait { get; set; }
            [JsonPropertyName("buku")] public string Buku { get; set; }
            /// <summary>
            /// True places the concept in the general list, searched after the PMIC mapping.
            /// </summary>
            [JsonPropertyName("umum")] public bool Umum { get; set; }
            [JsonPropertyName("keluhan")] public List<string> Keluhan { get; set; }
            /// <summary>
            /// Text blocks keyed by language code, "id" or "en" as returned by KodeBahasa.
            /// </summary>
            [JsonPropertyName("teks")] public Dictionary<string, Teks> TeksBahasa { get; set; }

            /// <summary>
            /// Built by Siap from Pola and Kecuali; a null include matcher means the concept never
            /// matches.
            /// </summary>
            [JsonIgnore] internal Regex includeMatcher;
            [JsonIgnore] internal Regex excludeMatcher;

            /// <summary>Teks dalam bahasa aktif, dengan cadangan Indonesia.</summary>
            [JsonIgnore]
            public Teks LocalText
            {
                get
                {
                    // A new empty Teks is returned instead of null, so callers can read its fields
                    // without checks; changes to it are not kept.
                    if (TeksBahasa == null) return new Teks();
                    Teks teks;
                    if (TeksBahasa.TryGetValue(KodeBahasa(), out teks) && teks != null) return teks;
                    if (TeksBahasa.TryGetValue("id", out teks) && teks != null) return teks;
                    return new Teks();
                }
            }

            /// <summary>
            /// Localized text wins; otherwise the top-level field is used, which may itself be
            /// null.
            /// </summary>
            [JsonIgnore] public string SubT { get { return !string.IsNullOrEmpty(LocalText.Sub) ? LocalText.Sub : Sub; } }
            [JsonIgnore] public string ArahT { get { return !string.IsNullOrEmpty(LocalText.Arah) ? LocalText.Arah : Arah; } }
            [JsonIgnore] public string BukuT { get { return !string.IsNullOrEmpty(LocalText.Buku) ? LocalText.Buku : Buku; } }

            /// <summary>
            /// Maps an active-state value to the Id of a child concept.
            /// </summary>
            [JsonPropertyName("perAktif")] public Dictionary<string, string> PerAktif { get; set; }

            /// <summary>Apakah konsep memiliki varian per status aktif.</summary>
            [JsonIgnore] public bool Bervarian { get { return PerAktif != null && PerAktif.Count > 0; } }

            /// <summary>
            /// Id konsep anak bagi nilai aktif tertentu; null bila tak ada varian bagi nilai
            /// itu. Pemetaannya berada di berkas kamus, bukan di kode.
            /// </summary>
            public string AnakUntuk(string aktif)
            {
                // The trimmed value is compared case-insensitively with each key, and the first
                // match in dictionary order wins.
                if (!Bervarian || string.IsNullOrWhiteSpace(aktif)) return null;
                string cari = aktif.Trim();
                foreach (KeyValuePair<string, string> pasang in PerAktif)
                    if (string.Equals(pasang.Key, cari, StringComparison.OrdinalIgnoreCase)) return pasang.Value;
                return null;
            }

            [JsonIgnore]
            public string CaraTahuT
            {
                get
                {
                    // Unlike LocalText, this also falls back to the "id" block when the
                    // active-language block exists but lacks CaraTahu; the result is never null.
                    if (!string.IsNullOrWhiteSpace(LocalText.CaraTahu)) return LocalText.CaraTahu;
                    Teks teks;
                    return TeksBahasa != null && TeksBahasa.TryGetValue("id", out teks) && teks != null
                        ? teks.CaraTahu ?? ""
                        : "";
                }
            }
        }

        /// <summary>Aturan pemulihan arti yang hanya membuka awalan/akhiran buatan skema.</summary>
        public sealed class AturanNama
        {
            /// <summary>
            /// Pola and Ganti feed Regex.Replace, so Ganti can use group references such as $1.
            /// </summary>
            [JsonPropertyName("pola")] public string Pola { get; set; }
            [JsonPropertyName("ganti")] public string Ganti { get; set; }
        }

        /// <summary>Isi berkas kamus.</summary>
        public sealed class Berkas
        {
            [JsonPropertyName("versi")] public int Versi { get; set; }
            /// <summary>
            /// Parser function label mapped to concept Id, used by DariPmic.
            /// </summary>
            [JsonPropertyName("petaFungsi")] public Dictionary<string, string> PetaFungsi { get; set; }
            /// <summary>
            /// Parser type mapped to concept Id, consulted only for functions listed in
            /// FungsiBerjenis.
            /// </summary>
            [JsonPropertyName("petaJenis")] public Dictionary<string, string> PetaJenis { get; set; }
            [JsonPropertyName("fungsiBerjenis")] public List<string> FungsiBerjenis { get; set; }
            [JsonPropertyName("sederhana")] public List<AturanNama> Sederhana { get; set; }
            /// <summary>
            /// Language code, then complaint code, then label, as read by LabelKeluhan.
            /// </summary>
            [JsonPropertyName("labelKeluhan")] public Dictionary<string, Dictionary<string, string>> LabelKeluhan { get; set; }
            [JsonPropertyName("konsep")] public List<Konsep> Konsep { get; set; }
        }
    }
}
