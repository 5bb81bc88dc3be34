using System;

namespace Valrorio.Reference;

/// <summary>Kepala tangkapan tersegel yang sudah dibaca dan disahkan magic + batasnya.</summary>
public sealed class ValrorioCaptureHeader
{
    public byte   Version;         // 1
    public byte   KeySource;       // 1 = papan
    public byte[] CaptureId = null!; // 16 B, pengenal acak berkas ini
    public byte[] Salt = null!;      // 16 B, salt HKDF KHUSUS untuk berkas ini
    public byte[] Nonce = null!;     // 12 B, nonce AES-GCM berkas ini
    /// <summary>
    /// TryReadHeader caps this at MaxPayloadBytes and makes it equal the file length minus 72, so
    /// the cast to int it receives cannot overflow.
    /// </summary>
    public int    PayloadLength;     // panjang muatan TERKOMPRESI
    /// <summary>
    /// Copied from offset 56 (AadLength). The tag sits after the AAD, so it is not part of the
    /// bytes it authenticates.
    /// </summary>
    public byte[] Tag = null!;       // 16 B
    /// <summary>56 bita kepala yang dipakai sebagai AAD.</summary>
    public byte[] RawHeaderForAad = null!;
}

/// <summary>Format berkas tangkapan tersegel.
///
/// Tata letak LITTLE-ENDIAN:
///   offset  0  4 B  magic "NXCP"
///           4  1 B  versi (1)
///           5  1 B  key source (1 = papan)
///           6  2 B  reserved = 0
///           8 16 B  capture_id (acak, pengenal berkas ini)
///          24 16 B  salt HKDF per-berkas
///          40 12 B  nonce AES-GCM
///          52  4 B  payload_length = panjang PLAINTEXT TERKOMPRESI
///          56 16 B  tag AES-GCM
///          72  N B  ciphertext = gzip(teks)
/// AAD = 56 B pertama (kepala tanpa tag).</summary>
public static class ValrorioCaptureFormat
{
    /// <summary>Ekstensi berkas tangkapan tersegel.</summary>
    public const string Extension = ".gamiwave";

    /// <summary>Panjang kepala tetap:
    /// magic 4 + versi 1 + key source 1 + reserved 2 + capture_id 16 + salt 16 + nonce 12
    /// + payload_length 4 + tag 16 = 72.</summary>
    public const int HeaderLength = 72;

    /// <summary>Panjang AAD = kepala tanpa tag.</summary>
    public const int AadLength = HeaderLength - TagLength; // 56

    public const int CaptureIdLength = 16;
    public const int SaltLength  = 16;
    public const int NonceLength = 12;
    public const int TagLength   = 16;
    public const int KeyLength   = 32;
    public const byte CurrentVersion = 1;

    /// <summary>Batas panjang CIPHERTEXT (= plaintext terkompresi) yang DITERIMA dari kepala berkas.
    /// Ini menangkal kepala berkas yang salah atau jahat: tanpanya, payload_length yang sangat
    /// besar langsung memaksa alokasi `new byte[n]` sebelum segel dibuka.</summary>
    public const int MaxPayloadBytes = 64 * 1024 * 1024;

    /// <summary>Batas panjang PLAINTEXT setelah dibuka mampatannya — selebihnya dipotong
    /// sebelum sempat mengisi memori.</summary>
    public const int MaxPlainBytes = 256 * 1024 * 1024;

    /// <summary>Ekstensi LAMA berkas tangkapan.</summary>
    public const string ExtensionWarisan = ".nexawave";

    /// <summary>Berkas ini diakhiri ekstensi segel tangkapan? Hanya memeriksa nama — BUKAN tentu
    /// sudah tersegel.</summary>
    public static bool IsSealedName(string? path)
        => path is not null
            && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Magic kepala berkas tangkapan.</summary>
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("NXCP");

    /// <summary>Label HKDF berkas tangkapan, dan label lama untuk tangkapan yang sudah beredar.</summary>
    private static readonly byte[] HkdfInfoCapture =
        System.Text.Encoding.ASCII.GetBytes("gamicap-file-v1");
    private static readonly byte[] HkdfInfoCaptureLama =
        System.Text.Encoding.ASCII.GetBytes("nexacap-file-v1");

    /// <summary>Periksa HANYA empat bita pertama — apakah ini berkas tangkapan (magic "NXCP").
    /// Tanpa kunci, tanpa ukuran, tanpa memakan isinya — kebenarannya baru ditegakkan oleh
    /// kunci kelak.</summary>
    public static bool LooksSealed(byte[] head)
    {
        // A head shorter than the four-byte magic returns false instead of throwing, so any byte
        // array can be probed.
        if (head is null || head.Length < 4)
            return false;
        for (int i = 0; i < Magic.Length; i++)
            if (head[i] != Magic[i])
                return false;
        return true;
    }

    /// <summary>HKDF-SHA256 dengan label baru ("gamicap-file-v1").</summary>
    public static byte[] DeriveFileKey(byte[] masterKey, byte[] salt) => DeriveFileKey(masterKey, salt, false);

