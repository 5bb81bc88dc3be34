/*
 * Computes the CRC-16/CCITT-FALSE checksum one byte at a time, using a 256-entry lookup table that
 * is built once when the class is first used.
 */
namespace Valrorio.Hal.Protocol;

/// <summary>CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF, no reflection). Standard check value: CRC of "123456789" is 0x29B1.</summary>
public static class Crc16Ccitt
{
	private const ushort _Polynomial = 0x1021;

	/// <summary>
	/// Each entry is the CRC of one byte placed in the high half and shifted out MSB-first through
	/// eight polynomial steps, starting from zero.
	/// </summary>
	private static ushort[] _BuildTable()
	{
		ushort[] lTable = new ushort[256];
		for (int lIndex = 0; lIndex < 256; lIndex++)
		{
			ushort lCrc = 0;
			ushort lByte = (ushort)(lIndex << 8);
			for (int lBit = 0; lBit < 8; lBit++)
			{
				if (((lCrc ^ lByte) & 0x8000) != 0)
				{
					lCrc = (ushort)((lCrc << 1) ^ 0x1021);
				}
				else
				{
					lCrc <<= 1;
				}
				lByte <<= 1;
			}
			lTable[lIndex] = lCrc;
		}
		return lTable;
	}

	private static readonly ushort[] _Table = Crc16Ccitt._BuildTable();

	public static ushort Compute(byte[] buffer, int offset, int count)
	{
		ushort lCrc = 0xFFFF;
		for (int lIndex = 0; lIndex < count; lIndex++)
		{
			byte lByte = buffer[offset + lIndex];
			// The top CRC byte XOR the input byte picks the table entry, and that entry is folded
			// into the CRC shifted left by one byte.
			lCrc = (ushort)((lCrc << 8) ^ Crc16Ccitt._Table[((lCrc >> 8) ^ lByte) & 0xFF]);
		}
		return lCrc;
	}

	public static ushort Compute(byte[] buffer)
	{
		return Crc16Ccitt.Compute(buffer, 0, buffer.Length);
	}
}
