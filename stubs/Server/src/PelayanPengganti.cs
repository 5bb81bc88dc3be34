// Stand-in for the app's outside servers, as one local program: the licence/content server
// (LicenseServer.Url), sign-in (identitytoolkit/securetoken, AkunClient), registration
// (daftar: DaftarClient), checkout (AlamatCheckout.Url, KlienCheckout) and updates
// (UpdateServer.Url, update-list). The app reaches it through VALRORIO_SERVER.
// A licence answer here always refuses; checkout answers unpaid.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valrorio.Stubs.Server;

/// <summary>
/// Pelayan pengganti: satu WebApplication yang memuat kelima layanan luar.
/// Mode uji (<c>uji</c>) membuka jalur /uji/ yang hanya dipakai tes sendiri.
/// </summary>
public sealed class PelayanPengganti : IAsyncDisposable
{
    private readonly WebApplication app;

    /// <summary>Alamat dasar yang benar-benar terikat, tanpa garis miring di ujung.</summary>
    public string Alamat { get; private set; } = "";

    /// <summary>Folder konten contoh (manifest, papan, paket, pembaruan, checkout).</summary>
    public string FolderKonten { get; }

    private PelayanPengganti(WebApplication app, string folderKonten)
    {
        this.app = app;
        FolderKonten = folderKonten;
    }

    /// <summary>
    /// Mulai pelayan di <paramref name="alamat"/> (port 0 = port bebas). <paramref name="uji"/>
    /// hanya dinyalakan oleh tes: mendaftarkan kunci unit uji dan menandai pesanan lunas.
    /// </summary>
    public static async Task<PelayanPengganti> MulaiAsync(string alamat = "http://127.0.0.1:0",
        string? folderKonten = null, bool uji = false, Action<string>? log = null)
    {
        var folder = Path.GetFullPath(folderKonten ?? Path.Combine(AppContext.BaseDirectory, "content"));
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.UseUrls(alamat);
        var app = builder.Build();
        var catat = log ?? (_ => { });

        var konten = new LisensiKonten(folder);
        var akun = new AkunPengganti(catat);
        new DaftarPengganti(akun, konten.Kunci).Pasang(app);
        konten.Pasang(app, uji);
        akun.Pasang(app);
        new CheckoutPengganti(folder).Pasang(app, uji);
        new PembaruanPengganti(folder).Pasang(app);

        await app.StartAsync().ConfigureAwait(false);
        var terikat = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        var pelayan = new PelayanPengganti(app, folder)
        {
            Alamat = (terikat?.FirstOrDefault() ?? alamat).TrimEnd('/'),
        };
        return pelayan;
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }

    // ---- bantuan bersama ----------------------------------------------------------

    /// <summary>Badan JSON permintaan; null bila kosong atau bukan JSON objek.</summary>
    internal static async Task<JsonElement?> BacaJsonAsync(HttpRequest r)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(r.Body).ConfigureAwait(false);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    internal static string Teks(JsonElement? el, string nama) =>
        el is { } o && o.TryGetProperty(nama, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    internal static byte[]? Base64(string s)
    {
        try { return s.Length == 0 ? null : Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }

    internal static IResult Json(int status, Dictionary<string, object?> isi) =>
        Results.Json(isi, statusCode: status);

    internal static long Sekarang() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal static string? Bearer(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..].Trim() : null;
    }

    internal static bool Aman(string nama) =>
        nama.Length is > 0 and <= 96 && nama.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.')
        && !nama.StartsWith('.');
}
