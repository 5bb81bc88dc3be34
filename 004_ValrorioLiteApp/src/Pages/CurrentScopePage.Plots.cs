/*
 * Builds the scope page's control tree in code, wires the controls to their handlers, and draws
 * the main sweep plot and the overview plot below it with ScottPlot. BuildPageLayout creates the
 * plots, header and sliders, and calls BuildOptionsPanel for the sidebar. InitializeControls then
 * attaches handlers to those controls, so it must run after the layout exists. RefreshSweepPlot
 * redraws the main plot from the recording buffers, clipped to the view by GetVisibleRange and
 * AddVisible, while RefreshCurrentPlot draws the whole recording and shades the zoomed window.
 * AddLine copies short spans as they are and sends longer ones to DecimateForPlot, so no drawn
 * series exceeds MaxPlotPoints points.
 */
using System.Globalization;
using Valrorio.Core.Ports;
using Valrorio.Lite.App.Controls;
using ScottPlot.Plottables;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// The page's layout, built in code, and the drawing of the sweep plot and its overview.
/// </summary>
public partial class CurrentScopePage : ContentPage
{
    /// <summary>
    /// The voltage envelope of an opened recording, drawn on the voltage axis behind the current
    /// trace.
    /// </summary>
    static readonly ScottPlot.Color EnvelopeColor = Theme.Plot(Theme.Current.VoltageColor, 0x90);

    /// <summary>
    /// Playback speeds offered by the time-scale selector, in multiples of real time.
    /// </summary>
    static readonly string[] PlaybackLabels = { "0.25x", "0.5x", "1x", "2x", "5x", "10x" };
    /// <summary>
    /// Matches PlaybackLabels index by index. InitializeControls starts the selector at index 2,
    /// which is 1x.
    /// </summary>
    static readonly double[] PlaybackSteps = { 0.25, 0.5, 1, 2, 5, 10 };

    /// <summary>
    /// Spans longer than this are decimated before drawing; callers copy shorter spans as they are.
    /// </summary>
    const int MaxPlotPoints = 2000;

