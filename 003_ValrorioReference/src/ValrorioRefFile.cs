using System;

namespace Valrorio.Reference;

/// <summary>Kepala segel referensi yang sudah dibaca dan disahkan panjang + batasnya.</summary>
public sealed class ValrorioRefHeader
{
    public byte Version;
    public byte[] PackId = null!;
    public byte[] Salt = null!;
    public byte[] Nonce = null!;
    public int PlainLength;
    public byte[] Tag = null!;
    /// <summary>56 bita kepala yang dipakai sebagai AAD.</summary>
    public byte[] RawHeaderForAad = null!;
}

/// <summary>Format berkas segel pack referensi (.dat), disegel untuk satu papan.
///
/// Tata letak LITTLE-ENDIAN:
///   offset  0  4 B  magic "NXRF"
///           4  1 B  versi (1)
///           5  3 B  reserved = 0
///           8 16 B  pack_id
///          24 16 B  salt HKDF per-berkas
///          40 12 B  nonce AES-GCM
///          52  4 B  plain_length
///          56 16 B  tag AES-GCM
///          72  N B  ciphertext
/// AAD = 56 B pertama (kepala tanpa tag).</summary>
public static class ValrorioRefFormat
{
    /// <summary>Ekstensi berkas segel referensi. Nama berkas tak menjamin format.</summary>
    public const string Extension = ".dat";

    /// <summary>Panjang kepala tetap
    /// (magic 4 + versi 1 + reserved 3 + pack_id 16 + salt 16 + nonce 12 + plain_length 4 + tag 16 = 72).</summary>
    public const int HeaderLength = 72;

    /// <summary>Panjang AAD = kepala tanpa tag: magic 4 + versi 1 + reserved 3 + pack_id 16 + salt 16 + nonce 12 + plain_length 4 = 56.</summary>
    public const int AadLength = HeaderLength - TagLength; // 56

    public const int PackIdLength = 16;
    public const int SaltLength = 16;
    public const int NonceLength = 12;
    public const int TagLength = 16;
    public const int KeyLength = 32;
    public const byte CurrentVersion = 1;

    /// <summary>Batas panjang plaintext. Tanpanya kepala berkas yang salah atau jahat bisa
    /// meminta alokasi yang menghabiskan memori sebelum tag dicek.</summary>
    public const int MaxPayloadBytes = 256 * 1024;

    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("NXRF");
    private static readonly byte[] HkdfInfo = System.Text.Encoding.ASCII.GetBytes("gamiref-file-v1");

    public static bool IsSealedName(string? path)
        => path is not null && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Membaca kepala dan memeriksa magic, versi, dan panjang — panjang yang COCOK dengan
    /// berkas yang sebenarnya. Tidak membuka segelnya.</summary>
    public static bool TryReadHeader(byte[] file, out ValrorioRefHeader? header, out byte[]? cipherText, out string? error)
    {
        header = null; cipherText = null; error = null;

        // Checking the full 72-byte header first keeps every fixed-offset read below inside the
        // array.
        if (file is null || file.Length < HeaderLength)
        {
            error = "Berkas terlalu pendek untuk menjadi berkas referensi tersegel.";
            return false;
        }

        for (int i = 0; i < Magic.Length; i++)
        {
            if (file[i] != Magic[i])
            {
                error = "Bukan berkas yang dikenali — empat bita pertamanya bukan \"NXRF\".";
                return false;
            }
        }

        byte version = file[4];
        if (version != CurrentVersion)
        {
            // Versi yang tak dikenal ditolak dengan jelas, alih-alih dilewatkan diam-diam.
            error = $"Versi format berkas {version} tidak dikenal aplikasi ini (mengenal {CurrentVersion}). Perbarui aplikasi.";
            return false;
        }

        // Fields are copied out with Sub, so the header does not share the caller's buffer.
        var h = new ValrorioRefHeader
        {
            Version = version,
            PackId = Sub(file, 8, PackIdLength),
            Salt = Sub(file, 24, SaltLength),
            Nonce = Sub(file, 40, NonceLength),
            PlainLength = (int)ReadUInt32(file, 52),
            Tag = Sub(file, AadLength, TagLength),
            RawHeaderForAad = Sub(file, 0, AadLength),
        };

        int cipherLength = file.Length - HeaderLength;
        // PlainLength comes from a u32 cast to int, so values above int.MaxValue arrive negative
        // and are rejected here along with anything over 256 KiB.
        if (h.PlainLength < 0 || h.PlainLength > MaxPayloadBytes)
        {
            error = $"Panjang muatan di kepala berkas ({h.PlainLength} bita) di luar batas yang wajar. Berkas rusak.";
            return false;
        }
        // AES-GCM ciphertext is as long as the plaintext, and this format is not compressed. A
        // 1000-byte payload therefore needs a file of exactly 1072 bytes.
        if (cipherLength != h.PlainLength)
        {
            error = $"Panjang sandi ({cipherLength} bita) tidak cocok dengan panjang yang dinyatakan kepala ({h.PlainLength} bita). Berkas terpotong.";
            return false;
        }

        header = h;
        cipherText = Sub(file, HeaderLength, cipherLength);
        return true;
    }

