using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valrorio.App.Konten;

/// <summary>
/// The content server endpoints this device talks to: account activation, enrolment,
/// challenges, board and manifest downloads, pairing, vouchers, checkout tickets,
/// referral standing, licence status, receipts and registration. Every signed request
/// is signed with the device's own keys, which are already on disk.
/// </summary>
public sealed class KlienKonten
{
    // One process-wide client with a pinned certificate, shared by every instance that
    // is built without an injected client.
    private static readonly HttpClient Berbagi = Valrorio.App.Security.PinnedHttpClientFactory.Create(
        TimeSpan.FromSeconds(60));

    private readonly HttpClient klien;
    private string baseUrl;

    private const int PanjangNonce = 32;

    public const string TujuanPairingBuat = "pairing_buat";
    public const string TujuanPairingStatus = "pairing_status";
    public const string TujuanPairingLepas = "pairing_lepas";
    public const string TujuanHadiah = "hadiah";

    /// An injected client is used instead of the shared pinned one; only its timeout is set.
    public KlienKonten(string baseUrl, HttpClient? client = null)
    {
        // A null base is treated as empty and trailing slashes are stripped, so appending a path
        // that starts with "/" never yields "//".
        BaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
        if (client is null)
        {
            klien = Berbagi;
            return;
        }
        klien = client;
        // The injected client's timeout is overwritten. HttpClient throws if Timeout is changed
        // after its first request, so the client must be passed in unused.
        klien.Timeout = TimeSpan.FromSeconds(60);
    }

    /// The content server's root, with no trailing slash.
    public string BaseUrl
    {
        get => baseUrl;
        private set => baseUrl = value;
    }

    /// Activates on an online machine. The machine self-signs the device's binding with
    /// its keys; the content server replies with the unit id and the per-device token.
    public Task<KontenReply> AktivasiAsync(string kodeLisensi, string sidikMesin, KunciDevice kunci,
        CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Task.FromResult(Galat("bad_key", "Device keys are missing."));
        if (string.IsNullOrEmpty(kodeLisensi) || string.IsNullOrEmpty(sidikMesin))
            return Task.FromResult(Galat("bad_request", "License code or machine id is missing."));
        // The binding signed here covers the machine id and both public keys, so the same three
        // values must be sent unchanged in the body.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanAktivasi(sidikMesin, kunci.EdPub, kunci.XPub));
        return KirimAsync("/api/v1/content/activate", new Dictionary<string, object?>
        {
            ["license_code"] = kodeLisensi,
            ["sidik_mesin"] = sidikMesin,
            ["ed_pub_b64"] = Convert.ToBase64String(kunci.EdPub),
            ["x_pub_b64"] = Convert.ToBase64String(kunci.XPub),
            ["self_sig_b64"] = Convert.ToBase64String(sig),
        }, cancel);
    }

