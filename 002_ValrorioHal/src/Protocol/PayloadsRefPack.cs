using System.Security.Cryptography;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

/// <summary>
/// RefPack wire codecs. Every data chunk but the last is a multiple of 4
/// bytes; the signature is at most <see cref="RefPackSignatureMaxBytes"/>
/// bytes. Length fields are validated against reader.Remaining before the
/// read, so a hostile u16 count cannot walk the reader off the end.
/// </summary>
public static partial class Payloads
{
    /// <summary>
    /// Chunk sizes, in bytes, for callers that split a pack.
    /// </summary>
    public const int RefPackChunkBytes = 128;
    public const int RefPackReadBytes = 512;
    public const int RefPackSignatureMaxBytes = 72;

    public sealed class RefPackStatusMessage
    {
        public bool PartitionPresent { get; set; }
        public bool HasPack { get; set; }
        public uint CapacityBytes { get; set; }
        public uint PayloadBytes { get; set; }
        public uint Generation { get; set; }
        public byte[] Sha256 { get; set; }
    }

    public sealed class RefPackChunkMessage
    {
        public uint Offset { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// REF_BEGIN layout: u32 total_bytes; 32B sha256;
    /// u16 signature_length; sig.
    /// </summary>
    public static Frame EncodeRefPackBegin(ushort sequence, uint totalBytes, byte[] sha256, byte[] signature)
    {
        // SHA-256 digests are 32 bytes; any other length is rejected.
        if (sha256 == null || sha256.Length != 32) throw new ArgumentException("sha256 must be 32 bytes.", nameof(sha256));
        if (signature == null || signature.Length == 0 || signature.Length > RefPackSignatureMaxBytes)
            throw new ArgumentException($"Signature must be 1..{RefPackSignatureMaxBytes} bytes.", nameof(signature));
        if (totalBytes == 0) throw new ArgumentOutOfRangeException(nameof(totalBytes), "Pack is empty.");

        var writer = new PayloadWriter();
        writer.WriteUInt32(totalBytes);
        writer.WriteBytes(sha256);
        // The cast is within range because the signature is at most 72 bytes, checked above.
        writer.WriteUInt16((ushort)signature.Length);
        writer.WriteBytes(signature);
        return new Frame(FrameType.RefPackBegin, sequence, writer.ToArray());
    }

    /// <summary>
    /// REF_DATA layout: u32 offset; bytes.
    /// </summary>
    public static Frame EncodeRefPackData(ushort sequence, uint offset, byte[] pack, int start, int count)
    {
        if (pack == null) throw new ArgumentNullException(nameof(pack));
        // count must be at least 1 and the range must stay inside pack; for example, start 120
        // with count 16 fails on a 128-byte pack.
        if (start < 0 || count <= 0 || start + count > pack.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
        // Only a chunk that ends exactly at pack.Length may have a size that is not a multiple of
        // 4; for example, with a 130-byte pack, 128 then 2 is accepted.
        if (start + count != pack.Length && count % 4 != 0)
            throw new ArgumentException("Every chunk but the last must be a multiple of 4 bytes.", nameof(count));

        var writer = new PayloadWriter();
        writer.WriteUInt32(offset);
        var data = new byte[count];
        // The slice is copied into its own array so that only count bytes are written.
        System.Buffer.BlockCopy(pack, start, data, 0, count);
        writer.WriteBytes(data);
        return new Frame(FrameType.RefPackData, sequence, writer.ToArray());
    }

    /// <summary>REF_END: empty payload.</summary>
    public static Frame EncodeRefPackEnd(ushort sequence) => new(FrameType.RefPackEnd, sequence, Array.Empty<byte>());

    /// <summary>REF_INFO: empty payload.</summary>
    public static Frame EncodeRefPackInfo(ushort sequence) => new(FrameType.RefPackInfo, sequence, Array.Empty<byte>());

    /// <summary>REFPACK_READ: u32 offset; u16 count (BYTES).</summary>
    public static Frame EncodeRefPackRead(ushort sequence, uint offset, ushort count)
    {
        // Zero is the only count rejected here; larger counts are not checked against
        // RefPackReadBytes.
        if (count == 0) throw new ArgumentOutOfRangeException(nameof(count), "Zero-byte request.");
        var writer = new PayloadWriter();
        writer.WriteUInt32(offset);
        writer.WriteUInt16(count);
        return new Frame(FrameType.RefPackRead, sequence, writer.ToArray());
    }

    /// <summary>
    /// REFPACK_STATUS layout: u8 flags (bit0 PRESENT,
    /// bit1 HAS_PACK); u32 capacity; u32 payload_bytes; u32 generation;
    /// 32B sha256.
    /// </summary>
    public static RefPackStatusMessage DecodeRefPackStatus(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.RefPackStatus);
        // The flags byte comes first on the wire, so it is read before the initializer runs.
        byte flags = reader.ReadByte();
        var message = new RefPackStatusMessage
        {
            PartitionPresent = (flags & 0x01) != 0,
            HasPack = (flags & 0x02) != 0,
            CapacityBytes = reader.ReadUInt32(),
            PayloadBytes = reader.ReadUInt32(),
            Generation = reader.ReadUInt32(),
            Sha256 = reader.ReadBytes(32)
        };
        return message;
    }

    /// <summary>
    /// REFPACK_CHUNK layout: u32 offset; u16 length (BYTES); bytes.
    /// </summary>
    public static RefPackChunkMessage DecodeRefPackChunk(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.RefPackChunk);
        var message = new RefPackChunkMessage
        {
            Offset = reader.ReadUInt32()
        };
        int count = reader.ReadUInt16();
        // Throws before any allocation when the claimed count is more than the frame holds.
        if (count > reader.Remaining) throw new ProtocolFormatException($"Chunk states {count} bytes, {reader.Remaining} left.");
        message.Data = reader.ReadBytes(count);
        return message;
    }

    /// <summary>
    /// DERIVE_REF_KEY layout: 16B pack_id.
    /// </summary>
    public static Frame EncodeDeriveRefKey(ushort sequence, byte[] packId)
    {
        if (packId == null || packId.Length != 16)
            throw new ArgumentException("pack_id must be 16 bytes.", nameof(packId));
        var writer = new PayloadWriter();
        writer.WriteBytes(packId);
        return new Frame(FrameType.DeriveRefKey, sequence, writer.ToArray());
    }

    /// <summary>
    /// REF_KEY layout: u16 key_length; key, which must be 32 bytes.
    /// </summary>
    public static byte[] DecodeRefKey(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.RefKey);
        int length = reader.ReadUInt16();
        if (length > reader.Remaining) throw new ProtocolFormatException($"REF_KEY states a key of {length} bytes, {reader.Remaining} left.");
        var key = reader.ReadBytes(length);
        // An HMAC-SHA256 key must be exactly 32 bytes; a well-formed frame with another length
        // still throws here.
        if (key.Length != 32) throw new ProtocolFormatException($"REF_KEY must be 32 bytes (HMAC-SHA256), got {key.Length}.");
        return key;
    }
}
