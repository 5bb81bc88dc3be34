/*
 * Shows the probe's measured supply voltage and rail current on two panel meters and a rolling
 * two-axis time plot, without sending any supply control. A 100 ms dispatcher timer started in
 * OnAppearing drives OnTick, which asks the probe for conditions, drains its samples, reduces them
 * to one voltage and one current point, and appends each point to its own pair of fixed arrays.
 * TrimWindow then drops points older than the selected window, Replot redraws both series against
 * the shared stopwatch, and a status line reports the highest-priority condition. The switch panel
 * object is woken, ticked and stopped alongside the page's own timer.
 */
namespace Valrorio.Lite.App.Pages;

using System.Diagnostics;
using System.Text;

using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Controls.Shapes;

using ScottPlot.Maui;

using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Hal.Protocol;
using Valrorio.Lite.App.Controls;

/// <summary>
/// SUMBER DAYA: TEGANGAN DAN ARUS PASOKAN DIAMATI, TANPA MENGENDALIKAN APA PUN.
/// </summary>
public sealed class PowerSupplyPage : ContentPage
{
    /// <summary>
    /// One point per series is added per tick at most, so 8000 slots hold about 800 s at 100 ms;
    /// the longest window is 60 s, so trimming normally keeps counts far below this and Compact is
    /// a fallback.
    /// </summary>
    const int    BufferCapacity    = 8000;
    /// <summary>
    /// Conditions are requested on every tick where _ticks % ConditionsEvery is zero; with 1 that
    /// is every tick.
    /// </summary>
    const int    ConditionsEvery   = 1;
    const double SwitchColumnWidth = 212d;
    const bool   ShowDiagnostics   = false;
    const double CurrentAxisMax    = 2000d;
    const double VoltageMax        = 5d;
    /// <summary>
    /// Bit mask tested against the probe snapshot's latched flags to detect the rail-cut state in
    /// OnTick.
    /// </summary>
    const int    RailCutFlag       = 512;

    static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds (100);
    static readonly ScottPlot.Color CurrentPlotColor = Theme.Plot (Theme.Current.CurrentColor);
    static readonly ScottPlot.Color VoltagePlotColor = Theme.Plot (Theme.Current.VoltageColor);
    static readonly Microsoft.Maui.Graphics.Color CurrentAccent = Theme.Current.CurrentColor;
    static readonly Microsoft.Maui.Graphics.Color VoltageAccent = Theme.Current.VoltageColor;

    readonly ProbeService _probe;
    /// <summary>
    /// Built in CreateSwitch during BuildLayout, so it exists before OnAppearing calls into it.
    /// </summary>
    SaklarRel _saklar;
    int _currentCount;
    int _voltageCount;
    ScottPlot.IYAxis _voltageAxis;
    IDispatcherTimer _timer;
    int _ticks;

    /// <summary>
    /// Width of the plotted time window in seconds; it starts at 20 and the speed picker replaces
    /// it.
    /// </summary>
    double _windowSeconds = 20d;
    double WindowSeconds => _windowSeconds;

    readonly PanelMeterView _voltageMeter = new PanelMeterView ();
    readonly PanelMeterView _currentMeter = new PanelMeterView ();
    readonly MauiPlot _plot = new MauiPlot ();
    readonly Border _plotFrame = new Border ();
    readonly DomainUpDown _speedPicker = new DomainUpDown ();
    readonly Label _rawLabel = new Label ();
    readonly Label _statusLabel = new Label ();

    /// <summary>
    /// Parallel arrays: index i in a times array pairs with index i in its values array, times
    /// ascend because they come from one running stopwatch, and only the first count entries are
    /// valid.
    /// </summary>
    readonly double[] _currentTimes  = new double[BufferCapacity];
    readonly double[] _currentValues = new double[BufferCapacity];
    readonly double[] _voltageTimes  = new double[BufferCapacity];
    readonly double[] _voltageValues = new double[BufferCapacity];

