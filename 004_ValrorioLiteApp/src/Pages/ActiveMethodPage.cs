/*
 * Builds the settings for the Active Methode meter page and passes them to the MemoryMeterPage
 * base class. BuildSpec fills a MeterSpec with the tip tool, the notice text, the trigger
 * thresholds and the procedure options. It then calls ReditakStatus, which builds a header strip
 * showing the rail voltage, the current and a SaklarRel control. ReditakStatus also writes that
 * strip's hooks and its refresh delegate back into the same spec. The refresh delegate captures
 * the strip's labels and the SaklarRel, so each call updates that one strip from the ProbeService
 * it is given.
 */
using System;
using Valrorio.App.Services;
using Valrorio.Core.Model;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using PmicDiagram;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// The Active Methode tool: the tip reads the voltage held by a live circuit while the
/// test source is left off, with a supply panel showing the probe's rail and current
/// and a relay switch.
/// </summary>
public sealed class ActiveMethodPage : MemoryMeterPage
{
    /// <summary>
    /// The spec is built in a static method because it is needed as an argument to the base
    /// constructor, before any instance exists.
    /// </summary>
    public ActiveMethodPage(ProbeService probe, Valrorio.Lite.App.Services.ProbeReferenceCatalog catalog)
        : base(probe, catalog, BuildSpec(probe))
    {
    }

    private static MeterSpec BuildSpec(ProbeService probe)
    {
        var spec = new MeterSpec();
        spec.TipTool = ToolKind.VoltMeter;
        spec.ToolTitle = "Active Methode";
        spec.NoticeTitle = Bahasa.Translate("ANGKA INI VBUS DI TIP, DENGAN SUMBER UJI PADAM");
        spec.NoticeBody =
            Bahasa.Translate("Angka besar di atas dibaca dari register VBUS INA226 selagi sumber uji di GPIO0 dibiarkan berimpedansi tinggi — itulah seluruh beda tab ini dengan Diode Mode, yang mendorong sekitar 0,8 mA ke tip yang sama. Di sini tip adalah voltmeter: ia membaca apa pun yang sedang dipegang rangkaian hidup, dan tidak ada yang disuntikkan ke dalamnya. ALAT INI TIDAK MEMBANDINGKAN. Tidak ada sel berwarna dan tidak ada toleransi: M1..M24 mencatat apa yang terukur, tidak lebih. Apakah bacaan itu benar atau salah untuk titik uji itu, keputusan Anda, bukan alatnya. Bacaan tersimpan hilang saat aplikasi ditutup.");
        spec.ReadingColor = Theme.Current.ActiveReading;

        // With TriggerWhenAbove set, the selected threshold below is read as a level to rise
        // above, as the threshold caption also says.
        spec.TriggerWhenAbove = true;

        // No open-circuit answer on this tool.
        spec.ShowOpenCircuit = false;

        spec.ChartMaxVolts = 5;

        spec.ThresholdLocked = 0.10;
        spec.ThresholdCaption = Bahasa.Translate("PICU KALAU DI ATAS");
        // ThresholdLabels and ThresholdValues are parallel arrays. They must keep the same length
        // and order, or a label will show next to the wrong value.
        spec.ThresholdLabels = new[] { "0.05 V", "0.1 V", "0.2 V", "0.5 V", "1 V", "2 V", "3 V", "5 V" };
        spec.ThresholdValues = new double[] { 0.05, 0.1, 0.2, 0.5, 1, 2, 3, 5 };
        // Index 2 selects the same position in both arrays: the label "0.2 V" and the value 0.2.
        spec.ThresholdIndex = 2; // 0.2 V

        spec.UseReference = false;
        spec.ReferenceMethodFolder = "ACTIVE";
        spec.UseProcedure = true;
        // This is the last field set before returning, because ReditakStatus writes more members
        // (the appearing, disappearing, bind and refresh hooks) into this same spec.
        spec.ExtraHeaderPanel = ReditakStatus(spec, probe);
        return spec;
    }

