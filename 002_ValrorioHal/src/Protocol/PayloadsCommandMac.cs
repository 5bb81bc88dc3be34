/*
 * Adds a truncated HMAC-SHA256 tag to an outgoing command frame, and encodes and decodes the two
 * frames of a challenge-response exchange. The first carries a 32-byte app nonce; the second
 * returns a 32-byte device nonce and a length-prefixed signature.
 */
using System.Security.Cryptography;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public static partial class Payloads
{
    public const int CommandMacBytes = 16;

    /// <summary>
    /// Returns a new frame with the same type and sequence whose payload is the original payload,
    /// then the u32 counter, then the first 16 bytes of the tag; a 3-byte payload grows to 23
    /// bytes.
    /// </summary>
    public static Frame WithCommandMac(Frame frame, byte[] sessionKey, uint counter)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        if (sessionKey == null || sessionKey.Length != 32)
            throw new ArgumentException("Session key must be 32 bytes.", nameof(sessionKey));
        var basePayload = frame.Payload ?? Array.Empty<byte>();
        var mac = new PayloadWriter();
        mac.WriteBytes(basePayload);
        mac.WriteUInt32(counter);
        // The counter is part of both the signed bytes and the sent payload, so the receiver can
        // recompute the tag from what it gets.
        var withCounter = mac.ToArray();

        var header = new PayloadWriter();
        header.WriteByte((byte)frame.Type);
        header.WriteUInt16(frame.Sequence);
        // The type and sequence are signed, so the same payload under another type or sequence
        // yields a different tag.
        header.WriteBytes(withCounter);

        byte[] tag;
        using (var hmac = new HMACSHA256(sessionKey))
            tag = hmac.ComputeHash(header.ToArray());

        var final = new PayloadWriter();
        final.WriteBytes(withCounter);
        var truncated = new byte[CommandMacBytes];
        // Only the first CommandMacBytes of the 32-byte SHA-256 tag are kept.
        Array.Copy(tag, truncated, CommandMacBytes);
        final.WriteBytes(truncated);
        return new Frame(frame.Type, frame.Sequence, final.ToArray());
    }

    // ---- Challenge-response connection authentication ----

    public static Frame EncodeAuthBegin(ushort sequence, byte[] nonceApp)
    {
        if (nonceApp == null || nonceApp.Length != 32)
            throw new ArgumentException("nonce_app must be 32 bytes.", nameof(nonceApp));
        var writer = new PayloadWriter();
        writer.WriteBytes(nonceApp);
        return new Frame(FrameType.AuthBegin, sequence, writer.ToArray());
    }

    public sealed class AuthResultMessage
    {
        public byte[] NonceDevice { get; set; }
        public byte[] Signature { get; set; }
    }

    public static AuthResultMessage DecodeAuthResult(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.AuthResult);
        var message = new AuthResultMessage { NonceDevice = reader.ReadBytes(32) };
        int length = reader.ReadUInt16();
        if (length > reader.Remaining) throw new ProtocolFormatException($"AUTH_RESULT states a signature of {length} bytes, {reader.Remaining} left.");
        message.Signature = reader.ReadBytes(length);
        return message;
    }
}
