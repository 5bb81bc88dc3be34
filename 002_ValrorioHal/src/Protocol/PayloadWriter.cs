using System;
using System.Collections.Generic;
using System.Text;

namespace Valrorio.Hal.Protocol
{
    /// <summary>
    /// Builds a payload. Little-endian, and nothing else - no termination, no padding, no
    /// checksum of its own.
    /// </summary>
    public sealed class PayloadWriter
    {
        /// <summary>
        /// The writer does not cap the total; FrameParser accepts at most 1024 payload bytes per
        /// frame.
        /// </summary>
        private readonly List<byte> bytes = new List<byte>(64);

        /// <summary>
        /// Payload bytes written so far.
        /// </summary>
        /// <value>The current length of the built payload, in bytes.</value>
        public int Length
        {
            get { return this.bytes.Count; }
        }

        /// <summary>
        /// Appends a single unsigned byte.
        /// </summary>
        /// <param name="value">The byte to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteByte(byte value)
        {
            this.bytes.Add(value);
            return this;
        }

        /// <summary>
        /// Appends an unsigned 16-bit integer, little-endian.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteUInt16(ushort value)
        {
            // Low byte first: 0x1234 writes 34 12, which is what PayloadReader.ReadUInt16 expects.
            this.bytes.Add((byte)(value & 0xFF));
            this.bytes.Add((byte)((value >> 8) & 0xFF));
            return this;
        }

        /// <summary>
        /// Appends a signed 16-bit integer, little-endian.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteInt16(short value)
        {
            // unchecked keeps the two's-complement bits, so -2 writes FE FF.
            return this.WriteUInt16(unchecked((ushort)value));
        }

        /// <summary>
        /// Appends an unsigned 32-bit integer, little-endian.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteUInt32(uint value)
        {
            this.bytes.Add((byte)(value & 0xFFu));
            this.bytes.Add((byte)((value >> 8) & 0xFFu));
            this.bytes.Add((byte)((value >> 16) & 0xFFu));
            this.bytes.Add((byte)((value >> 24) & 0xFFu));
            return this;
        }

        /// <summary>
        /// Appends a signed 32-bit integer, little-endian.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteInt32(int value)
        {
            return this.WriteUInt32(unchecked((uint)value));
        }

        /// <summary>
        /// Appends an unsigned 64-bit integer, little-endian.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteUInt64(ulong value)
        {
            // The low 32-bit word goes first, so the 8 bytes form one little-endian value:
            // 0x0000000100000002 writes 02 00 00 00 01 00 00 00.
            this.WriteUInt32(unchecked((uint)(value & 0xFFFFFFFFu)));
            this.WriteUInt32(unchecked((uint)((value >> 32) & 0xFFFFFFFFu)));
            return this;
        }

        /// <summary>
        /// Appends a signed 64-bit integer, little-endian.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteInt64(long value)
        {
            return this.WriteUInt64(unchecked((ulong)value));
        }

        /// <summary>
        /// Appends an IEEE-754 binary32 value as its on-wire little-endian bit pattern. The
        /// bytes from <see cref="BitConverter.GetBytes(float)"/> are reordered on big-endian
        /// hosts, so the layout does not depend on the host's own endianness.
        /// </summary>
        /// <param name="value">The single-precision value to write.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteSingle(float value)
        {
            byte[] raw = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(raw);
            }

            this.bytes.AddRange(raw);
            return this;
        }

        /// <summary>
        /// Appends raw bytes verbatim, with no length prefix of their own. For fixed-count data;
        /// text fields use <see cref="WriteShortString"/> instead.
        /// </summary>
        /// <param name="value">Bytes to write; null or empty is a no-op.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteBytes(byte[] value)
        {
            // No length goes on the wire, so the reader must already know the count, as
            // PayloadReader.ReadBytes and ReadInt16Array do.
            if (value == null || value.Length == 0)
            {
                return this;
            }

            this.bytes.AddRange(value);
            return this;
        }

        /// <summary>
        /// Appends an ASCII string preceded by a single length byte. A <c>null</c> or empty
        /// string encodes as one zero byte, so a string never needs its own terminator or
        /// fixed width.
        /// </summary>
        /// <param name="value">The string to encode; must be 7-bit ASCII and at most 255
        /// bytes, or null/empty for the empty form.</param>
        /// <returns>This writer, to allow call chaining.</returns>
        public PayloadWriter WriteShortString(string value)
        {
            // Null and empty both write a single 0, which PayloadReader.ReadShortString returns as
            // an empty string, so null comes back as empty.
            if (string.IsNullOrEmpty(value))
            {
                return this.WriteByte(0);
            }

            // Encoding.ASCII writes '?' for characters above 0x7F, so such text comes back
            // altered. The limit is checked on the encoded bytes before anything is appended, so a
            // rejected string leaves the writer unchanged.
            byte[] encoded = Encoding.ASCII.GetBytes(value);
            if (encoded.Length > 255)
            {
                throw new ArgumentException("String is over 255 bytes.", "value");
            }

            this.WriteByte((byte)encoded.Length);
            this.bytes.AddRange(encoded);
            return this;
        }

        /// <summary>
        /// Copies the accumulated bytes into a fresh array, leaving this writer untouched.
        /// </summary>
        /// <returns>A new array holding every byte written so far.</returns>
        public byte[] ToArray()
        {
            // Returns a copy, so later writes do not change an array already handed out.
            return this.bytes.ToArray();
        }
    }
}
