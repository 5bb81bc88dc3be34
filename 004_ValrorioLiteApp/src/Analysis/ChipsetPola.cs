using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis
{
    /// Pola boot per chipset — berkas chipset-pola.csv, dibaca dengan cara CsvRingkas.
    ///
    /// Chipset yang tidak ada di berkas mengembalikan pola KOSONG, bukan tebakan: mengosongkannya
    /// lebih baik daripada menebaknya. Yang dikembalikan hanya yang SUDAH diperiksa di papan,
    /// dan setiap hasil membawa keterangan sumbernya.

    public static class ChipsetPola
    {
        public const string NamaBerkas = "chipset-pola.csv";

        private static readonly object gembok = new object();
        private static List<BarisChipset> daftarBaris;
        private static string          letak = "";
        private static string           masalah = "";

        public static string Letak
        {
            // Reading Letak triggers the load, so it reflects the found path only after a
            // successful read.
            get { lock (gembok) { Muat(); return letak; } }
        }

        public static string Masalah
        {
            get { lock (gembok) { Muat(); return masalah; } }
        }

        public static IList<BarisChipset> Semua()
        {
            // A copy is returned, so callers can iterate without holding the lock while MuatUlang
            // clears the list.
            lock (gembok) { Muat(); return daftarBaris.ToArray(); }
        }

        public static void MuatUlang()
        {
            // This only clears state. The next property or lookup reloads the file under the same
            // lock.
            lock (gembok) { daftarBaris = null; letak = ""; masalah = ""; }
        }

        /// Cari chipset: sama persis menurut CsvRingkas.Kunci (tanpa spasi, strip, titik, dan tanpa
        /// peduli besar-kecil huruf), baru kemudian lewat alias. Null kalau tidak ketemu — TIDAK
        /// pernah dipadan "paling mirip".
        public static BarisChipset Cari(string teks)
        {
            // An empty or separator-only search text has an empty key. It returns null before
            // taking the lock or loading the file.
            string k = CsvRingkas.Kunci(teks);
            if (k.Length == 0) return null;

            lock (gembok)
            {
                Muat();
                int i;
                // Exact chipset names are checked across all rows before any alias. A name in one
                // row therefore wins over the same text used as an alias in another.
                for (i = 0; i < daftarBaris.Count; i++)
                    if (CsvRingkas.Kunci(daftarBaris[i].Chipset) == k) return daftarBaris[i];

                for (i = 0; i < daftarBaris.Count; i++)
                    foreach (string al in daftarBaris[i].Alias)
                        if (CsvRingkas.Kunci(al) == k) return daftarBaris[i];
                return null;
            }
        }

        /// Pola yang sudah diketahui untuk chipset ini, atau "" kalau tidak ada / belum diisi.
        public static string PolaUntuk(string chipset)
        {
            BarisChipset b = Cari(chipset);
            if (b == null) return "";
            // A row that is found but has no known pattern gives "", the same as a row that was
            // not found.
            return b.PolaDiketahui ? b.Pola : "";
        }

        /// Keterangan yang boleh ditampilkan apa adanya, termasuk sumber polanya.
        public static string Keterangan(string chipset)
        {
            // Blank input gives an empty string rather than the not-found message.
            if (string.IsNullOrEmpty((chipset ?? "").Trim())) return "";
            BarisChipset b = Cari(chipset);
            if (b == null)
            {
                // A load problem is reported before the generic "not in the database" text, so a
                // missing file is not mistaken for an unknown chipset.
                string m = Masalah; if (m.Length > 0) return m;
                return Bahasa.Translate("Chipset ini belum ada di basis data, jadi polanya dinyatakan TIDAK DIKETAHUI. Isi sendiri di bawah bila Anda sudah memastikannya di papan, lalu tambahkan barisnya ke ") + NamaBerkas + ".";
            }
            // The checks run in a fixed order: sample row, then empty pattern, then unchecked
            // source, then verified. Each message therefore describes the weakest state of the
            // row.
            if (b.Contoh)
                return Bahasa.Translate("Ini baris CONTOH di ") + NamaBerkas + Bahasa.Translate(" — baris peraga, bukan data papan. Hapus baris CONTOH begitu data nyata pertama masuk.");
            if (!b.PolaDiketahui)
                return b.Chipset + Bahasa.Translate(" sudah terdaftar, tetapi POLANYA BELUM DIISI. Begitu Anda memastikannya di papan, isi kolom pola DAN kolom sumber pada barisnya.");
            if (!b.Terperiksa)
                return string.Format(
                    Bahasa.Translate("{0} → {1}, tetapi BELUM DIPERIKSA: barisnya tidak menyebut di papan mana pola itu dipastikan. Perlakukan sebagai arah, bukan sebagai fakta."),
                    b.Chipset, b.Pola);
            return b.Chipset + " → " + b.Pola + Bahasa.Translate("   (diperiksa: ") + b.Sumber + ")";
        }

        // Dibangun satu kali; kegagalan baca DICATAT agar polanya jelas tidak diketahui.
        private static void Muat()
        {
            // The list is assigned before any reading, so a missing or unreadable file is not
            // retried on every lookup. The failure stays recorded in masalah until MuatUlang
            // clears it.
            if (daftarBaris != null) return;
            daftarBaris = new List<BarisChipset>();

            string path = CsvRingkas.CariBerkas(NamaBerkas);
            if (path.Length == 0)
            {
                masalah = Bahasa.Translate("Basis data chipset tidak ketemu. Dicari di:\n") + CsvRingkas.DaftarTempat(NamaBerkas)
                    + Bahasa.Translate("\nSelama berkasnya tidak ada, POLA harus diisi tangan — dan mengosongkannya lebih baik daripada menebaknya.");
                return;
            }

            string m;
            List<string[]> rows = CsvRingkas.Baca(path, out m);
            // On a read error letak stays empty and the list stays empty, so every lookup returns
            // null and Keterangan shows this message.
            if (m.Length > 0) { masalah = m; return; }
            letak = path;

            bool judul = false;
            int i;
            for (i = 0; i < rows.Count; i++)
            {
                string[] k = rows[i];
                // Only the first data row is checked for a header. A later row whose first cell is
                // "chipset" is kept as data.
                if (!judul)
                {
                    judul = true;
                    if (string.Equals(CsvRingkas.Kolom(k, 0), "chipset", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                BarisChipset b = new BarisChipset();
                // Names are stored upper-case and patterns lower-case. Lookups go through Kunci,
                // so this casing only shapes what is displayed.
                b.Chipset  = CsvRingkas.Kolom(k, 0).ToUpperInvariant();
                b.Pabrikan = CsvRingkas.Kolom(k, 1).ToLowerInvariant();
                b.Pola     = CsvRingkas.Kolom(k, 2).ToLowerInvariant();
                b.Alias    = CsvRingkas.BelahTitikKoma(CsvRingkas.Kolom(k, 3));
                b.Sumber   = CsvRingkas.Kolom(k, 4);
                b.Catatan  = CsvRingkas.Kolom(k, 5);
                // Rows with an empty chipset cell are dropped here. That means Daftar and Cari
                // never see a blank name.
                if (b.Chipset.Length > 0) daftarBaris.Add(b);
            }
            if (daftarBaris.Count == 0)
                masalah = Bahasa.Translate("Basis data chipset di ") + path + Bahasa.Translate(" terbaca tetapi tidak berisi satu pun baris data.");
        }

        /// Daftar chipset untuk kotak pilihan — tanpa baris CONTOH dan tanpa duplikat
        /// (tanpa peduli besar-kecil huruf), diurutkan. Yang dikembalikan ialah nama chipset
        /// sebagaimana tersimpan di barisnya.
        public static IList<string> Daftar()
        {
            List<string> hasil = new List<string>();
            lock (gembok)
            {
                Muat();
                for (int i = 0; i < daftarBaris.Count; i++)
                {
                    if (daftarBaris[i].Contoh) continue; // baris peraga tidak muncul di pilihan
                    string c = daftarBaris[i].Chipset;
                    if (c.Length == 0) continue;
                    // Duplicates are compared case-insensitively. The first spelling met in file
                    // order is the one kept.
                    bool sudah = false;
                    for (int j = 0; j < hasil.Count; j++)
                        if (string.Equals(hasil[j], c, System.StringComparison.OrdinalIgnoreCase)) { sudah = true; break; }
                    if (!sudah) hasil.Add(c);
                }
            }
            // Sorting happens outside the lock because hasil is local to this call.
            hasil.Sort(System.StringComparer.OrdinalIgnoreCase);
            return hasil;
        }
    }

    /// Pembaca CSV ber-komentar untuk berkas data: data datang dari berkas, tidak ditanam
    /// dalam logika kode.

    public static class CsvRingkas
    {
        /// Berkas dicari di beberapa tempat, berurutan: My Documents, folder aplikasi
        /// (dengan dan tanpa subfolder profil-referensi), lalu folder data aplikasi.
        public static string CariBerkas(string namaBerkas)
        {
            List<string> tempat = new List<string>();

            try
            {
                string md = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                // The order of this list sets priority: the first existing file is used, and later
                // copies are ignored.
                if (!string.IsNullOrEmpty(md)) tempat.Add(System.IO.Path.Combine(md, "Valrorio", namaBerkas));
            }
            catch { }

            try
            {
                string bd = System.AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(bd))
                {
                    tempat.Add(System.IO.Path.Combine(bd, "profil-referensi", namaBerkas));
                    tempat.Add(System.IO.Path.Combine(bd, namaBerkas));
                }
            }
            catch { }

            try
            {
                string ad = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
                if (!string.IsNullOrEmpty(ad)) tempat.Add(System.IO.Path.Combine(ad, "profil-referensi", namaBerkas));
            }
            catch { }

            int i;
            for (i = 0; i < tempat.Count; i++)
            {
                // A path that throws on the existence check is skipped, and the search continues
                // with the next one.
                try { if (System.IO.File.Exists(tempat[i])) return tempat[i]; } catch { }
            }
            return "";
        }

        public static string DaftarTempat(string namaBerkas)
        {
            // Each folder is read on its own, so one failing lookup still lets the other paths be
            // listed. The numbering matches the search order in CariBerkas.
            string md = ""; try { md = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments); } catch { }
            string bd = ""; try { bd = System.AppContext.BaseDirectory; } catch { }
            string ad = ""; try { ad = Microsoft.Maui.Storage.FileSystem.AppDataDirectory; } catch { }
            return
                "   1. " + System.IO.Path.Combine(md ?? "", "Valrorio", namaBerkas) + "\n" +
                "   2. " + System.IO.Path.Combine(bd ?? "", "profil-referensi", namaBerkas) + "\n" +
                "   3. " + System.IO.Path.Combine(bd ?? "", namaBerkas) + "\n" +
                "   4. " + System.IO.Path.Combine(ad ?? "", "profil-referensi", namaBerkas) + "   (bawaan aplikasi)";
        }

        /// Baca berkas CSV: baris kosong dan baris diawali # DIBUANG — komentar itu untuk manusia.
        /// Tanda kutip juga dikenali agar catatan boleh memuat koma. Mengembalikan daftar petak
        /// per baris + pesan masalah ("" berarti bersih).
        public static List<string[]> Baca(string path, out string masalah)
        {
            masalah = "";
            List<string[]> m = new List<string[]>();
            string teks;
            // UTF-8 is read without a BOM requirement. The reader still detects and skips a BOM if
            // one is present.
            try { teks = System.IO.File.ReadAllText(path, new System.Text.UTF8Encoding(false)); }
            catch (System.Exception e) { masalah = Bahasa.Translate("Berkas ada di ") + path + Bahasa.Translate(" tetapi tidak terbaca: ") + e.Message; return m; }

            // CRLF is folded first and then a lone CR. This way Windows, old Mac and Unix line
            // endings all split into the same lines.
            string[] lines = (teks ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int i;
            for (i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Lines are trimmed before the # test, so an indented comment line is still
                // skipped.
                if (line.Length == 0 || line[0] == '#') continue;
                string[] k = BelahBaris(line);
                // BelahBaris always returns at least one cell, so every non-comment line becomes a
                // row.
                if (k.Length > 0) m.Add(k);
            }
            return m;
        }

        /// Pembelah baris ber-tanda-kutip: koma di dalam tanda kutip ikut isi, "" di dalam tanda
        /// kutip berarti satu tanda kutip — itulah satu-satunya eskap yang dipakai di sini.
        public static string[] BelahBaris(string g)
        {
            List<string> m = new List<string>();
            System.Text.StringBuilder k = new System.Text.StringBuilder();
            bool di = false;
            int i;
            for (i = 0; i < g.Length; i++)
            {
                char c = g[i];
                if (di)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote is one literal quote, and the index skips
                        // the second one. For example, "a""b" reads as a"b.
                        if (i + 1 < g.Length && g[i + 1] == '"') { k.Append('"'); i++; }
                        else di = false;
                    }
                    else k.Append(c);
                }
                else if (c == '"') { di = true; }
                else if (c == ',') { m.Add(k.ToString()); k.Length = 0; }
                else k.Append(c);
            }
            // The last cell is added after the loop. A trailing comma therefore produces an empty
            // final cell, and a line without commas produces one cell.
            m.Add(k.ToString());
            return m.ToArray();
        }

        public static string Kolom(string[] k, int i)
        {
            // An out-of-range index or a null array gives "" rather than throwing, so short rows
            // simply leave their later columns empty.
            return k != null && i < k.Length ? (k[i] ?? "").Trim() : "";
        }

        /// Alias dipisah titik koma, bukan koma — karena koma adalah pemisah kolom di seluruh berkas.
        public static string[] BelahTitikKoma(string s)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            // Empty pieces are dropped, so "a;;b;" gives two aliases.
            string[] b = s.Split(';');
            List<string> m = new List<string>();
            int i;
            for (i = 0; i < b.Length; i++)
            {
                string t = b[i].Trim();
                if (t.Length > 0) m.Add(t);
            }
            return m.ToArray();
        }

        /// Kunci pencarian — tanpa spasi, strip, garis bawah, titik, tab, kurung dan garis miring,
        /// dan TANPA peduli besar-kecil huruf — tetapi TIDAK membuang apa pun lainnya:
        /// "MT6768" tetap berbeda dari "MT6765".
        public static string Kunci(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder b = new System.Text.StringBuilder(s.Length);
            int i;
            for (i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Only these separators are removed. Letters and digits all stay, so "mt-6768" and
                // "MT 6768" both become MT6768.
                if (c == ' ' || c == '-' || c == '_' || c == '.' || c == '\t' || c == '(' || c == ')' || c == '/' || c == '\\')
                    continue;
                // The invariant culture is used so that matching does not change with the device
                // language.
                b.Append(char.ToUpperInvariant(c));
            }
            return b.ToString();
        }
    }
}
