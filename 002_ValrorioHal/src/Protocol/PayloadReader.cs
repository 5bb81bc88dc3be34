using System;
using System.Text;

namespace Valrorio.Hal.Protocol
{
    /// <summary>
    /// Cursor over a payload's bytes. Reads little-endian, bounds-checked.
    ///
    /// If a reader ran past the end into the next field, a short payload would silently
    /// decode as garbage; instead it throws, and the caller can reject the frame.
    /// </summary>
    public sealed class PayloadReader
    {
        /// <summary>
        /// Every read checks before it advances position, so a failed read leaves the cursor where
        /// it was. ReadShortString is the exception: it has already taken its length byte.
        /// </summary>
        private readonly byte[] bytes;
        private int position;
        private readonly int end;

        /// <summary>
        /// Wraps an entire byte array for reading from its start.
        /// </summary>
        /// <param name="payload">Bytes to read. Must not be null.</param>
        public PayloadReader(byte[] payload) : this(payload, 0, payload == null ? 0 : payload.Length)
        {
        }

        /// <summary>
        /// Reads from a window inside a larger buffer. Reads outside the window throw even when
        /// the underlying array is bigger - that is what keeps field boundaries honest.
        /// </summary>
        /// <param name="payload">Buffer containing the bytes to read. Must not be null.</param>
        /// <param name="offset">First byte of the window.</param>
        /// <param name="length">Window length in bytes.</param>
        public PayloadReader(byte[] payload, int offset, int length)
        {
            // The chained constructor passes length 0 for a null array, so this check is what
            // fails and callers get ArgumentNullException.
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "Negative offset.");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length", length, "Negative length.");
            }

            // Written as (offset > limit - length) rather than (offset + length > limit): a
            // hostile length near int.MaxValue would wrap that sum to a negative number and
            // sail past the check.
            if (offset > payload.Length - length)
            {
                throw new ArgumentOutOfRangeException(
                    "length", length,
                    "Window " + offset + "+" + length + " runs past the " + payload.Length + "-byte array.");
            }

