/*
 * Loads a CSV table of phone brand, type and chipset rows once and answers lookups from that
 * cached copy. All static state is read and written under one lock. EnsureLoaded fills it on first
 * use, and MuatUlang clears it so the next call reads the file again. A failed or empty load
 * leaves an empty list and a message in Masalah, which Keterangan shows in place of a result. Cari
 * drives ChipsetUntuk, PolaUntukTipe and Keterangan.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// One data row. The file's column order is brand, type, chipset, aliases, source, note.
    /// </summary>
    public sealed class BarisTipe
    {
        public string Brand = "";
        public string Tipe = "";
        public string Chipset = "";
        public string[] Alias = new string[0];
        public string Sumber = "";
        public string Catatan = "";

        /// <summary>
        /// A row counts as an example when its source starts with CONTOH, ignoring case.
        /// </summary>
        public bool Contoh
        {
            get { return Sumber.StartsWith("CONTOH", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// A row counts as checked when its source is non-blank and it is not an example.
        /// </summary>
        public bool Terperiksa
        {
            get { return !Contoh && Sumber.Trim().Length > 0; }
        }

        /// <summary>
        /// Brand and type joined by a space, or whichever of the two is present.
        /// </summary>
        public string Penuh
        {
            get
            {
                if (Brand.Length == 0)
                    return Tipe;
                if (Tipe.Length == 0)
                    return Brand;
                return Brand + " " + Tipe;
            }
        }
    }

    public static class TipeChipset
    {
        public const string NamaBerkas = "tipe-chipset.csv";

        /// <summary>
        /// Guards rows, loadedPath and problem; EnsureLoaded must only run while this lock is held.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Null means not yet loaded. An empty list after loading means the load failed or the file
        /// had no data.
        /// </summary>
        private static List<BarisTipe> rows;
        private static string loadedPath = "";
        private static string problem = "";

        public static string Letak
        {
            get
            {
                lock (sync)
                {
                    EnsureLoaded();
                    return loadedPath;
                }
            }
        }

        public static string Masalah
        {
            get
            {
                lock (sync)
                {
                    EnsureLoaded();
                    return problem;
                }
            }
        }

        /// <summary>
        /// Returns a new array, so the cache cannot be changed through it, although the row objects
        /// themselves are shared.
        /// </summary>
        public static IList<BarisTipe> Semua()
        {
            lock (sync)
            {
                EnsureLoaded();
                return rows.ToArray();
            }
        }

        /// <summary>
        /// Only clears the cached state; the file is read again on the next query.
        /// </summary>
        public static void MuatUlang()
        {
            lock (sync)
            {
                rows = null;
                loadedPath = "";
                problem = "";
            }
        }

        /// <summary>
        /// Duplicates are dropped ignoring case, keeping the first spelling met. The result is
        /// sorted after the lock is released.
        /// </summary>
        public static IList<string> Merek()
        {
            List<string> brands = new List<string>();
            lock (sync)
            {
                EnsureLoaded();
                for (int i = 0; i < rows.Count; i++)
                {
                    string brand = rows[i].Brand;
                    if (brand.Length == 0)
                        continue;
                    bool seen = false;
                    for (int k = 0; k < brands.Count; k++)
                    {
                        if (string.Equals(brands[k], brand, StringComparison.OrdinalIgnoreCase))
                        {
                            seen = true;
                            break;
                        }
                    }
                    if (!seen)
                        brands.Add(brand);
                }
            }
            brands.Sort(StringComparer.OrdinalIgnoreCase);
            return brands;
        }

        /// <summary>
        /// An empty brand key lists the types of all brands. Duplicate types are dropped only when
        /// their spelling is exactly the same.
        /// </summary>
        public static IList<string> TipeMilik(string brand)
        {
            string brandKey = CsvRingkas.Kunci(brand);
            List<string> types = new List<string>();
            lock (sync)
            {
                EnsureLoaded();
                for (int i = 0; i < rows.Count; i++)
                {
                    if (brandKey.Length > 0 && CsvRingkas.Kunci(rows[i].Brand) != brandKey)
                        continue;
                    string tipe = rows[i].Tipe;
                    if (tipe.Length > 0 && !types.Contains(tipe))
                        types.Add(tipe);
                }
            }
            types.Sort(StringComparer.OrdinalIgnoreCase);
            return types;
        }

        /// <summary>
        /// Returns null when both keys are empty. It also returns null when only a brand is given,
        /// because every pass needs a non-empty type key.
        /// </summary>
        public static BarisTipe Cari(string brand, string tipe)
        {
            string tipeKey = CsvRingkas.Kunci(tipe);
            string brandKey = CsvRingkas.Kunci(brand);
            if (tipeKey.Length == 0 && (brandKey + tipeKey).Length == 0)
                return null;
            lock (sync)
            {
                EnsureLoaded();
                // First pass: compares the type column within the given brand, or across all
                // brands when no brand was given.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (brandKey.Length > 0 && CsvRingkas.Kunci(rows[i].Brand) != brandKey)
                        continue;
                    if (CsvRingkas.Kunci(rows[i].Tipe) == tipeKey && tipeKey.Length > 0)
                        return rows[i];
                }
                // The second and third passes ignore the brand. They compare the type text with
                // the joined brand and type, then with each alias, and the first matching row
                // wins.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (CsvRingkas.Kunci(rows[i].Penuh) == tipeKey && tipeKey.Length > 0)
                        return rows[i];
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    foreach (string alias in rows[i].Alias)
                    {
                        if (CsvRingkas.Kunci(alias) == tipeKey && tipeKey.Length > 0)
                            return rows[i];
                    }
                }
                return null;
            }
        }

        public static string ChipsetUntuk(string brand, string tipe)
        {
            BarisTipe row = Cari(brand, tipe);
            if (row != null)
                return row.Chipset;
            return "";
        }

        public static string PolaUntukTipe(string brand, string tipe)
        {
            string chipset = ChipsetUntuk(brand, tipe);
            if (chipset.Length != 0)
                return ChipsetPola.PolaUntuk(chipset);
            return "";
        }

        /// <summary>
        /// Returns empty when both inputs are blank. Otherwise it reports, in this order: a load
        /// problem or missing row, an example row, an empty chipset, an unchecked source, and
        /// finally the checked chipset with its source.
        /// </summary>
        public static string Keterangan(string brand, string tipe)
        {
            if (string.IsNullOrEmpty((tipe ?? "").Trim()) && string.IsNullOrEmpty((brand ?? "").Trim()))
                return "";
            BarisTipe row = Cari(brand, tipe);
            if (row == null)
            {
                string masalah = Masalah;
                if (masalah.Length > 0)
                    return masalah;
                return Bahasa.Translate("Tipe ini belum ada di basis data, jadi chipsetnya tidak dapat dicari sendiri. Isi CHIPSET di bawah dengan tangan, lalu tambahkan barisnya ke ") + NamaBerkas + Bahasa.Translate(" supaya papan berikutnya tidak perlu diketik lagi.");
            }
            if (row.Contoh)
                return Bahasa.Translate("Ini baris CONTOH di ") + NamaBerkas + Bahasa.Translate(" — baris peraga, bukan data papan.");
            if (row.Chipset.Length == 0)
                return row.Penuh + Bahasa.Translate(" sudah terdaftar, tetapi KOLOM CHIPSETNYA MASIH KOSONG.");
            if (!row.Terperiksa)
                return string.Format(Bahasa.Translate("{0} → {1}, tetapi BELUM DIPERIKSA: barisnya tidak menyebut dari mana chipset itu dipastikan. Cocokkan dengan papannya sebelum dipakai."), row.Penuh, row.Chipset);
            return row.Penuh + " → " + row.Chipset + Bahasa.Translate("   (diperiksa: ") + row.Sumber + ")";
        }

        /// <summary>
        /// Sets rows to an empty list before reading, so a missing or unreadable file is not
        /// retried until MuatUlang runs. loadedPath is set only after a successful read.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (rows != null)
                return;
            rows = new List<BarisTipe>();
            string path = CsvRingkas.CariBerkas(NamaBerkas);
            if (path.Length == 0)
            {
                problem = Bahasa.Translate("Basis data tipe handphone tidak ketemu. Dicari di:\n") + CsvRingkas.DaftarTempat(NamaBerkas) + Bahasa.Translate("\nSelama berkasnya tidak ada, CHIPSET harus diisi tangan.");
                return;
            }
            string error;
            List<string[]> data = CsvRingkas.Baca(path, out error);
            if (error.Length > 0)
            {
                problem = error;
                return;
            }
            loadedPath = path;
            bool headerChecked = false;
            for (int i = 0; i < data.Count; i++)
            {
                string[] cells = data[i];
                // Only the first row is tested as a header, and it is skipped only when its first
                // cell is "brand".
                if (!headerChecked)
                {
                    headerChecked = true;
                    if (string.Equals(CsvRingkas.Kolom(cells, 0), "brand", StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                BarisTipe row = new BarisTipe();
                row.Brand = CsvRingkas.Kolom(cells, 0);
                row.Tipe = CsvRingkas.Kolom(cells, 1);
                // Chipset is stored upper-cased, so ChipsetPola always receives it in one case.
                row.Chipset = CsvRingkas.Kolom(cells, 2).ToUpperInvariant();
                row.Alias = CsvRingkas.BelahTitikKoma(CsvRingkas.Kolom(cells, 3));
                row.Sumber = CsvRingkas.Kolom(cells, 4);
                row.Catatan = CsvRingkas.Kolom(cells, 5);
                // Rows with neither a brand nor a type are dropped.
                if (row.Tipe.Length != 0 || row.Brand.Length != 0)
                    rows.Add(row);
            }
            // A file holding only a header or blank rows still reports a problem.
            if (rows.Count == 0)
                problem = Bahasa.Translate("Basis data tipe di ") + path + Bahasa.Translate(" terbaca tetapi tidak berisi satu pun baris data.");
        }
    }
}
