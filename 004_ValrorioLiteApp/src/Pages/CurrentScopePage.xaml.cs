/*
 * Runs the live current-and-supply scope page: a dispatcher timer started through MulaiTampil and
 * EnsureRunning drains batches of probe samples, converts device timestamps to host seconds and
 * routes each sample by CurrentPhase. In Minimal the current drives the auto-trigger, and both
 * channels go to PushTriggerSample and PushPowerSample; in Low both channels are recorded relative
 * to SequenceStartSeconds until the window length has elapsed; in High they are recorded with
 * absolute host times while the frozen view's right edge follows the newest sample. Computed
 * properties derive the visible time window from trace extents, zoom and pan, and the current
 * scale from FullScaleTable. RedrawPlot keeps the voltage axis aligned with the current axis, and
 * SelesaiTampil stops the timer and the relay and restores the probe's read period.
 */
using System.Collections.ObjectModel;

using System.Linq;


using Microsoft.Maui.Controls.Xaml;

using Valrorio.App.Services;

using Valrorio.Core.Ports;

using Valrorio.Hal;

using Valrorio.Lite.App.Controls;

using Valrorio.Lite.App.Analysis;

using Valrorio.Lite.App.Multilayer;

using Valrorio.Lite.App.Services;

using JendelaLaporan = Valrorio.Lite.App.Controls.JendelaLaporan;



namespace Valrorio.Lite.App.Pages;



/// <summary>

/// Live view of the probe's current and supply-voltage stream: an armed sweep,

/// a fixed-length capture or a frozen continuous recording, drawn on one plot.

/// </summary>

[XamlCompilation(XamlCompilationOptions.Skip)]

public partial class CurrentScopePage : ContentPage

{

    const int DivisionsX = 10;

    const int DivisionsY = 8;

    const double VoltsPerDivision = 6d;

    bool IsArmed;

    /// <summary>
    /// Full scale of the voltage axis is 6 V per division times 8 divisions is not used here;
    /// RedrawPlot maps onto FullScaleVolts instead.
    /// </summary>
    const double SmoothingFactor = 0.2;

    int SweepCounter;

    int HoldCounter;

    int ReadIndex;

    int WriteIndex;

    bool IsTriggerPending;

    bool HasSweepStarted;

    bool IsSweepComplete;

    const double TimeTickSeconds = 3d;

    const double MaxWaitSeconds = 60d;

    const int ReadPeriodMs = 200;

    const int SleepCheckMs = 5000;

    const int MaxRecordedSamples = 360000;

    const int BusyReadPeriodMs = 2000;

    const int SamplesPerRead = 4;

    /// <summary>
    /// Upper bound on samples taken from the probe in one refresh tick, so a single tick's work
    /// stays limited even after a backlog.
    /// </summary>
    const int DrainLimit = 4000;

    int ProgressTick;

    readonly ProbeService Probe;

    IDispatcherTimer RefreshTimer;

    SaklarRel RelaySwitch;

    /// <summary>
    /// Number of valid entries in CurrentTimes/CurrentValues; RecordedCountB plays the same role
    /// for the supply arrays.
    /// </summary>
    int RecordedCountA;

    int RecordedCountB;

    /// <summary>
    /// Device-clock anchor used by ToHostSeconds: the device microsecond count and the host time at
    /// which it was first seen.
    /// </summary>
    bool HasDeviceAnchor;

    long DeviceAnchorMicroseconds;

    double HostAnchorSeconds;

    /// <summary>
    /// Largest host time seen so far; it only grows, so out-of-order samples cannot pull the frozen
    /// view's right edge backwards.
    /// </summary>
    double LastHostSeconds;

    CaptureLevel CurrentPhase;

    bool IsSequenceActive;

    bool IsStartPending;

    DateTime StartedAt;

    DateTime LastActivityAt;

    DateTime LastSampleAt;

    double WindowStartSeconds;

    double CaptureStartSeconds;

    bool IsVoltageCaptured;

    bool IsSupplyLive;

    double WindowPeakCurrent;

    double WindowPeakVoltage;

    bool IsAutoScaleX;

    double LastTriggerLevel;

