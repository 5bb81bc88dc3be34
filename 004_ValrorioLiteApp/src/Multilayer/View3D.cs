namespace Valrorio.Lite.App.Multilayer;

/// <summary>Pilihan tampilan 3D papan bercetak.</summary>
public enum View3D
{
    /// <summary>
    /// Zero makes Top the default view.
    /// </summary>
    Top = 0,
    Bottom = 1,
    Front = 2,
    Back = 3,
    Left = 4,
    Right = 5,
    Isometric = 6,
    Dimetric = 7,
    Trimetric = 8
}
