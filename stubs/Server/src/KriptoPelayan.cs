// Stand-in for the content server's crypto side: the mirror of 001 Konten/KontenKripto
// (AEAD AES-256-GCM nonce||ct||tag, HKDF-SHA256, X25519 CEK wrap, Ed25519).
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Valrorio.Stubs.Server;

/// <summary>Kripto sisi pelayan; label dan urutan medan sama dengan KontenKripto klien.</summary>
public static class KriptoPelayan
{
    private static readonly SecureRandom rnd = new();

    public static byte[] Acak(int panjang)
    {
        var o = new byte[panjang];
        rnd.NextBytes(o);
        return o;
    }

    /// <summary>AEAD: nonce(12) || ct || tag(16).</summary>
    public static byte[] AeadTutup(byte[] kunci, byte[] plain, byte[] aad)
    {
        var nonce = Acak(12);
        var o = new byte[12 + plain.Length + 16];
        Buffer.BlockCopy(nonce, 0, o, 0, 12);
        using var gcm = new AesGcm(kunci, 16);
        gcm.Encrypt(nonce, plain, o.AsSpan(12, plain.Length), o.AsSpan(12 + plain.Length, 16), aad);
        return o;
    }

    public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int panjang)
    {
        var g = new HkdfBytesGenerator(new Sha256Digest());
        g.Init(new HkdfParameters(ikm, salt, info));
        var o = new byte[panjang];
        g.GenerateBytes(o, 0, panjang);
        return o;
    }

    /// <summary>
    /// Bungkus CEK untuk kunci X25519 perangkat: kunci efemeral, shared = X25519(esk, xPub),
    /// kunci-wrap = HKDF(shared, salt=epk, "valrorio-cek-wrap|"+aad), lalu AEAD dengan aad.
    /// </summary>
    public static (byte[] Epk, byte[] Terbungkus) BungkusCek(byte[] xPubPerangkat, byte[] cek, byte[] aad)
    {
        var esk = new X25519PrivateKeyParameters(rnd);
        var epk = esk.GeneratePublicKey().GetEncoded();
        var ag = new X25519Agreement();
        ag.Init(esk);
        var shared = new byte[ag.AgreementSize];
        ag.CalculateAgreement(new X25519PublicKeyParameters(xPubPerangkat, 0), shared, 0);
        var info = Gabung(Encoding.UTF8.GetBytes("valrorio-cek-wrap|"), aad);
        var kunci = Hkdf(shared, epk, info, 32);
        return (epk, AeadTutup(kunci, cek, aad));
    }

    /// <summary>Pasangan Ed25519 pelayan (seed32, pub32), dibuat tiap kali pelayan mulai.</summary>
    public static (byte[] Priv, byte[] Pub) BuatEd25519()
    {
        var kp = new Ed25519PrivateKeyParameters(rnd);
        return (kp.GetEncoded(), kp.GeneratePublicKey().GetEncoded());
    }

    public static byte[] TandaTangan(byte[] edPriv, byte[] pesan)
    {
        var s = new Ed25519Signer();
        s.Init(true, new Ed25519PrivateKeyParameters(edPriv, 0));
        s.BlockUpdate(pesan, 0, pesan.Length);
        return s.GenerateSignature();
    }

    /// <summary>Verifikasi Ed25519; false untuk kunci atau tanda tangan rusak.</summary>
    public static bool Periksa(byte[]? edPub, byte[] pesan, byte[]? sig)
    {
        if (edPub is not { Length: 32 } || sig is not { Length: 64 }) return false;
        var v = new Ed25519Signer();
        v.Init(false, new Ed25519PublicKeyParameters(edPub, 0));
        v.BlockUpdate(pesan, 0, pesan.Length);
        return v.VerifySignature(sig);
    }

    public static byte[] Gabung(byte[] kiri, byte[] kanan)
    {
        var o = new byte[kiri.Length + kanan.Length];
        Buffer.BlockCopy(kiri, 0, o, 0, kiri.Length);
        Buffer.BlockCopy(kanan, 0, o, kiri.Length, kanan.Length);
        return o;
    }

    public static string Hex(byte[] b) => Convert.ToHexStringLower(b);

    public static string Sha256Hex(byte[] b) => Hex(SHA256.HashData(b));

    public static string Sha256Hex(string teks) => Sha256Hex(Encoding.UTF8.GetBytes(teks));
}
