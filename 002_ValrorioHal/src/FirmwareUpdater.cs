using System;
using System.Threading;

namespace Valrorio.Hal
{
    /// <summary>
    /// Sends one firmware image to a probe over the OTA path and reports what the firmware said.
    /// </summary>
    /// <remarks>
    /// The transfer is OTA_BEGIN with the image size and MD5, then the image in 128-byte OTA_DATA
    /// chunks, each retried on a timeout, then OTA_END carrying the signature when the package has
    /// one. A rejected chunk or a cancellation sends OTA_ABORT.
    /// </remarks>
    public static class FirmwareUpdater
    {
        /// <summary>Milliseconds to wait for the answer to OTA_BEGIN.</summary>
        public const int BeginTimeoutMs = 15000;
        /// <summary>Milliseconds to wait per 128-byte chunk.</summary>
        public const int DataTimeoutMs = 5000;
        /// <summary>Milliseconds to wait for the answer to OTA_END.</summary>
        public const int EndTimeoutMs = 30000;
        /// <summary>Attempts per 128-byte chunk.</summary>
        public const int DataAttempts = 3;

        /// <summary>
        /// Pause before retrying a chunk that got no answer.
        /// </summary>
        private const int RetryDelayMs = 150;

        /// <summary>
        /// The link was reopened while waiting for an answer, rather than the firmware rejecting
        /// the image.
        /// </summary>
        private const string LinkLostAdvice = "The link to the board dropped and was reopened while waiting for the answer. "
            + "The board did NOT reject this image — check the USB cable, then restart the update from the beginning.";

        public sealed class Result
        {
            public bool Success { get; set; }
            public string Stage { get; set; }
            public string Message { get; set; }

            /// <summary>
            /// OTA completed and the board is rebooting into the new image; the link will drop.
            /// </summary>
            public bool Rebooting { get; set; }
        }

        /// <summary>
        /// Runs the whole transfer.
        /// </summary>
        /// <param name="source">A connected <see cref="FramedProbeSource"/>.</param>
        /// <param name="package">
        /// The firmware image and, for a signed product, its signature — see
        /// <see cref="FirmwarePackage.LoadUnsigned"/>, <see cref="FirmwarePackage.FromBytes"/>
        /// and <see cref="FirmwarePackage.Load"/>.
        /// </param>
        /// <param name="progress">Called with (bytes sent, bytes total).</param>
        /// <param name="cancel">
        /// Checked before each chunk; a cancelled transfer sends OTA_ABORT.
        /// </param>
        /// <param name="note">Optional; told about chunk retries.</param>
        public static Result Run(FramedProbeSource source, FirmwarePackage package, Action<int, int> progress, CancellationToken cancel, Action<string> note = null)
        {
            Result r = new Result();
            if (source == null || !source.IsConnected)
            {
                r.Stage = "begin";
                r.Message = "Probe not connected.";
                return r;
            }
            if (package == null || package.Image == null || package.Image.Length == 0)
            {
                r.Stage = "begin";
                r.Message = "Firmware package is empty.";
                return r;
            }
            // Stop any running stream before the update; a failure here does not stop it.
            try { source.SendStop(); } catch { }
            int total = package.Image.Length;
            // OTA_BEGIN announces the size and the lower-case hex MD5 of the whole image.
            var begin = source.SendOtaBegin((uint)total, package.Md5Hex, BeginTimeoutMs);
            if (!begin.Accepted)
            {
                r.Stage = "begin";
                r.Message = begin.LinkReset
                    ? LinkLostAdvice
                    : "Probe refused to start the update: " + begin.Describe();
                return r;
            }

            int offset = 0;
            try
            {
                while (offset < total)
                {
                    // Cancellation is only checked between chunks; a chunk in flight runs to its
                    // reply or timeout.
                    cancel.ThrowIfCancellationRequested();
                    // The last chunk is the remainder, e.g. 300 bytes go as 128, 128 and 44.
                    int length = Math.Min(128, total - offset);
                    FramedProbeSource.CommandReply reply = null;
                    for (int attempt = 1; attempt <= DataAttempts; attempt++)
                    {
                        // Each chunk carries its own offset so the device can spot an out-of-order
                        // chunk.
                        reply = source.SendOtaData((uint)offset, package.Image, offset, length, DataTimeoutMs);
                        if (reply.Accepted)
                        {
                            if (attempt > 1 && note != null)
                            {
                                note("Chunk at offset " + offset + " succeeded on attempt " + attempt + ".");
                            }
                            break;
                        }
                        // Only a silence is worth repeating; a definite rejection would be
                        // rejected again for the same reason.
                        if (!reply.TimedOut)
                        {
                            break;
                        }
                        if (attempt < DataAttempts)
                        {
                            if (note != null)
                            {
                                note("Chunk at offset " + offset + " unanswered; retrying ("
                                    + (attempt + 1) + "/" + DataAttempts + ").");
                            }
                            // Only between attempts; no delay follows the final failed try.
                            Thread.Sleep(RetryDelayMs);
                        }
                    }
                    // After the loop, reply holds the last attempt, which ran at least once
                    // because DataAttempts is positive.
                    if (!reply.Accepted)
                    {
                        // Abort is sent on every chunk failure so the device drops the partial
                        // image.
                        source.SendOtaAbort();
                        r.Stage = "send";
                        // Do not claim the board rejected an image when the link just died.
                        if (reply.LinkReset)
                        {
                            r.Message = LinkLostAdvice
                                + " Update stopped at offset " + offset + " of " + total + " bytes.";
                            return r;
                        }
                        r.Message = "Chunk at offset " + offset + " rejected: " + reply.Describe();
                        if (reply.TimedOut)
                        {
                            r.Message += " (after " + DataAttempts + " attempts)";
                        }
                        else if (!string.IsNullOrEmpty(reply.Detail) && reply.Detail.Contains("melompat"))
                        {
                            // The device reports an offset jump: the reply to the previous chunk
                            // was lost, so the host is behind the device.
                            r.Message += " — most likely the REPLY to the previous chunk was lost, not the "
                                + "chunk itself. The board moved on, the host did not. Restart the "
                                + "update from the beginning.";
                        }
                        return r;
                    }
                    // Advanced only after an accepted chunk, so progress and the cancel message
                    // report confirmed bytes.
                    offset += length;
                    if (progress != null)
                    {
                        progress(offset, total);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                source.SendOtaAbort();
                r.Stage = "send";
                r.Message = "Update cancelled by the user at " + offset + " of " + total + " bytes.";
                return r;
            }

            // A null signature is passed straight through for an unsigned package.
            var end = source.SendOtaEnd(package.Signature, EndTimeoutMs);
            if (!end.Accepted)
            {
                r.Stage = "finish";
                if (end.LinkReset)
                {
                    r.Message = LinkLostAdvice;
                    return r;
                }
                r.Message = package.IsSigned
                    ? "Probe rejected the image: " + end.Describe()
                    : "Probe rejected the image: " + end.Describe()
                        + " (this package carries no .sig file)";
                return r;
            }

            r.Success = true;
            // The board reboots into the new image here.
            r.Rebooting = true;
            r.Stage = "finish";
            r.Message = "Firmware installed. The board is rebooting; the link will drop briefly.";
            return r;
        }
    }
}
