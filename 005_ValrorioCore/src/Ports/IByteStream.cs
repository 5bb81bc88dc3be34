using System;

namespace Valrorio.Core.Ports
{
    /// <summary>
    /// The byte stream the analyzer actually needs: open, close, read,
    /// write. Any transport that can present this shape is
    /// interchangeable.
    /// </summary>
    public interface IByteStream : IDisposable
    {
        bool IsOpen { get; }

        void Open();

        void Close();

        /// <summary>
        /// Fewer bytes than count may be returned, so callers tolerate
        /// partial reads.
        /// </summary>
        int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Returns no count, unlike Read; callers do not learn of partial writes from this call.
        /// </summary>
        void Write(byte[] buffer, int offset, int count);
    }
}