    /// Activates from a trade ticket (ResiT.txt): the offline programmer's admission.
    /// The program's own keys are self-signed under the ticket activation message, so
    /// every later exchange works exactly as with a code-based activation.
    public async Task<KontenReply> AktivasiTiketAsync(ResiT tiket, string sidikMesin, KunciDevice kunci,
        CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (tiket is null || !tiket.Lengkap || string.IsNullOrEmpty(sidikMesin))
            return Galat("bad_request", "The activation ticket or machine id is missing.");
        var pesan = KontenKripto.PesanAktivasiTiket(
            KontenKripto.TeksResiT(tiket.UidHash, tiket.EdPubHash, tiket.Trial, tiket.Issued,
                tiket.Expires),
            KontenKripto.DariHex(tiket.SigHex), sidikMesin, kunci.EdPub, kunci.XPub);
        // A null message means the ticket fields could not be assembled, for example a signature
        // that is not valid hex; nothing is sent in that case.
        if (pesan is null)
            return Galat("bad_request", "The activation ticket is malformed.");
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, pesan);
        var balasan = await KirimAsync("/api/v1/content/activate", new Dictionary<string, object?>
        {
            ["resi_t"] = new Dictionary<string, object?>
            {
                ["versi"] = 1,
                ["uid_hash"] = tiket.UidHash,
                ["ed_pub_hash"] = tiket.EdPubHash,
                ["trial"] = tiket.Trial,
                ["issued"] = tiket.Issued,
                ["expires"] = tiket.Expires,
                ["sig_hex"] = tiket.SigHex,
            },
            ["sidik_mesin"] = sidikMesin,
            ["ed_pub_b64"] = Convert.ToBase64String(kunci.EdPub),
            ["x_pub_b64"] = Convert.ToBase64String(kunci.XPub),
            ["self_sig_b64"] = Convert.ToBase64String(sig),
        }, cancel).ConfigureAwait(false);
        if (balasan.Ok)
        {
            // The unit id is normalised before validation, so " ABC…" with 32 hex characters
            // passes as lowercase.
            balasan.UnitId = balasan.UnitId?.Trim().ToLowerInvariant();
            if (!Tepercaya(balasan.UnitId))
            {
                balasan.Ok = false;
                balasan.Error = "bad_reply";
                balasan.Detail = "The server did not return a usable unit id.";
            }
        }
        return balasan;
    }

    /// Enrols this unit with the content server, self-signed with the device's keys.
    public Task<KontenReply> EnrollAsync(string uuidHex, KunciDevice kunci, string tokenHex,
        CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Task.FromResult(Galat("bad_key", "Device keys are missing."));
        // Unlike activation, enrolment does no argument checks beyond the keys; a null uuid is
        // signed as given but sent as an empty string.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv,
            KontenKripto.PesanEnroll(uuidHex, kunci.EdPub, kunci.XPub));
        return KirimAsync("/api/v1/content/enroll", new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["ed_pub_b64"] = Convert.ToBase64String(kunci.EdPub),
            ["x_pub_b64"] = Convert.ToBase64String(kunci.XPub),
            ["token_hex"] = tokenHex ?? string.Empty,
            ["self_sig_b64"] = Convert.ToBase64String(sig),
        }, cancel);
    }

    /// A fresh 32-byte nonce from the content server, for the next signed request. The
    /// server consumes it on use, so each call needs its own.
    public async Task<KontenReply> ChallengeAsync(string uuidHex, string tujuan, CancellationToken cancel)
    {
        if (string.IsNullOrEmpty(tujuan))
            return Galat("bad_request", "Challenge purpose is missing.");
        var balasan = await KirimAsync("/api/v1/content/challenge", new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["tujuan"] = tujuan,
        }, cancel).ConfigureAwait(false);
        // A reply without a usable nonce is a server fault, not a caller error - report it
        // as one so the caller logs and retries rather than assuming it signed something.
        if (balasan.Ok && (balasan.Nonce is null || balasan.Nonce.Length != 32))
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not return a nonce.";
        }
        return balasan;
    }

    /// Fetches the one board bundle this license may update.
    ///
    /// <paramref name="kabarUnduh"/> receives (received, total) byte counts while the body
    /// streams in; total is -1 while the server has declared no size.
    public async Task<KontenReply> BoardAsync(string uuidHex, string boardId, byte[] nonce,
        KunciDevice kunci, CancellationToken cancel, Action<long, long>? kabarUnduh = null)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (nonce is null || nonce.Length != 32 || string.IsNullOrEmpty(boardId))
            return Galat("bad_request", "Nonce or board id is missing.");
        // The signature binds the nonce to this board id, so it cannot be reused for a different
        // board or purpose.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanPop(nonce, boardId));
        var balasan = await KirimAsync("/api/v1/content/board", new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["board_id"] = boardId,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
        }, cancel, kabarUnduh).ConfigureAwait(false);
        if (!balasan.Ok)
            return balasan;
        if (balasan.Paket is null || !balasan.Paket.Lengkap)
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The board reply is incomplete.";
        }
        return balasan;
    }

    /// Fetches the manifest.
    ///
    /// <paramref name="punyaVersi"/> is the board version the device already holds.
    public async Task<KontenReply> ManifestAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        string punyaVersi, CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (nonce is null || nonce.Length != 32)
            return Galat("bad_request", "Nonce is missing.");
        // The fixed purpose "manifest" binds the signature to this endpoint; punya_versi and the
        // feature list are not signed.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanPop(nonce, "manifest"));
        return await KirimAsync("/api/v1/content/manifest", new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
            ["punya_versi"] = punyaVersi ?? string.Empty,
            // Feature flags this build understands.
            ["fitur"] = KodeFitur,
        }, cancel).ConfigureAwait(false);
    }

    /// The feature flags this build advertises to the content server.
    private static readonly string[] KodeFitur = { "multilayer" };

    /// Creates a pairing code for this device, signed over the challenge nonce.
    public async Task<KontenReply> PairingBuatAsync(string uuidHex, KunciDevice kunci,
        byte[] nonce, CancellationToken cancel)
    {
        // The shared helper checks the keys and nonce and signs the nonce under the pairing-create
        // purpose.
        var balasan = await KirimAsync("/api/v1/content/pairing/buat", uuidHex, kunci, nonce,
            TujuanPairingBuat, cancel).ConfigureAwait(false);
        if (balasan.Ok && string.IsNullOrEmpty(balasan.KodePairing))
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not return a pairing code.";
        }
        return balasan;
    }

    /// Whether a pairing code has been used (or whether this device is still paired).
    public Task<KontenReply> PairingStatusAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        CancellationToken cancel) =>
        KirimAsync("/api/v1/content/pairing/status", uuidHex, kunci, nonce,
            TujuanPairingStatus, cancel);

    /// Local deactivation: clear this PC's binding on the content server.
    public Task<KontenReply> PairingLepasAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        CancellationToken cancel) =>
        KirimAsync("/api/v1/content/pairing/lepas", uuidHex, kunci, nonce,
            TujuanPairingLepas, cancel);

    /// Joins a paired group with the code an instructor hands out. The machine self-signs
    /// the pairing message with its keys.
    ///
    /// <paramref name="namaPerangkat"/> is a display label only - it is trimmed and capped
    /// at 64 characters here, and it is not part of the signed message.
    public async Task<KontenReply> PairingPakaiAsync(string kodePairing, string sidikMesin,
        KunciDevice kunci, string? namaPerangkat, CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (string.IsNullOrEmpty(kodePairing) || string.IsNullOrEmpty(sidikMesin))
            return Galat("bad_request", "The pairing code or machine id is missing.");
        var sig = KontenKripto.TandaTangan(kunci.EdPriv,
            KontenKripto.PesanPairing(kodePairing, sidikMesin, kunci.EdPub, kunci.XPub));
        var isi = new Dictionary<string, object?>
        {
            ["kode_pairing"] = kodePairing,
            ["sidik_mesin"] = sidikMesin,
            ["ed_pub_b64"] = Convert.ToBase64String(kunci.EdPub),
            ["x_pub_b64"] = Convert.ToBase64String(kunci.XPub),
            ["self_sig_b64"] = Convert.ToBase64String(sig),
        };
        // The label is trimmed first, then cut to 64 characters, and is sent only when something
        // is left.
        var nama = (namaPerangkat ?? "").Trim();
        if (nama.Length > 64)
            nama = nama[..64];
        if (nama.Length > 0)
            isi["nama_perangkat"] = nama;
        var balasan = await KirimAsync("/api/v1/content/pairing/pakai", isi, cancel).ConfigureAwait(false);
        // The unit id is lowercased only when present; a missing one then fails the usable-id
        // check below.
        if (balasan.Ok && balasan.UnitId is not null)
            balasan.UnitId = balasan.UnitId.Trim().ToLowerInvariant();
        if (balasan.Ok && !Tepercaya(balasan.UnitId))
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not return a usable unit id.";
        }
        return balasan;
    }

    /// Redeems a voucher code with the content server, signed over the challenge nonce.
    public Task<KontenReply> VoucherAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        string kodeBaku, CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Task.FromResult(Galat("bad_key", "Device keys are missing."));
        if (nonce is null || nonce.Length != 32)
            return Task.FromResult(Galat("bad_request", "The challenge nonce is malformed."));
        if (string.IsNullOrEmpty(kodeBaku))
            return Task.FromResult(Galat("bad_request", "The voucher code is missing."));
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanVoucher(nonce, kodeBaku));
        return KirimAsync("/api/v1/content/voucher", new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
            ["kode"] = kodeBaku,
        }, cancel);
    }

    /// Exchanges the device's signed account ticket for a checkout ticket. Ok is false
    /// for a declined or malformed request, a malformed reseller code, or a reply without
    /// a checkout ticket; Error names the cause.
    public async Task<KontenReply> TiketCheckoutAsync(string uuidHex, KunciDevice kunci,
        byte[] nonce, ResiT tiket, string? tokenReseller, CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (nonce is null || nonce.Length != 32)
            return Galat("bad_request", "The challenge nonce is malformed.");
        if (tiket is null || !tiket.Lengkap)
            return Galat("bad_request", "The account ticket is missing.");
        var punyaReseller = !string.IsNullOrEmpty(tokenReseller);
        // A reseller code, when given, must pass the 32-character hex check before anything is
        // signed.
        if (punyaReseller && !KontrakTiket.Heksa(tokenReseller!, 32))
            return Galat("bad_request", "The reseller code is malformed.");
        // "-" stands for "no reseller" in the signed message.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv,
            KontenKripto.PesanTiketCheckout(nonce, punyaReseller ? tokenReseller! : "-"));
        var isi = new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
            ["resi_t"] = new Dictionary<string, object?>
            {
                ["versi"] = 1,
                ["uid_hash"] = tiket.UidHash,
                ["ed_pub_hash"] = tiket.EdPubHash,
                ["trial"] = tiket.Trial,
                ["issued"] = tiket.Issued,
                ["expires"] = tiket.Expires,
                ["sig_hex"] = tiket.SigHex,
            },
        };
        // The token is sent only when present, matching the "-" the signature carries when there
        // is none.
        if (punyaReseller)
            isi["storefront_token"] = tokenReseller;
        var balasan = await KirimAsync("/api/v1/content/payment-ticket", isi, cancel).ConfigureAwait(false);
        if (balasan.Ok && balasan.TiketCheckout is null)
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not return a usable checkout ticket.";
        }
        return balasan;
    }

    /// The referral standing for this unit: its code and totals.
    public Task<KontenReply> HadiahAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        CancellationToken cancel) =>
        KirimAsync("/api/v1/content/hadiah", uuidHex, kunci, nonce, TujuanHadiah, cancel);

    /// Licence standing for this unit.
    public async Task<KontenReply> StatusAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        CancellationToken cancel)
    {
        // "status" is the purpose the nonce is signed under for this request.
        var balasan = await KirimAsync("/api/v1/content/status", uuidHex, kunci, nonce, "status", cancel)
            .ConfigureAwait(false);
        if (balasan.Ok && string.IsNullOrEmpty(balasan.StatusLisensi))
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not return a license status.";
        }
        return balasan;
    }

    /// Fetches one signed receipt from the content server. Ok is false for a malformed
    /// request or a reply without a usable receipt; Error names the cause.
    public async Task<KontenReply> ResiAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        CancellationToken cancel, int versi = 0)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (nonce is null || nonce.Length != 32)
            return Galat("bad_request", "The challenge nonce is malformed.");
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanPop(nonce, "resi"));
        var isi = new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
        };
        // The version is sent only when version 2 is asked for.
        if (versi == 2)
            isi["versi"] = 2;
        var balasan = await KirimAsync("/api/v1/content/resi", isi, cancel).ConfigureAwait(false);
        if (balasan.Ok && (balasan.ResiA is null || !balasan.ResiA.Lengkap))
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not return a usable receipt.";
        }
        return balasan;
    }

    /// Tells the content server about a verified license receipt.
    public async Task<KontenReply> RegistrasiAsync(string uuidHex, KunciDevice kunci, byte[] nonce,
        Resi resiB, CancellationToken cancel, string? referral = null)
    {
        if (kunci is null || !kunci.Lengkap)
            return Galat("bad_key", "Device keys are missing.");
        if (nonce is null || nonce.Length != 32)
            return Galat("bad_request", "The challenge nonce is malformed.");
        if (resiB is null || !resiB.LengkapSebagaiB)
            return Galat("bad_resi", "The registration receipt is malformed.");
        // Only the nonce and the purpose "registrasi" are signed; the receipt and referral ride
        // alongside unsigned.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanPop(nonce, "registrasi"));
        var isiResi = new Dictionary<string, object?>
        {
            ["unit_id"] = resiB.UnitId,
            ["uid_hash"] = resiB.UidHash,
            ["issued"] = resiB.Issued,
            ["expires"] = resiB.Expires,
            ["sig_hex"] = resiB.SigHex,
        };
        var isi = new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
            ["resi"] = isiResi,
        };
        // An empty referral is omitted rather than sent as an empty string.
        if (!string.IsNullOrEmpty(referral))
            isi["referral"] = referral;

        var balasan = await KirimAsync("/api/v1/content/registrasi", isi, cancel).ConfigureAwait(false);
        if (balasan.Ok && !balasan.Terdaftar)
        {
            balasan.Ok = false;
            balasan.Error = "bad_reply";
            balasan.Detail = "The server did not confirm the registration.";
        }
        return balasan;
    }

    // ---- helpers ------------------------------------------------------------------

    /// Signs the nonce for one purpose and posts the usual uuid/nonce/signature body.
    private Task<KontenReply> KirimAsync(string jalur, string uuidHex, KunciDevice kunci, byte[] nonce,
        string tujuan, CancellationToken cancel)
    {
        if (kunci is null || !kunci.Lengkap)
            return Task.FromResult(Galat("bad_key", "Device keys are missing."));
        if (nonce is null || nonce.Length != 32)
            return Task.FromResult(Galat("bad_request", "The challenge nonce is malformed."));
        // Every request through this helper shares one body shape, and the purpose string is what
        // keeps their signatures apart.
        var sig = KontenKripto.TandaTangan(kunci.EdPriv, KontenKripto.PesanPop(nonce, tujuan));
        return KirimAsync(jalur, new Dictionary<string, object?>
        {
            ["uuid"] = uuidHex ?? string.Empty,
            ["nonce_b64"] = Convert.ToBase64String(nonce),
            ["sig_b64"] = Convert.ToBase64String(sig),
        }, cancel);
    }

    /// A usable unit id is 32 lowercase hex characters.
    private static bool Tepercaya(string? unitId)
    {
        // Trimming and lowercasing happen before this check at the call sites, so an uppercase id
        // from the server is still accepted.
        if (unitId is null || unitId.Length != 32)
            return false;
        for (var i = 0; i < unitId.Length; i++)
        {
            var c = unitId[i];
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                return false;
        }
        return true;
    }

    private async Task<KontenReply> KirimAsync(string jalur, Dictionary<string, object?> isi,
        CancellationToken cancel, Action<long, long>? kabarUnduh = null)
    {
        var balasan = new KontenReply();
        var json = JsonSerializer.Serialize(isi);
        try
        {
            using var konten = new StringContent(json, Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + jalur) { Content = konten };
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be streamed
            // in pieces for the progress callback rather than buffered by HttpClient first.
            using var resp = await klien.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
            balasan.Status = (int)resp.StatusCode;
            var badan = kabarUnduh is null
                ? await resp.Content.ReadAsStringAsync(cancel).ConfigureAwait(false)
                : await BacaBerkabarAsync(resp, kabarUnduh, cancel).ConfigureAwait(false);
            // The body is parsed before the status is checked, so a non-2xx reply still carries
            // the server's error, detail and reason to the caller.
            IsiDariBadan(balasan, badan);
            // A non-2xx status is always a failure; a 2xx one succeeds unless the body
            // named an error.
            if (!resp.IsSuccessStatusCode)
                balasan.Ok = false;
            else if (string.IsNullOrEmpty(balasan.Error))
                balasan.Ok = true;
            return balasan;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // No network, or the server is down.
            balasan.Ok = false;
            balasan.Error = "network";
            balasan.Detail = "The content server could not be reached. " +
                             "Check the internet connection and try again.";
            return balasan;
        }
    }

    /// Reads a reply body in pieces, announcing (received, total) as they land. The
    /// announcements are rate-limited to about 12 per second.
    private static async Task<string> BacaBerkabarAsync(HttpResponseMessage resp,
        Action<long, long> kabarUnduh, CancellationToken cancel)
    {
        var panjang = resp.Content.Headers.ContentLength;
        // Content-Length wins; X-Body-Bytes is consulted only when it is absent, and total stays
        // -1 when neither gives a positive size.
        var total = panjang ?? KlienKonten.Muatan(resp);
        // The initial capacity is the declared size only when it is positive and under 32 MiB, so
        // a missing or implausible declaration never preallocates; otherwise it starts at 128 KiB
        // and grows. Example: a declared 5,000,000 bytes reserves exactly that, while -1 or 40 MiB
        // reserves 131,072.
        var ukuran = total > 0 && total < 32 * 1_048_576L ? (int)total : 131_072;
        using var alur = await resp.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var buffer = new MemoryStream(ukuran);
        var blok = new byte[64 * 1024];
        long diterima = 0;
        var terakhir = DateTime.MinValue;
        while (true)
        {
            var n = await alur.ReadAsync(blok, 0, blok.Length, cancel).ConfigureAwait(false);
            if (n <= 0)
                break;
            buffer.Write(blok, 0, n);
            diterima += n;
            var kini = DateTime.UtcNow;
            // Announcements closer than 80 ms apart are skipped, which caps them near 12 per
            // second. The first read always announces, because the last-announced time starts at
            // DateTime.MinValue.
            if ((kini - terakhir).TotalMilliseconds < 80)
                continue;
            terakhir = kini;
            kabarUnduh(diterima, total);
        }
        // Announce the final count once, whatever the throttle last let through.
        kabarUnduh(diterima, total > 0 ? total : diterima);
        // GetBuffer returns the whole backing array, which may be longer than the data, so only
        // the written length is decoded.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// The body size the server declares in X-Body-Bytes when the reply carries no
    /// Content-Length; -1 when the header is missing or malformed.
    private static long Muatan(HttpResponseMessage resp)
    {
        if (resp.Headers.TryGetValues("X-Body-Bytes", out var nilai))
        {
            foreach (var v in nilai)
            {
                // NumberStyles.None rejects signs, spaces and separators. Zero is skipped as well,
                // so only a positive count from any of the header's values is used.
                if (long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) &&
                    bytes > 0)
                    return bytes;
            }
        }
        return -1;
    }

    private static void IsiDariBadan(KontenReply balasan, string badan)
    {
        if (string.IsNullOrWhiteSpace(badan))
            return;
        balasan.Badan = badan;
        try
        {
            using var doc = JsonDocument.Parse(badan);
            var akar = doc.RootElement;
            // Boolean flags like this one are true only for a JSON true; false, a number or a
            // string all read as false.
            if (akar.TryGetProperty("sama", out var samaEl))
                balasan.Sama = samaEl.ValueKind == JsonValueKind.True;
            if (akar.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                balasan.Error = errEl.GetString();
            if (akar.TryGetProperty("detail", out var detEl) && detEl.ValueKind == JsonValueKind.String)
                balasan.Detail = detEl.GetString();
            if (akar.TryGetProperty("sebab", out var sebEl) && sebEl.ValueKind == JsonValueKind.String)
                balasan.Sebab = sebEl.GetString();
            if (akar.TryGetProperty("nonce_b64", out var nonceEl) && nonceEl.ValueKind == JsonValueKind.String)
                balasan.Nonce = Dekode(nonceEl.GetString());
            if (akar.TryGetProperty("unit_id", out var unitEl) && unitEl.ValueKind == JsonValueKind.String)
                balasan.UnitId = unitEl.GetString();
            if (akar.TryGetProperty("token_hex", out var tokEl) && tokEl.ValueKind == JsonValueKind.String)
                balasan.TokenHex = tokEl.GetString();
            // Terdaftar is read the same way, and RegistrasiAsync fails any reply without a JSON
            // true here.
            if (akar.TryGetProperty("terdaftar", out var regEl))
                balasan.Terdaftar = regEl.ValueKind == JsonValueKind.True;
            if (akar.TryGetProperty("berlaku_sampai", out var expEl))
                balasan.BerlakuSampai = JsonAngka(expEl);
            // An explicit null expiry means the licence has no end; a missing key leaves
            // the licence fields untouched.
            if (akar.TryGetProperty("lisensi_sampai", out var licEl))
            {
                balasan.LisensiDisebut = true;
                if (licEl.ValueKind == JsonValueKind.Null)
                    balasan.LisensiTanpaBatas = true;
                else
                    balasan.LisensiSampai = JsonAngka(licEl);
            }
            // Any parse failure stops reading at that point, so fields read before it keep their
            // values and everything after it stays unset.
            if (akar.TryGetProperty("resi_a", out var resiAEl) && resiAEl.ValueKind == JsonValueKind.Object)
                balasan.ResiA = Dekode(resiAEl);
            if (akar.TryGetProperty("license_id", out var licIdEl) && licIdEl.ValueKind == JsonValueKind.String)
                balasan.LicenseId = licIdEl.GetString();
            if (akar.TryGetProperty("status", out var statusEl) && statusEl.ValueKind == JsonValueKind.String)
                balasan.StatusLisensi = statusEl.GetString();
            // The server's own clock.
            if (akar.TryGetProperty("server_time", out var stEl))
                balasan.ServerTime = JsonAngka(stEl);
            if (akar.TryGetProperty("trial_expires_at", out var trialEl))
                balasan.TrialExpiresAt = JsonAngka(trialEl);
            // order_pending may arrive as a boolean or as a positive number.
            if (akar.TryGetProperty("order_pending", out var orderPendingEl))
                balasan.OrderPending = orderPendingEl.ValueKind == JsonValueKind.True
                    || JsonAngka(orderPendingEl) > 0;
            if (akar.TryGetProperty("latest_payment_status", out var payEl) && payEl.ValueKind == JsonValueKind.String)
                balasan.StatusBayar = payEl.GetString();
            if (akar.TryGetProperty("ticket", out var tiketTEl) && tiketTEl.ValueKind == JsonValueKind.Object)
                balasan.TiketCheckout = TiketCheckout.Dari(tiketTEl);
            if (akar.TryGetProperty("reseller_terikat", out var resTerikatEl) &&
                (resTerikatEl.ValueKind == JsonValueKind.True || resTerikatEl.ValueKind == JsonValueKind.False))
            {
                balasan.ResellerDisebut = true;
                balasan.ResellerTerikat = resTerikatEl.ValueKind == JsonValueKind.True;
            }
            if (akar.TryGetProperty("reseller_nama", out var resNamaEl) && resNamaEl.ValueKind == JsonValueKind.String)
                balasan.ResellerNama = resNamaEl.GetString();
            if (akar.TryGetProperty("kode_pairing", out var kpEl) && kpEl.ValueKind == JsonValueKind.String)
                balasan.KodePairing = kpEl.GetString();
            if (akar.TryGetProperty("terpasang", out var paEl))
                balasan.Terpasang = paEl.ValueKind == JsonValueKind.True;
            if (akar.TryGetProperty("nama_perangkat", out var npEl) && npEl.ValueKind == JsonValueKind.String)
                balasan.NamaPerangkat = npEl.GetString();
            // A missing or non-numeric value reads as 0.
            if (akar.TryGetProperty("sejak", out var sjEl))
                balasan.Sejak = JsonAngka(sjEl);
            if (akar.TryGetProperty("dilepas", out var luEl))
                balasan.Dilepas = luEl.ValueKind == JsonValueKind.True;
            // Referral standing; set only when the reply carries it.
            if (akar.TryGetProperty("kode_referral", out var krjEl) && krjEl.ValueKind == JsonValueKind.String)
                balasan.KodeReferral = krjEl.GetString();
            if (akar.TryGetProperty("jumlah_rujukan", out var jrjEl))
                balasan.JumlahRujukan = (int)JsonAngka(jrjEl);
            if (akar.TryGetProperty("jumlah_aktif", out var jajEl))
                balasan.JumlahAktif = (int)JsonAngka(jajEl);
            if (akar.TryGetProperty("hari_didapat", out var hdjEl))
                balasan.HariDidapat = (int)JsonAngka(hdjEl);
            if (akar.TryGetProperty("rincian", out var rincEl) && rincEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var baris in rincEl.EnumerateArray())
                {
                    if (baris.ValueKind != JsonValueKind.Object)
                        continue;
                    var r = new RincianHadiah();
                    if (baris.TryGetProperty("invitee", out var j) && j.ValueKind == JsonValueKind.String)
                        r.Invitee = j.GetString();
                    if (baris.TryGetProperty("pemicu", out j) && j.ValueKind == JsonValueKind.String)
                        r.Pemicu = j.GetString();
                    if (baris.TryGetProperty("hari", out j))
                        r.Hari = (int)JsonAngka(j);
                    if (baris.TryGetProperty("at", out j))
                        r.At = JsonAngka(j);
                    balasan.Rincian.Add(r);
                }
            }
            // A board bundle: the encrypted object with its wrapping fields.
            if (akar.TryGetProperty("object_b64", out var objEl) && objEl.ValueKind == JsonValueKind.String)
            {
                var paket = new PaketBoard();
                // A malformed base64 string leaves the field null rather than throwing.
                paket.Objek = Dekode(objEl.GetString());
                if (akar.TryGetProperty("epk_b64", out var epEl) && epEl.ValueKind == JsonValueKind.String)
                    paket.Epk = Dekode(epEl.GetString());
                if (akar.TryGetProperty("wrapped_cek_b64", out var cekEl) && cekEl.ValueKind == JsonValueKind.String)
                    paket.WrappedCek = Dekode(cekEl.GetString());
                if (akar.TryGetProperty("aad", out var aadEl) && aadEl.ValueKind == JsonValueKind.String)
                    paket.Aad = aadEl.GetString();
                balasan.Paket = paket;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            balasan.Error = "bad_reply";
            // Keep the on-screen detail readable; the whole body stays in Badan.
            balasan.Detail = "The server reply could not be read: " +
                (badan.Length <= 160 ? badan : badan[..160] + "...");
        }
    }

    private static long JsonAngka(JsonElement el)
    {
        // Numbers that do not fit in a long, including fractions, fall through and read as 0, as
        // do strings with a sign or spaces.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
            return n;
        // Numbers may also arrive as strings.
        if (el.ValueKind == JsonValueKind.String &&
            long.TryParse(el.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var t))
            return t;
        return 0;
    }

    private static Resi Dekode(JsonElement el)
    {
        var resi = new Resi();
        if (el.TryGetProperty("unit_id", out var u) && u.ValueKind == JsonValueKind.String)
            resi.UnitId = u.GetString();
        if (el.TryGetProperty("uid_hash", out u) && u.ValueKind == JsonValueKind.String)
            resi.UidHash = u.GetString();
        if (el.TryGetProperty("issued", out u) && u.ValueKind == JsonValueKind.String)
            resi.Issued = u.GetString();
        if (el.TryGetProperty("expires", out u) && u.ValueKind == JsonValueKind.String)
            resi.Expires = u.GetString();
        if (el.TryGetProperty("sig_hex", out u) && u.ValueKind == JsonValueKind.String)
            resi.SigHex = u.GetString();
        // Only a present number counts; any other non-null value reads as -1.
        if (el.TryGetProperty("versi", out u) && u.ValueKind != JsonValueKind.Null)
            resi.Versi = u.ValueKind == JsonValueKind.Number && u.TryGetInt32(out var ver) ? ver : -1;
        if (el.TryGetProperty("license_id", out u) && u.ValueKind == JsonValueKind.String)
            resi.LicenseId = u.GetString();
        if (el.TryGetProperty("sidik_mesin", out u) && u.ValueKind == JsonValueKind.String)
            resi.SidikMesin = u.GetString();
        if (el.TryGetProperty("ed_pub_hash", out u) && u.ValueKind == JsonValueKind.String)
            resi.EdPubHash = u.GetString();
        if (el.TryGetProperty("trial_expires_at", out u) && u.ValueKind == JsonValueKind.String)
            resi.TrialExpiresAt = u.GetString();
        return resi;
    }

    /// <summary>
    /// Argument failures are built here and never touch the network, so their Status stays at its
    /// default.
    /// </summary>
    private static KontenReply Galat(string kode, string detail) => new()
    {
        Ok = false,
        Error = kode,
        Detail = detail,
    };

    private static byte[]? Dekode(string? b64)
    {
        try
        {
            // Both null and empty input give null, and invalid base64 gives null instead of an
            // exception.
            return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
