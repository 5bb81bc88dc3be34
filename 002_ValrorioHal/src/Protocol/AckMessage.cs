/*
 * Holds a ushort sequence number and the acknowledged frame type, with no behaviour.
 */
namespace Valrorio.Hal.Protocol;

public sealed class AckMessage
{
    public ushort Sequence { get; set; }
    public FrameType AcknowledgedType { get; set; }
}
