/*
 * Loads IC pin data from the local content source, parses its JSON with System.Text.Json, and
 * keeps the results in static fields. MuatIndeksAsync prepares the content, parses index.json into
 * EntriIc entries, and then loads the persamaan.json and hp-ic.json maps. MuatTipeAsync loads one
 * category file on demand and keeps at most three of them in an LRU cache. Both async loaders hold
 * the same SemaphoreSlim for their whole body, so an index load and a category load never overlap.
 * The search helpers compare keys made by Normal, and UrutPin gives a sort order for pin names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Data "Kenali IC Pin": indeks IC (index.json) serta definisi pin penuh per berkas
    /// kategori (berisi x, y, w, h, diode, category, status). Dibaca malas dari sumber konten
    /// lokal dan di-cache di memori.
    /// </summary>
    public static class DataPinIc
    {
        /// <summary>
        /// These names are passed to SumberKonten.BerkasPinIc. Category files are not listed here;
        /// MuatTipeAsync builds their names as entri.Berkas + ".json".
        /// </summary>
        public const string BerkasIndeks = "index.json";      // lite/ic/index.json
        public const string BerkasPersamaan = "persamaan.json"; // lite/ic/persamaan.json
        public const string BerkasHpIc = "hp-ic.json";        // lite/ic/hp-ic.json

        /// <summary>Peta kunci-tipe-ternormalisasi -> nama-nama HP yang memakai tipe IC itu.
        /// Dimuat dari persamaan.json oleh MuatIndeksAsync.</summary>
        private static Dictionary<string, string[]> petaPersamaan;

        /// <summary>Peta nama-HP -> entri IC yang dipasang di papan sirkitnya + kelasnya,
        /// dimuat dari hp-ic.json oleh MuatIndeksAsync.</summary>
        private static Dictionary<string, PowerPinRef[]> petaHpIc;

        /// <summary>Batas LRU untuk tipe yang sudah dimuat.</summary>
        private const int BatasCacheTipe = 3;

        /// <summary>Serialkan muat index shared agar N tampilan bersamaan tidak membaca N kali.</summary>
        private static readonly SemaphoreSlim kunciMuat = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Stays null until a load succeeds. A failed load leaves it null, so the next
        /// MuatIndeksAsync call tries again instead of caching the failure.
        /// </summary>
        private static List<EntriIc> indeks;
        /// <summary>Berkas kategori -> peta tipe ke definisi pin. Memakai pembanding ordinal.</summary>
        private static readonly Dictionary<string, Dictionary<string, TipeIc>> cacheTipe = new Dictionary<string, Dictionary<string, TipeIc>>(StringComparer.Ordinal);
        /// <summary>
        /// Holds category keys with the least recently used first. It is only read or changed under
        /// lock(cacheTipe), together with cacheTipe, so the two stay in step.
        /// </summary>
        private static readonly List<string> urutanLru = new List<string>();

        /// <summary>Berkas yang terakhir gagal dimuat (kosong bila belum pernah gagal).</summary>
        private static string berkasGagal = "";
        /// <summary>
        /// Holds either a file name or the marker "PinICFiles" when content preparation fails. Each
        /// failure overwrites it, and nothing here clears it after a later success.
        /// </summary>
        public static string BerkasGagal { get => berkasGagal; private set => berkasGagal = value; }

        /// <summary>Muat indeks IC sekali lalu cache. Senyap saat tidak ada (null).</summary>
        public static async Task<IReadOnlyList<EntriIc>> MuatIndeksAsync()
        {
            // A SemaphoreSlim is used instead of lock because the guarded body awaits, and a lock
            // block cannot contain await.
            await kunciMuat.WaitAsync().ConfigureAwait(false);
            try
            {
                // This is checked after the semaphore is taken, so a caller that waited behind a
                // successful load gets the cached list without reading again.
                if (indeks != null) { return indeks; }
                bool siap = await SumberKonten.SiapkanPinIcAsync().ConfigureAwait(false);
                if (!siap) { BerkasGagal = "PinICFiles"; return null; }
                // Reading and parsing run on the thread pool. A missing file (null bytes) and a
                // parse failure both come back as null.
                List<EntriIc> hasil = await Task.Run(delegate
                {
                    byte[] isi = SumberKonten.BerkasPinIc(BerkasIndeks);
                    return isi == null ? null : UraiIndeks(isi);
                }).ConfigureAwait(false);
                if (hasil == null) { BerkasGagal = BerkasIndeks; return null; }
                indeks = hasil;
                // Runs only after the index succeeded. A missing persamaan.json gives an empty map
                // rather than a failure, so the index stays usable without it.
                if (petaPersamaan == null)
                {
                    byte[] biPersamaan = SumberKonten.BerkasPinIc(BerkasPersamaan);
                    petaPersamaan = biPersamaan == null
                        ? new Dictionary<string, string[]>(StringComparer.Ordinal)
                        : UraiPersamaan(biPersamaan);
                }
                if (petaHpIc == null)
                {
                    byte[] biHp = SumberKonten.BerkasPinIc(BerkasHpIc);
                    petaHpIc = biHp == null
                        ? new Dictionary<string, PowerPinRef[]>(StringComparer.Ordinal)
                        : UraiHpIc(biHp);
                }
                return indeks;
            }
            finally { kunciMuat.Release(); }
        }

        /// <summary>Nama-nama HP yang memakai tipe IC itu. Senyap (kosong) saat persamaan.json belum dimuat.</summary>
        public static string[] HpPemakai(string tipe)
        {
            // Returns empty until MuatIndeksAsync has filled the map. The lookup key goes through
            // Normal, the same way UraiPersamaan stored it, so "pm-8150" finds the key "PM8150".
            if (petaPersamaan == null || string.IsNullOrEmpty(tipe)) { return Array.Empty<string>(); }
            return petaPersamaan.TryGetValue(Normal(tipe), out string[] namaTipe) ? namaTipe : Array.Empty<string>();
        }

        /// <summary>Peta nama-HP -> lokasi IC pada papan sirkitnya (kosong bila hp-ic.json
        /// belum dimuat/tidak ada).</summary>
        public static IReadOnlyDictionary<string, PowerPinRef[]> HpIcMap =>
            petaHpIc ?? (IReadOnlyDictionary<string, PowerPinRef[]>)new Dictionary<string, PowerPinRef[]>(StringComparer.Ordinal);

        /// <summary>Isi <c>hp-ic.json</c> (bentuk <c>{namaHp: [[namaIc, kelas], ...]}</c>) jadi peta
        /// nama-HP -> lokasi IC-nya. Elemen salah bentuk dilewati.</summary>
        public static Dictionary<string, PowerPinRef[]> UraiHpIc(byte[] isi)
        {
            // The ordinal comparer makes HP names case-sensitive, and unlike persamaan keys they
            // are not normalized.
            Dictionary<string, PowerPinRef[]> hasil = new Dictionary<string, PowerPinRef[]>(StringComparer.Ordinal);
            try
            {
                using JsonDocument dok = JsonDocument.Parse(BuangBom(isi));
                // A root that is not a JSON object gives an empty map, not null.
                if (dok.RootElement.ValueKind != JsonValueKind.Object) { return hasil; }
                foreach (JsonProperty prop in dok.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.Array) { continue; }
                    List<PowerPinRef> daftar = new List<PowerPinRef>();
                    foreach (JsonElement el in prop.Value.EnumerateArray())
                    {
                        // An element needs at least a name and a class. The catalog is an optional
                        // third item, so ["U1","PMIC"] gives Katalog "".
                        if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() < 2) { continue; }
                        PowerPinRef ic = new PowerPinRef();
                        ic.Nama = el[0].ValueKind == JsonValueKind.String ? el[0].GetString() : "";
                        ic.Kelas = el[1].ValueKind == JsonValueKind.String ? el[1].GetString() : "";
                        ic.Katalog = el.GetArrayLength() > 2 && el[2].ValueKind == JsonValueKind.String
                            ? el[2].GetString() : "";
                        // IC entries with an empty or non-string name are dropped. An HP with no
                        // valid entries left gets no key at all.
                        if (ic.Nama.Length > 0) { daftar.Add(ic); }
                    }
                    if (daftar.Count > 0) { hasil[prop.Name] = daftar.ToArray(); }
                }
            }
            catch (Exception ex) { _ = ex; }
            // Malformed JSON makes Parse throw before any entry is added, so the caller gets an
            // empty map.
            return hasil;
        }

        /// <summary>Isi <c>persamaan.json</c> (bentuk <c>{tipe: [namaHp, ...]}</c>) jadi peta
        /// kunci-tipe-ternormalisasi -> daftar nama HP. Elemen salah bentuk dilewati.</summary>
        public static Dictionary<string, string[]> UraiPersamaan(byte[] isi)
        {
            Dictionary<string, string[]> hasil = new Dictionary<string, string[]>(StringComparer.Ordinal);
            try
            {
                using JsonDocument dok = JsonDocument.Parse(BuangBom(isi));
                if (dok.RootElement.ValueKind != JsonValueKind.Object) { return hasil; }
                foreach (JsonProperty prop in dok.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.Array) { continue; }
                    List<string> namaNama = new List<string>(prop.Value.GetArrayLength());
                    foreach (JsonElement el in prop.Value.EnumerateArray())
                    {
                        if (el.ValueKind == JsonValueKind.String) { namaNama.Add(el.GetString()); }
                    }
                    // Different property names can normalize to the same key. For example,
                    // "PM-8150" and "pm8150" both become "PM8150", and the later one replaces the
                    // earlier.
                    if (namaNama.Count > 0) { hasil[Normal(prop.Name)] = namaNama.ToArray(); }
                }
            }
            catch (Exception ex) { _ = ex; }
            return hasil;
        }

        /// <summary>Muat definisi pin satu tipe on-demand (LRU, batas 3). null bila belum ada
        /// berkas atau berkas rusak.</summary>
        public static async Task<TipeIc> MuatTipeAsync(EntriIc entri)
        {
            // A null entry returns at once, without waiting on the semaphore.
            if (entri == null) { return null; }
            // This is the same semaphore as MuatIndeksAsync, so a category load waits for any
            // index load in progress and the reverse.
            await kunciMuat.WaitAsync().ConfigureAwait(false);
            try
            {
                Dictionary<string, TipeIc> peta;
                bool ada;
                // cacheTipe is also locked here because SudahDimuat reads it without the
                // semaphore.
                lock (cacheTipe) { ada = cacheTipe.TryGetValue(entri.Berkas, out peta); }
                if (!ada)
                {
                    string berkas = entri.Berkas + ".json";
                    bool siap = await SumberKonten.SiapkanPinIcKategoriAsync(berkas).ConfigureAwait(false);
                    // A failure is recorded in BerkasGagal and not cached, so the next call for
                    // this file tries again.
                    if (!siap) { BerkasGagal = berkas; return null; }
                    peta = await Task.Run(delegate
                    {
                        byte[] isi = SumberKonten.BerkasPinIc(berkas);
                        return isi == null ? null : UraiKategori(isi);
                    }).ConfigureAwait(false);
                    if (peta == null) { BerkasGagal = berkas; return null; }
                    lock (cacheTipe) { cacheTipe[entri.Berkas] = peta; }
                }
                // Called on both a cache hit and a fresh load, so eviction happens only here. The
                // local peta stays usable even if this call evicts it.
                SentuhLru(entri.Berkas);
                // The type name is looked up exactly (ordinal) among the "type" values
                // UraiKategori kept. A type missing from the file gives null.
                return peta.TryGetValue(entri.Tipe, out TipeIc tipe) ? tipe : null;
            }
            finally { kunciMuat.Release(); }
        }

        /// <summary>
        /// True only while the entry's category file is cached. It does not say whether the entry's
        /// type exists in that file.
        /// </summary>
        public static bool SudahDimuat(EntriIc entri)
        {
            if (entri == null) { return false; }
            lock (cacheTipe) { return cacheTipe.ContainsKey(entri.Berkas); }
        }

        /// <summary>
        /// Moves the key to the end, then evicts from the front while more than three remain. For
        /// example, with A,B,C cached, touching D gives A,B,C,D and then A is removed.
        /// </summary>
        private static void SentuhLru(string berkas)
        {
            lock (cacheTipe)
            {
                urutanLru.Remove(berkas);
                urutanLru.Add(berkas);
                while (urutanLru.Count > BatasCacheTipe)
                {
                    cacheTipe.Remove(urutanLru[0]);
                    urutanLru.RemoveAt(0);
                }
            }
        }

        /// <summary>Isi index.json (array entri) jadi daftar entri ber-kunci. Elemen salah bentuk dilewati.</summary>
        public static List<EntriIc> UraiIndeks(byte[] isi)
        {
            // Returns null for a non-array root or any exception, and MuatIndeksAsync treats that
            // as a failed load.
            try
            {
                using JsonDocument dok = JsonDocument.Parse(BuangBom(isi));
                if (dok.RootElement.ValueKind != JsonValueKind.Array) { return null; }
                List<EntriIc> hasil = new List<EntriIc>(dok.RootElement.GetArrayLength());
                foreach (JsonElement el in dok.RootElement.EnumerateArray())
                {
                    // Each single-letter key fills the field it is assigned to. Missing or
                    // wrong-typed values become "", an empty array or 0.
                    EntriIc entri = new EntriIc
                    {
                        Tipe = AmbilString(el, "t"),
                        Kategori = AmbilString(el, "c"),
                        Berkas = AmbilString(el, "f"),
                        Alias = AmbilDaftarString(el, "a"),
                        JumlahNama = AmbilInt(el, "n"),
                        NamaPin = AmbilString(el, "q"),
                    };
                    List<KemasanRingkas> kemasan = new List<KemasanRingkas>();
                    // "p" holds [source, pinCount] pairs, and pairs shorter than two are skipped.
                    // A count that is a number but not an Int32 makes GetInt32 throw, and the
                    // catch then returns null for the whole index.
                    if (el.TryGetProperty("p", out JsonElement kj) && kj.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement pasangan in kj.EnumerateArray())
                        {
                            if (pasangan.ValueKind != JsonValueKind.Array || pasangan.GetArrayLength() < 2) { continue; }
                            kemasan.Add(new KemasanRingkas
                            {
                                Sumber = pasangan[0].ValueKind == JsonValueKind.String ? pasangan[0].GetString() : "",
                                JumlahPin = pasangan[1].ValueKind == JsonValueKind.Number ? pasangan[1].GetInt32() : 0,
                            });
                        }
                    }
                    entri.Kemasan = kemasan.ToArray();
                    // Entries without Tipe or Berkas are skipped after being built, because both
                    // are needed for lookup and for the category file name.
                    if (entri.Tipe.Length == 0 || entri.Berkas.Length == 0) { continue; }
                    entri.NormalizeKeys();
                    hasil.Add(entri);
                }
                return hasil;
            }
            catch (Exception ex) { _ = ex; return null; }
        }

        /// <summary>Isi berkas kategori "{Kategori}.json" (array objek tipe) jadi peta tipe->TipeIc.
        /// Elemen salah bentuk dilewati; gagal total -> null.</summary>
        public static Dictionary<string, TipeIc> UraiKategori(byte[] isi)
        {
            try
            {
                using JsonDocument dok = JsonDocument.Parse(BuangBom(isi));
                // Returning null instead of an empty map lets MuatTipeAsync tell a broken file
                // from one with no usable types.
                if (dok.RootElement.ValueKind != JsonValueKind.Array) { return null; }
                Dictionary<string, TipeIc> peta = new Dictionary<string, TipeIc>(StringComparer.Ordinal);
                foreach (JsonElement el in dok.RootElement.EnumerateArray())
                {
                    TipeIc tipe = new TipeIc
                    {
                        Tipe = AmbilString(el, "type"),
                        Kategori = AmbilString(el, "category"),
                        Alias = AmbilDaftarString(el, "aliases"),
                    };
                    List<KemasanIc> kemasan = new List<KemasanIc>();
                    if (el.TryGetProperty("packages", out JsonElement kj) && kj.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement k in kj.EnumerateArray()) { kemasan.Add(UraiKemasan(k)); }
                    }
                    tipe.Kemasan = kemasan.ToArray();
                    // Types without a name or without any package are left out. If a type name
                    // repeats, the later element replaces the earlier one.
                    if (tipe.Tipe.Length == 0 || tipe.Kemasan.Length == 0) { continue; }
                    peta[tipe.Tipe] = tipe;
                }
                return peta;
            }
            catch (Exception ex) { _ = ex; return null; }
        }

        private static KemasanIc UraiKemasan(JsonElement obj)
        {
            KemasanIc kemasan = new KemasanIc
            {
                Sumber = AmbilString(obj, "source"),
                JumlahPin = AmbilInt(obj, "pin_count"),
                Bulat = string.Equals(AmbilString(obj, "shape"), "ball", StringComparison.OrdinalIgnoreCase),
                Pin1 = AmbilString(obj, "pin1"),
            };
            // Ratio defaults to 1, and a zero or negative ratio is also replaced by 1.
            double rasio = AmbilDouble(obj, "ratio", 1d);
            kemasan.Rasio = rasio > 0 ? rasio : 1d;
            // Ref may be a string or an array. An array is joined with commas, so ["U2","U3"]
            // becomes "U2,U3", and non-string items in it are dropped. Any other kind leaves Ref
            // unset.
            if (obj.TryGetProperty("ref", out JsonElement rj))
            {
                if (rj.ValueKind == JsonValueKind.String) { kemasan.Ref = rj.GetString(); }
                else if (rj.ValueKind == JsonValueKind.Array) { kemasan.Ref = string.Join(",", AmbilDaftarString(obj, "ref")); }
            }
            List<PinIc> pinPinIc = new List<PinIc>();
            if (obj.TryGetProperty("pins", out JsonElement pj) && pj.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in pj.EnumerateArray())
                {
                    PinIc pin = new PinIc
                    {
                        Pin = AmbilString(p, "pin"),
                        Nama = AmbilString(p, "name"),
                        Kategori = AmbilString(p, "category"),
                        Status = AmbilString(p, "status"),
                        X = AmbilDouble(p, "x", 0),
                        Y = AmbilDouble(p, "y", 0),
                        W = AmbilDouble(p, "w", 0),
                        H = AmbilDouble(p, "h", 0),
                    };
                    // Dioda is set only when "diode" is numeric. Otherwise it keeps its default.
                    if (p.TryGetProperty("diode", out JsonElement dj) && dj.ValueKind == JsonValueKind.Number)
                    {
                        pin.Dioda = dj.GetDouble();
                    }
                    // Indeks is the pin's position in the "pins" array. It counts every pin,
                    // including those with empty fields.
                    pin.Indeks = pinPinIc.Count;
                    pinPinIc.Add(pin);
                }
            }
            kemasan.Pins = pinPinIc.ToArray();
            return kemasan;
        }

        /// <summary>Normalisasi kunci: buang nonhuruf/angka, UPPERCASE.</summary>
        public static string Normal(string s)
        {
            // Null or empty input gives "". After ToUpperInvariant, only ASCII A–Z and 0–9 are
            // kept, so "pm-8150a" becomes "PM8150A" and non-ASCII letters are dropped.
            if (string.IsNullOrEmpty(s)) { return ""; }
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = char.ToUpperInvariant(s[i]);
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) { sb.Append(ch); }
            }
            return sb.ToString();
        }

        /// <summary>Pencocok IC: kunci kosong selalu cocok; selain itu kunci-tipe/kunci-alias ATAU
        /// kunci-gabungan-seluruh-pin harus mengandung kunci.</summary>
        public static bool Cocok(EntriIc x, string kunci)
        {
            // kunci is compared as given, as an ordinal substring, with no normalization here. An
            // empty key matches every entry.
            if (string.IsNullOrEmpty(kunci)) { return true; }
            return CocokTipeAlias(x, kunci) || x.KunciPin.Contains(kunci, StringComparison.Ordinal);
        }

        /// <summary>Tipe/alias yang cocok kunci; daftar pin via <see cref="PinCocok"/>.</summary>
        private static bool CocokTipeAlias(EntriIc entri, string kunci)
        {
            if (entri.KunciTipe.Contains(kunci, StringComparison.Ordinal)) { return true; }
            for (int i = 0; i < entri.KunciAlias.Length; i++)
            {
                if (entri.KunciAlias[i].Contains(kunci, StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        /// <summary>Nama-nama pin (maks 4 + "…") yang kunci-nya cocok kunci; "" bila tipe/alias sudah cocok atau tak ada pin cocok.</summary>
        public static string PinCocok(EntriIc x, string kunci)
        {
            // Returns "" when the type or alias already matched, so pin names are listed only when
            // the match came from pins. NamaPin is split on spaces and each token is normalized
            // before the substring test.
            if (string.IsNullOrEmpty(kunci) || CocokTipeAlias(x, kunci)) { return ""; }
            List<string> cocok = new List<string>();
            string[] pin = x.NamaPin.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pin.Length; i++)
            {
                if (Normal(pin[i]).Contains(kunci, StringComparison.Ordinal)) { cocok.Add(pin[i]); }
            }
            if (cocok.Count == 0) { return ""; }
            // With six matching pins, only the first four are joined and " …" is appended.
            string hasil = string.Join(", ", cocok.GetRange(0, Math.Min(4, cocok.Count)));
            return cocok.Count <= 4 ? hasil : hasil + " …";
        }

        /// <summary>Urut pin: (panjang bagian-huruf, huruf OrdinalIgnoreCase, angka).</summary>
        public static int UrutPin(string a, string b)
        {
            // Null is treated as "". The letter part is compared by length first, so "B1" sorts
            // before "AA1". Equal letter parts then compare by number, so "A2" sorts before "A10".
            PecahPin(a ?? "", out string ah, out long an);
            PecahPin(b ?? "", out string bh, out long bn);
            int urutan = ah.Length.CompareTo(bh.Length);
            if (urutan == 0) { urutan = string.Compare(ah, bh, StringComparison.OrdinalIgnoreCase); }
            if (urutan == 0) { urutan = an.CompareTo(bn); }
            return urutan;
        }

        /// <summary>
        /// Splits leading ASCII letters from the digits that follow them.
        /// </summary>
        private static void PecahPin(string nama, out string huruf, out long angka)
        {
            int akhirHuruf = 0;
            while (akhirHuruf < nama.Length && ((nama[akhirHuruf] >= 'A' && nama[akhirHuruf] <= 'Z') || (nama[akhirHuruf] >= 'a' && nama[akhirHuruf] <= 'z'))) { akhirHuruf++; }
            int akhirAngka = akhirHuruf;
            while (akhirAngka < nama.Length && nama[akhirAngka] >= '0' && nama[akhirAngka] <= '9') { akhirAngka++; }
            // If anything remains after the digits, the whole name becomes the letter part with
            // number 0. For example, "A1_2" gives ("A1_2", 0).
            if (akhirAngka != nama.Length)
            {
                huruf = nama;
                angka = 0;
                return;
            }
            huruf = nama.Substring(0, akhirHuruf);
            // A name with no digits, or with digits too large for long (TryParse fails), gets
            // number 0.
            angka = akhirAngka == akhirHuruf || !long.TryParse(nama.Substring(akhirHuruf), out angka) ? 0 : angka;
        }

        /// <summary>Lewati BOM UTF-8 (3 byte) bila ada sebelum diparse.</summary>
        private static byte[] BuangBom(byte[] isi)
        {
            // When the first three bytes match, a shorter copy without them is returned. Otherwise
            // the same array is passed through unchanged.
            if (isi.Length >= 3 && isi[0] == 0xEF && isi[1] == 0xBB && isi[2] == 0xBF)
            {
                byte[] tanpaBom = new byte[isi.Length - 3];
                Buffer.BlockCopy(isi, 3, tanpaBom, 0, tanpaBom.Length);
                return tanpaBom;
            }
            return isi;
        }

        private static string AmbilString(JsonElement obj, string nama)
        {
            // A missing property, a non-string value or a null string all give "".
            return obj.TryGetProperty(nama, out JsonElement nilai) && nilai.ValueKind == JsonValueKind.String ? nilai.GetString() ?? "" : "";
        }

        private static string[] AmbilDaftarString(JsonElement obj, string nama)
        {
            if (!obj.TryGetProperty(nama, out JsonElement nilai) || nilai.ValueKind != JsonValueKind.Array) { return Array.Empty<string>(); }
            List<string> hasil = new List<string>();
            foreach (JsonElement item in nilai.EnumerateArray())
            {
                // Non-string items are skipped, so the result can be shorter than the JSON array.
                if (item.ValueKind == JsonValueKind.String) { hasil.Add(item.GetString()); }
            }
            return hasil.ToArray();
        }

        private static int AmbilInt(JsonElement obj, string nama)
        {
            // A number that does not fit Int32, or has a fraction, gives 0, just like a missing or
            // non-number value.
            return obj.TryGetProperty(nama, out JsonElement nilai) && nilai.ValueKind == JsonValueKind.Number && nilai.TryGetInt32(out int angka) ? angka : 0;
        }

        private static double AmbilDouble(JsonElement obj, string nama, double bawaan)
        {
            // Any JSON number is accepted through GetDouble. Only a missing or non-number value
            // falls back to bawaan.
            return obj.TryGetProperty(nama, out JsonElement nilai) && nilai.ValueKind == JsonValueKind.Number ? nilai.GetDouble() : bawaan;
        }
    }
}
