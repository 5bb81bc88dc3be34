
/*
 * KontenReply holds a server reply as mutable properties, and Describe turns a failed reply into
 * one user-facing sentence. It tries these sources in a fixed order: the static KaitKalimat hook,
 * the server's Detail text, a built-in English sentence for each known Error code, a generic
 * message when Badan looks like markup, and finally a fallback that quotes the error code or HTTP
 * status. Every property can be set independently, so Describe reads only Ok, Error, Detail,
 * Status and Badan.
 */
using System;

using System.Collections.Generic;




using System.Net.Http.Headers;

using System.Net.Sockets;

using System.Security.Cryptography;


using System.Text.Json;

using System.Text.Json.Nodes;



namespace Valrorio.App.Konten;

public sealed class KontenReply
{
    public bool Ok { get; set; }
    public int Status { get; set; }                 // HTTP status server
    public string? Error { get; set; }
    public string? Detail { get; set; }             // deskripsi dari server
    public string? Sebab { get; set; }
    public byte[]? Nonce { get; set; }
    public PaketBoard? Paket { get; set; }
    public string? Badan { get; set; }

    public bool Sama { get; set; }

    public string? UnitId { get; set; }
    public string? TokenHex { get; set; }

    public Resi? ResiA { get; set; }
    public bool Terdaftar { get; set; }
    public long BerlakuSampai { get; set; }
    public long LisensiSampai { get; set; }
    public bool LisensiTanpaBatas { get; set; }
    public bool LisensiDisebut { get; set; }
    public string? LicenseId { get; set; }
    public string? StatusLisensi { get; set; }

    public long ServerTime { get; set; }
    public long TrialExpiresAt { get; set; }
    public bool OrderPending { get; set; }
    public string? StatusBayar { get; set; }
    public TiketCheckout? TiketCheckout { get; set; }

    public bool ResellerDisebut { get; set; }
    public bool ResellerTerikat { get; set; }
    public string? ResellerNama { get; set; }
    public string? KodePairing { get; set; }

    public bool Terpasang { get; set; }
    public string? NamaPerangkat { get; set; }
    public long Sejak { get; set; }
    public bool Dilepas { get; set; }

    public string? KodeReferral { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check unless it is
    /// assigned null later.
    /// </summary>
    public List<RincianHadiah> Rincian { get; set; } = new();
    public int JumlahRujukan { get; set; }
    public int JumlahAktif { get; set; }
    public int HariDidapat { get; set; }

    /// <summary>
    /// Static, so one assignment applies to every KontenReply in the process. It receives the Error
    /// code, and its non-empty result overrides all other text.
    /// </summary>
    public static Func<string, string>? KaitKalimat { get; set; }

    /// <summary>
    /// Kalimat untuk pemanggil: kait kalimat lebih dulu, lalu deskripsi server,
    /// lalu kode-kalimat, lalu status HTTP.
    /// </summary>
    public string Describe()
    {
        // Ok wins even when Error or Detail is also set.
        if (Ok) return "Success.";
        
        // The static hook is copied to a local once, so the null check and the call below use the
        // same delegate even if the property is reassigned meanwhile.
        Func<string, string>? kait = KaitKalimat;
        
        if (kait is not null && !string.IsNullOrEmpty(Error))
        {
            string? d = null;
            // An exception from the hook is swallowed, and the method falls through to Detail as
            // if the hook had returned nothing.
            try { d = kait(Error); } catch (Exception) { }
            if (!string.IsNullOrEmpty(d)) return d;
        }
        // Server-supplied Detail takes priority over every built-in sentence below.
        if (!string.IsNullOrWhiteSpace(Detail)) return Detail!;
        // This is computed here but used only by the last return. For example, with Error null and
        // Status 503, the result is "The server rejected the request (503). Contact support."
        string kode = Error ?? Status.ToString();
        switch (Error)
        {
            case "expired":
                // The wording of the expired message depends on the static KontrakTiket.Aktif
                // flag.
                if (KontrakTiket.Aktif)
                    return "This license has expired. Renew it through a GSM PAY seller, or redeem a voucher on the License screen.";
                return "This license has expired. Enter a new license code, or contact the admin to renew it.";
            case "dicabut": return "This license was stopped. Contact the admin.";
            case "bad_sig": return "Proof of possession was rejected.";
            case "bad_nonce": return "The challenge expired. Try again.";
            case "network": return "The content server could not be reached.";
            case "denied": return "The server refused this device.";
            case "quota": return "This unit reached its board quota.";
            case "quota_day": return "The daily download limit has been reached. Try again tomorrow.";
            case "unknown_board": return "This board is not in the server catalogue.";
            case "terikat_mesin_lain": return "This license is already bound to another computer. Ask the admin to release it first.";
            case "uid_unit_lain": return "This account is already registered on another computer.";
            case "belum_registrasi": return "This unit is not registered yet. Register the account first, then press TRY AGAIN.";
            case "account_mismatch": return "This license belongs to a different account. Contact the admin and mention your account email.";
            case "license_id_unavailable": return "The license number is not available yet. Try again later.";
            case "quota_trial_total": return "The trial board allowance is used up. Renew the license to open more boards.";
            case "voucher_tidak_sah": return "This code cannot be used. Check the typing, or contact the admin.";
            case "pairing_tidak_sah": return "This QR is no longer valid. Create a new QR on the Windows computer, then scan it again.";
            case "ticket_unavailable": return "The license server is not ready for tickets yet. Try again later, or contact the admin.";
            case "ticket_tolak": return "The activation ticket was rejected or has expired. Sign in again.";
            case "resi_tolak": return "The registration receipt is no longer valid. Sign in again to renew it.";
            case "rate_limited": return "Too many requests. Wait a moment.";
        }
        // This is reached only for an unknown or null Error. A body whose first non-whitespace
        // character is '<' gets a connectivity hint instead of the raw code.
        if (Badan is not null && Badan.TrimStart().StartsWith("<"))
            return "The server returned an unexpected response. Check your internet and try again.";
        return "The server rejected the request (" + kode + "). Contact support.";
    }
}
