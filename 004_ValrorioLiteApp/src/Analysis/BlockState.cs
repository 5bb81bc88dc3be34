/*
 * Block states whose numeric values are explicit; Unknown is the zero default.
 */
namespace Valrorio.Lite.App.Analysis;

public enum BlockState
{
    Unknown = 0,
    Proven = 1,
    Suspect = 2,
    /// <summary>
    /// Imbas is declared here but holds 5, so numeric order differs from declaration order.
    /// </summary>
    Imbas = 5,
    Untested = 3,
    NotMeasured = 4
}
