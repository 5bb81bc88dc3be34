/*
 * Reads the primary GPT header from a byte image of a disk and lists its populated partition
 * entries. Parse checks the header signature one sector in, reads header fields at fixed offsets,
 * then walks the entry array. Slots whose type GUID is all zero are skipped. ReadGuid and ReadName
 * decode the mixed-endian GUID fields and the UTF-16LE names. The result is null when no header is
 * found, and a header with an empty entry list when its counts or offsets are out of range.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Header summary + every populated entry. Sizes in LBA count; multiply by sectorSize to get bytes.</summary>
public sealed record GptRaw(GptRawHeader Header, IReadOnlyList<GptRawEntry> Entries);

/// <summary>Parse a GPT raw disk image. Works on a full-disk image with the protective MBR at LBA0 and the primary GPT at LBA1.</summary>
public static class GptParser
{
    private static readonly byte[] Signature = Encoding.ASCII.GetBytes("EFI PART");

    public static GptRaw? Parse(byte[]? disk, int sectorSize = 512)
    {
        if (disk is null) return null;
        int hdr = sectorSize; // GPT at LBA1 by default (LBA0 = protective MBR)
        // The image must hold LBA0 plus the 92 header bytes read here, so at 512-byte sectors it
        // needs at least 604 bytes.
        if (disk.Length < hdr + 92) return null;

        for (int i = 0; i < Signature.Length; i++)
            if (disk[hdr + i] != Signature[i]) return null;

        long firstUsableLba = BitConverter.ToInt64(disk, hdr + 40);
        long lastUsableLba  = BitConverter.ToInt64(disk, hdr + 48);
        var diskGuid      = ReadGuid(disk, hdr + 56);
        long entriesArrStart = BitConverter.ToInt64(disk, hdr + 72);
        int numEntries    = BitConverter.ToInt32(disk, hdr + 80);
        int entrySize     = BitConverter.ToInt32(disk, hdr + 84);

        // Out-of-range header values still return the header, so callers can show what was read
        // even without entries.
        if (entrySize < 128 || numEntries <= 0 || numEntries > 4096
            || entriesArrStart < 0 || entriesArrStart > disk.Length)
            return new GptRaw(
                new GptRawHeader(firstUsableLba, lastUsableLba, numEntries, entrySize, entriesArrStart, diskGuid),
                Array.Empty<GptRawEntry>());

        var entries = new List<GptRawEntry>();
        // The array start is an LBA, so it is scaled to bytes: LBA 2 at 512 bytes gives 1024, and
        // entry 3 of size 128 then starts at 1024 + 384 = 1408.
        long arrOff = entriesArrStart * sectorSize;
        var emptyGuid = "00000000-0000-0000-0000-000000000000";

        for (int i = 0; i < numEntries; i++)
        {
            long off = arrOff + (long)i * entrySize;
            // The walk stops at the first entry that would run past the end of the image, so a
            // truncated image gives a partial list.
            if (off < 0 || off + entrySize > disk.Length) break;

            int p = (int)off;
            string typeGuid = ReadGuid(disk, p);
            if (typeGuid == emptyGuid) continue; // empty slot

            string partGuid = ReadGuid(disk, p + 16);
            long firstLba    = BitConverter.ToInt64(disk, p + 32);
            long lastLba     = BitConverter.ToInt64(disk, p + 40);
            long attributes  = BitConverter.ToInt64(disk, p + 48);
            // The name field starts at byte 56 and spans 72 bytes, which is 36 UTF-16 code units.
            string name      = ReadName(disk, p + 56, 72);

            entries.Add(new GptRawEntry(name, typeGuid, partGuid, firstLba, lastLba, attributes));
        }

        return new GptRaw(
            new GptRawHeader(firstUsableLba, lastUsableLba, numEntries, entrySize, entriesArrStart, diskGuid),
            entries);
    }

    /// <summary>
    /// The first three groups are read as integers and the last eight bytes are taken in order,
    /// giving the usual lower-case 8-4-4-4-12 text. It returns an empty string if the 16 bytes do
    /// not fit.
    /// </summary>
    private static string ReadGuid(byte[] b, int p)
    {
        if (p < 0 || p + 16 > b.Length) return "";
        uint a = BitConverter.ToUInt32(b, p);
        ushort c = BitConverter.ToUInt16(b, p + 4);
        ushort d = BitConverter.ToUInt16(b, p + 6);
        var sb = new StringBuilder(36);
        sb.Append(a.ToString("x8")).Append('-');
        sb.Append(c.ToString("x4")).Append('-');
        sb.Append(d.ToString("x4")).Append('-');
        sb.Append(b[p + 8].ToString("x2")).Append(b[p + 9].ToString("x2")).Append('-');
        for (int i = 10; i < 16; i++) sb.Append(b[p + i].ToString("x2"));
        return sb.ToString();
    }

    /// <summary>UTF-16LE up to maxBytes or the first 0x0000 code unit — step by 2 to respect LE framing.</summary>
    private static string ReadName(byte[] b, int p, int maxBytes)
    {
        int end = p;
        int stop = Math.Min(p + maxBytes, b.Length);
        // Scanning stops at the first aligned 0x0000 pair or at maxBytes; a lone odd byte at the
        // limit is left out.
        while (end + 1 < stop)
        {
            if (b[end] == 0 && b[end + 1] == 0) break;
            end += 2;
        }
        return Encoding.Unicode.GetString(b, p, end - p);
    }
}