    /// <summary>
    /// The main column is a six-row grid holding, in order, the header, the sweep plot, the
    /// overview, the sliders, the zoom label and the capture status. The sidebar goes in RootGrid
    /// column 1. Every field that InitializeControls and SetupSweepPlot use without a null check is
    /// created here or in BuildOptionsPanel.
    /// </summary>
    void BuildPageLayout()
    {
        Title = "CURRENT SCOPE";
        BackgroundColor = Theme.Current.Surface;

        MainPlot = new ScottPlot.Maui.MauiPlot { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        PlotHost = new Grid();
        PlotHost.Add(MainPlot);
        ResultBorder = new Border { Content = PlotHost, Padding = 4, StrokeThickness = 0 };
        ResultBorder.SizeChanged += OnPrimaryHostSizeChanged;
        SecondaryPlot = new ScottPlot.Maui.MauiPlot { HeightRequest = 90 };
        SummaryBorder = new Border { Content = SecondaryPlot, Padding = 4, StrokeThickness = 0, HeightRequest = 100 };
        SummaryBorder.SizeChanged += OnSecondaryHostSizeChanged;

        HeaderLabel = SmallLabel("CURRENT SCOPE", 14);
        HeaderLabel.FontAttributes = FontAttributes.Bold;
        SupplyBar = new BoxView { WidthRequest = 10, HeightRequest = 10, VerticalOptions = LayoutOptions.Center };
        SupplyLabel = SmallLabel("VBATT SUPPLY ON", LabelFontSize);
        CurrentBar = new BoxView { WidthRequest = 10, HeightRequest = 10, VerticalOptions = LayoutOptions.Center };
        ProbeLabel = SmallLabel("PROBE", LabelFontSize);
        ModeLabel = SmallLabel("", LabelFontSize);
        HeaderStack = new HorizontalStackLayout { Spacing = 8, Padding = new Thickness(6, 4) };
        // Header order from left to right is title, supply lamp and label, probe lamp and label,
        // then mode text. UpdateStatusPanels colours the two lamp and label pairs.
        foreach (View v in new View[] { HeaderLabel, SupplyBar, SupplyLabel, CurrentBar, ProbeLabel, ModeLabel })
            HeaderStack.Add(v);

        ZoomSlider = new Slider(0, 1, 0);
        TimeSlider = new Slider(0, 1, 0) { IsEnabled = false };
        StretchLabel = SmallLabel(Bahasa.Translate("REGANG ") + "1.0x", LabelFontSize);
        ZoomLabel = SmallLabel("", LabelFontSize);
        // The stretch label keeps its own width, and the zoom and time sliders share the remaining
        // width equally.
        var geser = new Grid { ColumnSpacing = 8, Padding = new Thickness(6, 0) };
        geser.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        geser.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        geser.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        geser.Add(StretchLabel, 0, 0);
        geser.Add(ZoomSlider, 1, 0);
        geser.Add(TimeSlider, 2, 0);
        CaptureLabel = SmallLabel("", LabelFontSize);
        CaptureLabel.LineBreakMode = LineBreakMode.WordWrap;

        var utama = new Grid { RowSpacing = 2 };
        // Only row 1, which holds the sweep plot, is star-sized, so it takes all the height the
        // five Auto rows leave.
        foreach (var tinggi in new[] { GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            utama.RowDefinitions.Add(new RowDefinition(tinggi));
        utama.Add(HeaderStack, 0, 0);
        utama.Add(ResultBorder, 0, 1);
        utama.Add(SummaryBorder, 0, 2);
        utama.Add(geser, 0, 3);
        utama.Add(ZoomLabel, 0, 4);
        utama.Add(CaptureLabel, 0, 5);

        // The options panel is wrapped in a ScrollView so the tall sidebar stack can scroll when
        // it is taller than the page.
        OptionsBorder = new Border { WidthRequest = SidebarWidth, Padding = 6, StrokeThickness = 0, BackgroundColor = Theme.Current.Control };
        OptionsBorder.Content = new ScrollView { Content = BuildOptionsPanel() };
        PageContent = new ContentView();
        ControlGrid = new Grid();
        ControlGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        ControlGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        ControlGrid.Add(OptionsBorder, 0, 0);
        ControlGrid.Add(PageContent, 1, 0);

        // Column 2 is kept for the result window, which docks itself there.
        LeftColumn = new ColumnDefinition(GridLength.Star);
        RightColumn = new ColumnDefinition(GridLength.Auto);
        RootGrid = new Grid();
        RootGrid.ColumnDefinitions.Add(LeftColumn);
        RootGrid.ColumnDefinitions.Add(RightColumn);
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        RootGrid.Add(utama, 0, 0);
        RootGrid.Add(ControlGrid, 1, 0);
        Content = RootGrid;
    }

    /// <summary>
    /// Creates the sidebar controls and stores most of them in page fields. The open-CSV, verdict,
    /// journal and AI-prompt buttons are locals whose Clicked handlers are wired here; the field
    /// controls are wired later in InitializeControls. The order of the array at the end is the
    /// top-to-bottom order of the sidebar.
    /// </summary>
    View BuildOptionsPanel()
    {
        RunToggleButton = CreateButton("RUN", true);
        ModeToggle = new SegmentToggle();
        TimeSelector = new DomainUpDown();
        ZoomSelector = new DomainUpDown();
        ScaleSelector = new DomainUpDown();
        PlayButton = CreateButton("PLAY", false);
        ManualScaleCheck = new KotakCentang { Teks = Bahasa.Translate("SKALA TETAP") };
        SaveButton = CreateButton("SAVE", false);
        ExportButton = CreateButton("EXPORT CSV", false);
        ClearButton = CreateButton("CLEAR", false);
        ReportButton = CreateButton("RESULT", false);
        var buka = CreateButton("OPEN CSV", false);
        buka.Clicked += OnOpenCsvClicked;
        AutoScaleCheck = new KotakCentang { Teks = Bahasa.Translate("TAMPILKAN SEMUA") };
        // Each trace row is built by BuildContent; InitializeControls hides the list at start.
        TraceList = new CollectionView { ItemTemplate = new DataTemplate(BuildContent), HeightRequest = 110 };
        SegmentModeButton = CreateButton(Bahasa.Translate("SEGMEN"), true);
        PhaseModeButton = CreateButton(Bahasa.Translate("FASE"), false);
        LegendLabel = SmallLabel("▾", LabelFontSize);
        ResultStack = new VerticalStackLayout { Spacing = 2 };
        NoteLabel = SmallLabel(Bahasa.Translate("SEGMEN"), LabelFontSize);
        SegmentsToggleLabel = SmallLabel("▸", LabelFontSize);
        // Both stacks start hidden; the segment row's tap goes to OnSegmentsToggled.
        SegmentStack = new VerticalStackLayout { Spacing = 1, IsVisible = false };
        ModeStack = new VerticalStackLayout { Spacing = 4, IsVisible = false };

        // SAMPLES to RMS pair with the labels ShowStatistics fills; NOW shows the live reading.
        NowValueLabel = SmallLabel("---", LabelFontSize);
        SamplesValueLabel = SmallLabel("---", LabelFontSize);
        DurationValueLabel = SmallLabel("---", LabelFontSize);
        PeakValueLabel = SmallLabel("---", LabelFontSize);
        AverageValueLabel = SmallLabel("---", LabelFontSize);
        MinValueLabel = SmallLabel("---", LabelFontSize);
        RmsValueLabel = SmallLabel("---", LabelFontSize);
        LegendGrid = new Grid { ColumnSpacing = 6 };
        LegendGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        LegendGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Entries 4 and 5 of StatLabels are taken in swapped order so each name lines up with the
        // value label at the same index in nilai. The two arrays must keep seven entries each, in
        // matching order.
        string[] nama = { StatLabels[0], StatLabels[1], StatLabels[2], StatLabels[3], StatLabels[5], StatLabels[4], StatLabels[6] };
        Label[] nilai = { NowValueLabel, SamplesValueLabel, DurationValueLabel, PeakValueLabel, AverageValueLabel, MinValueLabel, RmsValueLabel };
        // Each pass adds one Auto row, with the name in column 0 and its value label in column 1.
        for (int i = 0; i < nama.Length; i++)
        {
            LegendGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LegendGrid.Add(SmallLabel(nama[i], LabelFontSize), 0, i);
            LegendGrid.Add(nilai[i], 1, i);
        }

        var vonis = CreateButton(Bahasa.Translate("VONIS"), false);
        vonis.Clicked += OnOpenVerdictClicked;
        var jurnal = CreateButton(Bahasa.Translate("JURNAL"), false);
        jurnal.Clicked += OnOpenJournalClicked;
        var ai = CreateButton("AI PROMPT", false);
        ai.Clicked += OnCopyAiPromptClicked;

        var ringkasan = new HorizontalStackLayout { Spacing = 4 };
        ringkasan.Add(LegendLabel);
        ringkasan.Add(SmallLabel(Bahasa.Translate("FASE BOOT"), LabelFontSize));
        // The recognizer sits on the whole row, so a tap on either the arrow or the caption calls
        // OnSummaryToggled.
        var tapRingkasan = new TapGestureRecognizer();
        tapRingkasan.Tapped += OnSummaryToggled;
        ringkasan.GestureRecognizers.Add(tapRingkasan);
        var segmen = new HorizontalStackLayout { Spacing = 4 };
        segmen.Add(SegmentsToggleLabel);
        segmen.Add(NoteLabel);
        var tapSegmen = new TapGestureRecognizer();
        tapSegmen.Tapped += OnSegmentsToggled;
        segmen.GestureRecognizers.Add(tapSegmen);

        LeftStack = new VerticalStackLayout { Spacing = 6 };
        foreach (View v in new View[]
        {
            RunToggleButton, ModeToggle, TimeSelector, ZoomSelector, ManualScaleCheck, LegendGrid,
            Row(SaveButton, ExportButton), Row(buka, ClearButton), Row(PlayButton, ScaleSelector),
            AutoScaleCheck, TraceList, Row(ReportButton, ai), Row(vonis, jurnal), ModeStack,
            Row(SegmentModeButton, PhaseModeButton), ringkasan, ResultStack, segmen, SegmentStack,
        })
            LeftStack.Add(v);
        return LeftStack;
    }

    /// <summary>
    /// Labels do not wrap by default; CaptureLabel switches itself to WordWrap after creation.
    /// </summary>
    static Label SmallLabel(string teks, double ukuran) => new Label
    {
        Text = teks,
        FontSize = ukuran,
        TextColor = Theme.Current.TextPrimary,
        VerticalOptions = LayoutOptions.Center,
        LineBreakMode = LineBreakMode.NoWrap,
    };

    /// <summary>
    /// Two equal star columns, so the two views each get half the sidebar width.
    /// </summary>
    static View Row(View kiri, View kanan)
    {
        var g = new Grid { ColumnSpacing = 4 };
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.Add(kiri, 0, 0);
        g.Add(kanan, 1, 0);
        return g;
    }

    /// <summary>
    /// Attaches every control handler and sets each selector's domain and start index. Controls are
    /// dereferenced without null checks, so this must follow BuildPageLayout.
    /// </summary>
    void InitializeControls()
    {
        RunToggleButton.Clicked += OnRunClickedAsync;
        ModeToggle.SetOptions("MODE", "RUN", "TRIGGER", false);
        ModeToggle.Changed += (s, e) =>
        {
            // IsArmed follows the toggle, and the redraw adds or drops the dashed threshold line
            // that RefreshSweepPlot draws only while armed.
            IsArmed = ModeToggle.IsSecond;
            RefreshSweepPlot();
        };
        // The window starts at 10 s and the trigger at 2 mA, the values the fields start with.
        TimeSelector.SetDomain(Bahasa.Translate("JENDELA"), TimeLabels, TimeSteps, Array.IndexOf(TimeSteps, WindowLength));
        TimeSelector.ValueChanged += (s, e) =>
        {
            WindowLength = TimeSelector.Value;
            RefreshSweepPlot();
            // A window change redraws the overview as well as the sweep. A trigger change below
            // redraws only the sweep.
            RefreshCurrentPlot();
        };
        ZoomSelector.SetDomain("TRIGGER", CurrentLabels, CurrentSteps, Array.IndexOf(CurrentSteps, TriggerThresholdMa));
        ZoomSelector.ValueChanged += (s, e) =>
        {
            TriggerThresholdMa = ZoomSelector.Value;
            RefreshSweepPlot();
        };
        // Start index 2 selects 1x real time.
        ScaleSelector.SetDomain(Bahasa.Translate("SKALA WAKTU"), PlaybackLabels, PlaybackSteps, 2);
        ScaleSelector.ValueChanged += OnTimeScaleChanged;
        ManualScaleCheck.Changed += OnScaleChecked;
        AutoScaleCheck.Changed += OnShowOverlayToggled;
        TraceList.IsVisible = false;
        ZoomSlider.ValueChanged += OnStretchSliderChanged;
        TimeSlider.ValueChanged += OnScrollSliderChanged;
        PlayButton.Clicked += OnPlayClicked;
        SaveButton.Clicked += OnSaveClicked;
        ExportButton.Clicked += OnExportCsvClicked;
        ClearButton.Clicked += OnClearClicked;
        ReportButton.Clicked += OnOpenResultClicked;
        SegmentModeButton.Clicked += OnVerdictModeOff;
        PhaseModeButton.Clicked += OnVerdictModeOn;
        UpdateVerdictButtons();
    }

    /// <summary>
    /// Resets the main plot, adds the right-hand voltage axis and sets the starting limits: time 0
    /// to WindowSeconds, current 0 to FullScaleMilliAmps, and voltage 0 to FullScaleVolts.
    /// VoltageAxis exists only after this call, which is why ApplyPlotTheme and RefreshSweepPlot
    /// check it for null.
    /// </summary>
    void SetupSweepPlot()
    {
        var plot = MainPlot.Plot;
        plot.Clear();
        plot.XLabel(Bahasa.Translate("Waktu (s)"));
        plot.YLabel(Bahasa.Translate("Arus (mA)"));
        VoltageAxis = plot.Axes.AddRightAxis();
        VoltageAxis.Label.Text = Bahasa.Translate("Tegangan (V)");
        plot.HideLegend();
        plot.Axes.SetLimits(0, WindowSeconds, 0, FullScaleMilliAmps);
        plot.Axes.SetLimitsY(0, FullScaleVolts, VoltageAxis);
        SecondaryPlot.Plot.HideLegend();
        SecondaryPlot.Plot.Axes.SetLimits(0, WindowSeconds, 0, FullScaleMilliAmps);
    }

    /// <summary>
    /// Gives both plots the same background, grid and axis colours.
    /// </summary>
    void ApplyPlotTheme()
    {
        foreach (var p in new[] { MainPlot, SecondaryPlot })
        {
            p.Plot.FigureBackground.Color = PlotBackgroundColor;
            p.Plot.DataBackground.Color = PlotBackgroundColor;
            p.Plot.Grid.MajorLineColor = Theme.PlotGridMajor;
            p.Plot.Grid.MinorLineColor = Theme.PlotGridMinor;
            p.Plot.Axes.Color(Theme.PlotAxis);
        }
        // The voltage axis is recoloured after the general Axes.Color call, which would otherwise
        // leave it in the common axis colour.
        if (VoltageAxis != null) MainPlot.Plot.Axes.Color(VoltageAxis, warnaTegangan);
    }

    void SetStatusMessage(string pesan)
    {
        // A null message clears the label. The null check covers calls made before the layout
        // exists.
        if (CaptureLabel != null) CaptureLabel.Text = pesan ?? string.Empty;
    }

    /// <summary>
    /// When on, both the lamp and the text take the given colour. When off, the lamp uses
    /// ControlQuiet and the text uses TextGhost.
    /// </summary>
    static void ApplyIndicator(BoxView lampu, Label label, bool nyala, Color warna)
    {
        if (lampu != null) lampu.Color = nyala ? warna : Theme.Current.ControlQuiet;
        if (label != null) label.TextColor = nyala ? warna : Theme.Current.TextGhost;
    }

    void UpdateStatusPanels()
    {
        // The relay switch is made after the layout, so it joins the header on the first update.
        if (RelaySwitch != null && RelaySwitch.Parent == null && HeaderStack != null) HeaderStack.Add(RelaySwitch);
        // The supply lamp needs a connected probe and a live supply. The probe lamp needs only a
        // connection and turns Danger on overload, Accent otherwise.
        bool tersambung = Probe != null && Probe.IsConnected;
        ApplyIndicator(SupplyBar, SupplyLabel, tersambung && IsSupplyLive, Theme.Current.Danger);
        ApplyIndicator(CurrentBar, ProbeLabel, tersambung, IsOverload ? Theme.Current.Danger : Theme.Current.Accent);
        // A disconnected probe takes precedence over overload in the label text.
        if (ProbeLabel != null) ProbeLabel.Text = !tersambung ? Bahasa.Translate("PROBE TERPUTUS") : IsOverload ? Bahasa.Translate("ARUS LEBIH") : "PROBE";
        if (ModeLabel != null) ModeLabel.Text = StatusText();
        // NaN shows the same "---" placeholder the value labels start with.
        if (NowValueLabel != null) NowValueLabel.Text = double.IsNaN(LastCurrentMa) ? "---" : FormatCurrent(LastCurrentMa);
    }

    /// <summary>
    /// Reads the probe's status flags once per tick: the rail bit lights the supply indicator and
    /// the overcurrent bit the probe indicator.
    /// </summary>
    void SampleProbeStatus()
    {
        if (Probe == null) return;
        ProbeStatusFlags f = Probe.LastStatus;
        // The supply counts as live when either the rail bit is set or the relay switch reports
        // Hidup.
        IsSupplyLive = (f & ProbeStatusFlags.RailOn) != 0 || (RelaySwitch != null && RelaySwitch.Hidup);
        IsOverload = (f & ProbeStatusFlags.OverCurrent) != 0;
        // Millivolts to volts; for example, 3800 becomes 3.8.
        LastSupplyValue = Probe.SupplyMilliVoltsSeen / 1000d;
    }

    /// <summary>
    /// Clears and rebuilds every plottable on each call. Layers are added in this order:
    /// pre-trigger history, voltage, current, threshold, overlays, cursor. Limits are set after the
    /// lines so the view stays at ViewLeft..ViewRight and 0..SkalaTampil whatever was added.
    /// UpdateStatistics runs on every redraw.
    /// </summary>
    void RefreshSweepPlot()
    {
        if (MainPlot == null) return;
        var plot = MainPlot.Plot;
        plot.Clear();
        double kiri = ViewLeft, kanan = ViewRight;
        // While armed, the pre-trigger history scrolls in with its newest sample at the right edge.
        if (CurrentPhase == CaptureLevel.Minimal)
        {
            CopyRing(FastTimes, FastValues, TriggerRingNext, TriggerRingCount, out double[] xs, out double[] ys);
            // Fewer than two samples cannot make a line, so the history is skipped.
            if (xs.Length >= 2)
            {
                // Every time is moved by the same amount so that the newest sample lands on the
                // right edge. For example, with the view's right edge at 10 and a newest time of
                // 57.3, the shift is -47.3, and a sample at 56.8 plots at 9.5.
                double geser = kanan - xs[xs.Length - 1];
                for (int i = 0; i < xs.Length; i++) xs[i] += geser;
                AddLine(xs, ys, 0, xs.Length, CurrentPlotColor, 1.5f, null);
            }
        }
        // Voltage uses RecordedCountB on the right axis, and current uses RecordedCountA on the
        // default axis; the two buffers keep separate counts.
        AddVisible(SupplyTimes, SupplyValues, RecordedCountB, warnaTegangan, VoltageAxis);
        AddVisible(CurrentTimes, CurrentValues, RecordedCountA, CurrentPlotColor, null);
        if (IsArmed)
        {
            var ambang = plot.Add.HorizontalLine(TriggerMilliAmps);
            ambang.Color = DangerPlotColor;
            ambang.LineWidth = 1f;
            ambang.LinePattern = ScottPlot.LinePattern.Dashed;
        }
        RenderOverlays();
        DrawCursorLine();
        plot.Axes.SetLimitsX(kiri, kanan);
        plot.Axes.SetLimitsY(0, SkalaTampil);
        // Resets the voltage axis to full scale on each redraw.
        if (VoltageAxis != null) plot.Axes.SetLimitsY(0, FullScaleVolts, VoltageAxis);
        UpdateScrollLabel();
        UpdateStatistics();
        MainPlot.Refresh();
    }

    /// <summary>
    /// The overview under the sweep: the whole live recording, or the newest opened one, with the
    /// zoomed window shaded.
    /// </summary>
    void RefreshCurrentPlot()
    {
        if (SecondaryPlot == null) return;
        var plot = SecondaryPlot.Plot;
        plot.Clear();
        // A live recording with at least two samples takes precedence. Otherwise the selected
        // capture is drawn in its own tint. The plot is passed explicitly so AddLine draws on the
        // overview rather than the main plot.
        if (RecordedCountA >= 2) AddLine(CurrentTimes, CurrentValues, 0, RecordedCountA, CurrentPlotColor, 1f, null, plot);
        else
        {
            CaptureTrace jejak = GetSelectedCapture();
            if (jejak != null && jejak.XValues != null && jejak.XValues.Length >= 2)
                AddLine(jejak.XValues, jejak.YValues, 0, jejak.XValues.Length, jejak.Tint, 1f, null, plot);
        }
        // The overview's time span is fixed to the base window ending at BaseViewRight, whatever
        // the zoom.
        double kanan = BaseViewRight, kiri = kanan - BaseWindowSeconds;
        // The window is shaded only when the view is narrower than the base window. The 1e-9
        // margin keeps rounding from shading an unzoomed view. For example, with a base of 10 s
        // and a view of 2..4, the width 2 is shaded.
        if (ViewRight - ViewLeft < BaseWindowSeconds - 1e-9)
        {
            var jendela = plot.Add.HorizontalSpan(ViewLeft, ViewRight);
            jendela.FillStyle.Color = AccentFadeColor;
            jendela.LineStyle.Color = AccentFaintColor;
        }
        plot.Axes.SetLimits(kiri, kanan, 0, SkalaTampil);
        SecondaryPlot.Refresh();
    }

    /// <summary>
    /// Draws the samples inside the view plus one neighbour on each side.
    /// </summary>
    void AddVisible(double[] xs, double[] ys, int count, ScottPlot.Color warna, ScottPlot.IYAxis sumbu)
    {
        GetVisibleRange(xs, count, out int awal, out int panj);
        // One sample past each edge is included, so the line runs to the plot edges.
        if (awal > 0) { awal--; panj++; }
        if (awal + panj < count) panj++;
        AddLine(xs, ys, awal, panj, warna, 1.5f, sumbu);
    }

    /// <summary>
    /// Draws nothing for fewer than two points. Spans up to MaxPlotPoints are copied into new
    /// arrays, so the scatter does not hold the recording buffer itself. A null plot means the main
    /// plot, and a non-null axis moves the line to that Y axis. MarkerSize 0 leaves only the line.
    /// </summary>
    void AddLine(double[] xs, double[] ys, int awal, int panj, ScottPlot.Color warna, float tebal, ScottPlot.IYAxis sumbu, ScottPlot.Plot plot = null)
    {
        if (panj < 2) return;
        double[] px, py;
        if (panj <= MaxPlotPoints)
        {
            px = new double[panj];
            py = new double[panj];
            Array.Copy(xs, awal, px, 0, panj);
            Array.Copy(ys, awal, py, 0, panj);
        }
        else DecimateForPlot(xs, ys, awal, panj, out px, out py);
        Scatter garis = (plot ?? MainPlot.Plot).Add.Scatter(px, py);
        garis.Color = warna;
        garis.LineWidth = tebal;
        garis.MarkerSize = 0;
        if (sumbu != null) garis.Axes.YAxis = sumbu;
    }

    /// <summary>
    /// The samples whose time lies inside the view, both edges included. The times must rise, as
    /// they do in every recording buffer.
    /// </summary>
    void GetVisibleRange(double[] xs, int count, out int off, out int len)
    {
        // The start is the first time at or above the left edge. The loop then steps past times
        // equal to the right edge so that edge is included. For example, with xs 0, 1, 2, 2, 3 and
        // a view of 1..2, the result is start 1 and length 3.
        double kiri = ViewLeft, kanan = ViewRight;
        int awal = FirstIndexAtOrAbove(xs, count, kiri);
        int akhir = FirstIndexAtOrAbove(xs, count, kanan);
        while (akhir < count && xs[akhir] <= kanan) akhir++;
        off = awal;
        len = akhir - awal;
    }

    /// <summary>
    /// Binary search over the first count entries of a rising array: the first index whose value is
    /// at or above the given one, or count when there is none.
    /// </summary>
    static int FirstIndexAtOrAbove(double[] xs, int count, double nilai)
    {
        // Empty input (count 0) returns 0. For example, with xs 0, 1, 2, 3 and a value of 1.5, the
        // result is 2.
        int lo = 0, hi = count;
        while (lo < hi)
        {
            // Writing mid as lo + (hi - lo) / 2 keeps the sum from overflowing int.
            int mid = lo + (hi - lo) / 2;
            if (xs[mid] < nilai) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// Min/max decimation to at most MaxPlotPoints points: each bucket gives its lowest and highest
    /// sample in time order, so narrow spikes stay visible at any zoom.
    /// </summary>
    static void DecimateForPlot(double[] xs, double[] ys, int awal, int panj, out double[] dx, out double[] dy)
    {
        // 1000 buckets with at most two points each give at most MaxPlotPoints points.
        int bucketCount = MaxPlotPoints / 2;
        var hx = new List<double>(MaxPlotPoints);
        var hy = new List<double>(MaxPlotPoints);
        for (int b = 0; b < bucketCount; b++)
        {
            // Bucket edges are computed in long so that panj * b cannot overflow, and together the
            // buckets cover exactly awal..awal+panj. For example, with panj 5000, bucket 3 spans
            // awal+15 to awal+20.
            int a = awal + (int)((long)panj * b / bucketCount);
            int z = awal + (int)((long)panj * (b + 1) / bucketCount);
            // Skips an empty bucket. Spans longer than MaxPlotPoints, as AddLine passes, give
            // every bucket at least two samples.
            if (z <= a) continue;
            int iMin = a, iMax = a;
            for (int i = a + 1; i < z; i++)
            {
                if (ys[i] < ys[iMin]) iMin = i;
                if (ys[i] > ys[iMax]) iMax = i;
            }
            // The earlier index is emitted first so the times keep rising. A flat bucket, where
            // the minimum and maximum fall on the same index, gives one point.
            int pertama = Math.Min(iMin, iMax), kedua = Math.Max(iMin, iMax);
            hx.Add(xs[pertama]);
            hy.Add(ys[pertama]);
            if (kedua != pertama)
            {
                hx.Add(xs[kedua]);
                hy.Add(ys[kedua]);
            }
        }
        dx = hx.ToArray();
        dy = hy.ToArray();
    }

    /// <summary>
    /// The sample rate the board applied, from its acknowledged read period.
    /// </summary>
    string FormatSampleRate()
    {
        // With no probe the period is 0, which reports unknown.
        int periode = Probe == null ? 0 : Probe.AppliedReadPeriodMicroseconds;
        if (periode <= 0) return Bahasa.Translate("tidak diketahui");
        // The invariant culture keeps a dot as the decimal point. For example, a period of 250 µs
        // gives "4000 S/s (250 µs)".
        return (1e6 / periode).ToString("0.#", CultureInfo.InvariantCulture) + " S/s ("
            + periode.ToString(CultureInfo.InvariantCulture) + " µs)";
    }
}