    double LastDisplayScale;

    bool IsTriggered;

    bool IsOverload;

    bool IsCalibrated;

    readonly bool IsDemoMode;

    double PeakCurrentMa;

    double PeakSupplyVolts;

    bool IsBufferFull;

    bool IsFrozen;

    /// <summary>
    /// Right edge of the view while IsFrozen; updated for every sample processed in the High phase.
    /// </summary>
    double FrozenEndSeconds;

    /// <summary>
    /// Host time at which the Low-phase sweep started; Low samples are stored as offsets from it.
    /// </summary>
    double SequenceStartSeconds;

    bool IsRangeLocked;

    ScottPlot.IYAxis VoltageAxis;

    /// <summary>
    /// Pan position of a zoomed view, from 0 (window at the earliest part of the base span) to 1
    /// (window at its right edge).
    /// </summary>
    double PanFraction;

    const double ZoomLimitPercent = 50d;

    /// <summary>
    /// Index into FullScaleTable; AdvanceFullScaleIndex only moves it upwards.
    /// </summary>
    int FullScaleIndex;

    /// <summary>
    /// Zero means automatic scaling; a positive value pins SkalaTampil to that number.
    /// </summary>
    double ManualScale;

    TiraiSibuk BusyOverlay;

    int TickCounter;

    bool IsPageVisible;

    const int LayoutColumnCount = 2;

    int SweepStepCount;

    bool IsSaving;

    const int MaxHistory = 60;

    string SelectedLabel;

    int FocusIndex;

    CaptureFingerprint LastFingerprint;

    string LastFingerprintText;

    const string GuessWarningText = "IMPORTANT: an AI answer is a GUESS, not a verdict. Verify every guess by measurement before replacing any component.";

    const int RowHeight = 20;

    const int ItemSpacing = 24;

    string LastAiAnswer;

    const int FastBufferCapacity = 1600;

    const int PanelHeightPx = 780;

    const int MarginPx = 64;

    const int PaddingPx = 116;

    string StatusMessage;

    const double TickRatePerSecond = 10d;

    IDispatcherTimer PaintTimer;

    bool IsPlaying;

    KnowledgeTab HandleView;

    const string IconGlyphPrimary = "\uE8B1";

    const string IconGlyphSecondary = "\uE8B6";

    const double SidebarWidth = 260d;

    Microsoft.Maui.Controls.Layout ContentLayout;

    Border ContentBorder;

    CaptureFingerprint CaptureSignature;

    JendelaLaporan ReportWindow;

    const double ReportWidth = 560d;

    static string CacheFolder;

    static int CaptureFileCounter;

    const string RecordingBannerText = "RECORDING ON SCREEN";

    bool IsAnalysisScheduled;

    JalankanAnalisa.Hasil LastAnalysisResult;

    const double LabelFontSize = 12d;

    bool AreSegmentsShown;

    bool IsPhaseMode;

    CaptureTrace ActiveTrace;

    double ActiveTraceOffset;

    const string VerdictReleaseKey = "vonis-lepas";

    int StatSampleCount;

    double StatDuration;

    double StatPeak;

    double StatAverage;

    double StatMin;

    double StatRms;

    const int HistoryLimit = 200;



    Grid RootGrid;

    Border ResultBorder;

    Grid PlotHost;

    ScottPlot.Maui.MauiPlot MainPlot;

    ContentView PageContent;

    Label HeaderLabel;

    Border SummaryBorder;

    ScottPlot.Maui.MauiPlot SecondaryPlot;

    Grid LegendGrid;

    Label SamplesValueLabel;

    Label DurationValueLabel;

    Label PeakValueLabel;

    Label AverageValueLabel;

    Label MinValueLabel;

    Label RmsValueLabel;

    Label NowValueLabel;

    Label StretchLabel;

    Slider ZoomSlider;

    Label ZoomLabel;

    Slider TimeSlider;

    Button PlayButton;

    DomainUpDown ScaleSelector;

    Button StopButton;

    Button ClearButton;

    Button SaveButton;

    Button ExportButton;

    Button ReportButton;

    Button CloseButton;

    KotakCentang AutoScaleCheck;

