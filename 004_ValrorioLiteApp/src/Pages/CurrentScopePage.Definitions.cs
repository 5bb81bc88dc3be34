/*
 * Holds the fixed tables, theme colors and small types that the current-scope page builds on,
 * along with a few helpers for its lifecycle. The step arrays are paired index by index with label
 * arrays of the same length, so a selector position picks both a number and its display text.
 * ResetState clears the analysis fields and then redraws the result, verdict and sweep views.
 * BuildContent makes a row template whose binding paths (Tampil, Nama, WarnaTeks, Jalur) match
 * CaptureTrace members. Report, export and phase data travel in plain holder classes.
 */
using System.ComponentModel;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public partial class CurrentScopePage : ContentPage
{
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Works out to 1000 / (50 × 4) = 5 refreshes per second, one for every fourth poll.
    /// </summary>
    static readonly double RefreshRate = 1000d / (PollInterval.TotalMilliseconds * 4d);

    /// <summary>
    /// Static readonly colors are read from Theme.Current once, when the type is first initialized.
    /// </summary>
    static readonly ScottPlot.Color CurrentPlotColor = Theme.Plot(Theme.Current.CurrentColor);
    static readonly ScottPlot.Color warnaTegangan = Theme.Plot(Theme.Current.VoltageColor);
    static readonly ScottPlot.Color PlotBackgroundColor = Theme.PlotBackground;
    static readonly ScottPlot.Color DangerPlotColor = Theme.Plot(Theme.Current.Danger);
    static readonly ScottPlot.Color WarnPlotColor = Theme.Plot(Theme.Current.WarnAccent);
    static readonly ScottPlot.Color AccentPlotColor = Theme.Plot(Theme.Current.Accent);

    /// <summary>
    /// Seven current steps line up with the seven CurrentLabels entries, so index 3 means 10 and
    /// "10 mA".
    /// </summary>
    static readonly double[] CurrentSteps = { 1, 2, 5, 10, 20, 50, 100 };
    static readonly string[] CurrentLabels = { "1 mA", "2 mA", "5 mA", "10 mA", "20 mA", "50 mA", "100 mA" };
    /// <summary>
    /// Fourteen labels, each matching TimeSteps at the same index.
    /// </summary>
    static readonly string[] TimeLabels = { "10 ms", "20 ms", "50 ms", "100 ms", "200 ms", "500 ms", "1 s", "2 s", "5 s", "10 s", "20 s", "30 s", "45 s", "60 s" };
    /// <summary>
    /// Values are in seconds: index 0 is 0.01, shown as "10 ms".
    /// </summary>
    static readonly double[] TimeSteps = { 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1.0, 2.0, 5.0, 10.0, 20.0, 30.0, 45.0, 60.0 };
    static readonly ScottPlot.Color AccentFadeColor = Theme.Plot(Theme.Current.Accent, 40);
    static readonly ScottPlot.Color AccentFaintColor = Theme.Plot(Theme.Current.Accent, 100);
    /// <summary>
    /// Twelve labels that match DelaySteps by index.
    /// </summary>
    static readonly string[] DelayLabels = { "0 ms", "50 ms", "100 ms", "200 ms", "300 ms", "500 ms", "800 ms", "1.0 s", "1.5 s", "2.0 s", "3.0 s", "5.0 s" };
    /// <summary>
    /// Values are in milliseconds, unlike TimeSteps, so index 7 is 1000 and shows as "1.0 s".
    /// </summary>
    static readonly double[] DelaySteps = { 0, 50, 100, 200, 300, 500, 800, 1000, 1500, 2000, 3000, 5000 };
    static readonly double[] FullScaleTable = { 9.6, 24.0, 48.0, 96.0, 240.0, 480.0, 960.0, 1638.4 };
    /// <summary>
    /// Bahasa.Translate runs once, in the static initializer, so these strings keep the wording
    /// from the time the type was first used.
    /// </summary>
    static readonly string[] ChargingHints =
    {
        Bahasa.Translate("HP nyala, lalu colok charger"),
        Bahasa.Translate("HP mati, lalu colok charger"),
        Bahasa.Translate("HP sedang menyala, lalu colok charger"),
        Bahasa.Translate("HP mati, baterai terpasang, lalu colok charger"),
        Bahasa.Translate("HP mati, baterai dilepas, lalu colok charger"),
        Bahasa.Translate("HP mati, baterai terpasang, lalu tekan power"),
        Bahasa.Translate("HP mati, baterai dilepas, lalu tekan power"),
    };
    static readonly string[] ringkasanJenisGejala =
    {
        Bahasa.Translate("HP mati total"),
        Bahasa.Translate("HP stuck di logo"),
        Bahasa.Translate("HP boot loop"),
        Bahasa.Translate("HP fake charging"),
        Bahasa.Translate("HP tidak mengisi"),
    };
    /// <summary>
    /// Eight stat captions, left untranslated.
    /// </summary>
    static readonly string[] StatLabels =
    {
        "NOW", "SAMPLES", "DURATION", "PEAK", "MIN", "AVG", "RMS", "PK-PK",
    };
    static readonly string[] TraceColors =
    {
        "#FFB020", "#7BD93A", "#B36BFF", "#D9DEE6",
    };

    /// <summary>
    /// Reuses the panel-toggle click handler, with this page as sender and empty event args.
    /// </summary>
    void RaiseRefreshRequested()
    {
        OnTogglePanelClicked(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears the analysis fields before redrawing, so the views redraw from an empty state.
    /// LastSampleTime becomes NaN, which compares false with every number. Each redraw sits in its
    /// own try, so a failure in one still lets the others and the report-window close run.
    /// </summary>
    void ResetState()
    {
        LastAnalysisResult = null;
        ActiveTrace = null;
        ActiveTraceOffset = 0;
        LastSampleTime = double.NaN;
        try
        {
            ShowResult(null);
        }
        catch { }
        try
        {
            RefreshVerdictPanel();
        }
        catch { }
        try
        {
            RefreshSweepPlot();
        }
        catch { }
        if (ReportWindow == null) return;
        try
        {
            ReportWindow.Tutup();
        }
        catch { }
    }

    /// <summary>
    /// An async void method has no caller that can observe its errors, so failures from the reload
    /// are caught here and shown as a status message.
    /// </summary>
    async void StartAnalysis()
    {
        try
        {
            await ReloadRecordingAsync(null);
        }
        catch (Exception ex)
        {
            SetStatusMessage(Bahasa.Translate("ANALISA GAGAL — ") + ex.Message);
        }
    }

    /// <summary>
    /// The row has a star column for the checkbox and a fixed 24-unit column for the 22-unit remove
    /// button.
    /// </summary>
    object BuildContent()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(24, GridUnitType.Absolute))),
            ColumnSpacing = 2,
        };

        var check = new KotakCentang();
        Grid.SetColumn(check, 0);
        // The TwoWay binding writes a toggle back to the item's Tampil, which raises
        // PropertyChanged.
        check.SetBinding(KotakCentang.IsCheckedProperty, new Binding("Tampil", BindingMode.TwoWay));
        check.SetBinding(KotakCentang.TeksProperty, new Binding("Nama"));
        check.SetValue(KotakCentang.UkuranTeksProperty, 12d);
        check.SetBinding(KotakCentang.WarnaTeksProperty, new Binding("WarnaTeks"));
        // Both the text and the box take their color from WarnaTeks.
        check.SetBinding(KotakCentang.WarnaKotakProperty, new Binding("WarnaTeks"));
        grid.Children.Add(check);

        var remove = new Button
        {
            Text = "x",
            FontSize = 12,
            Padding = new Thickness(0),
            HeightRequest = 22,
            WidthRequest = 22,
            CornerRadius = 0,
        };
        Grid.SetColumn(remove, 1);
        remove.Clicked += OnRemoveRecordingClicked;
        // Carries the item's Jalur as CommandParameter; the click itself goes to
        // OnRemoveRecordingClicked.
        remove.SetBinding(Button.CommandParameterProperty, new Binding("Jalur"));
        remove.SetDynamicResource(VisualElement.BackgroundColorProperty, "ControlQuietTembus");
        remove.SetDynamicResource(Button.TextColorProperty, "TextGhost");
        grid.Children.Add(remove);

        return grid;
    }

    /// <summary>
    /// Dispose nulls the field before calling Selesai, so a second Dispose does nothing and Selesai
    /// runs at most once.
    /// </summary>
    sealed class BusyIndicatorScope : IDisposable
    {
        TiraiSibuk? indicator;

        public BusyIndicatorScope(TiraiSibuk indicator)
        {
            this.indicator = indicator;
        }

        public void Dispose()
        {
            var current = indicator;
            indicator = null;
            current?.Selesai();
        }
    }

    /// <summary>
    /// Only Tampil raises change notifications. Fields such as Label or Enabled cannot be binding
    /// sources, because MAUI binds only to properties.
    /// </summary>
    internal sealed class CaptureTrace : INotifyPropertyChanged
    {
        public string? Jalur { get; set; }
        public string? Nama { get; set; }
        public string? Label;
        public bool Enabled;
        public PhaseBand[]? Traces;
        public double Offset;
        public string? Status;
        public Microsoft.Maui.Graphics.Color? WarnaTeks { get; set; }
        public double[]? XValues;
        public double[]? YValues;
        public double[]? LowValues;
        public double[]? HighValues;
        public ScottPlot.Color Tint;
        bool visible = true;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, which keeps a TwoWay
        /// binding from echoing the same value back.
        /// </summary>
        public bool Tampil { get => visible; set { if (visible != value) { visible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tampil))); } } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    internal sealed class PhaseBand
    {
        public double Time;
        public double Level;
        public ScottPlot.Color Tint;
        public string? Caption;
    }

    sealed class ExportFile
    {
        public string? FileName;
        public string? ContentType;
        public Stream? Content;
    }

    /// <summary>
    /// The strings start empty and Verdicts starts as an empty list, so readers need no null checks
    /// for them.
    /// </summary>
    sealed class ReportData
    {
        public Vonis? Verdict;
        public string Title = "";
        public string Summary = "";
        public string Detail = "";
        public string Remark = "";
        public string Footer = "";
        public List<Vonis> Verdicts = new();
    }
}
