/*
 * Holds the storefront checkout constants (routes, audience, maximum ticket age, no-token marker,
 * accepted key list) and reduces reseller codes from scanned or typed input to 32 lowercase hex
 * characters. PeriksaVektor is an offline self-test. It hashes fixed checkout messages from
 * KontenKripto, parses a fixed ticket with TiketCheckout.Dari, and calls TiketCheckout.Periksa,
 * changing one input at a time, expecting a specific reason string each time. The first mismatch
 * returns the name of that check, and any exception returns its type name.
 */
using System;
using System.Text.Json;

namespace Valrorio.App.Konten;

/// <summary>
/// Kontrak checkout storefront (Jalur B): rute, audiens, umur tiket, pembakuan kode
/// reseller dan vektor uji tiket checkout. Jangan mengubah urutan medan.
/// </summary>
public static class KontrakCheckout
{
    /// <summary>
    /// Hex key list passed to TiketCheckout.Periksa; the self-test expects a ticket signed by
    /// another key to fail with "tanda tangan" against this list.
    /// </summary>
    public static readonly string[] KunciPublik = { "c2db56fb8fcfd6ef7d447e9a87a8df64313300a039259db0263e01066634e14d" };
    public const string JalurTiket = "/api/v1/content/payment-ticket";
    public const string Tujuan = "payment-ticket";
    public const string JalurBuka = "/valrorio/checkout/open";
    public const string JalurHalaman = "/valrorio/checkout";
    public const string JalurUndangan = "/valrorio/invite/";
    public const string AwalanRute = "/valrorio/";
    // kunci audiens — byte stabil; jangan diubah.
    public const string Aud = "valrorio-checkout";
    /// <summary>
    /// Appended literally after "payment-ticket|" when there is no storefront token.
    /// </summary>
    public const string TanpaToken = "-";
    /// <summary>
    /// The vector ticket's issued and expires values differ by exactly this 120.
    /// </summary>
    public const long UmurMaks = 120;

    /// <summary>Ubah kode-reseller dari QR/teks/URL ke hex 32 baku (huruf kecil).
    ///    Spasi di tepi dan garis miring penutup dibuang; 32 karakter terakhir harus hex
    ///    dan, bila ada awalan, didahului tepat oleh '/'. Bentuk lain menghasilkan null.</summary>
    public static string? BakuReseller(string? ketik)
    {
        // TrimEnd removes every trailing slash, so "code//" reduces the same way as "code".
        var teks = (ketik ?? "").Trim().TrimEnd('/').ToLowerInvariant();
        if (teks.Length < 32) return null;
        var kandidat = teks[^32..];
        if (!KontrakTiket.Heksa(kandidat, 32)) return null;
        if (teks.Length > 32 && teks[^33] != '/') return null;
        return kandidat;
    }

