namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Result sources; Kosong is zero, so an unset value reads Kosong.
/// </summary>
public enum SumberHasil
{
    Kosong = 0,
    ValrorioLab = 1,
    ServiceModeLive = 2,
    PhoneInspector = 3
}