    KotakCentang ManualScaleCheck;

    CollectionView TraceList;

    Border OptionsBorder;

    ColumnDefinition LeftColumn;

    ColumnDefinition RightColumn;

    Button RunToggleButton;

    SegmentToggle ModeToggle;

    VerticalStackLayout LeftStack;

    DomainUpDown ZoomSelector;

    VerticalStackLayout MiddleStack;

    DomainUpDown TimeSelector;

    ColumnDefinition ScaleColumn;

    ColumnDefinition TimeColumn;

    Grid ControlGrid;

    Label ScaleLabel;

    Label RangeLabel;

    Label CaptureLabel;

    Label ModeLabel;

    HorizontalStackLayout HeaderStack;

    BoxView SupplyBar;

    Label SupplyLabel;

    VerticalStackLayout ScaleStack;

    DomainUpDown ModeSelector;

    ColumnDefinition ZoomColumnA;

    ColumnDefinition ZoomColumnB;

    VerticalStackLayout TimeStack;

    DomainUpDown FrameSelector;

    ColumnDefinition ModeColumnA;

    ColumnDefinition ModeColumnB;

    VerticalStackLayout ZoomStack;

    Label WindowLabel;

    BoxView CurrentBar;

    Label ProbeLabel;

    Button SegmentModeButton;

    Button PhaseModeButton;

    VerticalStackLayout ModeStack;

    Label LegendLabel;

    VerticalStackLayout ResultStack;

    Label NoteLabel;

    Label SegmentsToggleLabel;

    VerticalStackLayout SegmentStack;



    double TriggerMilliAmps => TriggerThresholdMa;

    /// <summary>
    /// Auto-trigger threshold in mA, read through TriggerMilliAmps.
    /// </summary>
    double TriggerThresholdMa = 2d;

    readonly double[] FastTimes = new double[1600], FastValues = new double[1600];

    readonly double[] TickTimes = new double[16], TickValues = new double[16];

    double LastCurrentValue = double.NaN, LastSupplyValue = double.NaN;

    readonly double[] SlowCurrentTimes = new double[4000], SlowCurrentValues = new double[4000];

    readonly double[] SlowSupplyTimes = new double[4000], SlowSupplyValues = new double[4000];

    /// <summary>
    /// Recording buffers shared by the Low and High phases, each able to hold MaxRecordedSamples
    /// points.
    /// </summary>
    readonly double[] CurrentTimes = new double[MaxRecordedSamples], CurrentValues = new double[MaxRecordedSamples];

    readonly double[] SupplyTimes = new double[MaxRecordedSamples], SupplyValues = new double[MaxRecordedSamples];

    double LastCurrentMa = double.NaN, LastSupplyV = double.NaN;

    int HighlightIndex = -1;

    double LastPeakCurrent = double.NaN, LastPeakVoltage = double.NaN;

    string SessionLabel = string.Empty;

    string ToneMode = "none";

    double LastWindowStart = double.NaN;

    readonly bool IsAutoTrigger = true;

    /// <summary>
    /// Trigger hysteresis flag: a trigger fires only while armed, and once cleared it re-arms only
    /// after the current drops below the threshold.
    /// </summary>
    bool IsTriggerArmed = true;

    /// <summary>
    /// Length of a sweep in seconds; also the minimum displayed span while recorded data exists.
    /// </summary>
    double WindowLength = 10d;

    double ZoomFactor = 1d;

    string FirstNote = string.Empty, SecondNote = string.Empty, ThirdNote = string.Empty;

    readonly ObservableCollection<CaptureTrace> Traces = new();

    int SelectedTraceIndex = -1;

    int HoveredTraceIndex = -1;

    double DisplayScale = 1d;

    readonly List<Grid> PlotHosts = new();

    readonly List<int> TraceIndices = new();

    readonly List<Grid> LegendGrids = new();

    int FirstTraceIndex = -1;

    int LastTraceIndex = -1;

    bool IsTraceVisible = true;

    double LastSampleTime = double.NaN;



    public CurrentScopePage(ProbeService probe)

