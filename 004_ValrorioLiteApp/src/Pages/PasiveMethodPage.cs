/*
 * Builds a memory-meter page for the passive method by handing the shared MemoryMeterPage base a
 * MeterSpec assembled in BuildSpec. BuildSpec fills in the diode-mode tool settings and then calls
 * BuildTipPanel, which returns the header view and also stores a refresh delegate on that same
 * spec. The base then uses the spec for the header panel and its refresh. On each refresh the
 * delegate reads the probe's tip millivolts, turns them into ohms through ProbeScale, and writes
 * either the value or a reason for showing none into two captured labels.
 */
using Valrorio.App.Services;
using Valrorio.Core.Model;
using Valrorio.Hal;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// &lt;b&gt;Pasive Methode&lt;/b&gt; — tegangan tip dari sumber uji THEVENIN
/// (3k3 lewat 1N4148), dibaca dari register VBUS INA226, beserta ohm yang
/// diturunkan darinya.
/// </summary>
public sealed class PasiveMethodPage : MemoryMeterPage
{
    /// <summary>
    /// All page behaviour comes from the spec, so this constructor adds nothing beyond passing
    /// BuildSpec's result to the base.
    /// </summary>
    public PasiveMethodPage(ProbeService probe, ProbeReferenceCatalog catalog)
        : base(probe, catalog, BuildSpec())
    {
    }

    /// <summary>
    /// Builds a new spec on every call, so each page gets its own header labels and refresh
    /// closure.
    /// </summary>
    private static MeterSpec BuildSpec()
    {
        MeterSpec s = new MeterSpec();
        s.TipTool = ToolKind.DiodeMode;
        s.ToolTitle = "Pasive Methode";
        s.NoticeTitle = Bahasa.Translate("SUMBER THEVENIN — JATUH TEGANGAN MAJUNYA PADA ARUS YANG BERUBAH");
        s.NoticeBody = Bahasa.Translate(
            "Angka di atas adalah TEGANGAN TIP, dibaca dari register VBUS INA226 selagi sumber uji di GPIO0 mendorong sekitar 0,8 mA lewat 3k3 ke tip. Ini pengukuran nyata atas komponen nyata — tetapi sumbernya THEVENIN, bukan sumber arus konstan: arusnya turun saat tegangan yang diukur naik, jadi jatuh tegangan maju yang tampil adalah jatuh PADA ARUS ITU, bukan pada arus yang ditetapkan. " +
            "ALAT INI TIDAK MEMBANDINGKAN. Tidak ada sel yang diwarnai dan tidak ada toleransi: yang didapat adalah angkanya dan ohm yang diturunkan darinya. Apakah jatuh tegangan itu wajar untuk komponen di bawah probe, itu keputusan Anda, bukan alatnya. Isi memori hilang saat aplikasi ditutup. " +
            "Satu hal yang BERUBAH dan perlu diketahui: 0 V sekarang DICATAT sebagai short, tidak lagi dilewati. Dulu nol dibuang karena bisa berarti dua hal yang tidak terbedakan — \"terukur nol volt\" dan \"sampel ini tidak membawa tegangan sama sekali\" — dan sejak bendera ada-bacaan dikirim terpisah, keduanya terbedakan. Short adalah temuan yang paling sering diburu metode ini; ia tidak boleh jadi satu-satunya cacat yang tetap tak terlihat.");
        s.ReadingColor = Theme.Current.DiodeReading;
        // With TriggerWhenAbove false and ShowOpenCircuit true, this spec, unlike one that
        // triggers above the threshold, leaves open-circuit readings to be shown.
        s.TriggerWhenAbove = false;
        s.ShowOpenCircuit = true;
        s.ChartMaxVolts = 2.0;
        s.ThresholdLocked = 2.5;
        s.ThresholdCaption = Bahasa.Translate("OL KALAU DI ATAS");
        // ThresholdLabels and ThresholdValues are parallel arrays of eight entries each, so any
        // added threshold needs a matching label at the same position.
        s.ThresholdLabels = new string[] { "0.5 V", "1 V", "2 V", "3 V", "5 V", "6 V", "10 V", "20 V" };
        s.ThresholdValues = new double[] { 0.5, 1, 2, 3, 5, 6, 10, 20 };
        // Index 3 selects "3 V" and 3.0 as the starting threshold.
        s.ThresholdIndex = 3;
        // 2e-3 means the short alert applies at readings up to 2 mV.
        s.ShortAlertVolts = 2e-3;
        // Reference comparison is turned off here, even though a reference folder name is still
        // supplied.
        s.UseReference = false;
        s.ReferenceMethodFolder = "PASIVE";
        // This call must run on this spec because BuildTipPanel also assigns s.ExtraHeaderRefresh
        // as a side effect.
        s.ExtraHeaderPanel = BuildTipPanel(s);
        return s;
    }

    // ---- panel ohm — TEGANGAN TIP yang dibaca, ohm yang dihitung ----