    private static View ReditakStatus(MeterSpec spec, ProbeService probe)
    {
        var modeLabel = new Label
        {
            Text = Bahasa.Translate("Catu Daya"),
            FontSize = 10,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.WarnAccent,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        var voltLabel = new Label
        {
            Text = "—",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.DummyGood,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 84,
            HeightRequest = 26,
        };

        // The current drawn, under the rail voltage. Updated on each refresh.
        var currentLabel = new Label
        {
            Text = "—",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.DiodeReading,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 84,
            HeightRequest = 26,
        };
        // Zero spacing stacks the rail voltage directly above the current.
        var readings = new VerticalStackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.Center };
        readings.Add(voltLabel);
        readings.Add(currentLabel);

        var footer = new Label
        {
            Text = Bahasa.Translate("rel di probe (GPIO1) · arus dari INA226"),
            FontSize = 9,
            TextColor = Theme.Current.TextDim,
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false,
        };

        // The same SaklarRel instance is placed in the layout, given the header hooks, and called
        // from the refresh closure.
        var rel = new Valrorio.Lite.App.Controls.SaklarRel(probe, null);
        rel.Margin = new Thickness(0, 4, 0, 0);
        rel.HorizontalOptions = LayoutOptions.Center;
        spec.ExtraHeaderAppearing = rel.Bangun;
        spec.ExtraHeaderDisappearing = rel.Padam;

        // Whatever status setter the page passes in is stored as rel.Lapor.
        spec.ExtraHeaderBindStatus = delegate(System.Action<string> set) { rel.Lapor = set; };

        // Caption over the two readings, then the relay switch.
        var top = new VerticalStackLayout { Spacing = 2 };
        top.Add(modeLabel);
        top.Add(readings);
        top.Add(rel);
        top.Add(footer);

        var strip = new Border
        {
            BackgroundColor = Theme.Current.WarnBgDeep,
            Stroke = new SolidColorBrush(Theme.Current.WarnStroke),
            StrokeThickness = 1,
            Padding = new Thickness(10, 5),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = ShimmerEffect.Wrap(top, 4),
        };
        // The probe is passed in on each call and may be null. A null or disconnected probe takes
        // the early branch below.
        spec.ExtraHeaderRefresh = delegate(ProbeService p)
        {
            // When disconnected, both readings fall back to a dash in the dim color, and the
            // footer text is replaced. rel.Detak is still called before returning, so it runs on
            // both paths.
            if (p == null || !p.IsConnected)
            {
                voltLabel.Text = "—";
                currentLabel.Text = "—";
                voltLabel.TextColor = Theme.Current.TextDim;
                currentLabel.TextColor = Theme.Current.TextDim;
                footer.Text = Bahasa.Translate("tidak tersambung");
                rel.Detak();
                return;
            }

            rel.Detak();
            // The rail is in millivolts. LastCurrentMilliAmps is in milliamps, even though the
            // local variable is named amps.
            int rail = p.SupplyMilliVoltsSeen;
            double amps = p.LastCurrentMilliAmps;

            // No rail reading yet.
            if (rail <= 0)
            {
                voltLabel.Text = "—";
                voltLabel.TextColor = Theme.Current.TextDim;
            }
            else
            {
                // Millivolts are converted to volts with three decimals. For example, a rail of
                // 3300 displays as "3.300V".
                voltLabel.Text = (rail / 1000.0).ToString("0.000") + "V";
                voltLabel.TextColor = Theme.Current.DummyGood;
            }

            // NaN, not 0, is "not read". A guessed 0 A would assert that a connected
            // board draws nothing.
            if (double.IsNaN(amps))
            {
                currentLabel.Text = "—";
                currentLabel.TextColor = Theme.Current.TextDim;
            }
            else
            {
                // Milliamps are converted to amps. For example, 250.0 displays as "0.250A".
                currentLabel.Text = (amps / 1000.0).ToString("0.000") + "A";
                currentLabel.TextColor = Theme.Current.DiodeReading;
            }

            // The footer text is set again on every connected refresh, because the disconnected
            // branch overwrites it.
            footer.Text = Bahasa.Translate("rel di probe (GPIO1) · arus dari INA226");
        };
        return strip;
    }
}
