/*
 * A straight segment with two endpoints and pen width, stored in metres.
 */
namespace Valrorio.Lite.App.BoardViewer;

public readonly record struct BoardLine(double X1, double Y1, double X2, double Y2, double Pen);