            bytes = payload;
            position = offset;
            // Cannot overflow: the check above guarantees offset + length <= payload.Length.
            end = offset + length;
        }

        /// <summary>Bytes left before the end of the window.</summary>
        public int Remaining
        {
            get { return end - position; }
        }

        /// <summary>
        /// Throws <see cref="ProtocolFormatException"/> unless at least the given number of
        /// bytes remain. Called before every read rather than once at construction, because
        /// how many bytes remain depends on how many fields the caller has already decoded.
        /// </summary>
        /// <param name="count">Bytes about to be read.</param>
        private void Require(int count)
        {
            // A negative count passes this test; the public reads that take a count reject
            // negatives before calling it.
            if (Remaining < count)
            {
                throw new ProtocolFormatException(
                    "Payload too short: need " + count + " bytes, " + Remaining + " left.");
            }
        }

        /// <summary>Reads one unsigned byte.</summary>
        public byte ReadByte()
        {
            Require(1);
            return bytes[position++];
        }

        /// <summary>Reads one signed byte.</summary>
        public sbyte ReadSByte()
        {
            return (sbyte)ReadByte();
        }

        /// <summary>Reads a little-endian unsigned 16-bit integer.</summary>
        public ushort ReadUInt16()
        {
            Require(2);
            // Shift binds tighter than |, so this is low | high << 8; bytes 34 12 read as 0x1234.
            ushort value = (ushort)(bytes[position] | bytes[position + 1] << 8);
            position += 2;
            return value;
        }

        /// <summary>Reads a little-endian signed 16-bit integer.</summary>
        public short ReadInt16()
        {
            // The cast reinterprets the bits: FF FF reads as -1.
            return (short)ReadUInt16();
        }

        /// <summary>Reads a little-endian unsigned 32-bit integer.</summary>
        public uint ReadUInt32()
        {
            Require(4);
            // Shifting the top byte by 24 can make the int negative; the cast to uint keeps the
            // bit pattern, so 00 00 00 80 reads as 0x80000000.
            int value = bytes[position] | (bytes[position + 1] << 8) | (bytes[position + 2] << 16) | (bytes[position + 3] << 24);
            position += 4;
            return (uint)value;
        }

        /// <summary>Reads a little-endian signed 32-bit integer.</summary>
        public int ReadInt32()
        {
            return (int)ReadUInt32();
        }

        /// <summary>Reads a little-endian unsigned 64-bit integer.</summary>
        public ulong ReadUInt64()
        {
            // All 8 bytes are checked up front, so a window holding 4 to 7 bytes fails without
            // consuming the low half.
            Require(8);
            ulong low = ReadUInt32();
            ulong high = ReadUInt32();
            return low | (high << 32);
        }

        /// <summary>Reads a little-endian signed 64-bit integer.</summary>
        public long ReadInt64()
        {
            return (long)ReadUInt64();
        }

        /// <summary>
        /// Reads an IEEE-754 binary32 value from its on-wire little-endian bit pattern. The
        /// bytes are copied out and reordered on big-endian hosts before conversion, so the
        /// result does not depend on the host's endianness.
        /// </summary>
        /// <returns>The decoded single-precision value.</returns>
        /// <exception cref="ProtocolFormatException">
        /// Thrown when fewer than 4 bytes remain in the window.
        /// </exception>
        public float ReadSingle()
        {
            Require(4);
            byte[] raw = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                raw[i] = bytes[position + i];
            }

            position += 4;
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(raw);
            }

            return BitConverter.ToSingle(raw, 0);
        }

        /// <summary>
        /// Reads a fixed number of unsigned bytes as an array.
        /// </summary>
        /// <param name="count">Number of bytes to read.</param>
        /// <returns>The bytes, length <c>count</c>.</returns>
        /// <exception cref="ProtocolFormatException">
        /// Thrown when <paramref name="count"/> is negative or exceeds the bytes left in the
        /// window. The count is validated before any allocation.
        /// </exception>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ProtocolFormatException("Negative field length: " + count + " bytes.");
            }

            Require(count);
            byte[] result = new byte[count];
            Array.Copy(bytes, position, result, 0, count);
            position += count;
            return result;
        }

        /// <summary>
        /// Reads an ASCII string preceded by a single length byte. A zero length reads as the
        /// empty string. This is the decoder for <see cref="PayloadWriter.WriteShortString"/>.
        /// </summary>
        /// <returns>The decoded string, possibly empty.</returns>
        /// <exception cref="ProtocolFormatException">
        /// Thrown when the declared length exceeds the bytes left in the window.
        /// </exception>
        public string ReadShortString()
        {
            // One length byte caps the string at 255 bytes. Encoding.ASCII turns bytes above 0x7F
            // into '?' rather than failing.
            int length = ReadByte();
            if (length == 0)
            {
                return string.Empty;
            }

            // If this throws, the length byte has already been consumed.
            Require(length);
            string text = Encoding.ASCII.GetString(bytes, position, length);
            position += length;
            return text;
        }

        /// <summary>
        /// Reads a fixed-count array of signed 16-bit integers.
        /// </summary>
        /// <param name="count">Number of elements; must match what the payload carries.</param>
        /// <returns>The decoded samples, length <c>count</c>.</returns>
        /// <exception cref="ProtocolFormatException">
        /// Thrown when <paramref name="count"/> is negative or the window holds fewer than
        /// <c>count * 2</c> bytes.
        /// </exception>
        public short[] ReadInt16Array(int count)
        {
            if (count < 0)
            {
                throw new ProtocolFormatException("Negative element count.");
            }

            // The whole array is checked before allocating or reading the first element, so a
            // short payload fails without a partial result.
            Require(count * 2);
            short[] result = new short[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = ReadInt16();
            }

            return result;
        }
    }
}
