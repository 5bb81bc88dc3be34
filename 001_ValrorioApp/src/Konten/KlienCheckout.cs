/*
 * Talks to an https checkout origin with a fresh HttpClient per call and redirects turned off.
 * UndanganAsync fetches an invite by token without cookies. BukaAsync posts ticket JSON and copies
 * the cookies set for the checkout path into the reply. Both go through KirimAsync, which records
 * the status, parses the JSON body with BacaBody, and sets Ok only for an HTTP success whose body
 * says "ok": true and carries no error. Failures come back as Error codes ("bad_request",
 * "bad_reply", "http", "network") instead of exceptions; only cancellation by the caller's token
 * is rethrown.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Valrorio.App.Security;

namespace Valrorio.App.Konten;

public sealed class BalasCheckout
{
    public bool Ok { get; set; }
    public int Status { get; set; }
    public string? Error { get; set; }
    public string? Pesan { get; set; }
    public bool Jaringan { get; set; }
    public string? NamaReseller { get; set; }
    public string? TokenReseller { get; set; }
    public string? Lanjut { get; set; }

    public List<KueCheckout> Kue { get; set; } = new();
    public bool OkDisebut { get; set; }
}

public sealed class KlienCheckout
{
    /// <summary>
    /// This is applied as HttpClient.Timeout, so a request that runs past 20 seconds ends in a
    /// cancellation not tied to the caller's token and is reported as "network".
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly Uri _asal;

    public KlienCheckout(string alamat)
    {
        if (!Uri.TryCreate(alamat, UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps || u.AbsolutePath != "/" ||
            u.Query.Length > 0 || u.Fragment.Length > 0 || u.UserInfo.Length > 0)
            throw new ArgumentException(
                "Alamat checkout harus asal https tanpa jalur.", nameof(alamat));
        _asal = u;
    }

    public string Asal => _asal.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// Accepts only https pages on the same host and port as the origin, under "/valrorio/"; a
    /// different port or any user info is rejected.
    /// </summary>
    public bool HalamanSah(string alamat)
    {
        if (!Uri.TryCreate(alamat, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0) return false;
        if (!string.Equals(u.Host, _asal.Host, StringComparison.OrdinalIgnoreCase) ||
            u.Port != _asal.Port) return false;
        return u.AbsolutePath.StartsWith("/valrorio/", StringComparison.Ordinal);
    }

    public async Task<BalasCheckout> UndanganAsync(string token, CancellationToken cancel)
    {
        var b = new BalasCheckout();
        // A token that fails the KontrakTiket check is rejected before any request is made, so
        // Status stays 0.
        if (!KontrakTiket.Heksa(token, 32)) { b.Error = "bad_request"; return b; }
        // A null container turns cookies off, so an invite lookup neither sends nor stores any.
        using var penangan = BuatPenangan((CookieContainer?)null);
        using var klien = BuatKlien(penangan);
        using var req = new HttpRequestMessage(HttpMethod.Get,
            new Uri(_asal, "/valrorio/invite/" + token));
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        // Respons disahkan oleh nama reseller dan echo token ini.
        await KirimAsync(klien, req, b, cancel).ConfigureAwait(false);
        // The extra checks run only after KirimAsync has accepted the reply, so an earlier error
        // code is left as it is.
        if (b.Ok)
        {
            if (string.IsNullOrWhiteSpace(b.NamaReseller) ||
                !string.Equals(b.TokenReseller, token, StringComparison.Ordinal))
            {
                b.Ok = false;
                b.Error = "bad_reply";
            }
        }
        return b;
    }

    public async Task<BalasCheckout> BukaAsync(string tiketJson, CancellationToken cancel)
    {
        var b = new BalasCheckout();
        // Only emptiness is checked here; the ticket JSON is sent as given and judged by the
        // server.
        if (string.IsNullOrEmpty(tiketJson)) { b.Error = "bad_request"; return b; }
        // With this container attached, Set-Cookie headers from the open response are captured for
        // the loop below.
        var cookie = new CookieContainer();
        using var penangan = BuatPenangan(cookie);
        using var klien = BuatKlien(penangan);
        using var req = new HttpRequestMessage(HttpMethod.Post,
            new Uri(_asal, "/valrorio/checkout/open"));
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        req.Headers.TryAddWithoutValidation("X-Valrorio-Checkout", "1");
        req.Content = new StringContent(tiketJson, Encoding.UTF8, "application/json");
        await KirimAsync(klien, req, b, cancel).ConfigureAwait(false);
        if (!b.Ok) return b;
        // The server must point to exactly "/valrorio/checkout", otherwise the reply is treated as
        // malformed even on success.
        if (!string.Equals(b.Lanjut, "/valrorio/checkout", StringComparison.Ordinal))
        {
            b.Ok = false;
            b.Error = "bad_reply";
            return b;
        }
        // GetCookies returns only cookies that would be sent to this URI, so a cookie with
        // Path=/valrorio is included and one with Path=/other is not.
        foreach (Cookie c in cookie.GetCookies(new Uri(_asal, "/valrorio/checkout")))
        {
            if (string.IsNullOrEmpty(c.Name)) continue;
            b.Kue.Add(new KueCheckout
            {
                Nama = c.Name,
                Nilai = c.Value ?? "",
                Domain = string.IsNullOrEmpty(c.Domain) ? _asal.Host : c.Domain,
                Jalur = string.IsNullOrEmpty(c.Path) ? "/" : c.Path,
                HanyaHttp = c.HttpOnly,
            });
        }
        // A successful open that set no usable cookie is still treated as a malformed reply.
        if (b.Kue.Count == 0) { b.Ok = false; b.Error = "bad_reply"; }
        return b;
    }

    private static HttpClientHandler BuatPenangan(CookieContainer? cookie)
    {
        var h = new HttpClientHandler
        {
            AllowAutoRedirect = false,
        };
        if (cookie != null) { h.UseCookies = true; h.CookieContainer = cookie; }
        else h.UseCookies = false;
        return h;
    }

    private static HttpClient BuatKlien(HttpClientHandler penangan)
    {
        // The handler is disposed by the caller's own using, declared before the client so it
        // outlives it.
        var klien = new HttpClient(penangan, disposeHandler: false)
        {
            Timeout = Timeout,
            MaxResponseContentBufferSize = 1024 * 1024,
        };
        klien.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "OnionFixit-Checkout/1");
        // The X-Onion-App header is added only when the version mark is non-empty.
        var versi = PinnedHttpClientFactory.TandaVersi();
        if (versi.Length > 0)
            klien.DefaultRequestHeaders.TryAddWithoutValidation("X-Onion-App", versi);
        return klien;
    }

    private static async Task KirimAsync(HttpClient klien, HttpRequestMessage req,
        BalasCheckout b, CancellationToken cancel)
    {
        try
        {
            using var resp = await klien.SendAsync(req, cancel).ConfigureAwait(false);
            // Status is recorded before the body is read, so it survives later parse failures.
            b.Status = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            BacaBody(b, body);
            // For example, 200 with {"ok":true} gives Ok; 200 with {"ok":true,"error":"x"} gives
            // Error "x"; 200 with an empty body gives "bad_reply"; 404 with no body gives "http".
            b.Ok = resp.IsSuccessStatusCode && b.OkDisebut && string.IsNullOrEmpty(b.Error);
            if (!b.Ok && string.IsNullOrEmpty(b.Error))
                b.Error = resp.IsSuccessStatusCode ? "bad_reply" : "http";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            // Every other failure, including a timeout or an oversized body, is reported as a
            // network error with Jaringan set.
            b.Ok = false;
            b.Jaringan = true;
            b.Error = "network";
        }
    }

    private static void BacaBody(BalasCheckout b, string body)
    {
        // A blank body leaves OkDisebut false, so KirimAsync will not accept it.
        if (string.IsNullOrWhiteSpace(body)) return;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var el = doc.RootElement;
            // A root that is not an object, such as an array, is ignored without error.
            if (el.ValueKind != JsonValueKind.Object) return;
            if (el.TryGetProperty("ok", out var ok))
                b.OkDisebut = ok.ValueKind == JsonValueKind.True;
            if (el.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String)
                b.Error = er.GetString();
            // message is read only when an error string has already been taken, so the error check
            // above must come first.
            if (!string.IsNullOrEmpty(b.Error) && el.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String)
                b.Pesan = m.GetString();
            if (el.TryGetProperty("next", out var n) && n.ValueKind == JsonValueKind.String)
                b.Lanjut = n.GetString();
            if (el.TryGetProperty("storefront_token", out var t) && t.ValueKind == JsonValueKind.String)
                b.TokenReseller = t.GetString();
            if (el.TryGetProperty("reseller_name", out var r) && r.ValueKind == JsonValueKind.String)
                b.NamaReseller = r.GetString();
        }
        catch (JsonException) { /* status HTTP tetap menentukan kegagalan */ }
    }
}