    /// <summary>
    /// Tampilan live ohm, diturunkan dari tip mV lewat
    /// &lt;see cref="Valrorio.Hal.ProbeScale.TipOhmsFromMilliVolts"/&gt;.
    /// Dua keadaan &quot;belum layak diangkakan&quot; dibedakan kalimatnya.
    /// </summary>
    private static View BuildTipPanel(MeterSpec s)
    {
        Label tipCap = new Label
        {
            Text = "TIP",
            FontSize = 10,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.WarnAccent,
            HorizontalTextAlignment = TextAlignment.Center
        };
        // The refresh delegate captures this label and changes its text and colour later, so a
        // replaced instance would no longer update.
        Label tipRead = new Label
        {
            Text = "—",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.DummyGood,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 84,
            HeightRequest = 26
        };
        Label tipUnit = new Label
        {
            Text = "OHM",
            FontSize = 9,
            TextColor = Theme.Current.TextDim,
            HorizontalTextAlignment = TextAlignment.Center,
            WidthRequest = 84
        };
        VerticalStackLayout number = new VerticalStackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.Center };
        number.Children.Add(tipRead);
        number.Children.Add(tipUnit);
        // This label starts hidden, and the refresh delegate changes only its text.
        Label tipInfo = new Label
        {
            Text = Bahasa.Translate("tip lewat VBUS INA226"),
            FontSize = 9,
            TextColor = Theme.Current.TextDim,
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false
        };
        VerticalStackLayout stack = new VerticalStackLayout { Spacing = 2 };
        stack.Children.Add(tipCap);
        stack.Children.Add(number);
        stack.Children.Add(tipInfo);
        Border border = new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.WarnStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.WarnBgDeep,
            Padding = new Thickness(10, 5),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = stack
        };
        // This closure holds tipRead and tipInfo, so each panel is updated only by the delegate
        // stored on its own spec.
        s.ExtraHeaderRefresh = delegate (ProbeService probe)
        {
            if (probe == null || !probe.IsConnected || !probe.HasTipReading)
            {
                tipRead.Text = "—";
                tipRead.TextColor = Theme.Current.TextDim;
                // Checks run in order: a missing or disconnected probe first, then a board with no
                // tip channel, and otherwise an idle tip line.
                tipInfo.Text = probe == null || !probe.IsConnected
                    ? Bahasa.Translate("tidak tersambung")
                    : !probe.HasTipVoltage
                        ? Bahasa.Translate("papan ini tidak punya kanal tip")
                        : Bahasa.Translate("jalur tip menganggur — tidak ada bacaan untuk menurunkan ohm");
                return;
            }

            // Hanya dinilai pada sumber yang DITERAPKAN.
            double tip = probe.TipMilliVolts;
            // A tip reading only stands for the Thevenin source once the probe reports diode mode
            // as applied, so any other applied tool shows a dash.
            if (probe.AppliedTool != ToolKind.DiodeMode)
            {
                tipRead.Text = "—";
                tipRead.TextColor = Theme.Current.TextDim;
                tipInfo.Text = Bahasa.Translate("sumber uji belum diterapkan — ohm tidak bisa diturunkan");
                return;
            }

            // ProbeScale signals an out-of-range reading with NaN, not with a number.
            double ohms = ProbeScale.TipOhmsFromMilliVolts(tip);
            if (double.IsNaN(ohms))
            {
                // A reading from 0 up to the floor shows "<10Ω" in danger colour, and anything
                // else that yields NaN, including negative tips, shows "OL".
                bool tooLow = tip >= 0 && tip < ProbeScale.TipMilliVoltsAtFloor();
                tipRead.Text = tooLow ? "<10Ω" : "OL";
                tipRead.TextColor = tooLow ? Theme.Current.Danger : Theme.Current.TextDim;
                tipInfo.Text = tooLow
                    ? Bahasa.Translate("di bawah 10 Ω — satu LSB VBUS lebih dari satu ohm di sini")
                    : Bahasa.Translate("di atas 30 kΩ — pembagi jenuh, nilai ohm tidak bermakna");
                return;
            }

            // For example, 4700 Ω shows as "4.70kΩ" and 470.4 Ω shows as "470Ω".
            tipRead.Text = ohms >= 1000 ? (ohms / 1000).ToString("0.00") + "kΩ" : ohms.ToString("0") + "Ω";
            tipRead.TextColor = Theme.Current.DummyGood;
            // The current is in milliamps and is shown times 1000 as µA, so 0.8 mA appears as
            // "800".
            double tipCurrent = ProbeScale.TipMilliAmpsFromTip(tip);
            double tipSourceMv = ProbeScale.TipEffectiveSourceMilliVolts(tipCurrent);
            tipInfo.Text = string.Format(Bahasa.Translate("3k3 · 1N4148 · sumber {0} V pada {1} µA"),
                (tipSourceMv / 1000.0).ToString("0.000"),
                (tipCurrent * 1000.0).ToString("0"));
        };
        // Only the border goes back to the caller, and the refresh logic reaches the base through
        // the spec.
        return border;
    }
}
