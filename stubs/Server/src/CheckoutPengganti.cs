// Stand-in for the checkout site at AlamatCheckout.Url (001 Konten/KlienCheckout.cs, 004 BayarPage):
// /valrorio/invite/{token}, /valrorio/checkout/open (cookie hand-off) and the /valrorio/checkout page.
// Every order stays unpaid; only a test's own call to /uji/bayar (test mode) marks one paid.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Valrorio.Stubs.Server.PelayanPengganti;

namespace Valrorio.Stubs.Server;

/// <summary>Situs checkout: undangan reseller dari <c>checkout/reseller.json</c>, pesanan di memori.</summary>
public sealed class CheckoutPengganti
{
    private const string NamaKue = "valrorio_checkout";

    private readonly string folder;
    private readonly ConcurrentDictionary<string, bool> lunas = new();

    public CheckoutPengganti(string folderKonten) => folder = folderKonten;

    public void Pasang(WebApplication app, bool uji)
    {
        app.MapGet("/valrorio/invite/{token}", (string token) =>
        {
            var jalur = Path.Combine(folder, "checkout", "reseller.json");
            string? nama = null;
            if (File.Exists(jalur))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(jalur));
                nama = Teks(doc.RootElement, token.ToLowerInvariant());
            }
            return string.IsNullOrEmpty(nama)
                ? Json(404, new() { ["ok"] = false, ["error"] = "unknown_invite", ["message"] = "Undangan tidak dikenal." })
                : Json(200, new() { ["ok"] = true, ["storefront_token"] = token, ["reseller_name"] = nama });
        });
        app.MapPost("/valrorio/checkout/open", async (HttpContext c) =>
        {
            if (c.Request.Headers["X-Valrorio-Checkout"] != "1" || await BacaJsonAsync(c.Request) is null)
                return Json(400, new() { ["ok"] = false, ["error"] = "bad_request" });
            var pesanan = KriptoPelayan.Hex(KriptoPelayan.Acak(16));
            lunas[pesanan] = false;
            c.Response.Cookies.Append(NamaKue, pesanan, new CookieOptions
            {
                Path = "/valrorio/", HttpOnly = true, Secure = c.Request.IsHttps, SameSite = SameSiteMode.Lax,
            });
            return Json(200, new() { ["ok"] = true, ["next"] = "/valrorio/checkout" });
        });
        app.MapGet("/valrorio/checkout", (HttpContext c) =>
        {
            var pesanan = c.Request.Cookies[NamaKue] ?? "";
            if (!lunas.TryGetValue(pesanan, out var sudah))
                return Json(404, new() { ["ok"] = false, ["error"] = "no_order" });
            var status = sudah ? "paid" : "unpaid";
            if (c.Request.Headers.Accept.ToString().Contains("application/json"))
                return Json(200, new() { ["ok"] = true, ["order"] = pesanan, ["status"] = status });
            return Results.Content("<!doctype html><title>Checkout</title><p>Pesanan " + WebUtility.HtmlEncode(pesanan)
                + ": " + (sudah ? "lunas" : "belum dibayar") + "</p>", "text/html; charset=utf-8");
        });
        // Hanya mode uji: panggilan tes sendiri boleh menandai satu pesanan lunas.
        if (uji)
            app.MapPost("/uji/bayar", async (HttpRequest r) =>
            {
                var pesanan = Teks(await BacaJsonAsync(r), "order");
                if (!lunas.ContainsKey(pesanan)) return Json(404, new() { ["ok"] = false, ["error"] = "no_order" });
                lunas[pesanan] = true;
                return Json(200, new() { ["ok"] = true });
            });
    }
}
