/*
 * Keeps a PCB colour and an optional pad colour for each board, stored as hex strings in one JSON
 * file in the app data folder and held in a static dictionary behind one lock. Cari and Ada read
 * the dictionary, which is loaded from the file on first use. UkurAsync decodes a board photo on a
 * worker task, estimates the colours with Ukur, stores the entry, rewrites the file and increments
 * Versi. Both paths build their key with Kunci from brand and type joined by a space, so a lookup
 * only hits what a measurement stored under the same text. I/O and parse failures are swallowed
 * and treated as no colour.
 */
using System.Text.Json;

namespace Valrorio.Lite.App.BoardViewer;

/// <summary>Cache warna PCB per board. Diisi sekali per papan dari foto papan; <see cref="Cari"/> membaca tanpa menunggu.</summary>
public static class WarnaPapan
{
    /// <summary>Kunci = nama dinormalisasi, Nilai = {"pcb": hex, "pad": hex}. null sampai berkas pertama kali dimuat.</summary>
    private static Dictionary<string, Dictionary<string, string>>? data;
    /// <summary>
    /// Guards both data and sedangDiukur, because the worker task writes them while Cari reads
    /// them.
    /// </summary>
    private static readonly object gembok = new();
    /// <summary>
    /// Keys whose measurement is still running, so a repeated UkurAsync for the same board starts
    /// no second task.
    /// </summary>
    private static readonly HashSet<string> sedangDiukur = new(StringComparer.OrdinalIgnoreCase);
    private static int versi;

    /// <summary>
    /// Goes up after each successful save, so a reader can compare it with a remembered value to
    /// see that new colours arrived.
    /// </summary>
    public static int Versi => Volatile.Read(ref versi);
    private static string Berkas => Path.Combine(Microsoft.Maui.Storage.FileSystem.Current.AppDataDirectory, "warna-papan.json");

    /// <summary>
    /// Null becomes empty and slashes become spaces before trimming, so " ab 1/2 " becomes "AB 1
    /// 2".
    /// </summary>
    public static string Kunci(string nama) => (nama ?? "").Replace('/', ' ').Trim().ToUpperInvariant();

    /// <summary>PCB &amp; pad warna asli dari cache. False kalau nama kosong atau papan belum pernah diukur.</summary>
    public static bool Cari(string nama, out Color pcb, out Color? pad)
    {
        pcb = Colors.Transparent;
        pad = null;
        string k = Kunci(nama);
        if (k.Length == 0) return false;
        lock (gembok)
        {
            // On the first call this reads the file from disk while the lock is held.
            Muat();
            if (data is null || !data.TryGetValue(k, out var rec)) return false;
            if (!rec.TryGetValue("pcb", out var v) || string.IsNullOrEmpty(v)) return false;
            try
            {
                // If the pcb string fails to parse, the lookup fails. A bad pad string also makes
                // it fail, even though pcb was already assigned.
                pcb = Color.FromArgb(v);
                if (rec.TryGetValue("pad", out var hp) && !string.IsNullOrEmpty(hp)) pad = Color.FromArgb(hp);
                return true;
            }
            catch { return false; }
        }
    }

    public static bool Ada(string merek, string tipe) => Cari($"{merek} {tipe}", out _, out _);

    /// <summary>Ukur warna papan dari foto di latar belakang. Aman dipanggil berulang; pekerjaan ganda dilewati.</summary>
    public static void UkurAsync(string merek, string tipe, byte[]? foto)
    {
        if (foto is null || foto.Length == 0) return;
        string k = Kunci($"{merek} {tipe}");
        // Add returns false while the key is already being measured. Existing cached colours are
        // not checked, so a later call measures again and overwrites them.
        lock (gembok) { if (!sedangDiukur.Add(k)) return; }
        // Fire-and-forget. The finally block frees the key even after a failure, so a later call
        // can retry.
        _ = Task.Run(() =>
        {
            try
            {
                if (!Ukur(foto, out string pcb, out string pad)) return;
                lock (gembok)
                {
                    Muat();
                    data ??= new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    data[k] = new Dictionary<string, string> { ["pcb"] = pcb, ["pad"] = pad };
                    Simpan();
                }
                Interlocked.Increment(ref versi);
            }
            catch { /* cache hanyalah kosmetik */ }
            finally { lock (gembok) { sedangDiukur.Remove(k); } }
        });
    }

