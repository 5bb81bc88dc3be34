/*
 * Covers two reference formats. The sealed capture format encrypts a file under a key derived from
 * a master key and the salt in the file's header, and must refuse tampering, a wrong key and a bad
 * header. PackReferenceTests builds a pack byte by byte (BuildPack), opens it with
 * PackReferenceSource, lists its entries and parses their text with ReferenceSet.ParseText. Bad
 * packs, stale entries and bad text must be refused or reported as complaints.
 */
using System.IO.Compression;
using System.Text;
using Valrorio.Reference;
using Xunit;

namespace Valrorio.Core.Tests;

public class CaptureSealTests
{
    /// <summary>
    /// A fixed 32-byte master key, so every seal and unseal in these tests uses the same key.
    /// </summary>
    static readonly byte[] Master = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    /// <summary>
    /// The header must parse, and the assert shows the error if it does not. The file key is
    /// derived from the master and the header's salt and passed to Unseal, which returns null and
    /// sets error on failure.
    /// </summary>
    static byte[]? Open(byte[] file, byte[] master, out string? error)
    {
        Assert.True(ValrorioCaptureFormat.TryReadHeader(file, out var h, out var cipher, out error), error);
        return ValrorioCaptureFormat.Unseal(h!, cipher!, ValrorioCaptureFormat.DeriveFileKey(master, h!.Salt), out error);
    }

    [Fact]
    public void SealThenUnsealGivesTheText()
    {
        var plain = Encoding.UTF8.GetBytes("t_ms;ma\n0;12.5\n1;13\n");
        var file = ValrorioCaptureFormat.Seal(plain, Master, ValrorioCaptureKeySource.AppKey);
        Assert.True(ValrorioCaptureFormat.LooksSealed(file));
        Assert.Equal(plain, Open(file, Master, out var error));
        Assert.Null(error);
    }

    [Fact]
    public void TamperWrongKeyAndBadHeaderAreRefused()
    {
        var file = ValrorioCaptureFormat.Seal(new byte[] { 1, 2, 3 }, Master, ValrorioCaptureKeySource.BoardKey);
        var tampered = (byte[])file.Clone();
        // Flipping one bit in the last byte must make Unseal return null with an error, not
        // altered bytes.
        tampered[^1] ^= 0x01;
        Assert.Null(Open(tampered, Master, out var e1));
        Assert.NotNull(e1);
        // A master key other than the one used to seal must fail the same way.
        Assert.Null(Open(file, new byte[32], out var e2));
        Assert.NotNull(e2);

        var badMagic = (byte[])file.Clone();
        badMagic[0] = (byte)'X';
        Assert.False(ValrorioCaptureFormat.TryReadHeader(badMagic, out _, out _, out var e3));
        // The error for a bad magic names the expected "NXCP".
        Assert.Contains("NXCP", e3);
        // A file one byte short is already rejected when the header is read.
        Assert.False(ValrorioCaptureFormat.TryReadHeader(file[..^1], out _, out _, out _));
    }
}

public class PackReferenceTests
{
    /// <summary>
    /// leaveOpen keeps ms usable after the DeflateStream is disposed. Disposing it in the inner
    /// using flushes the compressed data before ToArray.
    /// </summary>
    static byte[] Deflate(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(raw);
        return ms.ToArray();
    }

