/*
 * Sends an empty GET_INFO request and decodes the INFO reply, which carries the device identity,
 * auth scheme, activation state and token.
 */
using System.Security.Cryptography;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public static partial class Payloads
{
    /// <summary>
    /// INFO layout: 16B uuid; short firmware; short hardware; u8 scheme;
    /// u8 activation; u16 token_length; token; then optionally u8
    /// enforcement.
    /// </summary>
    public static InfoMessage DecodeInfo(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.Info);
        var message = new InfoMessage
        {
            Uuid = reader.ReadBytes(16),
            FirmwareVersion = reader.ReadShortString(),
            HardwareRevision = reader.ReadShortString(),
            Scheme = (AuthScheme)reader.ReadByte(),
            Activation = (ActivationState)reader.ReadByte()
        };
        int length = reader.ReadUInt16();
        // The token length is checked against the remaining bytes before any token bytes are read.
        if (length > reader.Remaining) throw new ProtocolFormatException($"INFO states a token of {length} bytes, {reader.Remaining} left.");
        message.ActivationToken = length > 0 ? reader.ReadBytes(length) : Array.Empty<byte>();
        // The enforcement byte is optional; when it is missing, Enforcement keeps the message's
        // default value.
        if (reader.Remaining >= 1)
            message.Enforcement = (EnforcementFlags)reader.ReadByte();
        return message;
    }

    public static Frame EncodeGetInfo(ushort sequence) => new(FrameType.GetInfo, sequence, Array.Empty<byte>());
}