    /// <summary>Kunci per-berkas, dengan PILIHAN info label: false = label BARU (gamicap-file-v1),
    /// true = label LAMA (nexacap-file-v1) untuk tangkapan tersegel yang sudah beredar.
    /// Tetap memakai HKDF SHA256 + kunci induk yang sama.</summary>
    public static byte[] DeriveFileKey(byte[] masterKey, byte[] salt, bool warisan)
    {
        // Both overloads demand exactly 32 bytes of master key. Any other length throws rather
        // than being stretched or cut by HKDF.
        if (masterKey is null || masterKey.Length != KeyLength)
            throw new ArgumentException($"Kunci induk harus {KeyLength} bita.", nameof(masterKey));
        if (salt is null || salt.Length != SaltLength)
            throw new ArgumentException($"Garam harus {SaltLength} bita.", nameof(salt));

        // The info label separates this key from others derived from the same master key. A file
        // opens only with the label it was sealed under, so a reader must pick warisan per file or
        // try both.
        return System.Security.Cryptography.HKDF.DeriveKey(
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            masterKey,
            KeyLength,
            salt,
            warisan ? HkdfInfoCaptureLama : HkdfInfoCapture);
    }

    /// <summary>Membaca kepala berkas tersegel. Memeriksa magic, versi, dan panjang — panjang yang
    /// COCOK dengan berkas yang sebenarnya, dan panjang yang WAJAR (<see cref="MaxPayloadBytes"/>).
    /// Tidak membuka segelnya.</summary>
    public static bool TryReadHeader(byte[] file, out ValrorioCaptureHeader? header, out byte[]? cipherText, out string? error)
    {
        header = null; cipherText = null; error = null;

        // Four bytes are enough to test the magic. The check order (magic, full header, version,
        // length) makes a foreign file report a wrong magic instead of a truncation.
        if (file is null || file.Length < 4)
        {
            error = "Berkas kosong atau terlalu pendek untuk dikenali.";
            return false;
        }

        if (!LooksSealed(file))
        {
            error = "Berkas ini bukan tangkapan tersegel Valrorio (magic NXCP tidak ditemukan).";
            return false;
        }

        if (file.Length < HeaderLength)
        {
            error = $"Tangkapan tersegel terpotong: kepalanya saja menuntut {HeaderLength} bita, berkasnya {file.Length}.";
            return false;
        }

        // Versi yang tak dikenal ditolak terang-terangan, tidak dilewatkan diam-diam.
        byte version = file[4];
        if (version != CurrentVersion)
        {
            error = $"Versi format tangkapan {version} tidak dikenali aplikasi ini " +
                    $"(yang dikenali: {CurrentVersion}).";
            return false;
        }

        // Read as long: any u32 value fits, and HeaderLength + payload below cannot wrap. Example:
        // payload 1000 requires a file of exactly 1072 bytes, with no trailing bytes allowed.
        long payload = ReadUInt32(file, 52);
        if (payload > MaxPayloadBytes)
        {
            error = $"Kepala berkas menyebut muatan {payload} bita, melebihi batas {MaxPayloadBytes}.";
            return false;
        }

        // PANJANG HARUS TEPAT: berkas tangkapan tidak mengandung apa pun di luar kepala dan
        // muatannya.
        if (file.Length != HeaderLength + payload)
        {
            error = $"Berkas terpotong: kepala menyebut {payload} bita muatan, tetapi berkasnya " +
                    $"{file.Length - HeaderLength} bita sesudah kepala.";
            return false;
        }

        // Every field is copied out with Sub, so the header does not share the caller's file
        // buffer. RawHeaderForAad is bytes 0..55, exactly what Seal authenticated.
        header = new ValrorioCaptureHeader
        {
            Version      = version,
            KeySource    = file[5],
            CaptureId    = Sub(file, 8, CaptureIdLength),
            Salt         = Sub(file, 24, SaltLength),
            Nonce        = Sub(file, 40, NonceLength),
            PayloadLength = (int)payload,
            Tag          = Sub(file, AadLength, TagLength),
            RawHeaderForAad = Sub(file, 0, AadLength),
        };
        cipherText = Sub(file, HeaderLength, (int)payload);
        return true;
    }

