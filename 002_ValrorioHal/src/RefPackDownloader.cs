using System;
using System.Security.Cryptography;
using System.Threading;
using static Valrorio.Hal.Protocol.Payloads;

namespace Valrorio.Hal;

/// <summary>
/// Reads the reference pack back out of a board, chunk by chunk, and only hands it back if what
/// arrived hashes to the SHA-256 the board states in its status frame.
///
/// Nothing is handed back until ALL of it is in. A partial pull that still reads as a valid pack
/// is the exact way a silently wrong measurement gets through.
/// </summary>
public static class RefPackDownloader
{
    /// Largest pack any board can hold, in bytes. A status frame stating more is treated as corrupt.
    public const int MaxPackBytes = 1241088;

    /// How long the board has to say whether it has a pack at all.
    public const int InfoTimeoutMs = 4_000;

    /// How long the board has to accept one read request.
    public const int ReadTimeoutMs = 4_000;

    /// How long to wait for the chunk itself once the request was accepted. Generous, because
    /// a slow link must not be mistaken for a failed one.
    public const int ChunkTimeoutMs = 4_000;

    /// Attempts per chunk before the pull gives up.
    public const int ReadAttempts = 3;

    private const int RetryDelayMs = 100;

    public const int ChunkBytes = 512;

    /// <summary>
    /// THE CHUNK LADDER, in preference order. When the board acknowledges a request but does not
    /// send the chunk, the pull drops to the next smaller size.
    /// </summary>
    public static readonly int[] ChunkLadder = { 512, 256, 128, 64 };

    public sealed class Result
    {
        public bool Success { get; set; }
        public string? Stage { get; set; }
        public string? Message { get; set; }
        public byte[]? Pack { get; set; }
        public uint Generation { get; set; }
        public bool NoPartition { get; set; }
        public bool NoPack { get; set; }
        public override string ToString() => Success ? "success" : $"{Stage}: {Message}";
    }

    /// <summary>
    /// Asks the board what it holds, without pulling any of it. Returns NULL when the request could not be
    /// sent or no status frame arrived in time, and a status with HasPack false when it answered and holds nothing.
    /// </summary>
    public static RefPackStatusMessage? AskStatus(FramedProbeSource source, int timeoutMs = InfoTimeoutMs)
    {
        if (source == null || !source.IsConnected)
        {
            return null;
        }

        // The previous status is cleared first so the poll below can only succeed on a fresh
        // reply.
        source.ClearRefPack();
        try
        {
            source.SendRefPackInfo();
        }
        catch (Exception)
        {
            return null;
        }

        // The poll runs every 5 ms, so with the 4000 ms default it makes at most 800 checks before
        // giving up with null.
        for (int waited = 0; source.LastRefPackStatus == null && waited < timeoutMs; waited += 5)
        {
            Thread.Sleep(5);
        }

        return source.LastRefPackStatus;
    }

