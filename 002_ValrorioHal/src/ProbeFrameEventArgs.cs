using System;
using Valrorio.Hal.Protocol;

namespace Valrorio.Hal
{
    /// <summary>
    /// Carries a decoded frame to event subscribers.
    /// </summary>
    public sealed class ProbeFrameEventArgs : EventArgs
    {
        public Frame Frame { get; set; }

        /// <summary>
        /// The frame is stored as given, with no copy and no null check.
        /// </summary>
        public ProbeFrameEventArgs(Frame frame)
        {
            Frame = frame;
        }
    }
}