    private static void Muat()
    {
        if (data is not null) return;
        // Assigned before reading, so a missing or corrupt file is tried only once per process;
        // later calls return at the first check.
        data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(Berkas)) return;
            var d = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Berkas));
            // Copying the entries keeps the case-insensitive comparer for lookups.
            if (d is not null) foreach (var kv in d) data[kv.Key] = kv.Value;
        }
        catch { /* berkas korup: anggap kosong, akan terisi ulang saat papan diukur */ }
    }

    private static void Simpan()
    {
        // Serialises the whole dictionary on every save.
        try { File.WriteAllText(Berkas, JsonSerializer.Serialize(data)); }
        catch { /* cache hanyalah kosmetik */ }
    }

    /// <summary>Warna dominan di bidang PCB, dan warna pad bila ada.</summary>
    private static bool Ukur(byte[] b, out string pcb, out string pad)
    {
        pcb = "";
        pad = "";
        using var bmp = SkiaSharp.SKBitmap.Decode(b);
        if (bmp is null || bmp.Width < 8 || bmp.Height < 8) return false;
        // The step keeps the longer side near 240 samples. For example, 4000×3000 gives step 16,
        // which samples about 250×188 points.
        int langkah = Math.Max(1, Math.Max(bmp.Width, bmp.Height) / 240);
        var seHue = new long[24, 4];
        long hr = 0, hg = 0, hb = 0, hn = 0;
        long pr = 0, pg = 0, pb = 0, pn = 0;
        long n = 0;
        for (int y = 0; y < bmp.Height; y += langkah)
            for (int x = 0; x < bmp.Width; x += langkah)
            {
                var k = bmp.GetPixel(x, y);
                int r = k.Red, g = k.Green, bl = k.Blue;
                int mx = Math.Max(r, Math.Max(g, bl)), mn = Math.Min(r, Math.Min(g, bl));
                double val = mx / 255.0, sat = mx == 0 ? 0 : (double)(mx - mn) / mx;
                if (val > 0.86 && sat < 0.12) continue; // teks silkscreen & bingkai: putih menutup PCB
                n++;
                // Saturated, not-dark pixels are sorted by hue. Bright gold-yellow ones (28–58°)
                // feed the pad average, and the rest go into 24 bins of 15°, with % 24 folding 360
                // into bin 0. Dark grey pixels feed a fallback. Other pixels only count toward n.
                if (sat >= 0.30 && val >= 0.18)
                {
                    double h = Hue(r, g, bl, mx, mn);
                    if (h is >= 28 and <= 58 && val >= 0.45) { pr += r; pg += g; pb += bl; pn++; }
                    else { int s = (int)(h / 15) % 24; seHue[s, 0] += r; seHue[s, 1] += g; seHue[s, 2] += bl; seHue[s, 3]++; }
                }
                else if (val < 0.22) { hr += r; hg += g; hb += bl; hn++; }
            }
        // Fewer than 100 kept samples is treated as no result.
        if (n < 100) return false;
        int best = -1; long bestN = 0;
        for (int s = 0; s < 24; s++)
        {
            // Each bin is scored together with its two circular neighbours, so a colour split
            // across a 15° boundary can still win. Ties keep the lower bin.
            long t = seHue[(s + 23) % 24, 3] + seHue[s, 3] + seHue[(s + 1) % 24, 3];
            if (t > bestN) { bestN = t; best = s; }
        }
        // The winning window must hold at least 20% of n (200 of 1000). Failing that, dark pixels
        // at 20% give a dark board colour, otherwise there is no result. Because n ≥ 100, kn is at
        // least 20 here.
        if (best >= 0 && bestN >= n * 0.20)
        {
            long kr = 0, kg = 0, kb = 0, kn = 0;
            for (int d = -1; d <= 1; d++) { int s = (best + d + 24) % 24; kr += seHue[s, 0]; kg += seHue[s, 1]; kb += seHue[s, 2]; kn += seHue[s, 3]; }
            pcb = Hex(kr / kn, kg / kn, kb / kn);
        }
        else if (hn >= n * 0.20) pcb = Hex(hr / hn, hg / hn, hb / hn);
        else return false;
        // A pad colour needs at least 30 samples. Otherwise pad stays empty and Cari reports no
        // pad.
        if (pn >= 30) pad = Hex(pr / pn, pg / pn, pb / pn);
        return true;
    }

    private static double Hue(int r, int g, int b, int mx, int mn)
    {
        double d = mx - mn;
        if (d <= 0) return 0;
        // HSV hue from the channel holding the maximum. For pure green (0,128,0), g is the
        // maximum, giving 60×(0+2)=120. Negative results from the red branch wrap by adding 360.
        double h = mx == r ? 60 * (((g - b) / d) % 6) : mx == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        return h < 0 ? h + 360 : h;
    }

    /// <summary>
    /// Two lowercase hex digits per channel; the averages are at most 255. For example, (26,77,51)
    /// gives #1a4d33.
    /// </summary>
    private static string Hex(long r, long g, long b) => "#" + ((int)r).ToString("x2") + ((int)g).ToString("x2") + ((int)b).ToString("x2");
}
