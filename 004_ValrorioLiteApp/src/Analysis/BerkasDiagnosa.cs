using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Muat &amp; urai berkas diagnosa (<c>diagnosa.json</c>): daftar <b>keluhan</b> beserta
    /// <b>gerbang</b> (gejala pembagi) dan <i>rute langsung</i> (langkah pengukuran).
    ///
    /// Dua sumber, menurut urutan prioritas:
    ///   a. <b>Folder repositori bersama</b> — <see cref="SumberKonten.TeksDiagnosa"/>, berkas
    ///      milik merek/tipe yang dibuka. Dicek dulu.
    ///   b. <b>Bundel aplikasi</b> — resource <c>diagnosa.json</c> yang tersemat di assembly
    ///      (<see cref="BacaBundel"/>), dipakai bila sumber pertama kosong.
    /// Keduanya tak ada / rusak → <see cref="Isi"/> kosong (mulus).
    /// </summary>
    public static class BerkasDiagnosa
    {
        public const string NamaBerkas = "diagnosa.json";
        public const string Folder = "DiagnosaFiles";

        static readonly object gembok = new object();
        static string kunciMuatan;  // kunci muatan: merek|tipe
        static Isi muatan;          // hasil muatan terakhir

        /// <summary>Asal data yang sedang dipakai (untuk tanda di layar), mis. "bundel".</summary>
        public static string Sumber = "";

        /// <summary>
        /// Muat (atau kembalikan dari muatan lama) diagnosa milik <paramref name="merek"/>/
        /// <paramref name="tipe"/>: berkas dicari lewat <see cref="SumberKonten.TeksDiagnosa"/>,
        /// kalau tak ada pindah ke bundel aplikasi. Tak pernah melempar.
        /// </summary>
        public static Isi Muat(string merek, string tipe)
        {
            // Null merek or tipe turns into an empty segment, so a null and an empty argument
            // share one cache key.
            string kunci = merek + "|" + tipe;
            lock (gembok)
            {
                // Only the last merek|tipe pair is cached. Switching between two models reloads
                // and reparses each time.
                if (muatan != null && kunci == kunciMuatan) return muatan;
                // The key is set before loading. A failed load is then cached under that key as an
                // empty Isi until Lupakan is called.
                kunciMuatan = kunci;
                string teks = "";
                string asal = "";
                // asal comes from SumberKonten and may differ per model. It is replaced with
                // "bundel" only when the text is empty.
                try { teks = SumberKonten.TeksDiagnosa(merek, tipe, out asal); }
                catch { teks = ""; asal = ""; }
                if (string.IsNullOrWhiteSpace(teks))
                {
                    // The bundle is shared by every model, so a model with no file of its own gets
                    // the bundled complaints.
                    teks = BacaBundel();          // bundel cadangan
                    asal = "bundel";
                }
                Sumber = asal;
                muatan = Urai(teks);
                return muatan;
            }
        }

        /// <summary>
        /// Lupakan muatan yang ditembolok, agar pembacaan berikutnya memakai isi terbaru.
        /// </summary>
        public static void Lupakan()
        {
            lock (gembok) { kunciMuatan = null; muatan = null; }
        }

        /// <summary>
        /// Samakan nama folder/berkas: karakter yang bukan huruf/angka/<c>-</c>/<c>_</c>/<c>.</c>
        /// diganti <c>_</c> (mis. "Tecno SP20" → "Tecno_SP20").
        /// </summary>
        public static string Slug(string s)
        {
            // Null and empty both give "", so Punya then looks up "|tipe" or "merek|".
            if (string.IsNullOrEmpty(s)) return "";
            // Trim runs before mapping, so outer spaces are dropped rather than turned into '_'.
            // Inner spaces become '_'.
            char[] c = s.Trim().ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                char ch = c[i];
                // Only ASCII letters pass. An accented letter such as 'é' becomes '_', so two
                // names can collapse to the same slug.
                bool sah = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
                    || ch == '-' || ch == '_' || ch == '.';
                if (!sah) c[i] = '_';
            }
            return new string(c);
        }

        /// <summary>
        /// Pasangan <b>merek|tipe</b> yang punya berkas diagnosa sendiri: yang dikenal server
        /// ditambah yang ada sebagai <c>{merek}/{tipe}.json</c> di folder <see cref="Folder"/>
        /// di bawah <paramref name="akar"/>. Kosong kalau tak ada.
        /// </summary>
        public static HashSet<string> TipeTersedia(string akar)
        {
            // Ordinal comparison is case-sensitive: "Tecno|SP20" and "tecno|sp20" are different
            // entries.
            HashSet<string> h = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Tipe yang tersedia di server.
                h.UnionWith(SumberKonten.TipeDiagnosaServer());
            }
            catch (Exception) { }
            // A separate try means a server failure still lets the local folders be added, and the
            // reverse.
            try
            {
                if (!string.IsNullOrEmpty(akar))
                {
                    string dir = Path.Combine(akar, Folder);
                    if (Directory.Exists(dir))
                        foreach (string ins in Directory.GetDirectories(dir))
                        {
                            // Folder and file names are added as they are, not passed through
                            // Slug. Punya matches only if they already look like slugs.
                            string merek = Path.GetFileName(ins);
                            // Only *.json files one level under each brand folder count. Deeper
                            // folders are ignored.
                            foreach (string berkas in Directory.GetFiles(ins, "*.json"))
                                h.Add(merek + "|" + Path.GetFileNameWithoutExtension(berkas));
                        }
                }
            }
            catch (Exception) { }
            return h;
        }

        /// <summary>Apakah <paramref name="merek"/>/<paramref name="tipe"/> punya berkasnya sendiri (hadir di <paramref name="set"/> hasil <see cref="TipeTersedia"/>)?</summary>
        public static bool Punya(HashSet<string> set, string merek, string tipe)
        {
            // Both parts go through Slug here, so "Tecno SP20" is matched against the entry
            // "Tecno|SP20".
            return set != null && set.Contains(Slug(merek) + "|" + Slug(tipe));
        }

        // ── model (cermin diagnosa.json) ─────────────────

        public sealed class Langkah
        {
            /// <summary>
            /// Null when the "konsep" key is missing, is not an array, or holds no non-empty
            /// strings. It is never an empty array.
            /// </summary>
            public string[] Konsep;   // konsep/komponen grafik yang disorot, beruntun, mis. ["mosfet","komponen"]
            public string Id = "";        // identitas stabil langkah (di dalam satu Rute)
            public string Babak = "";    // fase, mis. "Persiapan"
            public string Judul = "";     // ringkasan
            public string Gol = "";       // ukuran target
            public string Arti = "";      // makna hasil
            public string Cara = "";      // cara mengukur
            public string Titik = "";     // kontak titik-ukur
            public string Baca = "";      // bacaan panel (satu baris)
        }

        /// <summary>
        /// <b>Rute langsung</b>: urutan langkah pengukuran. Berkas tanpa kunci <c>rute</c> →
        /// daftar kosong.
        /// </summary>
        public sealed class Rute
        {
            public string Id = "";                 // identitas rute, mis. "wifi-01"
            /// <summary>Arah balik rute (kunci <c>balik</c>).</summary>
            public string Balik = "";
            public Langkah[] Langkah = new Langkah[0];
        }

        /// <summary>
        /// Gerbang = pertanyaan pembagi (gejala) milik sebuah keluhan.
        /// </summary>
        public sealed class Gerbang
        {
            public string Gejala = "";   // nama gejala
            public string Arah = "";     // arah jawaban
            public string Judul = "";    // ringkasan keputusan untuk riwayat
            public string Rute = "";     // rute lanjutan (id rute)
            public string Masuk = "";    // rute masuk (id rute)
        }

        /// <summary>
        /// Keluhan = pintu masuk diagnosa, beserta gerbang pembagi dan rute lanjutannya.
        /// </summary>
        public sealed class Keluhan
        {
            public string Kode = "";     // kode keluhan
            public string Nama = "";     // tampilan
            public string Jenis = "";
            public string Petunjuk = "";
            public BerkasDiagnosa.Gerbang[] Gerbang = new BerkasDiagnosa.Gerbang[0];
            public string Rute = "";     // rute lanjutan (id rute)
            public string Masuk = "";
            /// <summary>Judul untuk riwayat (opsional).</summary>
            public string Judul = "";
        }

        /// <summary>
        /// Berkas diagnosa yang sudah diurai.
        /// </summary>
        public sealed class Isi
        {
            public int Versi;
            public Keluhan[] Keluhan = new Keluhan[0];
            public Rute[] Rute = new Rute[0];
            // Kamus rute per id, dibangun malas sekali per muatan.
            Dictionary<string, Rute> ruteMenurutId;

            public Rute RuteId(string id)
            {
                // The map is built once, on first use. Changing Rute on this instance afterwards
                // is not seen by RuteId.
                if (ruteMenurutId == null)
                {
                    ruteMenurutId = new Dictionary<string, BerkasDiagnosa.Rute>(StringComparer.Ordinal);
                    foreach (BerkasDiagnosa.Rute r in Rute)
                        if (r != null && !string.IsNullOrEmpty(r.Id)) ruteMenurutId[r.Id] = r;
                }
                // A null id returns null without touching the dictionary, since TryGetValue throws
                // on a null key.
                return id != null && ruteMenurutId.TryGetValue(id, out Rute rt) ? rt : null;
            }

            // Kamus keluhan per kode, dibangun malas sekali per muatan.
            Dictionary<string, Keluhan> keluhanMenurutKode;

            /// <summary>Keluhan dari kode <paramref name="kode"/> (null bila tak dikenal).</summary>
            public Keluhan KeluhanKode(string kode)
            {
                if (keluhanMenurutKode == null)
                {
                    keluhanMenurutKode = new Dictionary<string, BerkasDiagnosa.Keluhan>(StringComparer.Ordinal);
                    foreach (BerkasDiagnosa.Keluhan k in Keluhan)
                        if (k != null && !string.IsNullOrEmpty(k.Kode)) keluhanMenurutKode[k.Kode] = k;
                }
                return kode != null && keluhanMenurutKode.TryGetValue(kode, out BerkasDiagnosa.Keluhan kk) ? kk : null;
            }

            /// <summary>Indeks langkah <paramref name="idLangkah"/> di rute <paramref name="r"/> (urutan teks), atau -1.</summary>
            public static int IndeksLangkah(Rute r, string idLangkah)
            {
                // An empty step array also gives -1, because the loop runs zero times.
                if (r == null || r.Langkah == null || string.IsNullOrEmpty(idLangkah)) return -1;
                for (int i = 0; i < r.Langkah.Length; i++)
                    if (string.Equals(r.Langkah[i].Id, idLangkah, StringComparison.Ordinal)) return i;
                return -1;
            }
        }

        // ── Pembaca (tahan-hilang: berkas/JSON bisa tidak ada/rusak → Isi kosong,
        //    keadaan "mulus", tanpa pernah melempar) ─────────────────────────

        public static Isi Urai(string teks)
        {
            Isi b = new Isi();
            if (string.IsNullOrWhiteSpace(teks)) return b;
            try
            {
                using JsonDocument dok = JsonDocument.Parse(teks);
                JsonElement m = dok.RootElement;
                // A missing or non-integer "versi" gives 0, which cannot be told apart from an
                // explicit 0.
                b.Versi = BacaBulat(m, "versi");
                // Complaints and routes are read independently. An empty section leaves the other
                // one intact.
                b.Keluhan = UraiKeluhan(m);
                b.Rute = UraiRute(m);
            }
            catch (Exception) { /* biarkan Isi kosong bila JSON rusak */ }
            return b;
        }

        static string BacaBundel()
        {
            try
            {
                Assembly asm = typeof(BerkasDiagnosa).Assembly;
                foreach (string nama in asm.GetManifestResourceNames())
                    if (nama.EndsWith(NamaBerkas, StringComparison.OrdinalIgnoreCase))
                        using (Stream flow = asm.GetManifestResourceStream(nama))
                        {
                            if (flow == null) continue;
                            using (StreamReader baca = new StreamReader(flow)) return baca.ReadToEnd();
                        }
            }
            catch (Exception) { }
            return "";
        }

        static string BacaTeks(JsonElement j, string c)
        {
            // The object check comes first because TryGetProperty throws on a non-object element.
            // An array entry that is a number therefore yields "" instead of aborting the whole
            // parse.
            return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(c, out JsonElement v)
                && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
        }

        // Baca angka bulat dari JSON (mis. versi).
        static int BacaBulat(JsonElement j, string c)
        {
            return j.ValueKind == JsonValueKind.Object && j.TryGetProperty(c, out JsonElement v)
                && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int hsl) ? hsl : 0;
        }

        // Baca daftar string (mis. konsep) dari array JSON; kosong → null.
        static string[] BacaDaftar(JsonElement j, string c)
        {
            if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty(c, out JsonElement v)) return null;
            if (v.ValueKind != JsonValueKind.Array) return null;
            List<string> h = new List<string>();
            foreach (JsonElement x in v.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String) { string s = x.GetString(); if (!string.IsNullOrEmpty(s)) h.Add(s); }
            return h.Count > 0 ? h.ToArray() : null;
        }

        static Keluhan[] UraiKeluhan(JsonElement m)
        {
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("keluhan", out JsonElement j)
                || j.ValueKind != JsonValueKind.Array) return new Keluhan[0];
            List<Keluhan> h = new List<Keluhan>();
            foreach (JsonElement n in j.EnumerateArray())
            {
                Keluhan k = new Keluhan
                {
                    Kode = BacaTeks(n, "kode"),
                    Nama = BacaTeks(n, "nama"),
                    Jenis = BacaTeks(n, "jenis"),
                    Petunjuk = BacaTeks(n, "petunjuk"),
                    Rute = BacaTeks(n, "rute"),
                    Masuk = BacaTeks(n, "masuk"),
                    Judul = BacaTeks(n, "judul")
                };
                // n is not checked to be an object before this call. A non-object entry in
                // "keluhan" makes it throw, and the catch in Urai then leaves Isi with no
                // complaints and no routes.
                if (n.TryGetProperty("gerbang", out JsonElement g) && g.ValueKind == JsonValueKind.Array)
                {
                    List<Gerbang> gs = new List<Gerbang>();
                    // Gates are kept even when every field is empty, because nothing here filters
                    // them.
                    foreach (JsonElement x in g.EnumerateArray())
                        gs.Add(new Gerbang
                        {
                            Gejala = BacaTeks(x, "gejala"),
                            Arah = BacaTeks(x, "arah"),
                            Judul = BacaTeks(x, "judul"),
                            Rute = BacaTeks(x, "rute"),
                            Masuk = BacaTeks(x, "masuk")
                        });
                    k.Gerbang = gs.ToArray();
                }
                // Complaints without a code are dropped, since KeluhanKode could never find them.
                if (!string.IsNullOrEmpty(k.Kode)) h.Add(k);
            }
            return h.ToArray();
        }

        static Rute[] UraiRute(JsonElement m)
        {
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("rute", out JsonElement j)
                || j.ValueKind != JsonValueKind.Array) return new Rute[0];
            List<Rute> h = new List<Rute>();
            foreach (JsonElement r in j.EnumerateArray())
            {
                Rute rute = new Rute { Id = BacaTeks(r, "id"), Balik = BacaTeks(r, "balik") };
                // As with gates, a non-object entry in "rute" throws here and empties the whole
                // result.
                if (r.TryGetProperty("langkah", out JsonElement a) && a.ValueKind == JsonValueKind.Array)
                {
                    List<Langkah> ls = new List<Langkah>();
                    foreach (JsonElement l in a.EnumerateArray())
                        ls.Add(new Langkah
                        {
                            Id = BacaTeks(l, "id"),
                            Babak = BacaTeks(l, "babak"),
                            Judul = BacaTeks(l, "judul"),
                            Gol = BacaTeks(l, "gol"),
                            Arti = BacaTeks(l, "arti"),
                            Cara = BacaTeks(l, "cara"),
                            Titik = BacaTeks(l, "titik"),
                            Baca = BacaTeks(l, "baca"),
                            // Komponen grafik yang disorot langkah ini (beruntun).
                            Konsep = BacaDaftar(l, "konsep")
                        });
                    rute.Langkah = ls.ToArray();
                }
                // Routes without an id are dropped because RuteId looks routes up only by id.
                if (!string.IsNullOrEmpty(rute.Id)) h.Add(rute);
            }
            return h.ToArray();
        }
    }
}
