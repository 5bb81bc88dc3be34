namespace Valrorio.Lite.App;

/// <summary>
/// Sakelar dan ukuran antarmuka.
/// </summary>
public static class UiMode
{
    /// <summary>
    /// Being const, these false values make any branch guarded by them unreachable until changed.
    /// </summary>
    public const bool ShowNotices = false;
    public const bool ShowAiPrompt = false;
    public const bool ShowDiagnostics = false;

    public const int WindowWidth = 800;
    public const int WindowHeight = 360;
    public const int ScopeWindowWidth = 1280;
    public const int ScopeWindowHeight = 720;
    public const int WaveWindowWidth = 1280;
    public const int WaveWindowHeight = 720;
    public const int LicenseWindowHeightMax = 640;
    public const int WindowsHeaderHeight = 32;
    /// <summary>
    /// Rail sizes are doubles, unlike the integer window sizes above.
    /// </summary>
    public const double RailWidth = 350;
    public const double RailItemWidth = 152;
    public const int PanduanWindowWidth = 1100;
    public const int PanduanWindowHeight = 800;
    public const double RailIconSize = 22;
}
