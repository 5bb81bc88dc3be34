namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// Three side filters; All is zero and therefore the default.
/// </summary>
public enum SideFilter { All = 0, Top = 1, Bottom = 2 }
