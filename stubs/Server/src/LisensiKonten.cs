// Stand-in for the licence/content server at LicenseServer.Url (clients: 001 Services/LicenseClient,
// Konten/KlienKonten, LayananKonten). Every licence answer refuses. The content side does the real
// work: challenge nonces, Ed25519 checks of nonce||purpose, the manifest, and board/group packages
// (a zip of the sample folder) encrypted to the device's X25519 key.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Valrorio.Stubs.Server.PelayanPengganti;

namespace Valrorio.Stubs.Server;

/// <summary>Layanan lisensi (selalu menolak) dan konten (challenge, manifest, paket papan).</summary>
public sealed partial class LisensiKonten
{
    /// <summary>Umur nonce challenge; dipakai sekali.</summary>
    private static readonly TimeSpan UmurNonce = TimeSpan.FromSeconds(120);

    /// <summary>Folder tiap kelompok di dalam folder papan, sesuai awalan id kelompok di klien.</summary>
    private static readonly string[] Kelompok = { "bitmap", "ringan", "skema", "guide" };

    private readonly string folder;
    private readonly ConcurrentDictionary<string, (string Uuid, string Tujuan, DateTime Sampai)> nonce = new();
    private readonly ConcurrentDictionary<string, (byte[] EdPub, byte[] XPub)> unit = new();

    /// <summary>Kunci tanda tangan pelayan ini (bukan kunci bawaan aplikasi); lahir tiap kali mulai.</summary>
    public (byte[] Priv, byte[] Pub) Kunci { get; } = KriptoPelayan.BuatEd25519();

    public LisensiKonten(string folderKonten) => folder = folderKonten;

    public void Pasang(WebApplication app, bool uji)
    {
        // Jawaban lisensi: semuanya menolak, dengan medan yang diurai klien (ok/error/detail/sebab).
        Tolak(app, "/api/v1/activate", "unknown_code", "This license code is not known to the license server.");
        Tolak(app, "/api/v1/appkey", "unknown_device", "This board has never been activated through the server.");
        foreach (var jalur in new[] { "activate", "enroll", "status", "resi", "hadiah", "pairing/buat", "pairing/status", "pairing/lepas" })
            Tolak(app, "/api/v1/content/" + jalur, "denied", "The license server does not license this device.");
        Tolak(app, "/api/v1/content/registrasi", "resi_tolak", "The registration receipt is not known to the license server.");
        Tolak(app, "/api/v1/content/voucher", "voucher_tidak_sah", "This voucher code is not known to the license server.");
        Tolak(app, "/api/v1/content/pairing/pakai", "pairing_tidak_sah", "This pairing code is not known to the license server.");
        Tolak(app, "/api/v1/content/payment-ticket", "ticket_unavailable", "The license server issues no checkout tickets.");

        app.MapPost("/api/v1/content/challenge", Challenge);
        app.MapPost("/api/v1/content/manifest", Manifest);
        app.MapPost("/api/v1/content/board", Board);
        app.MapGet("/api/v1/firmware/latest", (string? hw) => Firmware(hw));

        // Hanya mode uji: tes mendaftarkan kunci unitnya sendiri agar unduhan konten bisa dicoba.
        if (uji)
            app.MapPost("/uji/unit", async (HttpRequest r) =>
            {
                var isi = await BacaJsonAsync(r);
                var uuid = Teks(isi, "uuid");
                var ed = Base64(Teks(isi, "ed_pub_b64"));
                var x = Base64(Teks(isi, "x_pub_b64"));
                if (!UnitSah(uuid) || ed is not { Length: 32 } || x is not { Length: 32 })
                    return Json(400, new() { ["ok"] = false, ["error"] = "bad_request" });
                unit[uuid] = (ed, x);
                return Json(200, new() { ["ok"] = true });
            });
    }

    private static void Tolak(WebApplication app, string jalur, string kode, string detail) =>
        app.MapPost(jalur, () => Json(403, new()
        {
            ["ok"] = false,
            ["error"] = kode,
            ["detail"] = detail,
            ["sebab"] = "tidak_berlisensi",
        }));

    private async Task<IResult> Challenge(HttpRequest r)
    {
        var isi = await BacaJsonAsync(r);
        var uuid = Teks(isi, "uuid");
        var tujuan = Teks(isi, "tujuan");
        if (!UnitSah(uuid) || tujuan.Length == 0)
            return Json(400, new() { ["error"] = "bad_request", ["detail"] = "uuid or tujuan is missing." });
        var kini = DateTime.UtcNow;
        // Nonce yang kedaluwarsa dibuang tiap kali ada challenge baru.
        foreach (var lama in nonce.Where(n => n.Value.Sampai < kini).Select(n => n.Key).ToList())
            nonce.TryRemove(lama, out _);
        var n = Convert.ToBase64String(KriptoPelayan.Acak(32));
        nonce[n] = (uuid, tujuan, kini + UmurNonce);
        return Json(200, new() { ["nonce_b64"] = n, ["server_time"] = Sekarang() });
    }

