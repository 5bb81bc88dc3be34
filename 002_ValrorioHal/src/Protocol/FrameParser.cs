using System;

namespace Valrorio.Hal.Protocol
{
    /// <summary>
    /// Incremental frame decoder. Feed it bytes as they arrive; pull out complete frames.
    /// It never throws on corrupt input - garbage, a torn frame, a flipped bit - because a
    /// serial stream is never guaranteed clean. Instead it counts what it skipped in the
    /// diagnostic counters and keeps parsing. The caller decides what those counts mean.
    /// </summary>
    public sealed class FrameParser
    {
        private byte[] buffer;
        private int buffered;
        private bool hasSequence;
        private ushort lastSequence;
        private int crcErrors;
        private int resyncs;
        private int discardedBytes;
        private int sequenceGaps;
        private int sequenceRestarts;
        private int unsupportedVersionFrames;
        private int discardedOnReset;

        /// <summary>
        /// Creates a parser with a sensible default capacity. The buffer still grows as needed -
        /// capacity only avoids a few early reallocations.
        /// </summary>
        public FrameParser() : this(1034 * 4)
        {
        }

        /// <summary>
        /// Creates a parser with an explicit starting capacity in bytes.
        /// </summary>
        /// <param name="initialCapacity">Suggested starting buffer size. Must be at least one frame.</param>
        public FrameParser(int initialCapacity)
        {
            // One maximal frame is 8 header bytes + 1024 payload + 2 CRC = 1034, so the buffer can
            // always hold a whole frame; the default of 1034 * 4 = 4136 holds four. The floor also
            // keeps the size above zero, so the doubling in EnsureCapacity always terminates.
            if (initialCapacity < 1034)
            {
                initialCapacity = 1034;
            }

            buffer = new byte[initialCapacity];
            buffered = 0;
        }

        /// <summary>Frames rejected for a CRC mismatch.</summary>
        public int CrcErrors
        {
            get { return crcErrors; }
            private set { crcErrors = value; }
        }

        /// <summary>Times the parser had to hunt for the next "IN" magic after a bad byte.</summary>
        public int Resyncs
        {
            get { return resyncs; }
            private set { resyncs = value; }
        }

        /// <summary>Total bytes thrown away while resyncing or after a rejected frame.</summary>
        public int DiscardedBytes
        {
            get { return discardedBytes; }
            private set { discardedBytes = value; }
        }

        /// <summary>Frames missed, counted from forward jumps in the frame sequence number.</summary>
        public int SequenceGaps
        {
            get { return sequenceGaps; }
            private set { sequenceGaps = value; }
        }

        /// <summary>Backward jumps in frame sequence - the peer restarted.</summary>
        public int SequenceRestarts
        {
            get { return sequenceRestarts; }
            private set { sequenceRestarts = value; }
        }

        /// <summary>Frames skipped because their version byte was not a version we know.</summary>
        public int UnsupportedVersionFrames
        {
            get { return unsupportedVersionFrames; }
            private set { unsupportedVersionFrames = value; }
        }

        /// <summary>
        /// Bytes of the previous stream's partial frame discarded by the most recent
        /// <see cref="Reset"/>. 0 means the previous stream ended on a clean frame boundary.
        /// </summary>
        public int DiscardedOnReset
        {
            get { return discardedOnReset; }
            private set { discardedOnReset = value; }
        }

        /// <summary>Bytes currently buffered and not yet consumed by a frame.</summary>
        public int Buffered
        {
            get { return buffered; }
        }

        /// <summary>
        /// Clears the buffer and the diagnostic counters, ready for a fresh byte stream. Call this
        /// between runs so a stale partial frame from the previous run cannot corrupt the next, and
        /// so the counters describe the run they are reported for.
        /// </summary>
        public void Reset()
        {
            // A partial frame from the previous stream is recorded rather than silently dropped.
            DiscardedOnReset = buffered;
            // Only the count is cleared. Capacity is kept, and stale bytes past buffered are never
            // read again.
            buffered = 0;
            // Without this, the first frame of the next stream would be compared with the old
            // stream's last sequence and counted as a gap or restart.
            hasSequence = false;
            CrcErrors = 0;
            Resyncs = 0;
            DiscardedBytes = 0;
            SequenceGaps = 0;
            SequenceRestarts = 0;
            UnsupportedVersionFrames = 0;
        }

        /// <summary>Appends raw bytes from the serial port. Amount need not be a whole frame.</summary>
        public void Append(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (length <= 0)
            {
                return;
            }

            // Capacity grows first, but buffered only advances after Array.Copy succeeds, so an
            // offset or length outside data throws without adding any bytes.
            EnsureCapacity(buffered + length);
            Array.Copy(data, offset, buffer, buffered, length);
            buffered += length;
        }

        private void EnsureCapacity(int required)
        {
            if (required <= buffer.Length)
            {
                return;
            }

            int size = buffer.Length;
            // Doubles from the current size, e.g. 4136 with 5000 required becomes 8272. Only the
            // buffered prefix is copied across.
            while (size < required)
            {
                size *= 2;
            }

            byte[] grown = new byte[size];
            Array.Copy(buffer, 0, grown, 0, buffered);
            buffer = grown;
        }

