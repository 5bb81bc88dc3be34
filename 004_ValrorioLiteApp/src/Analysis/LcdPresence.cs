namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// LCD states; Unknown is zero, so an unset value reads Unknown.
/// </summary>
public enum LcdPresence
{
    Unknown = 0,
    Connected = 1,
    Disconnected = 2
}
