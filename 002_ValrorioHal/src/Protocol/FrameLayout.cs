/*
 * Serializes a Frame into wire bytes in this order: two sync bytes, version, type, sequence and
 * length little-endian, the payload, then a little-endian CRC-16 over everything after the sync
 * bytes.
 */
namespace Valrorio.Hal.Protocol;

using System;

#region File overview

// Valrorio.Hal/Protocol — making a frame.
//
// All multi-byte fields little-endian.

#endregion
/// <summary>Assembling VALRORIO-Signal / VALRORIO-State frame bytes (HANDOVER_PROBE_INTERFACE.md §6).</summary>
public static class FrameLayout
{
	public const byte Sync0 = (byte)'I';
	public const byte Sync1 = (byte)'N';
	public const byte CurrentVersion = 1;

	public const int HeaderLength = 8;
	public const int CrcLength = 2;
	public const int MaxPayloadLength = 1024;
	/// <summary>
	/// 8 + 1024 + 2 = 1034 bytes, the largest buffer Write can return.
	/// </summary>
	public const int MaxFrameLength = FrameLayout.HeaderLength + FrameLayout.MaxPayloadLength + FrameLayout.CrcLength;

	public static byte[] Write(Frame frame)
	{
		if (frame == null) { throw new System.ArgumentNullException("frame"); }

		// A null payload is written as an empty one, giving a 10-byte frame with length field 0.
		byte[] lPayload = frame.Payload ?? new byte[0];
		if (lPayload.Length > FrameLayout.MaxPayloadLength)
		{
			throw new System.ArgumentException("Payload is over " + FrameLayout.MaxPayloadLength + " bytes.", "frame");
		}

		byte[] lFrame = new byte[FrameLayout.HeaderLength + lPayload.Length + FrameLayout.CrcLength];
		lFrame[0] = FrameLayout.Sync0;
		lFrame[1] = FrameLayout.Sync1;
		lFrame[2] = frame.Version;
		lFrame[3] = (byte)frame.Type;
		// Sequence 0x1234 is written as 0x34 then 0x12, and the length field below uses the same
		// order.
		lFrame[4] = unchecked((byte)(frame.Sequence & 0xFF));
		lFrame[5] = unchecked((byte)((frame.Sequence >> 8) & 0xFF));
		lFrame[6] = unchecked((byte)(lPayload.Length & 0xFF));
		lFrame[7] = unchecked((byte)((lPayload.Length >> 8) & 0xFF));
		System.Array.Copy(lPayload, 0, lFrame, FrameLayout.HeaderLength, lPayload.Length);

		// Starting at offset 2 leaves out the sync bytes; the count, 6 plus the payload length,
		// covers the version through the last payload byte.
		ushort lCrc = Crc16Ccitt.Compute(lFrame, 2, FrameLayout.HeaderLength - 2 + lPayload.Length);
		lFrame[FrameLayout.HeaderLength + lPayload.Length] = unchecked((byte)(lCrc & 0xFF));   // field is low byte first — call it lsb…
		lFrame[FrameLayout.HeaderLength + lPayload.Length + 1] = unchecked((byte)((lCrc >> 8) & 0xFF));   // …then msb

		return lFrame;
	}
}
