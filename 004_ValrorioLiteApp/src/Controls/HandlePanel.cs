/*
 * Builds a narrow, tappable edge handle: a Border that holds a KnowledgeTab, sits on the left or
 * right edge and runs a callback when tapped. The tab goes back through the out parameter so the
 * caller can update it later.
 */
using Valrorio.Lite.App.Multilayer;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
namespace Valrorio.Lite.App.Controls;

/// Panel melipat 30 dp per arah.
public static class HandlePanel
{
    public const double Lebar = 30, Tinggi = 126;
    /// <summary>
    /// Width is always Lebar. Height defaults to Tinggi but can be overridden per handle.
    /// </summary>
    public static Border Buat(string teks, bool tampil, bool kiri, Action ketuk, out KnowledgeTab tab, string ikon = "list", double tinggi = Tinggi)
    {
        tab = new KnowledgeTab { Teks = teks, Ikon = ikon, On = tampil,
            HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        var bdr = new Border
        {
            WidthRequest = Lebar, HeightRequest = tinggi, Padding = 2,
            HorizontalOptions = kiri ? LayoutOptions.Start : LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Theme.Current.Surface,
            Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke), StrokeThickness = 1,
            StrokeShape = new RoundRectangle
            {   // sudut dalam sahaja, supaya tab menyambung paksi
                CornerRadius = kiri ? new CornerRadius(0, 8, 0, 8) : new CornerRadius(8, 0, 8, 0)
            },
            Content = tab
        };
        // The gesture sits on the whole Border, so taps on the padding count too. It only calls
        // ketuk and never changes tab.On, so the caller must update the tab's state itself.
        var g = new TapGestureRecognizer();
        g.Tapped += (_, _) => ketuk();
        bdr.GestureRecognizers.Add(g);
        return bdr;
    }
}
