/*
 * Immutable value holding an arc's X, Y, Radius and Pen, compared by value.
 */
namespace Valrorio.Lite.App.BoardViewer;

public readonly record struct BoardArc(double X, double Y, double Radius, double Pen);