    /// <summary>Membungkus satu tangkapan (teks GTF) ke berkas tangkapan tersegel.</summary>
    public static byte[] Seal(byte[] plainText, byte[] masterKey, byte keySource)
    {
        if (plainText is null) throw new ArgumentNullException(nameof(plainText));

        // Teks dimampatkan dengan gzip sebelum disegel.
        byte[] toSeal = GZipCompress(plainText);
        // The limit applies to the compressed size, the same quantity TryReadHeader checks.
        // Anything Seal writes therefore passes the reader's limit.
        if (toSeal.Length > MaxPayloadBytes)
            throw new ArgumentException($"Muatan termampatkan melebihi {MaxPayloadBytes} bita.", nameof(plainText));

        // The salt and nonce are fresh for every call, and the file key is derived from that salt.
        // Each sealed file gets its own key and nonce even under one master key.
        byte[] salt  = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltLength);
        byte[] nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceLength);
        byte[] capId = System.Security.Cryptography.RandomNumberGenerator.GetBytes(CaptureIdLength);

        // Seal always uses the new label; only reading can select the old one.
        byte[] fileKey = DeriveFileKey(masterKey, salt);

        byte[] file = new byte[HeaderLength + toSeal.Length];
        System.Buffer.BlockCopy(Magic, 0, file, 0, Magic.Length);
        file[4] = CurrentVersion;
        file[5] = keySource;
        // 6..7 reserved = 0 (array baru sudah nol)
        System.Buffer.BlockCopy(capId, 0, file, 8, CaptureIdLength);
        System.Buffer.BlockCopy(salt, 0, file, 24, SaltLength);
        System.Buffer.BlockCopy(nonce, 0, file, 40, NonceLength);
        // Bytes 0..55 must all be final before the AAD copy below. A byte changed afterwards would
        // not match the tag, and the file would never open.
        WriteUInt32(file, 52, (uint)toSeal.Length);

        byte[] aad = Sub(file, 0, AadLength);
        byte[] tag = new byte[TagLength];
        byte[] cipherText = new byte[toSeal.Length];

        using (var aes = new System.Security.Cryptography.AesGcm(fileKey, TagLength))
        {
            aes.Encrypt(nonce, toSeal, cipherText, tag, aad);
        }

        // The tag is placed after the AAD at offset 56, and the ciphertext at 72, matching the
        // offsets TryReadHeader reads.
        System.Buffer.BlockCopy(tag, 0, file, AadLength, TagLength);
        System.Buffer.BlockCopy(cipherText, 0, file, HeaderLength, cipherText.Length);

        return file;
    }

    /// <summary>Membuka segel tangkapan. null + error bila tag tidak cocok atau isinya tidak dapat
    /// dibuka mampatannya — diberitahukan eksplisit, tidak dipulihkan diam-diam. Hasil KEMBALIAN
    /// adalah plaintext GTF yang sudah dibuka mampatannya.</summary>
    public static byte[]? Unseal(ValrorioCaptureHeader header, byte[] cipherText, byte[] fileKey, out string? error)
    {
        error = null;
        // Sized from the header. TryReadHeader guarantees this equals the cipherText length, and
        // AesGcm.Decrypt requires equal lengths.
        byte[] compressed = new byte[header.PayloadLength];

        try
        {
            using var aes = new System.Security.Cryptography.AesGcm(fileKey, TagLength);
            // Decrypt checks the tag over the ciphertext and header bytes 0..55. A change to
            // either throws CryptographicException, and compressed is not used.
            aes.Decrypt(header.Nonce, cipherText, header.Tag, compressed, header.RawHeaderForAad);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            error = "Tangkapan tidak dapat dibuka. Sebabnya salah satu dari tiga: berkas dibuat aplikasi dengan kunci lain, berkas rusak, atau berkas disunting. Ketiganya tidak dapat dibedakan dari sini.";
            return null;
        }

        try
        {
            // Decompression runs only after the tag has matched, so gzip never parses
            // unauthenticated bytes.
            return GZipDecompress(compressed);
        }
        catch (Exception ex)
        {
            // Tag cocok TETAPI gzip-nya rusak.
            error = $"Segel tangkapan cocok, tetapi isinya tidak dapat dibuka mampatannya: {ex.Message}. Berkas ini ditulis oleh versi aplikasi yang cacat, bukan oleh kunci yang salah.";
            return null;
        }
    }

    /// <summary>Memampatkan dengan GZip, CompressionLevel.SmallestSize.</summary>
    private static byte[] GZipCompress(byte[] data)
    {
        using var ms = new System.IO.MemoryStream();
        // The GZipStream must be disposed before ToArray so its final block and trailer reach ms.
        // leaveOpen keeps ms usable after that.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>Membuka mampatan GZip, dibatasi <see cref="MaxPlainBytes"/>.</summary>
    private static byte[] GZipDecompress(byte[] data)
    {
        using var src = new System.IO.MemoryStream(data, writable: false);
        using var gz  = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress);
        using var dst = new System.IO.MemoryStream();
        var buffer = new byte[65536];
        long total = 0;
        while (true)
        {
            // The total is checked before each chunk is written, so output never exceeds
            // MaxPlainBytes. Exactly 256 MiB is accepted; one byte more throws, and Unseal turns
            // that into an error.
            int read = gz.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;
            total += read;
            if (total > MaxPlainBytes)
                throw new System.IO.InvalidDataException($"isi melebihi {MaxPlainBytes} bita saat dibuka mampatannya");
            dst.Write(buffer, 0, read);
        }
        return dst.ToArray();
    }

    private static byte[] Sub(byte[] src, int offset, int count)
    {
        var dst = new byte[count];
        System.Buffer.BlockCopy(src, offset, dst, 0, count);
        return dst;
    }

    /// <summary>
    /// Little-endian. The byte shifted by 24 can make the int negative; the cast to uint restores
    /// the full value.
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