    {

        // The layout must be built first, because the next line reads PageContent and
        // OptionsBorder.
        BuildPageLayout();

        PageContent.Content = (View)HandlePanel.Buat("Control", OptionsBorder != null && OptionsBorder.IsVisible, true, RaiseRefreshRequested, out HandleView, "list", 126d);

        Probe = probe;

        HasilAnalisa.Berubah += OnAnalysisReady;

        SetupSweepPlot();

        InitializeControls();

        ApplyPlotTheme();

        // The relay switch receives the probe and ShowAlertIfRejected, which it can use to report
        // a refused command.
        RelaySwitch = new SaklarRel(probe, ShowAlertIfRejected);

        BindRecordingList();

        UpdateStatusPanels();

    }



    double WindowSeconds => WindowLength;

    double SecondsPerDivision => WindowSeconds / DivisionsX;

    /// <summary>
    /// Right edge of the zoomed view. With a 10 s base span and ZoomFactor 4 the zoomed window is
    /// 2.5 s, so PanFraction 0 gives 10 − 7.5 = 2.5 (view 0 to 2.5 s) and PanFraction 1 gives 10
    /// (view 7.5 to 10 s).
    /// </summary>
    double ViewRight => BaseViewRight - (BaseWindowSeconds - ZoomWindowSeconds) * (1d - PanFraction);

    /// <summary>
    /// A frozen view is anchored to the newest recorded time rather than to the trace span.
    /// </summary>
    double BaseViewRight => IsFrozen ? FrozenEndSeconds : LebarTampil;

    double BaseWindowSeconds => LebarTampil;



    double LebarTampil

    {

        get

        {

            // Without any visible trace the span is the sweep length; with recorded data the span
            // never shrinks below it. A visible trace ending at 4.2 s with a 10 s window gives 4.2
            // s when nothing is recorded and 10 s otherwise.
            double span = RentangTinjau;

            if (span <= 0d) return WindowSeconds;

            if (RecordedCountA > 0 || RecordedCountB > 0) return Math.Max(WindowSeconds, span);

            return span;

        }

    }



    double RentangTinjau

    {

        get

        {

            double end = 0d;

            foreach (var trace in Traces)

            {

                // Only visible traces with at least one point count, and the last X value is taken
                // as the trace end, which assumes X values are in ascending order.
                if (trace.Tampil && trace.XValues != null && trace.XValues.Length >= 1)

                {

                    double last = trace.XValues[trace.XValues.Length - 1];

                    if (last > end) end = last;

                }

            }

            return end;

        }

    }



    double ZoomWindowSeconds

    {

        get

        {

            // Zoom factors below 1 are treated as 1, so the view never becomes wider than the base
            // span, and the result is clamped to at least 1 ms.
            double window = BaseWindowSeconds / (ZoomFactor < 1d ? 1d : ZoomFactor);

            return window < 0.001 ? 0.001 : window;

        }

    }



    double ViewLeft => ViewRight - ZoomWindowSeconds;

    double FullScaleMilliAmps => FullScaleTable[FullScaleIndex];



    double SkalaTampil

    {

        get

        {

            // Otherwise the scale is the smallest table entry that holds the peak of the visible
            // traces. With entries 10, 50 and 200, a peak of 37 gives 50, and a peak above 200
            // falls back to the last entry.
            if (ManualScale > 0d) return ManualScale;

            double current = FullScaleTable[FullScaleIndex];

            double peak = PuncakTinjau;

            if (peak <= 0d) return current;

            double fit = FullScaleTable[FullScaleTable.Length - 1];

            for (int i = 0; i < FullScaleTable.Length; i++)

            {

                if (peak <= FullScaleTable[i]) { fit = FullScaleTable[i]; break; }

            }

            // While samples are recorded, the scale reached by AdvanceFullScaleIndex is kept when
            // it is larger, so the axis does not shrink below the live peak.
            if (RecordedCountA <= 0 && RecordedCountB <= 0) return fit;

            return Math.Max(current, fit);

        }

    }



    double PuncakTinjau