    /// <summary>
    /// Unit dikenal, nonce miliknya untuk tujuan itu (dipakai sekali), dan tanda tangan
    /// Ed25519 atas nonce||tanda sah; null bila lolos, atau jawaban penolakannya.
    /// </summary>
    private IResult? PeriksaPermintaan(JsonElement? isi, string tujuan, string tanda, out (byte[] EdPub, byte[] XPub) kunci)
    {
        var uuid = Teks(isi, "uuid");
        var nonceB64 = Teks(isi, "nonce_b64");
        var dipakai = nonce.TryRemove(nonceB64, out var catatan);
        if (!unit.TryGetValue(uuid, out kunci))
            return Json(403, new() { ["error"] = "denied", ["detail"] = "The license server does not license this device.", ["sebab"] = "tidak_berlisensi" });
        if (!dipakai || catatan.Uuid != uuid || catatan.Tujuan != tujuan || catatan.Sampai < DateTime.UtcNow)
            return Json(401, new() { ["error"] = "bad_nonce" });
        var pesan = KriptoPelayan.Gabung(Base64(nonceB64) ?? [], Encoding.ASCII.GetBytes(tanda));
        if (!KriptoPelayan.Periksa(kunci.EdPub, pesan, Base64(Teks(isi, "sig_b64"))))
            return Json(401, new() { ["error"] = "bad_sig" });
        return null;
    }

    private async Task<IResult> Manifest(HttpRequest r)
    {
        var isi = await BacaJsonAsync(r);
        var tolak = PeriksaPermintaan(isi, "manifest", "manifest", out _);
        if (tolak is not null) return tolak;
        var jalur = Path.Combine(folder, "manifest.json");
        if (!File.Exists(jalur)) return Json(503, new() { ["error"] = "no_manifest" });
        var teks = await File.ReadAllTextAsync(jalur);
        using var doc = JsonDocument.Parse(teks);
        var versi = Teks(doc.RootElement, "versi");
        // Klien yang sudah memegang versi ini cukup diberi tahu "sama".
        if (versi.Length > 0 && versi == Teks(isi, "punya_versi"))
            return Json(200, new() { ["sama"] = true });
        return Results.Text(teks, "application/json", Encoding.UTF8);
    }

    private async Task<IResult> Board(HttpRequest r)
    {
        var isi = await BacaJsonAsync(r);
        var id = Teks(isi, "board_id");
        var tolak = PeriksaPermintaan(isi, "board", id, out var kunci);
        if (tolak is not null) return tolak;
        var (status, zip) = BangunPaket(id);
        if (zip is null)
            return Json(status, new() { ["error"] = status == 410 ? "gone" : "unknown_board" });
        var aad = "valrorio-objek|" + id + "|" + Teks(isi, "uuid");
        var aadByte = Encoding.UTF8.GetBytes(aad);
        var cek = KriptoPelayan.Acak(32);
        var objek = KriptoPelayan.AeadTutup(cek, zip, aadByte);
        var (epk, terbungkus) = KriptoPelayan.BungkusCek(kunci.XPub, cek, aadByte);
        Array.Clear(cek);
        return Json(200, new()
        {
            ["object_b64"] = Convert.ToBase64String(objek),
            ["epk_b64"] = Convert.ToBase64String(epk),
            ["wrapped_cek_b64"] = Convert.ToBase64String(terbungkus),
            ["aad"] = aad,
        });
    }

    /// <summary>
    /// Paket untuk satu id: papan penuh <c>boards/&lt;id&gt;</c> (gabungan semua folder kelompok),
    /// satu kelompok <c>bitmap-|ringan-|skema-|guide-&lt;id&gt;</c> (410 bila papan tak memuatnya),
    /// atau paket global <c>paket/&lt;id&gt;</c>. Isinya zip entri bernama relatif terhadap
    /// folder kelompok/paket.
    /// </summary>
    public (int Status, byte[]? Zip) BangunPaket(string id)
    {
        if (!Aman(id)) return (404, null);
        var papan = Path.Combine(folder, "boards");
        var m = PolaKelompok().Match(id);
        if (m.Success && Directory.Exists(Path.Combine(papan, m.Groups[2].Value)))
        {
            var sub = Path.Combine(papan, m.Groups[2].Value, m.Groups[1].Value);
            return Directory.Exists(sub) ? (200, Zip(new[] { sub })) : (410, null);
        }
        if (Directory.Exists(Path.Combine(papan, id)))
            return (200, Zip(Kelompok.Select(k => Path.Combine(papan, id, k)).Where(Directory.Exists)));
        var global = Path.Combine(folder, "paket", id);
        return Directory.Exists(global) ? (200, Zip(new[] { global })) : (404, null);
    }

    private static byte[] Zip(IEnumerable<string> akar)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var a in akar)
                foreach (var f in Directory.GetFiles(a, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    var e = zip.CreateEntry(Path.GetRelativePath(a, f).Replace('\\', '/'), CompressionLevel.Optimal);
                    using var tulis = e.Open();
                    tulis.Write(File.ReadAllBytes(f));
                }
        return ms.ToArray();
    }

    /// <summary>Manifest firmware terbaru per hw dari <c>firmware/&lt;hw&gt;.json</c>; tak ada = 404.</summary>
    private IResult Firmware(string? hw)
    {
        var jalur = Path.Combine(folder, "firmware", (hw ?? "") + ".json");
        return Aman(hw ?? "") && File.Exists(jalur)
            ? Results.Text(File.ReadAllText(jalur), "application/json", Encoding.UTF8)
            : Json(404, new() { ["ok"] = false, ["error"] = "no_build" });
    }

    private static bool UnitSah(string uuid) => uuid.Length == 32 && uuid.All(Uri.IsHexDigit);

    [GeneratedRegex("^(bitmap|ringan|skema|guide)-([0-9a-f]{24})$")]
    private static partial Regex PolaKelompok();
}
