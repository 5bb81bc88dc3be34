namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Segment kinds with Unknown at -1, so an unset value reads Idle.
/// </summary>
public enum SegmentKind
{
    Unknown = -1,
    Idle = 0,
    Plateau = 1,
    Active = 2,
    Ramp = 3,
    Spike = 4,
    Clipped = 5
}
