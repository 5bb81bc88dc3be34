namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// Both is 3, numerically Top and Bottom combined, though no Flags attribute is declared.
/// </summary>
public enum BoardSide { Unknown = 0, Top = 1, Bottom = 2, Both = 3 }

public enum PadShape { Rect = 0, Round = 1 }
