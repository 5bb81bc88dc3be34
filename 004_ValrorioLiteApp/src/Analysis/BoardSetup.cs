namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Board configurations; Unknown is zero, the value of an unset field.
/// </summary>
public enum BoardSetup
{
    Unknown = 0,
    BoardOnly = 1,
    BoardAndDisplay = 2,
    FullPhone = 3
}