    /// <summary>
    /// NaN means no current reading; a NaN voltage is kept until a tick gives a new value or the
    /// rail state makes the old one invalid.
    /// </summary>
    double _lastVoltage = double.NaN;
    double _lastCurrent = double.NaN;
    /// <summary>
    /// Started once and never reset, so timestamps keep rising across page visits and old points
    /// fall out of the window on the next trim.
    /// </summary>
    readonly Stopwatch _clock = new Stopwatch ();

    public PowerSupplyPage
        (
            ProbeService probe
        )
    {
        ArgumentNullException.ThrowIfNull (probe);

        _probe = probe;

        Title = "Power Supply";
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness (8);
        // The layout is built before InitPlot because building creates the switch and wires the
        // plot frame that InitPlot then configures.
        Content = BuildLayout ();

        InitPlot ();
        UpdateMeters ();
        SetStatus (Bahasa.Translate ("Menunggu probe tersambung."));
    }

    // ----------------------------------------------------------------
    //  SUSUNAN
    // ----------------------------------------------------------------
    View BuildLayout ()
    {
        var root = new Grid { RowSpacing = 6 };
        root.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto }); // 0 peringatan
        root.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto }); // 1 meter
        root.RowDefinitions.Add (new RowDefinition { Height = GridLength.Star }); // 2 grafik
        root.RowDefinitions.Add (new RowDefinition { Height = GridLength.Auto }); // 3 keterangan

        root.Add (BuildWarning (),   0, 0);
        root.Add (BuildMeters (),    0, 1);
        root.Add (BuildPlot (),      0, 2);
        root.Add (BuildStatus (),    0, 3);
        return root;
    }

    View BuildWarning ()
    {
        var warningLabel = new Label
        {
            Text = Bahasa.Translate ("TIDAK ADA CATU DAYA TERSAMBUNG — SELURUH HALAMAN INI ALAT UJI"),
            FontSize = 12, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1, TextColor = Theme.Current.WarnAccent,
        };
        var awas = new Label
        {
            Text = Bahasa.Translate ("Probe Valrorio MENGUKUR arus di rel catu; ia tidak menyuplai daya, tidak membatasinya, "
                + "dan tidak bisa memutusnya. Kedua meter dan grafiknya menampilkan tegangan dan arus yang diukur "
                + "probe — sumber yang sama dengan Current Wave — bukan keluaran catu yang dikendalikan dari sini. "
                + "Dua kotak centang di bawah TIDAK MENGIRIM PERINTAH APA PUN ke perangkat mana pun."),
            FontSize = 10, TextColor = Theme.Current.WarnBody,
        };

        var kolom = new VerticalStackLayout { Spacing = 3 };
        kolom.Add (warningLabel);
        kolom.Add (awas);

        return new Border
        {
            Stroke          = new SolidColorBrush (Theme.Current.WarnStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.WarnBg,
            Padding         = new Thickness (10, 6),
            StrokeShape     = new RoundRectangle { CornerRadius = 6 },
            IsVisible       = false,
            Content         = kolom,
        };
    }

    View BuildMeters ()
    {
        _voltageMeter.Caption     = string.Empty;
        _voltageMeter.Unit        = "V";
        _voltageMeter.Decimals    = 3;
        _voltageMeter.Minimum     = 0d;
        _voltageMeter.Maximum     = VoltageMax;
        _voltageMeter.Accent      = VoltageAccent;
        _voltageMeter.ShowTickLabels = true;
        _voltageMeter.TickDivisions  = 5;
        _voltageMeter.Glossy         = false;
        _voltageMeter.HeightRequest  = 132;
        _voltageMeter.HorizontalOptions = LayoutOptions.Fill;

        _currentMeter.Caption     = string.Empty;
        _currentMeter.Unit        = "A";
        _currentMeter.UnitScale   = 1000d;        // A → mA.
        _currentMeter.Decimals    = 3;
        _currentMeter.Minimum     = 0d;
        _currentMeter.Maximum     = 1000d;
        _currentMeter.Accent      = CurrentAccent;
        _currentMeter.ShowTickLabels = true;
        _currentMeter.TickDivisions  = 5;
        _currentMeter.Glossy         = false;
        _currentMeter.HeightRequest  = 132;
        _currentMeter.HorizontalOptions = LayoutOptions.Fill;

        // Two equal star columns split the meter area evenly between voltage and current.
        var duaMeter = new Grid { ColumnSpacing = 6 };
        duaMeter.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
        duaMeter.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
        duaMeter.Add (Frame (_voltageMeter), 0, 0);
        duaMeter.Add (Frame (_currentMeter), 1, 0);

        // The right column has a fixed width so the switch panel keeps its size while the meters
        // take the rest.
        var susunan = new Grid { ColumnSpacing = 8 };
        susunan.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
        susunan.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (SwitchColumnWidth) });
        susunan.Add (duaMeter,            0, 0);
        susunan.Add (BuildSwitchPanel (), 1, 0);
        return susunan;
    }

    /// <summary>
    /// Wraps a meter in the shared surface border and passes it through CreateShimmer for the
    /// framed look.
    /// </summary>
    static View Frame (View v)
    {
        return new Border
        {
            Stroke          = new SolidColorBrush (Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.Surface,
            Padding         = new Thickness (5, 4),
            StrokeShape     = new RoundRectangle { CornerRadius = 6 },
            Content         = global::PmicDiagram.ShimmerEffect.CreateShimmer (v, 4d, 2d),
        };
    }

    View BuildSwitchPanel ()
    {
        var isi = new VerticalStackLayout { Spacing = 2 };
        isi.Add (new Label
        {
            Text = Bahasa.Translate ("SAKLAR — TIDAK TERSAMBUNG"),
            FontSize = 10, CharacterSpacing = 1, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.WarnAccent,
            IsVisible = false,
        });
        isi.Add (BuildRawReadout ());
        // Must run before the next line adds _saklar, since the field is assigned here.
        CreateSwitch ();
        isi.Add (_saklar);

        isi.Add (new BoxView { HeightRequest = 1, Color = Theme.Current.SurfaceStroke, Margin = new Thickness (0, 6, 0, 2) });

        isi.Add (BuildSpeedPicker ());

        return new Border
        {
            Stroke          = new SolidColorBrush (Theme.Current.WarnStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.WarnBgDeep,
            Padding         = new Thickness (8, 6),
            StrokeShape     = new RoundRectangle { CornerRadius = 6 },
            Content         = isi,
        };
    }

    View BuildSpeedPicker ()
    {
        // Display labels and their window lengths in seconds are paired by position; entry 6
        // counting from zero is 20, the same as the initial _windowSeconds.
        _speedPicker.SetDomain ("SPEED",
            new [] { "200 mS", "500 mS", "1 s", "2 s", "5 s", "10 s", "20 s", "30 s", "60 s" },
            new [] { 0.2, 0.5, 1d, 2d, 5d, 10d, 20d, 30d, 60d },
            6);
        _speedPicker.SetCompact ();

        _speedPicker.ValueChanged += OnSpeedChanged;
        _speedPicker.Margin = new Thickness (0, 4, 0, 0);
        return _speedPicker;
    }

    /// <summary>
    /// Applies the new window at once by redrawing, instead of waiting for the next timer tick.
    /// </summary>
    void OnSpeedChanged (object s, EventArgs e)
    {
        _windowSeconds = _speedPicker.Value;
        Replot ();
        SetStatus (string.Format (Bahasa.Translate ("Jendela grafik {0} detik."), _windowSeconds.ToString ("0")));
    }

    View BuildRawReadout ()
    {
        var isi = new VerticalStackLayout { Spacing = 2 };
        isi.Add (new Label { Text = Bahasa.Translate ("GPIO1 · CW_VOLT → V   ·   INA226 → A"),
            FontSize = 10, CharacterSpacing = 1, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextFaint, IsVisible = ShowDiagnostics
        });

        _rawLabel.FontSize  = 11;
        _rawLabel.TextColor = Theme.Current.TextFaint;
        _rawLabel.Text      = Bahasa.Translate ("menunggu CONDITIONS…");
        _rawLabel.IsVisible = ShowDiagnostics;
        isi.Add (_rawLabel);
        return isi;
    }

    void UpdateRawReadout ()
    {
        // Reads the probe's most recent conditions; null means none has arrived yet.
        ConditionsMessage c = _probe?.LastConditions;
        if (c == null)
        {
            _rawLabel.Text      = Bahasa.Translate ("menunggu CONDITIONS…");
            _rawLabel.TextColor = Theme.Current.TextFaint;
            return;
        }
        // Firmware that does not report the supply monitor leaves no raw counts to show.
        if (!c.PsuMonitorPresent)
        {
            _rawLabel.Text      = Bahasa.Translate ("firmware ini tidak melaporkan monitor catu.");
            _rawLabel.TextColor = Theme.Current.TextFaint;
            return;
        }

        var sb = new StringBuilder ();
        sb.Append ("raw ADC — GPIO3 ").Append (c.PsuVoltageRawCounts);
        sb.Append ("   GPIO4 ").Append (c.PsuCurrentRawCounts);
        sb.Append ("   (0..4095, full ≈ 3.1 V)");

        // Marks which channels hit full scale; for example both saturated builds "V and I"
        // followed by the warning text.
        bool saturated = c.PsuVoltageSaturated || c.PsuCurrentSaturated;
        if (saturated)
        {
            sb.Append ("   ⚠ ");
            if (c.PsuVoltageSaturated)
                sb.Append ("V");
            if (c.PsuVoltageSaturated && c.PsuCurrentSaturated)
                sb.Append (" and ");
            if (c.PsuCurrentSaturated)
                sb.Append ("I");
            sb.Append (Bahasa.Translate (" MENTOK SKALA PENUH — di atas ~3,1 V angkanya tidak sah"));
        }

        _rawLabel.Text      = sb.ToString ();
        // Warning colour only while a channel is saturated, otherwise the faint text colour.
        _rawLabel.TextColor = saturated ? Theme.Current.WarnAccent : Theme.Current.TextFaint;
    }

    View BuildPlot ()
    {
        _plotFrame.Stroke          = new SolidColorBrush (Theme.Current.SurfaceStroke);
        _plotFrame.StrokeThickness = 1;
        _plotFrame.BackgroundColor = Theme.Current.PlotBg;
        _plotFrame.Padding         = new Thickness (3);
        _plotFrame.StrokeShape     = new RoundRectangle { CornerRadius = 5 };
        _plotFrame.Content         = _plot;
        _plotFrame.SizeChanged += OnPlotFrameSizeChanged;
        return _plotFrame;
    }

    View BuildStatus ()
    {
        _statusLabel.FontSize   = 9;
        _statusLabel.TextColor  = Theme.Current.TextFaint;
        _statusLabel.IsVisible  = true;
        return _statusLabel;
    }

    // ----------------------------------------------------------------
    //  SAKLAR RELE
    // ----------------------------------------------------------------
    void CreateSwitch ()
    {
        // The switch gets the page's SetStatus so its messages reach the same status line.
        _saklar = new SaklarRel (_probe, SetStatus);
    }

    protected override void OnAppearing ()
    {
        base.OnAppearing ();
        ApplyDisplayScale ();
        // The stopwatch is started only on the first appearance and keeps running while the page
        // is hidden.
        if (!_clock.IsRunning)
            _clock.Start ();

        _saklar?.Bangun ();

        // Timer is created and its Tick handler attached once, so repeat appearances do not add
        // duplicate handlers.
        if (_timer == null)
        {
            _timer = Dispatcher.CreateTimer ();
            _timer.Interval = TickInterval;
            _timer.Tick += OnTick;
        }
        if (!_timer.IsRunning)
            _timer.Start ();
    }

    protected override void OnDisappearing ()
    {
        base.OnDisappearing ();
        // The switch is stopped before the timer so no further ticks reach it.
        _saklar?.Padam ();
        _timer?.Stop ();
    }

    // ----------------------------------------------------------------
    //  PENGAMBILAN DATA
    // ----------------------------------------------------------------
    void OnTick (object sender, EventArgs e)
    {
        _ticks++;

        // While disconnected the meters are cleared to NaN but the buffered points stay, and no
        // conditions are requested.
        if (!_probe.IsConnected)
        {
            _lastVoltage = double.NaN;
            _lastCurrent = double.NaN;
            UpdateMeters ();
            UpdateRawReadout ();
            _saklar?.Detak ();
            SetStatus (Bahasa.Translate ("Tidak tersambung."));
            return;
        }

        if (_ticks % ConditionsEvery == 0)
            _probe.RequestConditions ();

        UpdateRawReadout ();
        _saklar?.Detak ();

        // Samples gathered since the last drain are reduced below to one current point and one
        // voltage point for this tick.
        var samples = _probe.Drain (4000);
        ConditionsMessage conditions = _probe.LastConditions;

        double currentSum = 0d;
        int currentSamples = 0;
        int supplyMilliVolts = -1;
        // Current is averaged over every sample that carries it; voltage keeps only the last
        // sample that carries it, and -1 marks that none did.
        for (int i = 0; i < samples.Count; i++)
        {
            if (samples[i].HasCurrent)
            {
                currentSum += samples[i].CurrentMilliAmpsExact;
                currentSamples++;
            }
            if (samples[i].HasSupplyVoltage)
                supplyMilliVolts = samples[i].SupplyMilliVolts;
        }

        double now = _clock.Elapsed.TotalSeconds;

        // Example: samples with 120, 130 and 140 mA give a point of 130 stamped with the current
        // stopwatch time.
        if (currentSamples > 0)
        {
            _lastCurrent = currentSum / currentSamples;
            // A full buffer is halved first so the append below stays within bounds.
            if (_currentCount == BufferCapacity)
                Compact (_currentTimes, _currentValues, ref _currentCount);
            _currentTimes[_currentCount]  = now;
            _currentValues[_currentCount] = _lastCurrent;
            _currentCount++;
        }
        else
        {
            _lastCurrent = double.NaN;
        }

        // Converts millivolts to volts, for example 3300 to 3.3; with no voltage sample this tick
        // the previous value is kept unless conditions are missing, the rail channel is absent or
        // it is saturated.
        if (supplyMilliVolts >= 0)
        {
            _lastVoltage = supplyMilliVolts / 1000d;
            if (_voltageCount == BufferCapacity)
                Compact (_voltageTimes, _voltageValues, ref _voltageCount);
            _voltageTimes[_voltageCount]  = now;
            _voltageValues[_voltageCount] = _lastVoltage;
            _voltageCount++;
        }
        else if (conditions == null || !conditions.CurrentWaveRailPresent || conditions.CurrentWaveRailSaturated)
        {
            _lastVoltage = double.NaN;
        }

        // Trim runs before redraw so the plot and the status count reflect only points inside the
        // window.
        TrimWindow ();
        UpdateMeters ();
        Replot ();

        // Status checks run in priority order and only the first match is shown: no conditions, no
        // rail channel, rail cut, saturation, then the normal summary.
        if (conditions == null)
        {
            SetStatus (Bahasa.Translate ("Menunggu CONDITIONS dari probe."));
            return;
        }
        if (!conditions.CurrentWaveRailPresent)
        {
            SetStatus (Bahasa.Translate ("Firmware ini tidak melaporkan kanal rel Current Wave (GPIO1). Arus tetap diukur; tegangan rel tidak."));
            return;
        }
        if (((int) _probe.Snapshot ().LatchedFlags & RailCutFlag) != 0)
        {
            SetStatus (Bahasa.Translate ("REL DIPUTUS — denyut berhenti, jadi probe memutus rel dan menguncinya OFF."));
            return;
        }
        if (conditions.CurrentWaveRailSaturated)
        {
            SetStatus (Bahasa.Translate ("KANAL REL MENTOK SKALA PENUH — di atas ~3,1 V di pin, jadi bacaan tegangan tidak sah. Arus tidak terpengaruh."));
            return;
        }
        SetStatus (string.Format (Bahasa.Translate ("{0} titik, jendela {1} s. Tegangan dari GPIO1, arus dari INA226 — sensor yang sama dengan yang dibaca Current Scope."),
            _currentCount, WindowSeconds.ToString ("0")));
    }

    /// <summary>
    /// Keeps the newer half; with 8000 slots it copies indexes 4000 to 7999 down to 0 to 3999 and
    /// sets count to 4000.
    /// </summary>
    static void Compact (double[] times, double[] values, ref int count)
    {
        int keep = BufferCapacity / 2;
        int from = BufferCapacity - keep;
        Array.Copy (times,  from, times,  0, keep);
        Array.Copy (values, from, values, 0, keep);
        count = keep;
    }

    /// <summary>
    /// Picks the right edge of the time window: the stopwatch time, or the newest sample time if
    /// that is later.
    /// </summary>
    double ResolveNow (double latest)
    {
        if (!_clock.IsRunning)
            return latest;

        double clockNow = _clock.Elapsed.TotalSeconds;
        // If the clock is not running the latest sample time is returned unchanged, which may be
        // negative infinity when both buffers are empty.
        if (!double.IsNegativeInfinity (latest) && latest > clockNow)
            return latest;
        return clockNow;
    }

    /// <summary>
    /// The newest timestamp across both series sets a shared cutoff so voltage and current cover
    /// the same span.
    /// </summary>
    void TrimWindow ()
    {
        double latest = double.NegativeInfinity;
        if (_currentCount > 0 && _currentTimes[_currentCount - 1] > latest)
            latest = _currentTimes[_currentCount - 1];
        if (_voltageCount > 0 && _voltageTimes[_voltageCount - 1] > latest)
            latest = _voltageTimes[_voltageCount - 1];
        if (double.IsNegativeInfinity (latest))
            return;

        // Example: now 35 s with a 20 s window gives a cutoff of 15 s, so points before 15 s are
        // dropped from both series.
        double cutoff = ResolveNow (latest) - WindowSeconds;
        TrimBefore (_currentTimes, _currentValues, ref _currentCount, cutoff);
        TrimBefore (_voltageTimes, _voltageValues, ref _voltageCount, cutoff);
    }

    /// <summary>
    /// Relies on ascending times: it counts leading entries before the cutoff and shifts the rest
    /// to the front.
    /// </summary>
    static void TrimBefore (double[] times, double[] values, ref int count, double cutoff)
    {
        if (count == 0)
            return;

        int drop = 0;
        // Example: times 1, 2, 3, 4 with cutoff 2.5 give drop 2 and keep 2, leaving 3 and 4.
        while (drop < count && times[drop] < cutoff)
            drop++;
        if (drop == 0)
            return;

        // When every point is older than the cutoff, keep is zero and the series becomes empty
        // with nothing copied.
        int keep = count - drop;
        if (keep > 0)
        {
            Array.Copy (times,  drop, times,  0, keep);
            Array.Copy (values, drop, values, 0, keep);
        }
        count = keep;
    }

    // ----------------------------------------------------------------
    //  GRAFIK
    // ----------------------------------------------------------------
    void InitPlot ()
    {
        _plot.Plot.Clear ();
        _plot.Plot.YLabel (Bahasa.Translate ("Arus (mA)"));
        _plot.Plot.Axes.Left.Label.FontSize = 9;
        _plot.Plot.FigureBackground.Color = Theme.PlotBackground;
        _plot.Plot.DataBackground.Color   = Theme.PlotBackground;
        _plot.Plot.Grid.MajorLineColor    = Theme.PlotGridMajor;
        _plot.Plot.Grid.MinorLineColor    = Theme.PlotGridMinor;
        _plot.Plot.Axes.Color (Theme.PlotAxis);

        // Voltage gets its own right-hand axis, which Replot attaches to the voltage series.
        _voltageAxis = _plot.Plot.Axes.AddRightAxis ();
        _voltageAxis.Label.Text     = Bahasa.Translate ("Tegangan (V)");
        _voltageAxis.Label.FontSize = 9;
        _plot.Plot.Axes.Color (_voltageAxis, VoltagePlotColor);

        _plot.Plot.HideLegend ();
        _plot.Plot.Axes.SetLimits (0, WindowSeconds, 0, 100);
        _plot.Refresh ();
    }

    /// <summary>
    /// Rebuilds the plot from scratch each tick from the current buffer contents.
    /// </summary>
    void Replot ()
    {
        _plot.Plot.Clear ();

        // A series needs at least two points to be drawn as a line.
        if (_currentCount >= 2)
        {
            // Copies into arrays sized to the count so the plot sees only the valid entries, not
            // the unused tail of the buffer.
            var xs = new double[_currentCount];
            var ys = new double[_currentCount];
            Array.Copy (_currentTimes,  xs, _currentCount);
            Array.Copy (_currentValues, ys, _currentCount);
            var line = _plot.Plot.Add.Scatter (xs, ys);
            line.Color      = CurrentPlotColor;
            line.LineWidth  = 2;
            line.MarkerSize = 0;
        }

        if (_voltageCount >= 2)
        {
            var xs = new double[_voltageCount];
            var ys = new double[_voltageCount];
            Array.Copy (_voltageTimes,  xs, _voltageCount);
            Array.Copy (_voltageValues, ys, _voltageCount);
            var line = _plot.Plot.Add.Scatter (xs, ys);
            line.Color       = VoltagePlotColor;
            line.LineWidth   = 2;
            line.MarkerSize  = 0;
            line.Axes.YAxis  = _voltageAxis;
        }

        double latest = double.NegativeInfinity;
        if (_currentCount > 0 && _currentTimes[_currentCount - 1] > latest)
            latest = _currentTimes[_currentCount - 1];
        if (_voltageCount > 0 && _voltageTimes[_voltageCount - 1] > latest)
            latest = _voltageTimes[_voltageCount - 1];

        // With the clock running this always gives a finite time, so the x range slides with real
        // time even when no new points arrive.
        double right = ResolveNow (latest);
        if (!double.IsNegativeInfinity (right))
            _plot.Plot.Axes.SetLimitsX (right - WindowSeconds, right);

        // Both y ranges are fixed rather than autoscaled: current from zero to CurrentAxisMax on
        // the left, voltage from zero to VoltageMax on the right.
        _plot.Plot.Axes.SetLimitsY (0, CurrentAxisMax);
        if (_voltageAxis != null)
            _plot.Plot.Axes.SetLimitsY (0, VoltageMax, _voltageAxis);

        _plot.Refresh ();
    }

    /// <summary>
    /// Matches the plot's rendering scale to the device display density so plot text and lines
    /// scale with the rest of the page.
    /// </summary>
    void ApplyDisplayScale ()
    {
        float density;
        try
        {
            density = (float) DeviceDisplay.MainDisplayInfo.Density;
        }
        catch
        {
            density = 1f;
        }
        // A failed, zero, negative or non-finite density falls back to 1.
        if (density <= 0f || float.IsNaN (density) || float.IsInfinity (density))
            density = 1f;

        _plot.IgnorePixelScaling = false;
        _plot.Plot.ScaleFactor   = density;
        _plot.DisplayScale       = density;
    }

    void OnPlotFrameSizeChanged (object sender, EventArgs e)
    {
        ApplyDisplayScale ();

        // Sizes the plot to the frame less a fixed margin; frames under 40 units either way are
        // ignored.
        double width  = _plotFrame.Width  - 10;
        double height = _plotFrame.Height - 10;
        if (double.IsNaN (width) || double.IsNaN (height) || width < 40 || height < 40)
            return;
        // Changes under half a unit are skipped so setting the size requests does not start a
        // repeating resize and refresh cycle.
        if (Math.Abs (_plot.WidthRequest - width) < 0.5 && Math.Abs (_plot.HeightRequest - height) < 0.5)
            return;

        _plot.WidthRequest  = width;
        _plot.HeightRequest = height;
        _plot.Refresh ();
    }

    /// <summary>
    /// Pushes the last reduced readings to the meters; NaN is passed through as is.
    /// </summary>
    void UpdateMeters ()
    {
        _voltageMeter.Value = _lastVoltage;
        _currentMeter.Value = _lastCurrent;
    }

    /// <summary>
    /// A null message is shown as an empty string.
    /// </summary>
    void SetStatus (string pesan)
    {
        _statusLabel.Text = pesan ?? string.Empty;
    }
}
