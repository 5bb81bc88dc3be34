/*
 * Turns a guide JSON document into named photos and pages keyed by id. Each page holds points,
 * nets made of polyline segments with end dots and labels, and optional variants that each carry
 * their own points. BacaAsync is the entry point: it looks the key up in a static cache, and only
 * on a miss does it run the synchronous parse on the thread pool and store a non-null result.
 * Parsing is lenient. Missing or wrongly typed fields become empty strings or 0, and invalid
 * entries are dropped. Only malformed JSON makes the whole read return null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// valrorio-guide.json, titik di atas foto filter. Valrorio membuatnya lewat panduan.
/// </summary>
public static class BerkasGuide
{
    public sealed class Foto
    {
        public string Berkas = "";
        public float  W, H;
    }

    public sealed class Titik
    {
        public float  X, Y;
        public string Nama = "";
        public string Nilai = "";
        public string Sisi = "";
        public string Golongan = "";
        /// <summary>Default true; false hanya bila berkas memuat "sure": false.</summary>
        public bool   Pasti = true;
    }

    public sealed class Ruas
    {
        public string    Sisi = "";
        public float[]   X = System.Array.Empty<float>();
        public float[]   Y = System.Array.Empty<float>();
        /// <summary>
        /// True only when "cont" is the JSON literal true; a missing value or the string "true"
        /// leaves it false.
        /// </summary>
        public bool      Sambung;
    }

    public sealed class Noktah
    {
        public float  X, Y;
        public string Sisi = "";
    }

    public sealed class Jalur
    {
        public string          Nama = "";
        public string          Warna = "";
        public string          Golongan = "";
        public string          Pin = "";
        public IList<Ruas>      Ruas  = new List<Ruas>();
        public IList<Noktah>    Ujung = new List<Noktah>();
        public IList<Noktah>    Label = new List<Noktah>();
    }

    /// <summary>Satu varian sebuah halaman: satu foto dengan komposisi berbeda, titiknya sendiri.</summary>
    public sealed class Varian
    {
        public string               Nama = "";
        public IList<Titik>         Titik = new List<Titik>();
    }

    public sealed class Halaman
    {
        public string     Id = "";
        public string     Nama = "";
        public string     Golongan = "";
        /// <summary>
        /// The initializer alone would not keep this default, because text returns "" for a missing
        /// kind; HalamanSatu therefore resets an empty kind to "points".
        /// </summary>
        public string     Jenis = "points";
        public string     Mode = "";
        public IList<Titik> Titik = new List<Titik>();
        public IList<Jalur> Jalur = new List<Jalur>();
        public IList<Varian> Varian = new List<Varian>();

        /// <summary>Titik sebuah varian. Tanpa varian jatuh ke daftar utama; varian di luar jangkauan jatuh ke varian pertama.</summary>
        public IList<Titik> TitikVarian(int varian)
        {
            // With no variants, the argument is ignored and the page-level list is returned. With
            // three variants, both TitikVarian(5) and TitikVarian(-1) fall back to index 0.
            if (Varian.Count == 0) return Titik;
            if (varian < 0 || varian >= Varian.Count) varian = 0;
            return Varian[varian].Titik;
        }
    }

    public sealed class Isi
    {
        /// <summary>
        /// Keys compare ordinally. A later photo or page with the same name or id replaces the
        /// earlier one.
        /// </summary>
        public Dictionary<string, Foto>    Foto   = new(StringComparer.Ordinal);
        public Dictionary<string, Halaman> Halaman = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Keys compare case-insensitively, so "Guide" and "guide" share one entry. Entries are never
    /// removed, and failed parses are not stored, so a later call with the same key parses again.
    /// </summary>
    static readonly Dictionary<string, Isi> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Baca isi berkas dari json. Hasil disimpan per kunci; kunci yang sudah ada langsung dikembalikan.
    /// </summary>
    public static async Task<Isi?> BacaAsync(string kunci, byte[]? json)
    {
        if (string.IsNullOrEmpty(kunci)) return null;
        // The cache is checked before json, so a cached key is returned even when json is null.
        // New bytes passed for a key that is already cached are ignored.
        if (Cache.TryGetValue(kunci, out Isi? hit)) return hit;

        if (json == null) return null;
        Isi? isi = await Task.Run(() => Baca(json));
        if (isi != null) Cache[kunci] = isi;
        return isi;
    }

    static Isi? Baca(byte[] json)
    {
        // Default options disallow comments and trailing commas, so either one raises
        // JsonException and the whole read yields null.
        JsonDocumentOptions doa = default;
        try
        {
            using JsonDocument jd = JsonDocument.Parse(json, doa);
            JsonElement root = jd.RootElement;
            Isi isi = new();
            if (root.TryGetProperty("photos", out JsonElement foto) && foto.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in foto.EnumerateObject())
                {
                    Foto f = new()
                    {
                        Berkas = text(p.Value, "file"),
                        W      = angka(p.Value, "w"),
                        H      = angka(p.Value, "h"),
                    };
                    // A photo is kept only when it has a non-empty file and positive width and
                    // height; a missing "w" reads as 0 and drops the entry.
                    if (f.Berkas.Length > 0 && f.W > 0 && f.H > 0) isi.Foto[p.Name] = f;
                }
            }
            if (root.TryGetProperty("pages", out JsonElement pg) && pg.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement hal in pg.EnumerateArray())
                {
                    Halaman? h = HalamanSatu(hal);
                    if (h != null) isi.Halaman[h.Id] = h;
                }
            }
            return isi;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Baca satu elemen pages: points, nets dan variants.</summary>
    static Halaman? HalamanSatu(JsonElement hal)
    {
        string id = text(hal, "id");
        // Pages without a string id are skipped, since the id is the dictionary key.
        if (id.Length == 0) return null;
        Halaman h = new() { Id = id, Nama = text(hal, "name"), Golongan = text(hal, "group"), Jenis = text(hal, "kind"), Mode = text(hal, "mode") };
        if (h.Jenis.Length == 0) h.Jenis = "points";
        // A "points" value that is not an array gives an empty list; an absent one keeps the
        // initial empty list.
        if (hal.TryGetProperty("points", out JsonElement titik)) h.Titik = BacaTitik(titik);
        if (hal.TryGetProperty("nets", out JsonElement nets) && nets.ValueKind == JsonValueKind.Array)
        {
            List<Jalur> daftar = new();
            foreach (JsonElement net in nets.EnumerateArray()) daftar.Add(BacaJalur(net));
            h.Jalur = daftar;
        }
        if (hal.TryGetProperty("variants", out JsonElement vars) && vars.ValueKind == JsonValueKind.Array)
        {
            List<Varian> daftar = new();
            foreach (JsonElement v in vars.EnumerateArray())
            {
                Varian varian = new() { Nama = text(v, "name") };
                // A variant without points still counts, with an empty list, so variant indexes
                // keep their order from the file.
                IList<Titik> tit = v.TryGetProperty("points", out JsonElement p) ? BacaTitik(p) : new List<Titik>();
                varian.Titik = tit;
                daftar.Add(varian);
            }
            h.Varian = daftar;
        }
        return h;
    }

    /// <summary>points; titik tanpa sisi dilewati.</summary>
    static IList<Titik> BacaTitik(JsonElement arr)
    {
        List<Titik> daftar = new();
        if (arr.ValueKind != JsonValueKind.Array) return daftar;
        foreach (JsonElement item in arr.EnumerateArray())
        {
            Titik t = new()
            {
                Nama  = text(item, "name"),
                Nilai = text(item, "value"),
                Sisi  = text(item, "side"),
                Golongan = text(item, "group"),
                X     = angka(item, "x"),
                Y     = angka(item, "y"),
                Pasti = !(item.TryGetProperty("sure", out JsonElement ps) && ps.ValueKind == JsonValueKind.False),
            };
            // A point is dropped when its side is missing or empty; missing coordinates stay 0 and
            // do not drop it.
            if (t.Sisi.Length > 0) daftar.Add(t);
        }
        return daftar;
    }

    /// <summary>nets di berkas: nama, warna, golongan, pin, ruas "lines" berisi "pts" dan "cont", dots ujung, label.</summary>
    static Jalur BacaJalur(JsonElement net)
    {
        Jalur j = new() { Nama = text(net, "name"), Warna = text(net, "color"), Golongan = text(net, "group"), Pin = text(net, "pin") };
        if (net.TryGetProperty("lines", out JsonElement lines) && lines.ValueKind == JsonValueKind.Array)
        {
            List<Ruas> ruas = new();
            foreach (JsonElement l in lines.EnumerateArray())
            {
                if (!l.TryGetProperty("pts", out JsonElement pts) || pts.ValueKind != JsonValueKind.Array) continue;
                List<float> px = new(), py = new();
                foreach (JsonElement kv in pts.EnumerateArray())
                {
                    // Each pair needs at least two elements, and extra elements are ignored. A
                    // non-numeric coordinate becomes 0 but the pair is kept, so X and Y always
                    // have equal length.
                    if (kv.ValueKind != JsonValueKind.Array || kv.GetArrayLength() < 2) continue;
                    px.Add(angka(kv[0])); py.Add(angka(kv[1]));
                }
                // A segment needs two usable pairs. For example, [[1,2],[3],[4,5]] gives X {1,4}
                // and Y {2,5} and is kept, while [[1,2],"x"] leaves one pair and is skipped.
                if (px.Count < 2) continue;
                Ruas r = new() { Sisi = text(l, "side"), X = px.ToArray(), Y = py.ToArray() };
                r.Sambung = l.TryGetProperty("cont", out JsonElement ct) && ct.ValueKind == JsonValueKind.True;
                ruas.Add(r);
            }
            j.Ruas = ruas;
        }
        // Unlike points, dots and labels keep every entry, even without a side.
        j.Ujung = BacaNoktah(net, "dots");
        j.Label = BacaNoktah(net, "labels");
        return j;
    }

    static IList<Noktah> BacaNoktah(JsonElement net, string nama)
    {
        List<Noktah> daftar = new();
        if (!net.TryGetProperty(nama, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array) return daftar;
        foreach (JsonElement n in arr.EnumerateArray())
        {
            Noktah d = new() { Sisi = text(n, "side"), X = angka(n, "x"), Y = angka(n, "y") };
            daftar.Add(d);
        }
        return daftar;
    }

    static string text(JsonElement el, string nama)
    {
        // Returns "" for a non-object element, a missing property or a non-string value; numbers
        // are not converted to text.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(nama, out JsonElement v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    static float angka(JsonElement el, string nama)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(nama, out JsonElement v)) return 0f;
        return angka(v);
    }

    static float angka(JsonElement strukturJson)
    {
        // Strings holding digits also give 0. The cast to float turns a double beyond float range,
        // such as 1e39, into infinity.
        if (strukturJson.ValueKind != JsonValueKind.Number || !strukturJson.TryGetDouble(out double sa)) return 0f;
        return (float)sa;
    }
}
