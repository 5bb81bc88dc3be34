using System;
using Valrorio.Core.Ports;
using Valrorio.Hal.Protocol;

namespace Valrorio.App.Services
{
    /// <summary>
    /// A byte stream that behaves as though a probe were attached. Outgoing bytes are
    /// reassembled into frames and answered by a simulated board.
    /// </summary>
    internal sealed class DemoByteStream : IByteStream, IDisposable
    {
        /// <summary>The simulated probe whose frames are answered.</summary>
        private readonly DemoBoard _board = new DemoBoard();

        /// <summary>
        /// Reassembles outgoing frames: our writes may not fall on frame boundaries.
        /// </summary>
        private readonly FrameParser _outgoing = new FrameParser();

        /// <inheritdoc />
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Opens the stream.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
            // Switching on here instead of at construction means a stream that was created but
            // never opened leaves Demo Mode off.
            DemoMode.Active = true;
        }

        /// <summary>
        /// Closes the stream.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            DemoMode.Active = false;
        }

        /// <inheritdoc />
        public int Read( byte[] buffer, int offset, int count )
        {
            // A request still in flight can try to read from a stream that has since closed.
            if (!IsOpen)
                return 0;

            // Returns 0 when nothing is queued rather than blocking, so a reader has to poll.
            return _board.Read( buffer, offset, count );
        }

        /// <inheritdoc />
        public void Write( byte[] buffer, int offset, int count )
        {
            // Writing after close throws, while reading after close returns 0; the two are
            // deliberately different.
            if (!IsOpen)
                throw new InvalidOperationException( "Demo stream is already closed." );

            _outgoing.Append( buffer, offset, count );
            Frame request;
            // One write may hold several whole frames or only part of one; the parser keeps any
            // partial frame for the next write.
            while (_outgoing.TryReadFrame( out request ))
            {
                _board.Receive( request );
            }
        }

        /// <summary>
        /// Disposes resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose also clears Demo Mode through Close.
            Close();
        }
    }
}
