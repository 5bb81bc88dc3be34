/*
 * Battery states; Unknown is zero, so an unset value reads Unknown.
 */
namespace Valrorio.Lite.App.Analysis;

public enum BatteryPresence
{
    Unknown = 0,
    Removed = 1,
    Fitted = 2,
    BmsOnly = 3
}