    {

        get

        {

            double peak = 0d;

            foreach (var trace in Traces)

            {

                // Hidden traces and traces without Y data do not affect the peak; negative values
                // never raise it above 0.
                if (!trace.Tampil || trace.YValues == null) continue;

                for (int i = 0; i < trace.YValues.Length; i++)

                    if (trace.YValues[i] > peak) peak = trace.YValues[i];

            }

            return peak;

        }

    }



    void OnScaleChecked(object sender, EventArgs e)

    {

        // Checking the box freezes the currently computed automatic scale as the manual one;
        // unchecking it sets 0 and returns to automatic scaling.
        ManualScale = ManualScaleCheck != null && ManualScaleCheck.IsChecked ? SkalaTampil : 0d;

        RefreshSweepPlot();

    }



    void AdvanceFullScaleIndex()

    {

        // Steps up the table until the entry reaches the sweep peak or the last entry is reached;
        // it never steps down.
        while (FullScaleIndex < FullScaleTable.Length - 1 && PeakCurrentMa > FullScaleTable[FullScaleIndex])

            FullScaleIndex++;

    }



    double FullScaleVolts => 6;



    protected override void OnAppearing()

    {

        base.OnAppearing();

        MulaiTampil();

    }



    public static void MintaWavePulang()

    {

        // Each handover step is wrapped separately so that a failure in one step does not stop the
        // others; the method returns early when the diagram page cannot be resolved.
        IServiceProvider services = App.Services;

        if (services == null) return;

        try { PetaBootPage.SerahkanKalauMemegang(); } catch (Exception) { }

        var diagram = (BlockDiagramWebPage)services.GetService(typeof(BlockDiagramWebPage));

        if (diagram == null) return;

        try { diagram.SerahkanWaveKeScope(); } catch (Exception) { }

        try

        {

            var page = services.GetService(typeof(CurrentScopePage)) as CurrentScopePage;

            // Starts the live view on the instance registered in the service provider, which need
            // not be the page that is currently visible.
            page?.MulaiTampil();

        }

        catch (Exception) { }

    }



    public void MulaiTampil()

    {

        IsPageVisible = true;

        // The busy overlay is created only once per page and is added to the plot host.
        if (BusyOverlay == null && PlotHost != null)

        {

            BusyOverlay = new TiraiSibuk("CurrentScope.Plot");

            PlotHost.Add(BusyOverlay);

        }

        EnsureResultWindow();

        if (LastAnalysisResult == null && ResultStack != null && ResultStack.Children.Count == 0)

            ShowResult(null);

        // The probe read period is raised to 200 ms while the page is visible; SelesaiTampil
        // restores the profile's period.
        Probe?.RequestReadPeriod(ReadPeriodMs);

        EnsureRunning();

    }



    public void EnsureRunning()

    {

        ApplyDisplayScale();

        RelaySwitch?.Bangun();

        // The timer is created once and reused, so repeated calls do not add further Tick
        // handlers.
        if (RefreshTimer == null)

        {

            RefreshTimer = Dispatcher.CreateTimer();

            RefreshTimer.Interval = PollInterval;

            RefreshTimer.Tick += OnRefreshTick;

        }

        if (!RefreshTimer.IsRunning) RefreshTimer.Start();

    }



    protected override void OnDisappearing()

    {

        base.OnDisappearing();

        SelesaiTampil();

    }



    public void SelesaiTampil()

    {

        IsPageVisible = false;

        StopPlayback(null);

        // An active sequence is ended through StopRun, which is given a reason; otherwise the
        // relay is simply switched off.
        if (IsSequenceActive) StopRun(Bahasa.Translate("URUTAN DIBATALKAN — tab ditinggalkan."), "user");

        else RelaySwitch?.Padam();

        SupplyLabel.Text = "VBATT SUPPLY ON";

        ApplyIndicator(SupplyBar, SupplyLabel, false, Theme.Current.Danger);

        ApplyIndicator(CurrentBar, ProbeLabel, false, Theme.Current.Accent);

        RefreshTimer?.Stop();

        Probe?.RestoreProfileReadPeriod();

    }



    void OnRefreshTick(object sender, EventArgs e)

