/*
 * Pairs a ushort sequence number with a NakCode and an optional Detail string.
 */
namespace Valrorio.Hal.Protocol;

public sealed class NakMessage
{
    public ushort Sequence { get; set; }
    public NakCode Code { get; set; }
    public string? Detail { get; set; }
}
