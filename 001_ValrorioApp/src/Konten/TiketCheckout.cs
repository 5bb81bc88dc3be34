/*
 * Parses a server-signed checkout ticket from a JSON object and decides whether it applies to the
 * current request. Dari accepts only an object with exactly ten known properties, stores each one
 * and keeps the raw text. Periksa then runs the KontrakTiket shape checks, the lifetime limit and
 * the audience, unit and reseller-token matches. Last, it verifies the signature over Teks against
 * a list of public keys. Each failure returns a short check name, and an empty string means the
 * ticket is accepted.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Valrorio.App.Konten
{
    /// <summary>
    /// Tiket checkout bertanda tangan dari server: sepuluh field persis,
    /// diperiksa bentuk, umur, audiens, unit, token reseller, dan tanda tangan.
    /// </summary>
    public sealed class TiketCheckout
    {
        public int Versi { get; private set; }
        public string LicenseId { get; private set; }
        public string UidHash { get; private set; }
        public string UnitId { get; private set; }
        public string StorefrontToken { get; private set; }
        public string Jti { get; private set; }
        public string Issued { get; private set; }
        public string Expires { get; private set; }
        public string Aud { get; private set; }
        public string SigHex { get; private set; }
        public string Mentah { get; private set; }

        /// <summary>Baca tiket dari objek JSON; null kalau bentuknya tidak persis.</summary>
        public static TiketCheckout Dari(JsonElement o)
        {
            if (o.ValueKind != JsonValueKind.Object)
                return null;
            var t = new TiketCheckout();
            var jumlah = 0;
            foreach (var p in o.EnumerateObject())
            {
                var v = p.Value;
                jumlah++;
                if (p.Name == "versi")
                {
                    int versi;
                    // A non-number or out-of-int-range versi is stored as -1 instead of failing
                    // the parse, and Periksa then rejects it as "versi".
                    t.Versi = v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out versi) ? versi : -1;
                    continue;
                }
                // Every other property must be a JSON string; a number, null or nested value
                // rejects the whole ticket.
                if (v.ValueKind != JsonValueKind.String)
                    return null;
                switch (p.Name)
                {
                    case "license_id": t.LicenseId = v.GetString(); break;
                    case "uid_hash": t.UidHash = v.GetString(); break;
                    case "unit_id": t.UnitId = v.GetString(); break;
                    case "storefront_token": t.StorefrontToken = v.GetString(); break;
                    case "jti": t.Jti = v.GetString(); break;
                    case "issued": t.Issued = v.GetString(); break;
                    case "expires": t.Expires = v.GetString(); break;
                    case "aud": t.Aud = v.GetString(); break;
                    case "sig_hex": t.SigHex = v.GetString(); break;
                    // Unknown property names reject the ticket instead of being ignored.
                    default: return null;
                }
            }
            // Every property is counted, duplicates included. A repeated name plus a missing one
            // still totals ten, but the missing field stays null (or Versi stays 0), and Periksa
            // rejects it.
            if (jumlah != 10)
                return null;
            // Mentah keeps the object's JSON text as received.
            t.Mentah = o.GetRawText();
            return t;
        }

        /// <summary>Teks kanon yang ditandatangani server.</summary>
        public string Teks()
        {
            // Versi and SigHex are not part of the signed text. The fields are joined with '|' in
            // this fixed order, and changing the order or separator breaks verification.
            return "valrorio-checkout|v1|" + LicenseId + "|" + UidHash + "|" + UnitId + "|" + StorefrontToken
                + "|" + Jti + "|" + Issued + "|" + Expires + "|" + Aud;
        }

        /// <summary>"" berarti sah; selain itu nama pemeriksaan yang gagal.</summary>
        public string Periksa(string aud, string[] kunciPublikHex, string tokenDikirim, string unitId)
        {
            if (Versi != 1)
                return "versi";
            // Shape checks come before any parsing, so the long.Parse calls below only see 1 to 12
            // plain digits and cannot throw or overflow.
            if (!KontrakTiket.LicenseIdSah(LicenseId))
                return "license_id";
            if (!KontrakTiket.Heksa(UidHash, 64))
                return "uid_hash";
            if (!KontrakTiket.Heksa(UnitId, 32))
                return "unit_id";
            // "-" marks a ticket issued without a storefront token; any other value must be 32
            // lowercase hex characters.
            if (StorefrontToken != "-" && !KontrakTiket.Heksa(StorefrontToken, 32))
                return "storefront_token";
            if (!KontrakTiket.Heksa(Jti, 32))
                return "jti";
            if (!KontrakTiket.Desimal(Issued) || !KontrakTiket.Desimal(Expires))
                return "waktu";
            if (!KontrakTiket.Heksa(SigHex, 128))
                return "sig_hex";
            var terbit = long.Parse(Issued, NumberStyles.None, CultureInfo.InvariantCulture);
            var habis = long.Parse(Expires, NumberStyles.None, CultureInfo.InvariantCulture);
            // Only the span is checked, and this method reads no clock. With issued 1791000000, an
            // expires of 1791000120 passes, while 1791000121 and equal stamps fail.
            if (habis <= terbit || habis - terbit > 120L)
                return "umur";
            // An empty expected audience always fails, so passing null cannot skip this check.
            if (string.IsNullOrEmpty(aud) || !string.Equals(Aud, aud, StringComparison.Ordinal))
                return "aud";
            // The comparison is ordinal, so the caller's unit id must already be lowercase hex
            // without dashes, as SimpananKunciDevice.Baku produces.
            if (!string.Equals(UnitId, unitId ?? "", StringComparison.Ordinal))
                return "unit lain";
            // A null or empty sent token maps to "-", so it matches only a ticket issued without a
            // token.
            var token = string.IsNullOrEmpty(tokenDikirim) ? "-" : tokenDikirim;
            if (!string.Equals(StorefrontToken, token, StringComparison.Ordinal))
                return "reseller lain";
            // The checks above have already limited every field in the text to ASCII, except Aud,
            // which must equal the caller's value.
            var pesan = Encoding.ASCII.GetBytes(Teks());
            var tanda = KontenKripto.DariHex(SigHex);
            // Keys are tried in order, and the first one that verifies accepts the ticket.
            // Malformed or non-32-byte keys are skipped, and a null or empty list ends in "tanda
            // tangan".
            if (kunciPublikHex != null)
            {
                for (var i = 0; i < kunciPublikHex.Length; i++)
                {
                    var kunci = KontenKripto.DariHex(kunciPublikHex[i]);
                    if (kunci != null && kunci.Length == 32 && KontenKripto.PeriksaTandaTangan(kunci, pesan, tanda))
                        return "";
                }
            }
            return "tanda tangan";
        }
    }
}
