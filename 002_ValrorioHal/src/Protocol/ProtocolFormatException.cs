using System;

namespace Valrorio.Hal.Protocol
{
    /// <summary>
    /// Thrown when a payload does not parse as the message type claims.
    ///
    /// A frame that fails its CRC is discarded inside <see cref="FrameParser"/> as noise and
    /// never reaches this layer. This is for frames that were intact end to end and still did
    /// not hold what was expected.
    /// </summary>
    public class ProtocolFormatException : Exception
    {
        /// <summary>
        /// Creates an exception with a description of the malformed payload.
        /// </summary>
        /// <param name="message">What was wrong with the payload.</param>
        public ProtocolFormatException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates an exception wrapping a lower-level cause.
        /// </summary>
        /// <param name="message">What was wrong with the payload.</param>
        /// <param name="inner">The exception that triggered this one.</param>
        public ProtocolFormatException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