        private void Consume(int count)
        {
            if (count <= 0)
            {
                return;
            }

            if (count >= buffered)
            {
                buffered = 0;
                return;
            }

            // Moves the unread tail to index 0, which keeps a candidate frame header at
            // buffer[0..7] for TryReadFrame.
            Array.Copy(buffer, count, buffer, 0, buffered - count);
            buffered -= count;
        }

        /// <summary>
        /// Attempts to yield the next frame from the buffer. Returns false when there is not yet
        /// enough data for one - call again after more <see cref="Append"/>.
        /// </summary>
        public bool TryReadFrame(out Frame frame)
        {
            frame = null;
            int payloadLength;
            int frameLength;
            while (true)
            {
                int start = IndexOfMagic();
                if (start < 0)
                {
                    // Keep a trailing byte in case it is the first half of "IN".
                    if (buffered > 1)
                    {
                        DiscardedBytes += buffered - 1;
                        Consume(buffered - 1);
                    }

                    return false;
                }

                if (start > 0)
                {
                    DiscardedBytes += start;
                    Consume(start);
                }

                // The header is 8 bytes: "IN" at 0-1, version at 2, type at 3, then sequence at
                // 4-5 and payload length at 6-7, both little-endian.
                if (buffered < 8)
                {
                    return false;
                }

                payloadLength = buffer[6] | (buffer[7] << 8);
                if (payloadLength > 1024)
                {
                    // An oversize length means this "IN" was a chance match in noise. Only its
                    // first byte is dropped, so a real magic starting one byte later is still
                    // found.
                    Resyncs++;
                    DiscardedBytes += 1;
                    Consume(1);
                    continue;
                }

                // Example: a 20-byte payload gives 8 + 20 + 2 = 30 bytes, with the CRC at offsets
                // 28-29. A corrupt length can make the parser wait for up to 1034 bytes before the
                // CRC rejects it.
                frameLength = 8 + payloadLength + 2;
                if (buffered < frameLength)
                {
                    return false;
                }

                // The CRC covers the version byte through the end of the payload, 6 +
                // payloadLength bytes from offset 2. The magic and the CRC field itself are
                // excluded.
                ushort computed = Crc16Ccitt.Compute(buffer, 2, 6 + payloadLength);
                ushort received = (ushort)(buffer[8 + payloadLength] | (buffer[8 + payloadLength + 1] << 8));
                if (computed != received)
                {
                    // Dropping one byte rather than frameLength keeps any genuine frame that
                    // begins inside the rejected span.
                    CrcErrors++;
                    Resyncs++;
                    DiscardedBytes += 1;
                    Consume(1);
                    continue;
                }

                if (buffer[2] != 1)
                {
                    // A CRC-valid frame is taken as whole, so all of it is skipped. Its sequence
                    // still goes to TrackSequence so the skip is not counted as a gap. The
                    // sequence is read before Consume shifts new bytes over the header.
                    UnsupportedVersionFrames++;
                    DiscardedBytes += frameLength;
                    ushort sequence = (ushort)(buffer[4] | (buffer[5] << 8));
                    Consume(frameLength);
                    TrackSequence(sequence);
                    continue;
                }

                break;
            }

            // Every field is copied out of the buffer before Consume below overwrites it.
            Frame result = new Frame();
            result.Version = buffer[2];
            // The type byte is cast without a range check, so an unknown value comes through as an
            // undefined FrameType.
            result.Type = (FrameType)buffer[3];
            result.Sequence = (ushort)(buffer[4] | (buffer[5] << 8));
            byte[] payload = new byte[payloadLength];
            Array.Copy(buffer, 8, payload, 0, payloadLength);
            result.Payload = payload;
            ushort frameSequence = result.Sequence;
            Consume(frameLength);
            TrackSequence(frameSequence);
            frame = result;
            return true;
        }

        private void TrackSequence(ushort sequence)
        {
            // The first frame after construction or Reset only sets the baseline.
            if (hasSequence)
            {
                ushort expected = (ushort)(lastSequence + 1);
                if (sequence != expected)
                {
                    // The difference wraps modulo 65536. With last 65535 and received 2, expected
                    // is 0 and the gap is 2. Up to 32768 counts as missed frames; anything larger
                    // is a backward jump. For example, last 10 and received 5 gives 65530. A
                    // repeated number gives 65535 and also counts as a restart.
                    int gap = (ushort)(sequence - expected);
                    if (gap <= 32768)
                    {
                        SequenceGaps += gap;
                    }
                    else
                    {
                        SequenceRestarts++;
                    }
                }
            }

            lastSequence = sequence;
            hasSequence = true;
        }

        private int IndexOfMagic()
        {
            // Needs two bytes, so a lone trailing 'I' is not matched and survives the
            // keep-one-byte rule in TryReadFrame.
            for (int i = 0; i + 1 < buffered; i++)
            {
                if (buffer[i] == (byte)'I' && buffer[i + 1] == (byte)'N')
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