    /// <summary>
    /// Same pattern as Deflate: the writer is disposed, and so flushed, before the bytes are taken.
    /// Strings go out as UTF-8.
    /// </summary>
    static byte[] Plain(Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) write(w);
        return ms.ToArray();
    }

    /// <summary>
    /// A UTF-8 string with a 16-bit byte-length prefix.
    /// </summary>
    static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }

    /// <summary>A pack laid out as ValrorioPackFormat describes: one brand "Meter/Acme", one group.</summary>
    internal static byte[] BuildPack(params (string Name, string Text)[] entries)
    {
        // The group block holds each entry's text as an int32 length followed by its bytes, in
        // entry order. The names block holds the matching names in the same order.
        var group = Plain(w => { foreach (var e in entries) { var b = Encoding.UTF8.GetBytes(e.Text); w.Write(b.Length); w.Write(b); } });
        var names = Plain(w => { foreach (var e in entries) Str(w, e.Name); });
        var groupZ = Deflate(group);
        var namesZ = Deflate(names);
        // The header is 64 bytes, followed by a 4-byte raw group length, so the compressed group
        // starts at 68. The names block follows the group, and the brand block follows the names.
        uint groupAt = 64 + 4, namesAt = groupAt + (uint)groupZ.Length, brandAt = namesAt + (uint)namesZ.Length;
        // One brand named "Meter/Acme". Its record holds the names block's offset, compressed
        // length and raw length, a zero uint and the entry count.
        var brand = Plain(w => { w.Write((ushort)1); Str(w, "Meter/Acme"); w.Write(namesAt); w.Write((uint)namesZ.Length); w.Write((uint)names.Length); w.Write(0u); w.Write((ushort)entries.Length); });
        var brandZ = Deflate(brand);
        uint tableAt = brandAt + (uint)brandZ.Length;
        return Plain(w =>
        {
            // These header writes add up to 64 bytes: magic plus four bytes, five uints, the table
            // offset, a zero uint, an int64 and 20 zero bytes.
            w.Write(Encoding.ASCII.GetBytes("NXPK")); w.Write((byte)1); w.Write((byte)16); w.Write((ushort)0);
            w.Write((uint)entries.Length); w.Write(1u); w.Write(brandAt); w.Write((uint)brandZ.Length); w.Write((uint)brand.Length);
            w.Write(tableAt); w.Write(0u); w.Write(1_700_000_000L); w.Write(new byte[20]);
            w.Write((uint)group.Length); w.Write(groupZ); w.Write(namesZ); w.Write(brandZ);
            // A single table row giving the group's offset, its compressed length and a zero.
            w.Write(groupAt); w.Write((uint)groupZ.Length); w.Write(0u);
        });
    }

    [Fact]
    public void PackEntryReadsIntoAReferenceSet()
    {
        // Each entry name is split into device type and problem ("A10" and "Mati total"), and
        // "Meter/Acme" into method and brand. The first text has a "#" line, a comma decimal "0,9"
        // read as 0.9, and a fourth field that PeranAt returns.
        var pack = BuildPack(("A10-Mati total", "# titik\nVBAT;3.8;BATT\nVDD_CORE;0,9;BATT;cpu_rail\n"), ("A20-Bootloop", "VPH;4.1\n"));
        var source = new PackReferenceSource(pack);
        Assert.Equal(new[] { "Meter" }, source.Methods());
        // The list is asked for with "meter" in lower case and still finds the "Meter" entries.
        var list = source.List("meter");
        Assert.Equal(2, list.Count);
        Assert.Equal(("Acme", "A10", "Mati total"), (list[0].Brand, list[0].DeviceType, list[0].Problem));

        var text = source.ReadText(list[0], out var error);
        Assert.Null(error);
        var set = ReferenceSet.ParseText(list[0].Name, text, 64, out error);
        Assert.Null(error);
        Assert.Equal(new[] { 3.8, 0.9 }, set.Points.Select(p => p.Volts));
        Assert.Equal("cpu_rail", set.PeranAt(1));
        // The third field, BATT, becomes the set's procedure code.
        Assert.Equal("BATT", MeasureProcedure.Codes[set.Procedure]);
        Assert.Equal("VPH", ReferenceSet.ParseText(list[1].Name, source.ReadText(list[1], out _), 64, out _).LabelAt(0));
    }

    [Fact]
    public void BadPackAndBadTextAreRefused()
    {
        var pack = BuildPack(("A10-X", "V;1\n"));
        // Changing the first magic byte makes the constructor throw.
        pack[0] = (byte)'Z';
        Assert.Throws<InvalidDataException>(() => new PackReferenceSource(pack));
        // A blank ReferenceEntry that did not come from this pack gives a null text and an error,
        // not an exception.
        Assert.Null(new PackReferenceSource(BuildPack(("A10-X", "V;1\n"))).ReadText(new ReferenceEntry(), out var stale));
        Assert.NotNull(stale);

        // "abc" is not a number, and the second line has five fields. Together they give a null
        // set and an error.
        Assert.Null(ReferenceSet.ParseText("A10-X.csv", "VBAT;abc\nsatu;dua;tiga;empat;lima\n", 64, out var error));
        Assert.NotNull(error);
        // With a cap of 1, only the first point is kept, and two complaints are expected for the
        // rest.
        var capped = ReferenceSet.ParseText("A10-X.csv", "A;1\nB;2\nC;3;NOPE\n", 1, out error);
        Assert.Single(capped.Points);
        Assert.Equal(2, capped.Complaints.Count);
    }
}
