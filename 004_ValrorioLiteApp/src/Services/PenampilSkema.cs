/*
 * Serves PDF documents from memory to a PDF.js page running in WebView2. Daftarkan stores bytes
 * under a SHA-1 hex token in a bounded FIFO store, and Alamat builds the page address carrying
 * that token. When the page posts a {minta: token} web message, TerimaPesan answers with the bytes
 * as base64 JSON built by JawabMinta. SiapkanAsync must succeed first: it extracts the packaged
 * PDF.js archive once and rewrites pdf.html with the current theme's CSS. Registration and
 * preparation both trigger a SecurityGate scan and refuse to work while SkemaDiblok is set.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using PmicDiagram;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Penampil SKEMA — pratinjau PDF berbasis PDF.js di WebView2. Aset disajikan pada
/// origin <c>https://valrorio-skema.local/</c> dari folder cache. Dokumen disimpan di memori
/// sebagai token→bita dan dikirim ke halaman lewat WebMessage.
/// <para>
/// Aset diekstrak dari paket aplikasi (<c>pdfjs.zip</c>) di thread kerja
/// (<c>Task.Run</c>), bukan diunduh saat runtime.
/// </para>
/// </summary>
public static class PenampilSkema
{
    public const string Host = "valrorio-skema.local";

    // ---- Token→bita dokumen (alur dalam-memori) ----
    /// <summary>Simpan bita sebagai dokumen bertoken (sha1 kunci). Mengusir yang lebih lama
    /// (FIFO) bila lebih dari <see cref="BatasSimpanan"/> dokumen atau melampaui
    /// <see cref="BatasBita"/>; dokumen terbaru selalu disimpan.</summary>
    public static string Daftarkan(string kunci, byte[] isi)
    {
        // RunScan only starts a background scan, or does nothing if one is already running, so the
        // check below sees the result of an earlier scan rather than this one.
        SecurityGate.RunScan();
        if (SecurityGate.SkemaDiblok) return "";
        if (isi == null || isi.Length == 0) return "";
        var tok = Sha1Hex(kunci);               // id stabil untuk kunci yang sama
        lock (_kunci)
        {
            // Remove followed by Add moves a re-registered token to the end of _urutan as the
            // newest entry, without listing it twice.
            _simpanan[tok] = isi;
            _urutan.Remove(tok);
            _urutan.Add(tok);
            long jumlah = 0;
            // The total is recomputed over every stored document on each call, not tracked
            // incrementally.
            for (int i = 0; i < _urutan.Count; i++) jumlah += _simpanan[_urutan[i]].Length;
            // The Count > 1 guard keeps the newest document even when it alone exceeds BatasBita.
            // Example: an older 10 MiB entry plus a new 300 MiB one total 310 MiB; the 10 MiB
            // entry is evicted and the loop stops at one entry.
            while (_urutan.Count > BatasSimpanan || (_urutan.Count > 1 && jumlah > BatasBita))
            {
                var lama = _urutan[0];
                jumlah -= _simpanan[lama].Length;
                _simpanan.Remove(lama);
                _urutan.RemoveAt(0);
            }
        }
        return tok;
    }
    /// <summary>Apakah dokumen untuk token ini masih tersimpan.</summary>
    public static bool Tersedia(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        lock (_kunci) return _simpanan.ContainsKey(token);
    }

    private static string Sha1Hex(string s)
    {
        using (var sha = SHA1.Create())
        {
            // A null key is hashed as an empty string, so null and "" share a token; each byte
            // becomes two lowercase hex digits, giving 40 characters.
            var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Extracted assets and the generated pdf.html live here, under the app cache directory.
    /// </summary>
    private static string Folder => Path.Combine(FileSystem.CacheDirectory, "pdfjs-skema");
    public static string Akar => Folder;
    private static readonly SemaphoreSlim _kunciAset = new(1, 1);
    private static bool _siapHabis;

    // ---- Variabel CSS tema untuk pdf.html ----
    private static string BangunAkar()
    {
        // The :root block replaces __AKAR__ in the template. In dark mode (body.gelap), pages take
        // the stage colour and their canvases get the SVG filter.
        var sb = new System.Text.StringBuilder();
        sb.Append(":root{")
          .Append("--page:").Append(WarnaHex(Theme.Current.PageBg)).Append(';')
          .Append("--stage:").Append(WarnaHex(Theme.Current.PageBg)).Append(';')
          .Append("--ink:").Append(WarnaHex(Theme.Current.TextPrimary)).Append(';')
          .Append("--muted:").Append(WarnaHex(Theme.Current.TextMuted)).Append(';')
          .Append("--line:").Append(WarnaHex(Theme.Current.SurfaceStroke)).Append(';')
          .Append("--sig:").Append(WarnaHex(Theme.Current.Accent)).Append(';')
          .Append("--sig-soft:").Append(WarnaHex(Theme.Current.Selected)).Append(';')
          .Append("--raise:").Append(WarnaHex(Theme.Current.ControlQuiet)).Append(';')
          .Append("--good:").Append(WarnaHex(Theme.Current.DummyGood)).Append(';')
          .Append("--tip:").Append(WarnaHex(Theme.Current.Control)).Append(';')
          .Append("--tip-ink:").Append(WarnaHex(Theme.Current.TextPrimary)).Append(';')
          .Append("--on-sig:").Append(WarnaTeks(Theme.Current.Accent)).Append(';')
          .Append("--panel:").Append(WarnaRgba(Theme.Current.Surface, 0.96f)).Append(';')
          .Append('}')
          .Append("#findList{display:none!important}")
          .Append("body.gelap .pdfViewer .page{background:var(--stage)!important}")
          .Append("body.gelap .pdfViewer .page canvas{filter:").Append(FilterGelapSkema()).Append("!important}");
        return sb.ToString();
    }
    /// <summary>
    /// Channels in 0..1 are scaled to 0..255 with Math.Round, which rounds halves to even: 0.5
    /// gives 127.5, which rounds to 128 and prints as 80.
    /// </summary>
    private static string WarnaHex(Microsoft.Maui.Graphics.Color c)
        => $"#{ToByte(c.Red):X2}{ToByte(c.Green):X2}{ToByte(c.Blue):X2}";
    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator regardless of the system culture.
    /// </summary>
    private static string WarnaRgba(Microsoft.Maui.Graphics.Color c, float a)
        => System.FormattableString.Invariant($"rgba({ToByteValue(c.Red)},{ToByteValue(c.Green)},{ToByteValue(c.Blue)},{a:0.##})");
    /// <summary>
    /// Uses luma weights applied directly to the channel values. Yellow (1,1,0) scores 0.93 and
    /// gets dark text; pure blue scores 0.07 and gets white.
    /// </summary>
    private static string WarnaTeks(Microsoft.Maui.Graphics.Color c)
        => .2126f * c.Red + .7152f * c.Green + .0722f * c.Blue > .55f ? "#111111" : "#FFFFFF";
    private static string FilterGelapSkema()
    {
        var c = Theme.Current.PageBg;
        // Each colour row computes out = 1 + (bg - 1) * in, while alpha passes through. White
        // paper therefore becomes the page background and black ink becomes white. With a red
        // background channel of 0.1, white maps to 0.1 and black to 1.
        var m = $"{FormatDecimal(c.Red - 1f)} 0 0 0 1 0 {FormatDecimal(c.Green - 1f)} 0 0 1 0 0 {FormatDecimal(c.Blue - 1f)} 0 1 0 0 0 1 0";
        var svg = $"<svg xmlns='http://www.w3.org/2000/svg'><filter id='skd' color-interpolation-filters='sRGB'><feColorMatrix type='matrix' values='{m}'/></filter></svg>";
        // The SVG is percent-escaped into a data URI, and the fragment selects the filter by its
        // id.
        return $"url(\"data:image/svg+xml,{Uri.EscapeDataString(svg)}#skd\")";
    }
    internal static int ToByte(float v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
    internal static int ToByteValue(float v) => Math.Clamp((int)Math.Round(v * 255), 0, 255);
    /// <summary>
    /// Up to four decimals in invariant culture, so -0.9 prints as "-0.9".
    /// </summary>
    internal static string FormatDecimal(float v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Tulis pdf.html dari pdf.tpl.html dengan variabel tema terkini; berkas
    /// tidak ditulis ulang bila isinya sudah sama.</summary>
    private static bool SiapkanLayarBaca()
    {
        try
        {
            var cssSumber = Path.Combine(Folder, "pdf.tpl.html");
            var cssSasaran = Path.Combine(Folder, "pdf.html");
            if (!File.Exists(cssSumber)) return false;
            // __HPCLS__ is always filled with an empty string here.
            var hp = "";
            var teks = File.ReadAllText(cssSumber)
                .Replace("__AKAR__", BangunAkar())
                .Replace("__HPCLS__", hp);
            // Leaving an identical file alone means the file is only rewritten when the theme
            // colours change.
            if (File.Exists(cssSasaran) && File.ReadAllText(cssSasaran) == teks) return true;
            File.WriteAllText(cssSasaran, teks);
            return true;
        }
        catch (Exception)
        {
            // Any IO error becomes false, which SiapkanAsync returns to its caller.
            return false;
        }
    }

    /// <summary>Jawaban JSON <c>{skema,b64}</c> untuk token. Null bila token kosong atau
    /// bukan heksadesimal; <c>b64</c> kosong bila token tidak dikenal.</summary>
    public static string JawabMinta(string token)
    {
        // TokenHex also accepts uppercase digits, but stored tokens are lowercase and lookup is
        // ordinal. An uppercase token therefore gets a reply with an empty b64.
        if (string.IsNullOrEmpty(token) || !TokenHex(token)) return null;
        byte[] b;
        lock (_kunci) _simpanan.TryGetValue(token, out b);
        // Base64 needs about four characters per three bytes, and the extra 96 covers the JSON
        // wrapper. For example, 300 bytes reserves 496 characters.
        var sb = new System.Text.StringBuilder(b == null ? 64 : b.Length / 3 * 4 + 96);
        // The token is inserted unescaped; only hex digits reach this point.
        sb.Append("{\"skema\":\"").Append(token).Append("\",\"b64\":\"");
        if (b != null) sb.Append(System.Convert.ToBase64String(b));
        sb.Append("\"}");
        return sb.ToString();
    }

    /// <summary>Dipicu untuk pesan kata/buku/layout: (webview, jenis, teks, file).</summary>
    public static event System.Action<CoreWebView2, string, string, string> Pesan;
    /// <summary>Sambungkan penerima pesan ke CoreWebView2; aman dipanggil berulang
    /// karena penerima dilepas dulu sebelum dipasang.</summary>
    public static void Layani(CoreWebView2 inti)
    {
        if (inti == null) return;
        // Removing the handler before adding it keeps a single subscription when Layani is called
        // again on the same instance.
        inti.Settings.IsWebMessageEnabled = true;
        inti.WebMessageReceived -= TerimaPesan;
        inti.WebMessageReceived += TerimaPesan;
    }

    private static void TerimaPesan(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var c = s as CoreWebView2;
        if (c == null) return;
        try
        {
            string m = null, kata = null, buku = null, file = "";
            using (var d = JsonDocument.Parse(e.WebMessageAsJson))
            {
                if (d.RootElement.ValueKind == JsonValueKind.Object)
                {
                    JsonElement el;
                    // Only the first matching key counts, checked in the order minta, kata, buku,
                    // layout. A message carrying both minta and kata is treated as a request.
                    if (d.RootElement.TryGetProperty("minta", out el) && el.ValueKind == JsonValueKind.String) m = el.GetString();
                    else if (d.RootElement.TryGetProperty("kata", out el) && el.ValueKind == JsonValueKind.String) { kata = "kata"; buku = el.GetString(); }
                    else if (d.RootElement.TryGetProperty("buku", out el) && el.ValueKind == JsonValueKind.String) { kata = "buku"; buku = el.GetString(); }
                    else if (d.RootElement.TryGetProperty("layout", out el) && el.ValueKind == JsonValueKind.String) { kata = "layout"; buku = el.GetString(); }
                    // file is read only for notification messages and otherwise stays "".
                    if (kata != null && d.RootElement.TryGetProperty("file", out el) && el.ValueKind == JsonValueKind.String) file = el.GetString() ?? "";
                }
            }
            // Notifications get no reply. They are raised only when there is a subscriber and the
            // text is not blank, and the text is trimmed first.
            if (kata != null) { if (Pesan != null && !string.IsNullOrWhiteSpace(buku)) Pesan(c, kata, buku.Trim(), file); return; }
            // Messages that are not objects, or that have none of the keys, leave m null, so
            // JawabMinta returns null and nothing is posted.
            var jawab = JawabMinta(m);
            if (jawab != null) c.PostWebMessageAsJson(jawab);
        }
        catch (Exception) { }
    }

    private static bool TokenHex(string s)
    {
        for (int i = 0; i < s.Length; i++) if (!Uri.IsHexDigit(s[i])) return false;
        return s.Length > 0;
    }

    private static readonly Dictionary<string, byte[]> _simpanan = new(StringComparer.Ordinal);
    private static readonly List<string> _urutan = new();
    private static readonly object _kunci = new();
    private const int BatasSimpanan = 8;
    private const long BatasBita = 240L << 20;

    /// <summary>Pastikan aset PDF.js terpasang dan pdf.html sesuai tema. False bila
    /// penampil diblokir atau persiapan gagal.</summary>
    public static async Task<bool> SiapkanAsync()
    {
        SecurityGate.RunScan();
        if (SecurityGate.SkemaDiblok) return false;
        // Assets come first because pdf.tpl.html is supplied by the extracted archive.
        if (!await PasangAsetAsync()) return false;
        return SiapkanLayarBaca();
    }

    private static async Task<bool> PasangAsetAsync()
    {
        // This unlocked fast path skips the semaphore once assets are ready. The re-check after
        // WaitAsync stops concurrent callers from extracting twice.
        if (_siapHabis) return true;
        await _kunciAset.WaitAsync();
        try
        {
            if (_siapHabis) return true;
            var dir = Folder;
            var penanda = Path.Combine(dir, ".untai");
            // A matching marker file left by an earlier extraction lets later runs skip unpacking.
            if (File.Exists(penanda) && File.ReadAllText(penanda) == "pdfjs28")
            {
                _siapHabis = true;
                return true;
            }
            using (var s = await FileSystem.OpenAppPackageFileAsync("pdfjs.zip"))
            using (var isiZip = new MemoryStream())
            {
                // Buffering in memory gives a seekable stream that the worker thread can unzip;
                // Position is reset because the copy leaves it at the end.
                await s.CopyToAsync(isiZip);
                await Task.Run(() =>
                {
                    // Deleting the folder first also removes any stale pdf.html, which
                    // SiapkanLayarBaca then regenerates.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    Directory.CreateDirectory(dir);
                    isiZip.Position = 0;
                    using (var zip = new System.IO.Compression.ZipArchive(isiZip, System.IO.Compression.ZipArchiveMode.Read))
                        zip.ExtractToDirectory(dir, overwriteFiles: true);
                    TambalPdfJs(Path.Combine(dir, "pdf.js"));
                    // The marker is written last, so an interrupted extraction lacks it and is
                    // redone on the next call.
                    File.WriteAllText(penanda, "pdfjs28");
                });
            }
            _siapHabis = true;
            return true;
        }
        catch (Exception)
        {
            // _siapHabis stays false on failure, so the next call retries the whole installation.
            return false;
        }
        finally { _kunciAset.Release(); }
    }

    /// <summary>Bungkus <c>$('find').focus()</c> dan <c>$('find').select()</c> di pdf.js agar
    /// tidak berjalan bila body berkelas "hp". Berkas yang sudah ditambal tidak ditulis ulang.</summary>
    private static void TambalPdfJs(string pdfJsPath)
    {
        try
        {
            if (!File.Exists(pdfJsPath)) return;
            var teks = File.ReadAllText(pdfJsPath);
            // A file that already contains the wrapped call is left untouched, so patching can run
            // repeatedly.
            if (teks.Contains("classList.contains('hp'))$('find').focus()")) return; // sudah ditambal
            var beres = teks
                .Replace("$('find').focus();", "if(!document.body.classList.contains('hp'))$('find').focus();")
                .Replace("$('find').select();", "if(!document.body.classList.contains('hp'))$('find').select();");
            // Nothing is written when neither call pattern occurs in the file.
            if (beres != teks) File.WriteAllText(pdfJsPath, beres);
        }
        catch (Exception) { }
    }
    /// <summary>Alamat pdf.html untuk token dokumen; kosong bila token kosong.</summary>
    public static string Alamat(string token, bool skema = false, bool infoApp = false)
    {
        if (string.IsNullOrEmpty(token)) return "";
        // The file parameter is escaped whole, so "mem:" reaches the page with its colon encoded
        // as %3A.
        var a = "https://" + Host + "/pdf.html?file=" + Uri.EscapeDataString("mem:" + token);
        // The two flags are separate statements and are appended independently.
        if (skema) a += "&cari=skema"; if (infoApp) a += "&info=app";
        // The theme kind is sent as its integer value.
        a += "&tema=" + ((int)Theme.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!Theme.BidangTerang) a += "&kertas=gelap";
        return a;
    }
}