    {

        if (!IsPageVisible)

        {

            // Stops the timer on the first tick after the page has been hidden, in case the timer
            // was still running.
            RefreshTimer?.Stop();

            return;

        }

        if (Probe == null || !Probe.IsConnected)

        {

            // A lost connection ends the running sequence with a timeout reason, and the status
            // panels still refresh.
            if (IsSequenceActive) StopRun(Bahasa.Translate("SAMBUNGAN PUTUS — urutan berhenti, sapuan ditutup di tempatnya."), "timeout");

            UpdateStatusPanels();

            return;

        }

        TickCounter++;

        RelaySwitch?.Detak();

        if (Probe.SleepInterrupted)

        {

            Probe.ClearSleepInterrupted();

            SetStatusMessage(Bahasa.Translate("REKAMAN TERPUTUS — aplikasi sempat di latar belakang. Tekan RUN untuk merekam lagi."));

        }

        Probe.RequestReadPeriod(ReadPeriodMs);

        // Probe conditions are requested only on every fourth tick.
        if (TickCounter % 4 == 0) Probe.RequestConditions();

        IList<ProbeSample> samples = Probe.Drain(DrainLimit);

        if (samples.Count > 0) ProcessSamples(samples);

        UpdateSweepProgress();

        SampleProbeStatus();

        SweepStepCount++;

        bool everyOther = SweepStepCount % 2 == 0;

        // During recording phases both plots are redrawn only on every other tick; in other phases
        // the axes are resynchronised on every tick.
        if (CurrentPhase == CaptureLevel.Low || CurrentPhase == CaptureLevel.High)

        {

            if (everyOther)

            {

                RefreshSweepPlot();

                RefreshCurrentPlot();

            }

        }

        else RedrawPlot();

        if (everyOther) UpdateStatusPanels();

    }



    void ClearSleepFlag()

    {

        Probe?.ClearSleepInterrupted();

    }



    void RedrawPlot()

    {

        if (VoltageAxis == null) return;

        ScottPlot.AxisLimits limits = MainPlot.Plot.Axes.GetLimits();

        double viewLeft = ViewLeft;

        double viewRight = ViewRight;

        double scale = SkalaTampil;

        double left = limits.Left, right = limits.Right;

        double bottom = limits.Bottom, top = limits.Top;

        bool reset = false;

        // Limits that are empty or inverted are replaced by the current view window and 0 to
        // scale, and they are applied only in that case.
        if (right <= left) { left = viewLeft; right = viewRight; reset = true; }

        if (top <= bottom) { bottom = 0d; top = scale; reset = true; }

        // The voltage axis shows the same fraction of its 6 V full scale as the current axis shows
        // of the current scale. A scale of 50 mA with the current axis at 0–25 gives fractions
        // 0–0.5, so the voltage axis shows 0–3 V.
        double lowFraction = scale <= 0d ? 0d : bottom / scale;

        double highFraction = scale <= 0d ? 1d : top / scale;

        MainPlot.Plot.Axes.SetLimitsY(lowFraction * FullScaleVolts, highFraction * FullScaleVolts, VoltageAxis);

        if (reset)

        {

            MainPlot.Plot.Axes.SetLimitsX(left, right);

            MainPlot.Plot.Axes.SetLimitsY(bottom, top);

        }

        MainPlot.Refresh();

    }



    double ToHostSeconds(ProbeSample sample)

    {

        if (!sample.HasDeviceTime) return sample.HostSeconds;

        // Re-anchors on the first timed sample and whenever the device clock goes backwards; later
        // samples are offset from the anchor. Anchor 1,000,000 µs at host 50.0 s makes a sample at
        // 1,250,000 µs map to 50.25 s.
        if (!HasDeviceAnchor || sample.DeviceTimeMicroseconds < DeviceAnchorMicroseconds)

        {

            HasDeviceAnchor = true;

            DeviceAnchorMicroseconds = sample.DeviceTimeMicroseconds;

            HostAnchorSeconds = sample.HostSeconds;

        }

        return HostAnchorSeconds + (sample.DeviceTimeMicroseconds - DeviceAnchorMicroseconds) / 1e6;

    }



    void ProcessSamples(IList<ProbeSample> samples)

