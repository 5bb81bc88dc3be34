// Stands in for the Windows mouse under the host's typed pointer commands (press, move, release, wheel at a point of
// a view): WinUI raises PointerPressed, Moved, Released and WheelChanged on the view's element, then on its
// ancestors' elements until one marks the event handled, and a release ends the pointer's capture; MAUI's Windows
// gesture handling makes a press and release at one spot a tap (TapGestureRecognizer, with its position) and a left
// press, moves and release a pan (PanGestureRecognizer Started, Running with its totals, Completed).
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace Valrorio.Stubs.Host;

/// <summary>The mouse: its held button, where it was pressed, and the pan it drives.</summary>
internal sealed class Penunjuk
{
    internal static readonly MethodInfo kirimKetuk = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly Microsoft.UI.Xaml.Input.Pointer tetikus = new(1, PointerDeviceType.Mouse);
    private string? tombol;
    private Point tekan;
    private bool bergerak;
    private (View Tampilan, List<PanGestureRecognizer> Geser)? pan;
    private int nomorPan;

    /// <summary>Acts at (x, y) of view v: "press" with a button (left, middle, right), "move", "release", or
    /// "wheel" with a delta.</summary>
    internal void Kirim(string jenis, View v, double x, double y, string? tombolTekan, int roda)
    {
        var asal = Asal(v)!.Value;
        var titik = new Point(asal.X + x, asal.Y + y);
        if (jenis == "press") (tombol, tekan, bergerak) = (tombolTekan, titik, false);
        var dilepas = jenis == "release" ? tombol : null;
        if (jenis == "release") tombol = null;
        var e = new PointerRoutedEventArgs(tetikus, new(titik.X, titik.Y), new PointerPointProperties
        {
            IsLeftButtonPressed = tombol == "left", IsMiddleButtonPressed = tombol == "middle",
            IsRightButtonPressed = tombol == "right", MouseWheelDelta = roda,
        });
        var rantai = new List<UIElement>();
        for (Element? el = v; el is not null; el = el.Parent)
            if (el.Handler?.PlatformView is UIElement u) rantai.Add(u);
        foreach (var u in rantai)
        {
            u.KirimPenunjuk(jenis, e);
            if (e.Handled) break;
        }
        if (jenis == "release") foreach (var u in rantai) u.AkhiriTangkapan(e);

        double dx = titik.X - tekan.X, dy = titik.Y - tekan.Y;
        if (jenis == "move" && tombol is not null && (dx != 0 || dy != 0))
        {
            bergerak = true;
            if (tombol == "left" && pan is null && Pemilik<PanGestureRecognizer>(v, _ => true) is { } p)
            {
                (pan, nomorPan) = (p, nomorPan + 1);
                foreach (IPanGestureController g in p.Geser) g.SendPanStarted(p.Tampilan, nomorPan);
            }
            if (pan is { } q) foreach (IPanGestureController g in q.Geser) g.SendPan(q.Tampilan, dx, dy, nomorPan);
        }
        else if (jenis == "release" && pan is { } q)
        {
            pan = null;
            foreach (IPanGestureController g in q.Geser) g.SendPanCompleted(q.Tampilan, nomorPan);
        }
        else if (jenis == "release" && !bergerak && dilepas is "left" or "right"
                 && Pemilik<TapGestureRecognizer>(v, t => t.NumberOfTapsRequired == 1
                     && t.Buttons.HasFlag(dilepas == "left" ? ButtonsMask.Primary : ButtonsMask.Secondary)) is { } k)
        {
            Func<IElement?, Point?> posisi = rel => rel is null ? titik : Asal(rel) is { } r ? new Point(titik.X - r.X, titik.Y - r.Y) : null;
            foreach (var t in k.Geser) kirimKetuk.Invoke(t, [k.Tampilan, posisi]);
        }
    }

    /// <summary>Where an element's top-left lies in the window, from its platform element; null when not shown.</summary>
    private static Point? Asal(IElement e)
        => e.Handler?.PlatformView is UIElement u ? new Point(u.Asal.X, u.Asal.Y) : null;

    /// <summary>The innermost view from v up that holds recognizers of type T that match, with them.</summary>
    private static (View Tampilan, List<T> Geser)? Pemilik<T>(Element? e, Func<T, bool> cocok)
    {
        for (; e is not null; e = e.Parent)
            if (e is View v && v.GestureRecognizers.OfType<T>().Where(cocok).ToList() is { Count: > 0 } l) return (v, l);
        return null;
    }
}
