using System;
using System.IO;
using System.IO.Compression;

namespace Valrorio.Reference;

/// <summary>Fondasi baca/tulis format paket referensi.
///
/// Tata letak kepala LITTLE-ENDIAN seluruhnya:
///   offset  0  4 B  magic "NXPK"
///           4  1 B  versi (1)
///           5  1 B  ukuran kelompok N
///           8  4 B  jumlah entri total
///          12  4 B  jumlah kelompok
///          16  4 B  offset tabel merek
///          20  4 B  ukuran tabel merek TERKOMPRESI
///          24  4 B  ukuran tabel merek SEBELUM kompresi
///          28  4 B  offset tabel kelompok (tak terkompresi)
///          36  8 B  waktu publikasi (Unix epoch detik)
///          64      mulai blok data
///
/// Offset di tabel merek dan tabel kelompok diukur dari PERMULAAN paket itu sendiri.</summary>
public static class ValrorioPackFormat
{
    public static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("NXPK");
    public const byte Version = 1;
    public const int GroupEntries = 16;
    public const int HeaderBytes = 64;
    /// <summary>
    /// Each group row is compressedOffset, compressedLength, firstEntry, all u32 little-endian, so
    /// row i starts at i * 12.
    /// </summary>
    public const int GroupTableRowBytes = 12;  // compressedOffset 4 + compressedLength 4 + firstEntry 4

    // Offset dalam kepala
    internal const int OffMagic = 0;
    internal const int OffVersion = 4;
    internal const int OffGroupSize = 5;
    internal const int OffEntryCount = 8;
    internal const int OffGroupCount = 12;
    internal const int OffBrandTableOffset = 16;
    internal const int OffBrandTableCompressedLength = 20;
    internal const int OffBrandTablePlainLength = 24;
    internal const int OffGroupTableOffset = 28;
    /// <summary>
    /// Bytes 32..35 lie between the group table offset and the 8-byte publish time at 36. The
    /// header ends at 64.
    /// </summary>
    internal const int OffReserved = 32;
    internal const int OffPublished = 36;

    internal static uint ReadUInt32(byte[] b, int offset) =>
        (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));

    internal static void WriteUInt32(byte[] b, int offset, uint value)
    {
        b[offset]     = (byte)(value & 0xFF);
        b[offset + 1] = (byte)((value >> 8) & 0xFF);
        b[offset + 2] = (byte)((value >> 16) & 0xFF);
        b[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    /// <summary>
    /// The low word is zero-extended from uint before the OR, so bit 31 does not spill into the
    /// high word.
    /// </summary>
    internal static long ReadInt64(byte[] b, int offset) =>
        ReadUInt32(b, offset) | ((long)ReadUInt32(b, offset + 4) << 32);

    internal static void WriteInt64(byte[] b, int offset, long value)
    {
        WriteUInt32(b, offset, (uint)value);
        WriteUInt32(b, offset + 4, (uint)(value >> 32));
    }

    /// <summary>Memampatkan dengan Deflate, CompressionLevel.SmallestSize.</summary>
    internal static byte[] Compress(byte[] raw)
    {
        using var src = new MemoryStream();
        using (var ds = new DeflateStream(src, CompressionLevel.SmallestSize, leaveOpen: true))
            ds.Write(raw, 0, raw.Length);
        return src.ToArray();
    }

    /// <summary>Membuka mampatan Deflate dan membaca sejumlah byte TEPAT — Stream.Read mana pun
    /// boleh mengembalikan kurang, maka dibaca berulang; aliran yang berakhir terlalu dini
    /// menjadi exception.</summary>
    internal static byte[] Decompress(byte[] src, int plainLength)
    {
        if (plainLength < 0)
            throw new InvalidDataException($"Paket referensi rusak: panjang {plainLength} bita tidak sah.");
        using var ms = new MemoryStream(src, writable: false);
        using var ds = new DeflateStream(ms, CompressionMode.Decompress);
        using var result = new MemoryStream();
        // The buffer is never larger than plainLength. With plainLength 0 the loop never runs and
        // an empty array is returned. Reads are capped at the remaining count, so bytes beyond
        // plainLength are not taken.
        byte[] buffer = new byte[Math.Min(plainLength, 81920)];
        int total = 0;
        while (total < plainLength)
        {
            int read = ds.Read(buffer, 0, Math.Min(buffer.Length, plainLength - total));
            if (read <= 0)
                throw new InvalidDataException($"Paket referensi rusak: aliran padat berakhir pada {total} dari {plainLength} bita.");
            result.Write(buffer, 0, read);
            total += read;
        }
        return result.ToArray();
    }

    internal static void WriteString(BinaryWriter w, string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
        // The length prefix is u16, so a string holds at most 65,535 UTF-8 bytes, not characters.
        // A null string is written as empty.
        if (bytes.Length > ushort.MaxValue)
            throw new ArgumentException("Teks terlalu panjang untuk pack.", nameof(w));
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    internal static string ReadString(BinaryReader r)
    {
        // The mirror of WriteString: a u16 byte count, then that many UTF-8 bytes.
        int length = r.ReadUInt16();
        return System.Text.Encoding.UTF8.GetString(r.ReadBytes(length));
    }
}
