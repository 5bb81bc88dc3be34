/*
 * Registers a device over HTTP with two authenticated JSON POSTs. /daftar sends receipt A plus a
 * profile and reads receipt B back. /tiket sends a 32-byte public key and reads a ticket back.
 * Each public method checks its inputs and can return an error code before any network call.
 * Otherwise it builds a dictionary, serializes it, sends it with a Bearer token, parses the body
 * with the matching private Baca overload, and then decides Ok. Parse failures become "bad_reply",
 * other exceptions set Jaringan, and only cancellation by the caller's own token is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Konten;
using Valrorio.App.Security;

namespace Valrorio.App.Akun;

/// <summary>
/// Klien HTTP pendaftaran perangkat: POST /daftar (RESI_B) dan POST /tiket.
/// Koneksi memakai HttpClient dari <see cref="PinnedHttpClientFactory"/>.
/// </summary>
public sealed class DaftarClient
{
    /// <summary>HttpClient bersama dengan timeout 30 detik.</summary>
    private static readonly HttpClient httpBersama = PinnedHttpClientFactory.Create(TimeSpan.FromSeconds(30));

    /// <summary>
    /// Stored without a trailing slash, so a base of "abc/" becomes "abc" and requests go to
    /// "abc/daftar" with a single slash.
    /// </summary>
    private readonly string alamatDasar;
    private readonly HttpClient http;

    public DaftarClient(string baseUrl, HttpClient? http = null)
    {
        // A null or an empty base both throw ArgumentNullException.
        if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentNullException(nameof(baseUrl));
        alamatDasar = baseUrl.TrimEnd('/');
        // Without an injected client, every instance shares the one static client; only the
        // request and reply messages are disposed per call.
        this.http = http ?? httpBersama;
    }

    /// <summary>
    /// POST /daftar: kirim RESI_A + profil dengan token Auth, baca RESI_B dari reply.
    /// </summary>
    public async Task<DaftarReply> DaftarAsync(string? idToken, Resi resiA, ProfilDaftar profil, CancellationToken cancel)
    {
        // Input failures return before any request is made, so Status stays 0 and Jaringan stays
        // false.
        var r = new DaftarReply();
        if (string.IsNullOrEmpty(idToken)) { r.Error = "no_token"; return r; }
        if (resiA is null || !resiA.Lengkap) { r.Error = "bad_resi_a"; return r; }
        if (profil is null) { r.Error = "bad_profil"; return r; }

        // Null profile strings are sent as empty strings, so every profile key is always present
        // in the JSON.
        var profilJson = new Dictionary<string, object?>
        {
            ["nama"] = profil.Nama ?? "",
            ["wa"] = profil.Wa ?? "",
            ["kode_akhir"] = profil.KodeAkhir ?? "",
            ["sidik_mesin_hash"] = profil.SidikMesinHash ?? "",
            ["bentuk_aneh"] = profil.BentukAneh,
            ["app_versi"] = profil.AppVersi ?? "",
            ["platform"] = profil.Platform ?? "",
        };
        var resiJson = new Dictionary<string, object?>
        {
            ["unit_id"] = resiA.UnitId,
            ["issued"] = resiA.Issued,
            ["expires"] = resiA.Expires,
            ["sig_hex"] = resiA.SigHex,
        };
        // Only version 2 adds these five extra fields; any other version sends just the four base
        // fields.
        if (resiA.Versi == 2)
        {
            // Resi versi 2 membawa field tambahan.
            resiJson["versi"] = 2;
            resiJson["license_id"] = resiA.LicenseId;
            resiJson["uid_hash"] = resiA.UidHash;
            resiJson["sidik_mesin"] = resiA.SidikMesin;
            resiJson["ed_pub_hash"] = resiA.EdPubHash;
            resiJson["trial_expires_at"] = resiA.TrialExpiresAt;
        }
        var kirim = new Dictionary<string, object?>
        {
            ["resi_a"] = resiJson,
            ["profil"] = profilJson,
        };

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, alamatDasar + "/daftar");
            // The header is added without format validation of the token value.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + idToken);
            req.Content = new StringContent(JsonSerializer.Serialize(kirim), Encoding.UTF8, "application/json");
            using var reply = await http.SendAsync(req, cancel).ConfigureAwait(false);
            r.Status = (int)reply.StatusCode;
            var bodi = await reply.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            // Parsing must come before Ok is computed, because Ok depends on ResiB. A "galat" in
            // the body can set Error even on a 2xx status.
            Baca(r, bodi);
            // Ok needs both a 2xx status and a receipt whose LengkapSebagaiB is true. A non-2xx
            // reply is never Ok, even if it carries a complete receipt.
            r.Ok = reply.IsSuccessStatusCode && r.ResiB is { LengkapSebagaiB: true };
            // Only a 2xx reply with no usable receipt and no service error gets "bad_reply". A
            // non-2xx reply without "galat" keeps Error null, so Describe falls back to the status
            // number.
            if (reply.IsSuccessStatusCode && !r.Ok && r.Error is null) r.Error = "bad_reply";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // A malformed body (JsonException) or a JSON root that is not an object
            // (InvalidOperationException from TryGetProperty) maps to "bad_reply". Status may
            // already hold the HTTP code here.
            r.Error = "bad_reply";
        }
        catch (Exception)
        {
            // Any other exception is treated as a network failure, including a cancellation that
            // did not come from the caller's token. Status stays 0 if no reply arrived.
            r.Jaringan = true;
        }
        return r;
    }

    /// <summary>
    /// POST /tiket: kirim kunci publik Ed25519 (32 byte) dengan token Auth; tiket sah hanya bila
    /// ed_pub_hash-nya sama dengan hash kunci yang dikirim.
    /// </summary>
    public async Task<TiketReply> TiketAsync(string? idToken, byte[] edPub, CancellationToken cancel)
    {
        var r = new TiketReply();
        if (string.IsNullOrEmpty(idToken)) { r.Error = "no_token"; return r; }
        // The key must be exactly 32 bytes; a null key or any other length returns "bad_key".
        if (edPub is null || edPub.Length != 32) { r.Error = "bad_key"; return r; }
        var kirim = new Dictionary<string, object?> { ["ed_pub_b64"] = Convert.ToBase64String(edPub) };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, alamatDasar + "/tiket");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + idToken);
            req.Content = new StringContent(JsonSerializer.Serialize(kirim), Encoding.UTF8, "application/json");
            using var reply = await http.SendAsync(req, cancel).ConfigureAwait(false);
            r.Status = (int)reply.StatusCode;
            var bodi = await reply.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            Baca(r, bodi);
            // Besides a 2xx status and a complete ticket, the ticket's ed_pub_hash must match,
            // ordinally, the hash computed locally from the key just sent. A ticket issued for a
            // different key is therefore rejected.
            r.Ok = reply.IsSuccessStatusCode && r.Tiket is { Lengkap: true }
                && string.Equals(r.Tiket!.EdPubHash, KontenKripto.EdPubHash(edPub), StringComparison.Ordinal);
            if (reply.IsSuccessStatusCode && !r.Ok && r.Error is null) r.Error = "bad_reply";
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            r.Error = "bad_reply";
        }
        catch (Exception)
        {
            r.Jaringan = true;
        }
        return r;
    }

    /// <summary>Urai body JSON /tiket ke field reply (isi tiket hanya dibaca untuk versi 1).</summary>
    private static void Baca(TiketReply r, string bodi)
    {
        // An empty or whitespace body leaves the reply untouched; JsonDocument.Parse would throw
        // on it.
        if (string.IsNullOrWhiteSpace(bodi)) return;
        using var doc = JsonDocument.Parse(bodi);
        var root = doc.RootElement;
        if (root.TryGetProperty("galat", out var eg) && eg.ValueKind == JsonValueKind.String) r.Error = eg.GetString();
        if (root.TryGetProperty("pesan", out var ep) && ep.ValueKind == JsonValueKind.String) r.Pesan = ep.GetString();
        if (root.TryGetProperty("resi_t", out var et) && et.ValueKind == JsonValueKind.Object)
        {
            var t = new ResiT();
            // Fields are read only when "versi" is the integer 1. For any other version an empty
            // ResiT is still assigned to Tiket, so the Lengkap check makes the final call.
            if (et.TryGetProperty("versi", out var ev) && ev.ValueKind == JsonValueKind.Number
                && ev.TryGetInt32(out var vnum) && vnum == 1)
            {
                if (et.TryGetProperty("uid_hash", out ev) && ev.ValueKind == JsonValueKind.String) t.UidHash = ev.GetString();
                if (et.TryGetProperty("ed_pub_hash", out ev) && ev.ValueKind == JsonValueKind.String) t.EdPubHash = ev.GetString();
                if (et.TryGetProperty("trial", out ev) && ev.ValueKind == JsonValueKind.String) t.Trial = ev.GetString();
                if (et.TryGetProperty("issued", out ev) && ev.ValueKind == JsonValueKind.String) t.Issued = ev.GetString();
                if (et.TryGetProperty("expires", out ev) && ev.ValueKind == JsonValueKind.String) t.Expires = ev.GetString();
                if (et.TryGetProperty("sig_hex", out ev) && ev.ValueKind == JsonValueKind.String) t.SigHex = ev.GetString();
            }
            r.Tiket = t;
        }
    }

    /// <summary>Urai body JSON /daftar ke field reply.</summary>
    private static void Baca(DaftarReply r, string bodi)
    {
        if (string.IsNullOrWhiteSpace(bodi)) return;
        using var doc = JsonDocument.Parse(bodi);
        var root = doc.RootElement;
        if (root.TryGetProperty("galat", out var eg) && eg.ValueKind == JsonValueKind.String) r.Error = eg.GetString();
        if (root.TryGetProperty("pesan", out var ep) && ep.ValueKind == JsonValueKind.String) r.Pesan = ep.GetString();
        if (root.TryGetProperty("resi_b", out var eb) && eb.ValueKind == JsonValueKind.Object)
        {
            var b = new Resi();
            // Only string values are copied; missing or non-string fields stay null. Receipt B
            // reads no version field.
            if (eb.TryGetProperty("unit_id", out var x) && x.ValueKind == JsonValueKind.String) b.UnitId = x.GetString();
            if (eb.TryGetProperty("uid_hash", out x) && x.ValueKind == JsonValueKind.String) b.UidHash = x.GetString();
            if (eb.TryGetProperty("issued", out x) && x.ValueKind == JsonValueKind.String) b.Issued = x.GetString();
            if (eb.TryGetProperty("expires", out x) && x.ValueKind == JsonValueKind.String) b.Expires = x.GetString();
            if (eb.TryGetProperty("sig_hex", out x) && x.ValueKind == JsonValueKind.String) b.SigHex = x.GetString();
            r.ResiB = b;
        }
    }
}
