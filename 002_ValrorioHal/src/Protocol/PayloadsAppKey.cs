/*
 * Requests the device's app key with an empty frame and decodes the APP_KEY_INFO reply: a u16
 * length followed by that many key bytes.
 */
using System.Security.Cryptography;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public static partial class Payloads
{
    public static Frame EncodeGetAppKey(ushort sequence) => new(FrameType.GetAppKey, sequence, Array.Empty<byte>());

    public static byte[] DecodeAppKey(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.AppKeyInfo);
        int length = reader.ReadUInt16();
        // The key size is not checked.
        if (length > reader.Remaining) throw new ProtocolFormatException($"APP_KEY states a key of {length} bytes, {reader.Remaining} left.");
        return reader.ReadBytes(length);
    }
}
