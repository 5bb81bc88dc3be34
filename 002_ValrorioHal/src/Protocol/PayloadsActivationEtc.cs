/*
 * Builds the app-to-device frames for writing and reading an activation token and for a firmware
 * image transfer (begin, offset-tagged data chunks, end with an optional signature, or abort), and
 * decodes the device's ACTIVATION reply. Every variable-length field is prefixed by a u16 count,
 * so each encoder rejects inputs longer than 65535 bytes before the cast. The decoder checks a
 * stated length against the bytes the reader has left before it reads them.
 */
using System.Security.Cryptography;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public static partial class Payloads
{
    /// <summary>
    /// EncodeOtaData does not enforce this size; it accepts any count from 1 up to the bytes left
    /// in the image.
    /// </summary>
    public const int OtaChunkBytes = 128;

    /// <summary>
    /// WRITE_ACTIVATION layout (protocol v2): u16 token_length; token.
    /// </summary>
    public static Frame EncodeWriteActivation(ushort sequence, byte[] token)
    {
        // An empty or null token is refused, so the frame always carries at least one token byte;
        // a 40-byte token gives a 42-byte payload.
        if (token == null || token.Length == 0)
            throw new ArgumentException("Token is empty.", nameof(token));
        // The length prefix is a u16, so without this check a 65536-byte token would be announced
        // as 0.
        if (token.Length > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(token));
        var writer = new PayloadWriter();
        writer.WriteUInt16((ushort)token.Length);
        writer.WriteBytes(token);
        return new Frame(FrameType.WriteActivation, sequence, writer.ToArray());
    }

    /// <summary>
    /// OTA_BEGIN layout: u32 total_bytes; short md5_hex.
    /// </summary>
    public static Frame EncodeOtaBegin(ushort sequence, uint totalBytes, string md5Hex)
    {
        // An empty image is refused, and a null md5 string is sent as an empty short string.
        if (totalBytes == 0) throw new ArgumentOutOfRangeException(nameof(totalBytes), "Image is empty.");
        var writer = new PayloadWriter();
        writer.WriteUInt32(totalBytes);
        writer.WriteShortString(md5Hex ?? string.Empty);
        return new Frame(FrameType.OtaBegin, sequence, writer.ToArray());
    }

    /// <summary>
    /// OTA_DATA layout: u32 offset; data.
    /// </summary>
    public static Frame EncodeOtaData(ushort sequence, uint offset, byte[] image, int start, int count)
    {
        if (image == null) throw new ArgumentNullException(nameof(image));
        // The slice must lie inside the image: with a 300-byte image, start 256 and count 44 pass,
        // but count 45 throws.
        if (start < 0 || count <= 0 || start + count > image.Length)
            throw new ArgumentOutOfRangeException(nameof(count));
        var writer = new PayloadWriter();
        writer.WriteUInt32(offset);
        var data = new byte[count];
        // Only the selected slice is copied into the frame. The offset is written as given and is
        // never compared with start.
        System.Buffer.BlockCopy(image, start, data, 0, count);
        writer.WriteBytes(data);
        return new Frame(FrameType.OtaData, sequence, writer.ToArray());
    }

    /// <summary>
    /// OTA_END layout: u16 signature_length; signature — or an empty
    /// payload when there is no signature.
    /// </summary>
    public static Frame EncodeOtaEnd(ushort sequence, byte[] signature)
    {
        var writer = new PayloadWriter();
        // A null signature and an empty one both produce the same empty payload, with no zero
        // length prefix.
        if (signature != null && signature.Length > 0)
        {
            if (signature.Length > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(signature));
            writer.WriteUInt16((ushort)signature.Length);
            writer.WriteBytes(signature);
        }
        return new Frame(FrameType.OtaEnd, sequence, writer.ToArray());
    }

    /// <summary>OTA_ABORT: empty payload.</summary>
    public static Frame EncodeOtaAbort(ushort sequence) => new(FrameType.OtaAbort, sequence, Array.Empty<byte>());

    /// <summary>
    /// READ_ACTIVATION (protocol v2): empty payload.
    /// </summary>
    public static Frame EncodeReadActivation(ushort sequence) => new(FrameType.ReadActivation, sequence, Array.Empty<byte>());

    /// <summary>ACTIVATION: u16 len; bytes — the token, or empty.</summary>
    public static byte[] DecodeActivation(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.Activation);
        int length = reader.ReadUInt16();
        // Bytes after the stated token are ignored. A stated length of 0 returns an empty array
        // without reading.
        if (length > reader.Remaining) throw new ProtocolFormatException($"ACTIVATION states a token of {length} bytes, {reader.Remaining} left.");
        return length > 0 ? reader.ReadBytes(length) : Array.Empty<byte>();
    }
}