    /// <summary>HKDF-SHA256 (RFC 5869) dengan info "gamiref-file-v1" dan salt per-berkas.</summary>
    public static byte[] DeriveFileKey(byte[] deviceHmac, byte[] salt)
    {
        if (deviceHmac is null || deviceHmac.Length != KeyLength)
            throw new ArgumentException("Jawaban papan harus 32 bita.", nameof(deviceHmac));
        if (salt is null || salt.Length != SaltLength)
            throw new ArgumentException($"Garam harus {SaltLength} bita.", nameof(salt));

        // A single info label only; this format has no alternative label to try.
        return System.Security.Cryptography.HKDF.DeriveKey(
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            deviceHmac,
            KeyLength,
            salt,
            HkdfInfo);
    }

    /// <summary>Membuka segel. null + error → BUKAN pack yang terbit untuk papan INI,
    /// berkasnya rusak, atau disunting. Ketiganya tidak dapat dibedakan, dan tidak
    /// dipulihkan diam-diam.</summary>
    public static byte[]? Unseal(ValrorioRefHeader header, byte[] cipherText, byte[] fileKey, out string? error)
    {
        error = null;
        try
        {
            // Allocation is safe in size because TryReadHeader has already bounded PlainLength to
            // 256 KiB.
            var plain = new byte[header.PlainLength];
            using var aes = new System.Security.Cryptography.AesGcm(fileKey, TagLength);
            // The tag covers the ciphertext and header bytes 0..55, including pack_id. A change to
            // any of them throws, and plain is not returned.
            aes.Decrypt(header.Nonce, cipherText, header.Tag, plain, header.RawHeaderForAad);
            return plain;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            error = "Berkas tidak dapat dibuka dengan kunci dari papan ini. Sebabnya salah satu dari tiga: berkas diterbitkan untuk papan lain, berkas rusak, atau berkas disunting. Ketiganya tidak dapat dibedakan dari sini.";
            return null;
        }
    }

    /// <summary>Menyegel pack untuk satu papan. Kepala panjang tetap mendahului ciphertext
    /// dan ikut dilindungi tag sebagai AAD.</summary>
    public static byte[] Seal(byte[] plain, byte[] packId, byte[] deviceHmac)
    {
        if (plain is null) throw new ArgumentNullException(nameof(plain));
        // The same limit TryReadHeader enforces, so every file Seal produces can be read back.
        if (plain.Length > MaxPayloadBytes)
            throw new ArgumentException($"Muatan melebihi {MaxPayloadBytes} bita.", nameof(plain));

        byte[] salt  = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltLength);
        byte[] nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceLength);
        byte[] fileKey = DeriveFileKey(deviceHmac, salt);

        byte[] file = new byte[HeaderLength + plain.Length];
        System.Buffer.BlockCopy(Magic, 0, file, 0, Magic.Length);
        file[4] = CurrentVersion;
        // 5..7 reserved = 0 (array baru sudah nol)
        System.Buffer.BlockCopy(packId, 0, file, 8, PackIdLength);
        System.Buffer.BlockCopy(salt, 0, file, 24, SaltLength);
        System.Buffer.BlockCopy(nonce, 0, file, 40, NonceLength);
        // Header bytes 0..55 must be final before the AAD copy; the tag binds exactly those bytes.
        WriteUInt32(file, 52, (uint)plain.Length);

        byte[] aad = Sub(file, 0, AadLength);
        byte[] tag = new byte[TagLength];
        byte[] cipherText = new byte[plain.Length];

        using (var aes = new System.Security.Cryptography.AesGcm(fileKey, TagLength))
            aes.Encrypt(nonce, plain, cipherText, tag, aad);

        // The tag goes at offset 56 and the ciphertext at 72, matching the offsets TryReadHeader
        // reads.
        System.Buffer.BlockCopy(tag, 0, file, AadLength, TagLength);
        System.Buffer.BlockCopy(cipherText, 0, file, HeaderLength, cipherText.Length);

        return file;
    }

    private static byte[] Sub(byte[] src, int offset, int count)
    {
        var dst = new byte[count];
        System.Buffer.BlockCopy(src, offset, dst, 0, count);
        return dst;
    }

    /// <summary>
    /// Little-endian. The cast to uint restores values whose top bit made the intermediate int
    /// negative.
    /// </summary>
    private static uint ReadUInt32(byte[] b, int offset) =>
        (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));

    private static void WriteUInt32(byte[] b, int offset, uint value)
    {
        b[offset]     = (byte)(value & 0xFF);
        b[offset + 1] = (byte)((value >> 8) & 0xFF);
        b[offset + 2] = (byte)((value >> 16) & 0xFF);
        b[offset + 3] = (byte)((value >> 24) & 0xFF);
    }
}
