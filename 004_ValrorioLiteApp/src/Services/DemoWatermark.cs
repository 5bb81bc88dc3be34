/*
 * Stamps a faint, bold, centered demo notice onto a ScottPlot plot, but only while DemoMode.Active
 * is true. The text color comes from the current theme's WarnAccent at reduced alpha, and the
 * label's background, border and shadow are fully transparent, so only the text shows.
 */
using Valrorio.App.Services;
using ScottPlot;
using ScottPlot.Plottables;

namespace Valrorio.Lite.App.Services;

//Watermark "DEMO - not a measurement" untuk plot
public static class DemoWatermark
{
    public const string Text = "DEMO\nSIMULATION — NOT A MEASUREMENT";

    const float FontSize = 20f;
    const byte Alpha = 70;//~27% dari 255

    /// <summary>
    /// All four components are 0, so alpha is 0 and anything drawn with this color is invisible.
    /// </summary>
    static readonly ScottPlot.Color SeeThrough = new ScottPlot.Color(0, 0, 0, 0);

    /// <summary>
    /// Each call adds one more annotation, so calling it twice on the same plot draws the notice
    /// twice.
    /// </summary>
    public static void Apply(Plot target)
    {
        if (target == null || !DemoMode.Active)
        {
            return;//tetap dipanggil di case nondemo tanpa efek samping.
        }
        Annotation ann = target.Add.Annotation(Text, Alignment.MiddleCenter);
        ann.LabelFontSize = FontSize;
        ann.LabelBold = true;
        ann.LabelFontColor = Theme.Plot(Theme.Current.WarnAccent, Alpha);
        ann.LabelBackgroundColor = SeeThrough;
        ann.LabelBorderColor = SeeThrough;
        ann.LabelBorderWidth = 0;
        ann.LabelShadowColor = SeeThrough;
    }
}