    {

        bool ended = false;

        for (int i = 0; i < samples.Count; i++)

        {

            var sample = samples[i];

            double t = ToHostSeconds(sample);

            if (t > LastHostSeconds) LastHostSeconds = t;

            if (CurrentPhase == CaptureLevel.High) FrozenEndSeconds = LastHostSeconds;

            if (sample.HasCurrent)

            {

                double ma = sample.CurrentMilliAmpsExact;

                LastCurrentMa = ma;

                // The sweep peak, and with it the full-scale index, is tracked only during the Low
                // phase.
                if (CurrentPhase == CaptureLevel.Low && ma > PeakCurrentMa)

                {

                    PeakCurrentMa = ma;

                    AdvanceFullScaleIndex();

                }

                if (CurrentPhase == CaptureLevel.Minimal && IsAutoTrigger)

                {

                    if (!IsTriggerArmed)

                    {

                        if (ma < TriggerMilliAmps) IsTriggerArmed = true;

                    }

                    else if (ma >= TriggerMilliAmps) CaptureTriggerEvent(t);

                }

                if (CurrentPhase == CaptureLevel.Minimal) PushTriggerSample(t, ma);

                // Low stores times as offsets from the sweep start; High stores absolute host
                // seconds against the frozen right edge.
                if (CurrentPhase == CaptureLevel.Low) AppendSample(CurrentTimes, CurrentValues, ref RecordedCountA, t - SequenceStartSeconds, ma);

                else if (CurrentPhase == CaptureLevel.High) AppendSample(CurrentTimes, CurrentValues, ref RecordedCountA, t, ma);

            }

            if (sample.HasSupplyVoltage)

            {

                LastSupplyV = sample.SupplyMilliVolts / 1000d;

                if (CurrentPhase == CaptureLevel.Low && LastSupplyV > PeakSupplyVolts) PeakSupplyVolts = LastSupplyV;

                if (CurrentPhase == CaptureLevel.Low) AppendSample(SupplyTimes, SupplyValues, ref RecordedCountB, t - SequenceStartSeconds, sample.SupplyMilliVolts / 1000d);

                else if (CurrentPhase == CaptureLevel.High) AppendSample(SupplyTimes, SupplyValues, ref RecordedCountB, t, sample.SupplyMilliVolts / 1000d);

                else if (CurrentPhase == CaptureLevel.Minimal) PushPowerSample(t, sample.SupplyMilliVolts / 1000d);

            }

            // The sweep ends on the first sample, of either channel, whose time reaches the window
            // length; remaining samples of the batch then fall into the Medium phase.
            if (CurrentPhase == CaptureLevel.Low && t - SequenceStartSeconds >= WindowSeconds)

            {

                EndSequence();

                ended = true;

            }

        }

        // The sweep plot is redrawn once after the batch rather than once for each ending.
        if (ended) RefreshSweepPlot();

    }



    void AppendSample(double[] times, double[] values, ref int count, double t, double value)

    {

        if (count >= MaxRecordedSamples)

        {

            // A frozen continuous recording makes room through TrimSamples; a sweep instead marks
            // the buffer as full, ends the sequence and drops the sample.
            if (IsFrozen) TrimSamples(times, values, ref count);

            else

            {

                IsBufferFull = true;

                EndSequence();

                return;

            }

        }

        // Drops the sample if trimming did not free any space.
        if (count >= MaxRecordedSamples) return;

        times[count] = t;

        values[count] = value;

        count++;

    }



    void EndSequence()

    {

        CurrentPhase = CaptureLevel.Medium;

        // The RUN label is restored only after a sweep has started and no sequence is active.
        if (HasSweepStarted && !IsSequenceActive) RunToggleButton.Text = "RUN";

        if (ToneMode == "none") Probe.PlayTone(Tones.Stored());

        MaybeScheduleAnalysis();

    }



    void FreezeView()

    {

        // Starting a frozen recording discards earlier samples and anchors the view's right edge
        // at the newest host time before the phase switches to High.
        RecordedCountA = 0;

        RecordedCountB = 0;

        IsBufferFull = false;

        IsFrozen = true;

        FrozenEndSeconds = LastHostSeconds;

        CurrentPhase = CaptureLevel.High;

    }

}