    /// <summary>Periksa vektor resmi Jalur B tanpa akses jaringan: pesan POP, parser
    /// tiket, penolakan kunci/audiens/token/unit lain, JSON longgar, dan pembakuan
    /// reseller. Mengembalikan "" bila semua lolos, selain itu nama pemeriksaan yang gagal.</summary>
    public static string PeriksaVektor()
    {
        // 32 'b' characters, used as both the storefront token and the reseller code in the
        // checks.
        const string PenggalTB = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
        try
        {
            var nonce = new byte[32];
            // Fixed nonce of bytes 0 through 31, so the message digests can be compared with
            // constants.
            for (var indeks = 0; indeks < nonce.Length; indeks++) nonce[indeks] = (byte)indeks;
            if (KontenKripto.Sha256Hex(KontenKripto.PesanTiketCheckout(nonce, TanpaToken))
                != "6ab41a8fd49ab466ee615f04a68b89e168583ccf15bab2d945f253da34d4eca3")
                return "pesan POP tanpa token";
            if (KontenKripto.Sha256Hex(KontenKripto.PesanTiketCheckout(nonce, PenggalTB))
                != "1d7baf6fcac67f5a1eecaf888bc0cc4f3b215535228d42e5627dd9c786161fb5")
                return "pesan POP dengan token";

            // Test-only signing key; the ticket's aud "valrorio-checkout-vektor" keeps it separate
            // from the production Aud.
            var kunciVektor = new[] { "bf544b7d3acc4628bfe6335e63e07e5806482086f0b6488e744d7ac586466b15" };
            const string tiket = "{\"license_id\":\"L-TJ3GC-6RFPK-J\",\"uid_hash\":\""
                + "39f5e2ef1e48912068b61ce50ed2e043fef1bf894fa96256c9aca795eb40f0ef\","
                + "\"unit_id\":\"0123456789abcdef0123456789abcdef\","
                + "\"storefront_token\":\"" + PenggalTB + "\","
                + "\"jti\":\"000102030405060708090a0b0c0d0e0f\",\"issued\":\"1791000000\","
                + "\"expires\":\"1791000120\",\"aud\":\"valrorio-checkout-vektor\",\"versi\":1,"
                + "\"sig_hex\":\"664fd2bbf2d2f93a14baf3a47aa8871a9637dba822cc710970f303ac5a6146c4"
                + "887e160efc585a260dd7c54d92411143ed2fb6236145f75f9bb88cd9a9b6560e\"}";
            using (var dokumen = JsonDocument.Parse(tiket))
            {
                // Dari returns null when the JSON does not have the expected shape.
                var x = TiketCheckout.Dari(dokumen.RootElement);
                if (x is null) return "bentuk tiket";
                // The parsed ticket must reproduce the input JSON text exactly, character for
                // character.
                if (x.Mentah !=
                    "{\"license_id\":\"L-TJ3GC-6RFPK-J\",\"uid_hash\":\""
                    + "39f5e2ef1e48912068b61ce50ed2e043fef1bf894fa96256c9aca795eb40f0ef\","
                    + "\"unit_id\":\"0123456789abcdef0123456789abcdef\","
                    + "\"storefront_token\":\"" + PenggalTB + "\","
                    + "\"jti\":\"000102030405060708090a0b0c0d0e0f\",\"issued\":\"1791000000\","
                    + "\"expires\":\"1791000120\",\"aud\":\"valrorio-checkout-vektor\",\"versi\":1,"
                    + "\"sig_hex\":\"664fd2bbf2d2f93a14baf3a47aa8871a9637dba822cc710970f303ac5a6146c4"
                    + "887e160efc585a260dd7c54d92411143ed2fb6236145f75f9bb88cd9a9b6560e\"}")
                    return "tiket mentah";
                // The canonical signed text is expected to be exactly 239 characters long.
                if (x.Teks().Length != 239) return "pesan tiket";
                // Periksa returns "" on success and otherwise a reason. Each later call changes
                // one argument and expects its own reason string.
                if (x.Periksa("valrorio-checkout-vektor", kunciVektor, PenggalTB,
                    "0123456789abcdef0123456789abcdef").Length > 0) return "tanda tangan tiket";
                if (x.Periksa("valrorio-checkout-vektor", KunciPublik, PenggalTB,
                    "0123456789abcdef0123456789abcdef") != "tanda tangan") return "kunci lain diterima";
                if (x.Periksa(Aud, kunciVektor, PenggalTB, "0123456789abcdef0123456789abcdef")
                    != "aud") return "aud lain diterima";
                if (x.Periksa("valrorio-checkout-vektor", kunciVektor, "",
                    "0123456789abcdef0123456789abcdef") != "reseller lain")
                    return "token lain diterima";
                // Replaces the first '0' with 'f', so only one character of the unit id differs.
                if (x.Periksa("valrorio-checkout-vektor", kunciVektor, PenggalTB,
                    "f" + "0123456789abcdef0123456789abcdef"[1..]) != "unit lain")
                    return "unit lain diterima";
            }
            // Lowering expires by one must break the signature, which shows that expires is
            // covered by it.
            using (var dokumen = JsonDocument.Parse(tiket.Replace("1791000120", "1791000119")))
            {
                var x = TiketCheckout.Dari(dokumen.RootElement);
                if (x is null || x.Periksa("valrorio-checkout-vektor", kunciVektor, PenggalTB,
                    "0123456789abcdef0123456789abcdef") != "tanda tangan")
                    return "tiket yang diubah diterima";
            }
            using (var dokumen = JsonDocument.Parse(tiket.Replace("\"versi\":1",
                "\"versi\":1,\"x\":\"y\"")))
                if (TiketCheckout.Dari(dokumen.RootElement) is not null)
                    return "medan tambahan diterima";
            // JsonDocument.Parse accepts the repeated property, so the rejection has to come from
            // Dari.
            using (var dokumen = JsonDocument.Parse(tiket.Replace("\"versi\":1",
                "\"versi\":1,\"versi\":1")))
                if (TiketCheckout.Dari(dokumen.RootElement) is not null)
                    return "medan ganda diterima";
            // 1.0 still parses, but Periksa must reject it with "versi".
            using (var dokumen = JsonDocument.Parse(tiket.Replace("\"versi\":1",
                "\"versi\":1.0")))
            {
                var x = TiketCheckout.Dari(dokumen.RootElement);
                if (x is null || x.Periksa("valrorio-checkout-vektor", kunciVektor, PenggalTB,
                    "0123456789abcdef0123456789abcdef") != "versi")
                    return "versi pecahan diterima";
            }
            // Accepted cases: surrounding spaces with uppercase letters, a custom scheme, and an
            // https invite path with a trailing slash. Rejected cases: 33 characters with no '/',
            // 31 characters, a non-hex 'g', and null.
            if (BakuReseller("  " + PenggalTB.ToUpperInvariant() + " ") != PenggalTB
                || BakuReseller("valrorio://reseller/" + PenggalTB) != PenggalTB
                || BakuReseller("https://contoh.id/valrorio/invite/" + PenggalTB + "/") != PenggalTB
                || BakuReseller("a" + PenggalTB) != null
                || BakuReseller(PenggalTB[1..]) != null
                || BakuReseller("g" + PenggalTB[1..]) != null
                || BakuReseller(null) != null)
                return "pembakuan kode reseller";
            return "";
        }
        catch (Exception galat)
        {
            // A check that throws is still reported as a failure, named by the exception type,
            // instead of escaping to the caller.
            return galat.GetType().Name;
        }
    }
}