    public static Result Run(FramedProbeSource source, Action<int, int>? progress, CancellationToken cancel, Action<string>? note = null)
    {
        Result result = new();
        if (source == null || !source.IsConnected)
        {
            result.Stage = "query";
            result.Message = "Probe not connected.";
            return result;
        }

        RefPackStatusMessage? status = AskStatus(source, InfoTimeoutMs);
        if (status == null)
        {
            result.Stage = "query";
            result.Message = "The board did not answer the status request.";
            return result;
        }
        // The two conditions are DIFFERENT, and the difference matters: "the board has no
        // partition for it" is a diagnosis a user can act on — reflash with Partition Scheme =
        // Custom, once — whereas "it is erased" is not.
        if (!status.PartitionPresent)
        {
            result.Stage = "query";
            result.NoPartition = true;
            result.Message =
                "This board has no partition for it. It was flashed with the old partition table, and that cannot be fixed " +
                "over the cable — the board must be reflashed over USB with Partition Scheme = Custom.";
            return result;
        }
        // A stated pack of zero bytes is treated as no pack, even if HasPack is set.
        if (!status.HasPack || status.PayloadBytes == 0)
        {
            result.Stage = "query";
            result.NoPack = true;
            result.Message = "The board holds nothing yet.";
            return result;
        }
        if (status.CapacityBytes > 0 && status.PayloadBytes > status.CapacityBytes)
        {
            result.Stage = "query";
            result.Message = $"The board states a pack of {status.PayloadBytes} bytes, over its own slot capacity of {status.CapacityBytes} bytes.";
            return result;
        }
        // This check also keeps the (int) cast below in range, because PayloadBytes is bounded
        // before it is narrowed.
        if (status.PayloadBytes > MaxPackBytes)
        {
            result.Stage = "query";
            result.Message = $"The board states a pack of {status.PayloadBytes} bytes, over the largest possible on any board ({MaxPackBytes} bytes). The pack status frame is treated as corrupt.";
            return result;
        }

        int length = (int)status.PayloadBytes;
        byte[] data = new byte[length];
        int offset = 0;
        result.Generation = status.Generation;
        int ladderStep = 0;

        try
        {
            while (offset < length)
            {
                cancel.ThrowIfCancellationRequested();
                int got = 0;
                string? chunkNote = null;
                for (int attempt = 1; attempt <= ReadAttempts; attempt++)
                {
                    // The last chunk is cut to what remains. For a 1300-byte pack at 512, the
                    // reads are 512, 512 and 276.
                    int bound = Math.Min(ChunkLadder[ladderStep], length - offset);
                    got = ReadChunk(source, (uint)offset, (ushort)bound, data, out chunkNote);
                    if (got > 0)
                    {
                        if (attempt > 1 && note != null) note($"Chunk at offset {offset} succeeded on attempt {attempt}.");
                        break;
                    }
                    // A step down the ladder is taken only for the acknowledged-but-unsent case,
                    // and at most one step per failed attempt. It stays at 64 once there.
                    if (chunkNote != null && chunkNote.IndexOf("did not send", StringComparison.Ordinal) >= 0 &&
                        ladderStep + 1 < ChunkLadder.Length)
                    {
                        ladderStep++;
                        if (note != null)
                        {
                            int oldBound = ChunkLadder[ladderStep - 1];
                            int newBound = ChunkLadder[ladderStep];
                            note($"The board acknowledged the request but did not send the {oldBound}-byte chunk; dropping to {newBound} bytes. THE REAL CAUSE IS IN FIRMWARE: the HWCDC send ring is still the 256-byte default.");
                        }
                    }
                    if (attempt < ReadAttempts)
                    {
                        if (note != null) note($"Chunk at offset {offset} failed ({chunkNote}); retrying ({attempt + 1}/{ReadAttempts}).");
                        Thread.Sleep(RetryDelayMs);
                    }
                }
                if (got <= 0)
                {
                    result.Stage = "read";
                    result.Message = $"Chunk at offset {offset} could not be read: {chunkNote}" +
                        $" (after {ReadAttempts} attempts, size {ChunkLadder[ladderStep]} bytes) · parser: crc {source.CrcErrors}, sequence gaps {source.SequenceGaps}, unknown version {source.UnsupportedVersionFrames}, frames {source.FramesReceived}";
                    return result;
                }
                // The offset moves forward by what arrived, which can be less than requested. The
                // next read then starts where the data stopped.
                offset += got;
                progress?.Invoke(offset, length);
            }
        }
        catch (OperationCanceledException)
        {
            result.Stage = "read";
            result.Message = $"Cancelled by the user at offset {offset}.";
            return result;
        }

        // Without a 32-byte stated hash, the pulled data is never returned, however complete it
        // is.
        if (status.Sha256 == null || status.Sha256.Length != 32)
        {
            result.Stage = "verify";
            result.Message = "The board does not state its pack SHA-256, so what was pulled cannot be checked. The content was NOT used.";
            return result;
        }

        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = sha.ComputeHash(data);
        }

        bool matches = true;
        // Both arrays are exactly 32 bytes here: SHA-256 output on one side, and the length
        // checked above on the other.
        for (int i = 0; i < 32; i++)
        {
            if (hash[i] != status.Sha256[i])
            {
                matches = false;
                break;
            }
        }

        if (!matches)
        {
            result.Stage = "verify";
            result.Message = "The pulled pack does not match the SHA-256 the board states. The content was NOT used.";
            return result;
        }

        result.Success = true;
        result.Stage = "verify";
        result.Pack = data;
        result.Message = $"Stored {length} bytes, generation {result.Generation}, pulled and matched.";
        return result;
    }

    /// <summary>
    /// Requests one chunk and copies it into place. A chunk is accepted only at the offset asked and only
    /// up to the length asked, so nothing can be written past what was requested.
    /// Returns the bytes copied, or 0 with the reason in <paramref name="error"/>.
    /// </summary>
    private static int ReadChunk(FramedProbeSource source, uint offset, ushort length, byte[] destination, out string? error)
    {
        error = null;
        // The last chunk is cleared before each request, so a stale chunk from an earlier offset
        // cannot satisfy this wait.
        source.ClearRefPack();
        FramedProbeSource.CommandReply reply;
        try
        {
            reply = source.SendRefPackReadAndWait(offset, length, ReadTimeoutMs);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return 0;
        }

        if (!reply.Accepted)
        {
            error = reply.Describe();
            return 0;
        }

        // The 2 ms poll gives up to 2000 checks within ChunkTimeoutMs. A null after that is the
        // "did not send" case the ladder reacts to.
        for (int waited = 0; source.LastRefPackChunk == null && waited < ChunkTimeoutMs; waited += 2)
        {
            Thread.Sleep(2);
        }

        RefPackChunkMessage? chunk = source.LastRefPackChunk;
        if (chunk == null)
        {
            error = "board acknowledged the request but did not send the chunk";
            return 0;
        }
        if (chunk.Offset != offset)
        {
            error = $"chunk arrived for offset {chunk.Offset}, not {offset}";
            return 0;
        }
        if (chunk.Data == null || chunk.Data.Length == 0)
        {
            error = "empty chunk";
            return 0;
        }
        // Together with the offset match and the caller's bound of at most length - offset, this
        // keeps BlockCopy inside the destination.
        if (chunk.Data.Length > length)
        {
            error = $"board sent {chunk.Data.Length} bytes, more than the {length} requested";
            return 0;
        }

        Buffer.BlockCopy(chunk.Data, 0, destination, (int)offset, chunk.Data.Length);
        return chunk.Data.Length;
    }
}
