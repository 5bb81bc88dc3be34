/*
 * Reads a reference pack through an IValrorioPackSource and touches only the byte ranges each
 * request needs. The constructor checks the 64-byte header, decompresses the brand table, and
 * copies the group table into three parallel arrays. ReadBrandEntryNames inflates the name table
 * of a single brand. ReadEntry binary-searches the group arrays, inflates the one group that holds
 * the entry, and walks that group's length-prefixed records. Every read assumes the source returns
 * exactly the requested count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Valrorio.Reference;

/// <summary>Sumber byte paket referensi. <see cref="Read"/> membaca
/// <paramref name="count"/> byte TEPAT mulai dari <paramref name="offset"/>.</summary>
public interface IValrorioPackSource
{
    byte[] Read(uint offset, int count);
}

/// <summary>Paket referensi di memori.</summary>
public sealed class MemoryPackSource : IValrorioPackSource
{
    private readonly byte[] _data;

    public MemoryPackSource(byte[] data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public byte[] Read(uint offset, int count)
    {
        // Rejects a negative count and any range that runs past the end. With 100 bytes of data,
        // offset 96 with count 4 passes, but count 5 throws because 5 > 100 - 96.
        if (count < 0 || offset > _data.Length || count > _data.Length - (int)offset)
            throw new ArgumentOutOfRangeException(nameof(count), "Permintaan melewati akhir paket.");

        var result = new byte[count];
        Buffer.BlockCopy(_data, (int)offset, result, 0, count);
        return result;
    }
}

/// <summary>Satu merek di tabel merek.
/// Kolom-kolom merek di tabel merek:
///   - nameLen(2B) + name
///   - namesOffset(u32) + namesBytes(u32) → tabel nama entri (terkompresi)
///   - namesPlainBytes(u32)
///   - firstEntry(u32)
///   - entryCount(u16)
/// </summary>
public sealed class ValrorioPackBrand
{
    public string? Name { get; set; }
    public uint NamesOffset { get; set; }
    public uint NamesBytes { get; set; }
    public uint NamesPlainBytes { get; set; }
    public uint FirstEntry { get; set; }
    public int EntryCount { get; set; }

    public override string ToString() => $"{Name} ({EntryCount})";
}

/// <summary>Pembaca paket referensi. Semua akses berjalan BERTARGET — entri acak tak
/// menyentuh blok pack di luar kelompoknya sendiri.
/// Hasilnya hanya teks GTF (atau daftar nama entri suatu merek).</summary>
public sealed class ValrorioPackReader
{
    private readonly IValrorioPackSource _source;
    public int EntryCount { get; private set; }
    public int GroupCount { get; private set; }

    /// <summary>Waktu publikasi paket (detik Unix di kepala).</summary>
    public DateTimeOffset Published { get; private set; }

    private readonly uint _groupTableOffset;
    /// <summary>
    /// Arrays indexed by group, filled from each 12-byte row in the order compressed offset,
    /// compressed length, first entry index. SearchGroup's binary search needs _groupFirstEntry in
    /// ascending order.
    /// </summary>
    private readonly uint[] _groupOffsets;
    private readonly uint[] _groupBytes;
    private readonly uint[] _groupFirstEntry;

    /// <summary>DAFTAR MEREK — diisi sekali saat pembacaan.</summary>
    public IList<ValrorioPackBrand> Brands { get; private set; }

    public ValrorioPackReader(IValrorioPackSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));

        // The fixed-size header is read once, and every later offset comes from it. Only the
        // magic's four bytes are compared here.
        byte[] header = source.Read(offset: 0, ValrorioPackFormat.HeaderBytes);
        for (int i = 0; i < ValrorioPackFormat.Magic.Length; i++)
        {
            if (header[i] != ValrorioPackFormat.Magic[i])
                throw new InvalidDataException("Bukan paket referensi Valrorio.");
        }

        byte version = header[ValrorioPackFormat.OffVersion];
        if (version != ValrorioPackFormat.Version)
            throw new InvalidDataException($"Versi paket referensi {version} tidak dikenal aplikasi ini.");
        // The group size is only checked to be non-zero. Groups are located through the group
        // table, not by this value.
        int groupSize = header[ValrorioPackFormat.OffGroupSize];
        if (groupSize <= 0)
            throw new InvalidDataException("Ukuran kelompok tidak sah.");

        EntryCount = (int)ValrorioPackFormat.ReadUInt32(header, ValrorioPackFormat.OffEntryCount);
        GroupCount = (int)ValrorioPackFormat.ReadUInt32(header, ValrorioPackFormat.OffGroupCount);
        // Header values above int.MaxValue become negative when cast, for example 0x80000000
        // becomes int.MinValue, so the < 0 test catches them. The GroupCount bound keeps
        // GroupCount * 12 from overflowing in the group-table read.
        if (EntryCount < 0 || GroupCount < 0 || GroupCount > int.MaxValue / ValrorioPackFormat.GroupTableRowBytes)
            throw new InvalidDataException("Jumlah entri atau kelompok di kepala paket tidak sah.");
        Published = DateTimeOffset.FromUnixTimeSeconds(ValrorioPackFormat.ReadInt64(header, ValrorioPackFormat.OffPublished));

        _groupTableOffset = ValrorioPackFormat.ReadUInt32(header, ValrorioPackFormat.OffGroupTableOffset);

        uint brandTableOffset = ValrorioPackFormat.ReadUInt32(header, ValrorioPackFormat.OffBrandTableOffset);
        int brandCompressed = (int)ValrorioPackFormat.ReadUInt32(header, ValrorioPackFormat.OffBrandTableCompressedLength);
        int brandPlain = (int)ValrorioPackFormat.ReadUInt32(header, ValrorioPackFormat.OffBrandTablePlainLength);

        Brands = ReadBrandTable(brandTableOffset, brandCompressed, brandPlain);

        // A pack with no groups skips the source read entirely, and the arrays below are left
        // empty.
        byte[] groupTable = GroupCount > 0
            ? source.Read(_groupTableOffset, GroupCount * ValrorioPackFormat.GroupTableRowBytes)
            : Array.Empty<byte>();

        _groupOffsets = new uint[GroupCount];
        _groupBytes = new uint[GroupCount];
        _groupFirstEntry = new uint[GroupCount];

        if (GroupCount > 0)
        {
            for (int i = 0; i < GroupCount; i++)
            {
                int rowOffset = i * ValrorioPackFormat.GroupTableRowBytes;
                _groupOffsets[i] = ValrorioPackFormat.ReadUInt32(groupTable, rowOffset);
                _groupBytes[i] = ValrorioPackFormat.ReadUInt32(groupTable, rowOffset + 4);
                _groupFirstEntry[i] = ValrorioPackFormat.ReadUInt32(groupTable, rowOffset + 8);
            }
        }

    }

    private IList<ValrorioPackBrand> ReadBrandTable(uint offset, int compressedLength, int plainLength)
    {
        byte[] brandTableBytes = ValrorioPackFormat.Decompress(_source.Read(offset, compressedLength), plainLength);

        var brands = new List<ValrorioPackBrand>();
        using var ms = new MemoryStream(brandTableBytes, writable: false);
        using var br = new BinaryReader(ms);
        // Brand table layout: a u16 count, then for each brand a u16-length UTF-8 name, four u32
        // fields and a u16 entry count. The reads must stay in exactly this order because nothing
        // in the records marks field boundaries.
        int count = br.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            var b = new ValrorioPackBrand();
            b.Name = ValrorioPackFormat.ReadString(br);
            b.NamesOffset = br.ReadUInt32();
            b.NamesBytes = br.ReadUInt32();
            b.NamesPlainBytes = br.ReadUInt32();
            b.FirstEntry = br.ReadUInt32();
            b.EntryCount = br.ReadUInt16();
            brands.Add(b);
        }
        return brands;
    }

    /// <summary>Daftar nama entri suatu merek — hanya byte tabel nama merek itu
    /// yang dibaca dan dibuka mampatannya, bukan merek lain.</summary>
    public IList<string> ReadBrandEntryNames(ValrorioPackBrand brand)
    {
        if (brand is null) throw new ArgumentNullException(nameof(brand));
        // Each brand's names sit in their own compressed block. Decompress must yield exactly
        // NamesPlainBytes and throws if the stream ends sooner.
        byte[] namesBytes = ValrorioPackFormat.Decompress(_source.Read(brand.NamesOffset, (int)brand.NamesBytes),
            (int)brand.NamesPlainBytes);
        var names = new List<string>(brand.EntryCount);
        using var ms = new MemoryStream(namesBytes, writable: false);
        using var br = new BinaryReader(ms);
        // Exactly EntryCount strings are read, and any remaining bytes in the block are ignored.
        for (int i = 0; i < brand.EntryCount; i++)
            names.Add(ValrorioPackFormat.ReadString(br));
        return names;
    }

    /// <summary>Baca teks entri ke-N — BERTARGET: baca kelompoknya sendiri, buka, keluarkan
    /// tepat entri itu, lalu tidak pergi ke kelompok lain.</summary>
    public string ReadEntry(uint entryIndex)
    {
        // EntryCount is known to be non-negative here, so the unsigned comparison also rejects
        // every index at or past the last entry.
        if (entryIndex >= (uint)EntryCount)
            throw new ArgumentOutOfRangeException(nameof(entryIndex));

        int group = SearchGroup(entryIndex);
        byte[] groupBytes = ValrorioPackFormat.Decompress(_source.Read(_groupOffsets[group], (int)_groupBytes[group]),
            InflatedGroupLength(group));

        // Example with group first entries {0, 16, 32}: entry 37 falls in group 2, so its position
        // inside the group is 37 - 32 = 5.
        int indexInGroup = (int)(entryIndex - _groupFirstEntry[group]);
        using var ms = new MemoryStream(groupBytes, writable: false);
        using var br = new BinaryReader(ms);

        int current = 0;
        while (true)
        {
            // Each record is an Int32 length followed by that many UTF-8 bytes. Records before the
            // target are skipped with a seek, not read.
            int entryLength = br.ReadInt32();
            if (current == indexInGroup)
                return System.Text.Encoding.UTF8.GetString(br.ReadBytes(entryLength));

            ms.Seek(entryLength, SeekOrigin.Current);
            current++;
        }
    }

    /// <summary>Panjang kelompok setelah dibuka mampatannya — 4 bita tepat sebelum blok kelompok.</summary>
    private int InflatedGroupLength(int group)
    {
        // The inflated length sits in the four bytes just before the group's compressed block.
        // Each ReadEntry therefore makes this extra 4-byte read before reading the block itself.
        return (int)ValrorioPackFormat.ReadUInt32(_source.Read(_groupOffsets[group] - 4, 4), 0);
    }

    /// <summary>Cari kelompok terakhir i dengan firstEntry(i) ≤ entryIndex; indeks entri
    /// di dalam kelompok = entryIndex - firstEntry.</summary>
    private int SearchGroup(uint entryIndex)
    {
        // Finds the last group whose first entry is at most entryIndex. The mid point rounds up so
        // that lo always advances when hi is lo + 1. Example with firstEntry {0, 16, 32} and index
        // 20: mid 1 gives lo = 1, then mid 2 (32 > 20) gives hi = 1, and the result is 1.
        int lo = 0, hi = GroupCount - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_groupFirstEntry[mid] <= entryIndex)
                lo = mid;
            else
                hi = mid - 1;
        }
        return lo;
    }
}
