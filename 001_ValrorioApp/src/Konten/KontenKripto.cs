/*
 * Provides the local crypto building blocks the content code calls: random bytes, AES-256-GCM
 * sealing and opening, HKDF-SHA256, Ed25519 and X25519 key pairs, SHA-256 helpers, and byte
 * layouts of signed messages. BukaCek chains three of them: an X25519 agreement feeds HKDF, and
 * the derived key opens an AEAD blob with AeadBuka. The message builders join ASCII text and raw
 * key bytes with Gabung, so their byte order is the contract. All randomness comes from one shared
 * SecureRandom.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Valrorio.App.Konten;

/// <summary>
/// Kripto lokal untuk pengunci konten: AEAD AES-256-GCM (nonce || ct || tag),
/// HKDF-SHA256, pasangan kunci Ed25519/X25519, pembukaan CEK dan pesan-pesan
/// yang ditandatangani. Label & urutan medan WAJIB sama persis dengan backend.
/// </summary>
public static class KontenKripto
{
    /// <summary>
    /// Key length for AeadTutup and AeadBuka, and the HKDF output length BukaCek asks for.
    /// </summary>
    public const int PanjangKunci = 32;
    const int NonceBytes = 12;
    const int TagBytes = 16;

    /// <summary>ID papan = sha256("valrorio-board|brand|model")[0:24] dalam hex.</summary>
    public static string BoardId(string brand, string model)
    {
        // Brand and model are UTF-8 encoded after the fixed label and joined by '|' before
        // hashing.
        var bytes = Encoding.UTF8.GetBytes("valrorio-board|" + brand + "|" + model);
        var d = new Sha256Digest();
        var hasil = new byte[d.GetDigestSize()];
        d.BlockUpdate(bytes, 0, bytes.Length);
        d.DoFinal(hasil, 0);
        // KeHex returns 64 lowercase hex characters, so the first 24 characters encode the first
        // 12 digest bytes.
        return KeHex(hasil)[..24];
    }

    /// <summary>
    /// One generator is shared by Acakkan, every AEAD nonce and both key-pair generators.
    /// </summary>
    static readonly SecureRandom rnd = new();

    /// <summary>Isi buffer dengan entropi CSPRNG BouncyCastle, bukan Random global.</summary>
    public static void Acakkan(byte[] buffer)
    {
        // A null or empty buffer returns without drawing any bytes.
        if (buffer is not { Length: > 0 }) return;
        rnd.NextBytes(buffer);
    }


    /// <summary>Enkripsi AEAD: nonce(12) || ct || tag(16).</summary>
    public static byte[] AeadTutup(byte[] kunci, byte[] plain, byte[] aad)
    {
        // The length is checked here so a wrong key fails with an ArgumentException before AesGcm
        // is built.
        if (kunci is null || kunci.Length != PanjangKunci)
            throw new ArgumentException("key must be 32 bytes", nameof(kunci));
        var nonce = new byte[NonceBytes];
        // A fresh random nonce is drawn on each call, so sealing the same input twice gives
        // different blobs.
        rnd.NextBytes(nonce);
        // Null plaintext is treated as empty, which gives a 28-byte blob holding only the nonce
        // and tag.
        var p = plain ?? [];
        // Size example: 5 plaintext bytes give 12 + 5 + 16 = 33 output bytes.
        var o = new byte[NonceBytes + p.Length + TagBytes];
        Buffer.BlockCopy(nonce, 0, o, 0, NonceBytes);
        using var gcm = new AesGcm(kunci, TagBytes);
        // Ciphertext and tag are written straight into their slices of o, so no second copy is
        // needed. AeadBuka must get the same aad for the tag to verify.
        gcm.Encrypt(nonce, p, o.AsSpan(NonceBytes, p.Length), o.AsSpan(NonceBytes + p.Length, TagBytes), aad);
        return o;
    }

    /// <summary>Dekripsi AEAD (GCM tag). Melempar bila AAD/kunci tak cocok.</summary>
    public static byte[] AeadBuka(byte[] kunci, byte[] blob, byte[] aad)
    {
        if (kunci is null || kunci.Length != PanjangKunci)
            throw new ArgumentException("key must be 32 bytes", nameof(kunci));
        // 28 bytes is the smallest valid blob, and it opens to an empty array.
        if (blob is null || blob.Length < NonceBytes + TagBytes)
            throw new ArgumentException("blob terlalu pendek", nameof(blob));
        // With the 33-byte example blob, ctLen = 33 - 12 - 16 = 5.
        var ctLen = blob.Length - NonceBytes - TagBytes;
        var nonce = new byte[NonceBytes];
        Buffer.BlockCopy(blob, 0, nonce, 0, NonceBytes);
        var ct = new byte[ctLen];
        using var gcm = new AesGcm(kunci, TagBytes);
        // Decrypt throws a CryptographicException when the tag does not match the key, nonce,
        // ciphertext and aad, so no plaintext is returned for a tampered blob.
        gcm.Decrypt(nonce, blob.AsSpan(NonceBytes, ctLen), blob.AsSpan(NonceBytes + ctLen, TagBytes), ct, aad);
        return ct;
    }

    /// <summary>HKDF-SHA256 (RFC 5869).</summary>
    public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int panjang)
    {
        var g = new HkdfBytesGenerator(new Sha256Digest());
        g.Init(new HkdfParameters(ikm, salt, info));   // salt KOSONG → salt nol 32 byte (RFC 5869)
        // The result is exactly panjang bytes; RFC 5869 caps SHA-256 HKDF output at 255 * 32 =
        // 8160 bytes.
        var o = new byte[panjang];
        g.GenerateBytes(o, 0, panjang);
        return o;
    }

    /// <summary>Sepasang Ed25519 raw: (seed32, pub32).</summary>
    public static void BuatEd25519(out byte[] priv, out byte[] pub)
    {
        // The generator draws a random 32-byte seed. GetEncoded returns that seed, and the public
        // key is derived from it.
        var kp = new Ed25519PrivateKeyParameters(rnd);
        priv = kp.GetEncoded();
        pub = kp.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Sepasang X25519 raw: (scalar32, pub32).</summary>
    public static void BuatX25519(out byte[] priv, out byte[] pub)
    {
        // Same pattern as BuatEd25519, but the encoded private value is the X25519 scalar.
        var kp = new X25519PrivateKeyParameters(rnd);
        priv = kp.GetEncoded();
        pub = kp.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Tanda-tangan Ed25519 atas pesan dengan seed privat 32 byte.</summary>
    public static byte[] TandaTangan(byte[] edPriv, byte[] pesan)
    {
        // The key is read from offset 0 of edPriv, so it must hold at least 32 bytes. The
        // signature is 64 bytes.
        var s = new Ed25519Signer(); s.Init(true, new Ed25519PrivateKeyParameters(edPriv, 0));
        s.BlockUpdate(pesan, 0, pesan.Length);
        return s.GenerateSignature();
    }

    /// <summary>Verifikasi Ed25519; false bila kunci/tanda tangan rusak.</summary>
    public static bool PeriksaTandaTangan(byte[] edPub, byte[] pesan, byte[] sig)
    {
        try
        {
            // Any exception, whether from a short key, a null message or a malformed signature, is
            // caught below and reported as false.
            var v = new Ed25519Signer(); v.Init(false, new Ed25519PublicKeyParameters(edPub, 0));
            v.BlockUpdate(pesan, 0, pesan.Length);
            return v.VerifySignature(sig);
        }
        catch { return false; }
    }

    /// <summary>Buka CEK: shared=X25519(priv_klien, epk) → HKDF kunci-wrap → AEAD.</summary>
    public static byte[] BukaCek(byte[] xPriv, byte[] epk, byte[] wrapped, byte[] aad)
    {
        var ag = new X25519Agreement();
        ag.Init(new X25519PrivateKeyParameters(xPriv, 0));
        var shared = new byte[ag.AgreementSize];
        // epk is the sender's ephemeral public key, and the shared secret it gives matches the one
        // made from epk's private half and this client's public key.
        ag.CalculateAgreement(new X25519PublicKeyParameters(epk, 0), shared, 0);
        // The info is the label bytes followed by aad, so aad is bound into both the derived key
        // and the AEAD check.
        var info = Gabung(Encoding.UTF8.GetBytes("valrorio-cek-wrap|"), aad);
        // epk also serves as the HKDF salt. Example: a different aad gives a different key, and
        // AeadBuka then throws.
        var kunci = Hkdf(shared, epk, info, PanjangKunci);
        return AeadBuka(kunci, wrapped, aad);
    }

    // Pesan yang ditandatangani — HARUS byte-identik dengan backend
    // (aturan: jangan ubah urutan medan).
    public static byte[] PesanEnroll(string uuidHex, byte[] edPub, byte[] xPub) =>
        Gabung(Gabung(Gabung(Encoding.ASCII.GetBytes("enroll|" + uuidHex + "|"), edPub),
            Encoding.ASCII.GetBytes("|")), xPub);

    /// <summary>
    /// Layout: ASCII "aktivasi|" + fingerprint + "|", then the 32 raw edPub bytes, "|", and the 32
    /// raw xPub bytes. Encoding.ASCII turns non-ASCII characters into '?'.
    /// </summary>
    public static byte[] PesanAktivasi(string sidikMesin, byte[] edPub, byte[] xPub) =>
        Gabung(Gabung(Gabung(Encoding.ASCII.GetBytes("aktivasi|" + sidikMesin + "|"), edPub),
            Encoding.ASCII.GetBytes("|")), xPub);

    public static byte[] PesanPairing(string kodePairing, string sidikMesin, byte[] edPub, byte[] xPub) =>
        Gabung(Gabung(Gabung(Encoding.ASCII.GetBytes("pairing|" + kodePairing + "|" + sidikMesin + "|"), edPub),
            Encoding.ASCII.GetBytes("|")), xPub);

    /// <summary>Pesan yang ditandatangani board: nonce32 || board_id.</summary>
    public static byte[] PesanPop(byte[] nonce, string boardId) =>
        Gabung(nonce, Encoding.ASCII.GetBytes(boardId));

    // ── Resi bertanda tangan: teks ASCII "valrorio-resi-<jenis>|v1|..." dengan medan
    //    dipisah "|"; urutan medan tak boleh diubah. ──
    public static byte[] PesanResiA(string unitId, string issued, string expires) =>
        Encoding.ASCII.GetBytes("valrorio-resi-aktivasi|v1|" + unitId + "|" + issued + "|" + expires);

    /// <summary>
    /// Registration receipt: uidHash sits between unitId and issued, and all fields are plain ASCII
    /// text.
    /// </summary>
    public static byte[] PesanResiB(string unitId, string uidHash, string issued, string expires) =>
        Encoding.ASCII.GetBytes("valrorio-resi-registrasi|v1|" + unitId + "|" + uidHash + "|" + issued
            + "|" + expires);

    /// <summary>Sidik kunci = hex(sha256(edPub raw)).</summary>
    public static string EdPubHash(byte[] edPub) => Sha256Hex(edPub ?? []);

    /// <summary>Teks baku resi-tiket yang ditandatangani.</summary>
    public static string TeksResiT(string uidHash, string edPubHash, string trial, string issued,
        string expires) =>
        "valrorio-resi-tiket|v1|" + uidHash + "|" + edPubHash + "|" + trial + "|" + issued + "|" + expires;

    /// <summary>Pesan aktivasi-tiket = "aktivasi-tiket|v1|" + teksResiT || "|" || sigResiT(64)
    ///    || "|" || sidik(ASCII) || "|" || edPub(32) || "|" || xPub(32); null bila masukan
    ///    tidak lengkap atau panjangnya salah.</summary>
    public static byte[] PesanAktivasiTiket(string teksResiT, byte[]? sigResiT, string sidikMesin,
        byte[] edPub, byte[] xPub)
    {
        // Missing input makes the method return null instead of throwing, so callers must check
        // the result.
        if (string.IsNullOrEmpty(teksResiT) || string.IsNullOrEmpty(sidikMesin)) return null;
        // 64 bytes is the Ed25519 signature size.
        if (sigResiT is not { Length: 64 }) return null;
        if (edPub is not { Length: 32 } || xPub is not { Length: 32 }) return null;
        var pemisah = Encoding.ASCII.GetBytes("|");
        // The nesting builds the parts from left to right. Total length = 18 + len(teksResiT) +
        // len(sidikMesin) + 132 bytes of separators, signature and keys; for example, 100 and 20
        // characters give 270 bytes.
        return Gabung(Gabung(Gabung(Gabung(Gabung(Gabung(Gabung(Gabung(
            Encoding.ASCII.GetBytes("aktivasi-tiket|v1|" + teksResiT), pemisah), sigResiT), pemisah),
            Encoding.ASCII.GetBytes(sidikMesin)), pemisah), edPub), pemisah), xPub);
    }

    /// <summary>Pesan voucher yang ditandatangani board: nonce32 || "voucher|" ||
    /// sha256(kode ASCII).</summary>
    public static byte[] PesanVoucher(byte[] nonce, string kodeBaku)
    {
        // A null code hashes the empty byte string. Only the 32-byte digest of the code goes into
        // the message, not the code itself.
        var hashNonce = Sha256(Encoding.ASCII.GetBytes(kodeBaku ?? ""));
        // The nonce length is not checked here, and a null nonce leaves only the label and digest.
        return Gabung(Gabung(nonce, Encoding.ASCII.GetBytes("voucher|")), hashNonce);
    }

    /// <summary>Pesan yang ditandatangani board untuk tiket checkout: nonce32 || "payment-ticket|"
    ///    || token-atau-strip.</summary>
    public static byte[] PesanTiketCheckout(byte[] nonce, string tokenAtauStrip) =>
        Gabung(nonce, Encoding.ASCII.GetBytes("payment-ticket|" + tokenAtauStrip));

    /// <summary>Hash blind UID: sha256("valrorio-uid|&lt;uid&gt;") dalam hex; jangan ubah label
    ///    atau urutan satu byte pun.</summary>
    public static string UidHash(string uid) =>
        Sha256Hex(Encoding.UTF8.GetBytes("valrorio-uid|" + uid));

    /// <summary>
    /// Null text is hashed as the empty string.
    /// </summary>
    public static string Sha256Hex(string teks) => Sha256Hex(Encoding.UTF8.GetBytes(teks ?? ""));
    public static string Sha256Hex(byte[] pesan) => KeHex(Sha256(pesan));

    /// <summary>
    /// Unlike the string overload, this throws on a null array; EdPubHash passes [] for null to
    /// avoid that.
    /// </summary>
    public static byte[] Sha256(byte[] pesan)
    {
        var d = new Sha256Digest();
        var hasil = new byte[d.GetDigestSize()];
        d.BlockUpdate(pesan, 0, pesan.Length);
        d.DoFinal(hasil, 0);
        return hasil;
    }

    /// <summary>
    /// When one side is null, the other array is returned as the same instance, not a copy.
    /// </summary>
    public static byte[] Gabung(byte[]? kiri, byte[]? kanan)
    {
        if (kiri is null) return kanan ?? [];
        if (kanan is null) return kiri;
        var o = new byte[kiri.Length + kanan.Length];
        Buffer.BlockCopy(kiri, 0, o, 0, kiri.Length);
        Buffer.BlockCopy(kanan, 0, o, kiri.Length, kanan.Length);
        return o;
    }

    public static string KeHex(byte[] data)
    {
        const string h = "0123456789abcdef";
        var c = new char[data.Length * 2];
        // High nibble first, lowercase; for example, byte 0xA7 becomes "a7".
        for (var i = 0; i < data.Length; i++) { c[i * 2] = h[data[i] >> 4]; c[i * 2 + 1] = h[data[i] & 0xF]; }
        return new string(c);
    }

    public static byte[]? DariHex(string hex)
    {
        // An empty or odd-length string returns null, not an empty array.
        if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0) return null;
        var o = new byte[hex.Length / 2];
        for (var i = 0; i < o.Length; i++)
        {
            int hi = Nilai(hex[i * 2]), lo = Nilai(hex[i * 2 + 1]);
            // A single character outside 0-9, a-f or A-F makes the whole result null.
            if (hi < 0 || lo < 0) return null;
            // Example: "7F" gives hi 7 and lo 15, so (7 << 4) | 15 = 0x7F.
            o[i] = (byte)((hi << 4) | lo);
        }
        return o;
    }

    static int Nilai(char b)
    {
        if (b is >= '0' and <= '9') return b - '0';
        if (b is >= 'a' and <= 'f') return b - 'a' + 10;
        if (b is >= 'A' and <= 'F') return b - 'A' + 10;
        return -1;
    }
}
