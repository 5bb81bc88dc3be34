/*
 * Turns the page's current analysis result into tappable segment and phase rows, and maps a
 * segment, phase or time selection onto the zoom and time sliders. It also draws cursor and anchor
 * lines on the plot, builds the banded phase background, and shows the verdict prompt panels.
 * Segment selection is kept in LegendGrids and LastTraceIndex. Phase selection is kept in
 * PlotHosts, TraceIndices and FirstTraceIndex, and the time cursor in LastSampleTime. Most helpers
 * read LastAnalysisResult. Window positions are sample times from Waktu minus ActiveTraceOffset,
 * so that phase, segment and cursor ranges share one plot axis.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Valrorio.Lite.App.Analysis;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public partial class CurrentScopePage : ContentPage
{
    /// <summary>
    /// Clears and refills SegmentStack with one header line and one row per segment. LegendGrids
    /// gets exactly one entry per segment, in order, and the header and info labels are never added
    /// to it. This keeps LegendGrids[i] as the row for segment i, which RefreshSegmentHighlights
    /// and SelectSegment rely on.
    /// </summary>
    private void RebuildSegmentList(JalankanAnalisa.Hasil hasil)
    {
        // Without the stack nothing is cleared, so LegendGrids and LastTraceIndex keep their
        // previous contents.
        if (SegmentStack == null)
        {
            return;
        }
        // The old rows and selection index point at the previous result's segments, so they are
        // all dropped before the new rows are built.
        SegmentStack.Children.Clear();
        LegendGrids.Clear();
        LastTraceIndex = -1;
        // A null anywhere in the result, Sidik or Segments chain counts as zero segments.
        int jumlahSegmen = hasil == null || hasil.Sidik == null || hasil.Sidik.Segments == null
            ? 0
            : hasil.Sidik.Segments.Count;
        if (NoteLabel != null)
        {
            // Shows the translated prefix plus the count in invariant digits. For 12 segments it
            // shows the "SEGMEN · " text followed by "12".
            NoteLabel.Text = jumlahSegmen == 0 ? Bahasa.Translate("SEGMEN") : Bahasa.Translate("SEGMEN · ") + jumlahSegmen.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }
        if (jumlahSegmen == 0)
        {
            SegmentStack.Children.Add(CreateInfoLabel(Bahasa.Translate("belum ada rekaman yang dianalisa")));
            return;
        }
        // The "#" is padded to three characters so the header lines up with row numbers 0–999,
        // which are padded to three characters below.
        SegmentStack.Children.Add(CreateInfoLabel(
            "#".PadLeft(3) + "  " + WaveSegment.DescribeHeader()));
        for (int indeks = 0; indeks < jumlahSegmen; indeks++)
        {
            // A copy is taken per iteration because a lambda that captured the for variable itself
            // would see its final value (jumlahSegmen) in every handler.
            int indeksKunci = indeks;
            var segmen = hasil.Sidik.Segments[indeks];
            var label = new Label
            {
                Text = indeks.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3)
                       + "  " + segmen.Describe(),
                FontSize = 12,
                FontFamily = "Consolas",
                CharacterSpacing = 0,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = Microsoft.Maui.Graphics.Color.FromArgb(
                    JalankanAnalisa.HexSegmen(segmen.Kind)),
            };
            var row = new Grid
            {
                Padding = new Microsoft.Maui.Thickness(2, 0),
                BackgroundColor = Theme.Current.ControlQuiet,
            };
            row.Add(label, 0, 0);
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => SelectSegment(indeksKunci);
            row.GestureRecognizers.Add(tap);
            LegendGrids.Add(row);
            SegmentStack.Children.Add(row);
        }
        // Applies the highlight state to the new rows; with LastTraceIndex reset to -1, no row is
        // marked.
        RefreshSegmentHighlights();
    }

    /// <summary>
    /// Info lines use the same monospace styling as segment rows but the ghost colour, and they are
    /// not registered in LegendGrids, so they never take a highlight.
    /// </summary>
    private static Label CreateInfoLabel(string teks)
    {
        return new Label
        {
            Text = "  " + teks,
            FontSize = 12,
            FontFamily = "Consolas",
            CharacterSpacing = 0,
            LineBreakMode = LineBreakMode.NoWrap,
            TextColor = Theme.Current.TextGhost,
        };
    }

    /// <summary>
    /// Builds one phase row: a marker, a phase colour swatch, the phase number and verdict, and a
    /// second line with the status label and time range. Each call appends the row to PlotHosts and
    /// its phase to TraceIndices together, so index k of both lists describes the same row. The "▸"
    /// marker appears only when a plot window exists for the phase, but the tap toggle is attached
    /// either way.
    /// </summary>
    private Grid BuildPhaseRow(JalankanAnalisa.Hasil hasil, int phase, string verdict, string tafsir)
    {
        bool bisaDipilih = GetPhaseWindowRelative(hasil, phase) != null;
        // Only the exact string "belum" dims the verdict line to half opacity.
        bool cocok = tafsir != "belum";
        var teksBerwarna = new FormattedString();
        teksBerwarna.Spans.Add(new Span
        {
            Text = bisaDipilih ? "▸ " : "  ",
            TextColor = Theme.Current.Accent,
        });
        teksBerwarna.Spans.Add(new Span
        {
            Text = "■ ",
            TextColor = Microsoft.Maui.Graphics.Color.FromArgb(PmicDiagram.BootReport.PhaseColor(phase)),
        });
        teksBerwarna.Spans.Add(new Span
        {
            Text = Bahasa.Translate("FASE") + " " + phase.ToString(System.Globalization.CultureInfo.InvariantCulture) + " · " + verdict,
            TextColor = Theme.Current.TextPrimary,
        });
        var verdictLabel = new Label
        {
            FormattedText = teksBerwarna,
            FontSize = 12,
            FontFamily = "Consolas",
            CharacterSpacing = 0,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.NoWrap,
            Opacity = cocok ? 1 : 0.5,
        };
        // For spans of this phase covering 1200–3450 ms, this yields "  1.20–3.45 s" (with commas
        // outside English). With no usable span, the time part is empty.
        double[] rentangWaktu = GetPhaseRangeSeconds(hasil, phase);
        string potongWaktu = rentangWaktu == null
            ? ""
            : "  " + FormatSecondsLocalized(rentangWaktu[0]) + "–" + FormatSecondsLocalized(rentangWaktu[1]) + " s";
        var tafsirLabel = new Label
        {
            Text = "    " + PmicDiagram.BootReport.StatusLabel(tafsir) + potongWaktu,
            FontSize = 11,
            FontFamily = "Consolas",
            CharacterSpacing = 0,
            LineBreakMode = LineBreakMode.NoWrap,
            TextColor = PhaseStrokeColor(tafsir),
        };
        var lajur = new VerticalStackLayout
        {
            Spacing = 0,
        };
        lajur.Children.Add(verdictLabel);
        lajur.Children.Add(tafsirLabel);
        var kotak = new Grid
        {
            Padding = new Microsoft.Maui.Thickness(2, 1),
            BackgroundColor = Theme.Current.ControlQuiet,
        };
        kotak.Add(lajur, 0, 0);
        int phaseTerkunci = phase;
        var tap = new TapGestureRecognizer();
        // Per-row copy so each tap toggles its own phase.
        tap.Tapped += (s, e) => TogglePhase(phaseTerkunci);
        kotak.GestureRecognizers.Add(tap);
        PlotHosts.Add(kotak);
        TraceIndices.Add(phase);
        return kotak;
    }

    /// <summary>
    /// "lewat" and "akhir" share the proven stroke. Any other value, including null, falls through
    /// to the ghost text colour.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color PhaseStrokeColor(string tafsir)
    {
        switch (tafsir)
        {
            case "lewat":
            case "akhir":
                return Theme.Diagram.ProvenStroke;
            case "henti":
                return Theme.Diagram.SuspectStroke;
            case "masuk":
                return Theme.Current.WarnAccent;
            default:
                return Theme.Current.TextGhost;
        }
    }

    /// <summary>
    /// Always two decimals from the invariant culture. The dot is swapped for a comma unless
    /// Bahasa.Inggris is set, so 1.5 becomes "1.50" or "1,50".
    /// </summary>
    private static string FormatSecondsLocalized(double detik)
    {
        string angka = detik.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return Bahasa.Inggris ? angka : angka.Replace(".", ",");
    }

    /// <summary>
    /// Returns the union of every span of the given phase, in seconds taken straight from the span
    /// milliseconds, not on the plot axis. For spans at 500–900 ms and 1500–2100 ms it returns
    /// [0.5, 2.1], with the gap inside it. It returns null when no span matches or the union has no
    /// positive length.
    /// </summary>
    private static double[] GetPhaseRangeSeconds(JalankanAnalisa.Hasil hasil, int phase)
    {
        if (hasil == null || hasil.Fase == null || hasil.Fase.Spans == null)
        {
            return null;
        }
        // NaN marks "no match yet", so the first matching span seeds both bounds.
        double awal = double.NaN, akhir = double.NaN;
        foreach (var span in hasil.Fase.Spans)
        {
            if (span.Phase != phase)
            {
                continue;
            }
            double dari = span.StartMilliseconds / 1000.0;
            double sampai = span.EndMilliseconds / 1000.0;
            awal = double.IsNaN(awal) ? dari : Math.Min(awal, dari);
            akhir = double.IsNaN(akhir) ? sampai : Math.Max(akhir, sampai);
        }
        // The negated comparison also rejects a NaN end, as well as zero-length or reversed
        // unions.
        return double.IsNaN(awal) || !(akhir > awal) ? null : new double[] { awal, akhir };
    }

    /// <summary>
    /// Same union as GetPhaseRangeSeconds, but built from segment boundaries looked up in Waktu, so
    /// the window is in plot-axis seconds and can be passed to ZoomToRange. A span whose segment
    /// range is negative, reversed or past the segment count is skipped rather than clamped.
    /// </summary>
    private double[] GetPhaseWindowRelative(JalankanAnalisa.Hasil hasil, int phase)
    {
        if (hasil == null || hasil.Fase == null || hasil.Fase.Spans == null
            || hasil.Sidik == null || hasil.Sidik.Segments == null
            || hasil.Waktu == null || hasil.Waktu.Length == 0)
        {
            return null;
        }
        double terkecil = double.NaN, terbesar = double.NaN;
        foreach (var span in hasil.Fase.Spans)
        {
            if (span.Phase != phase || span.FirstSegment < 0
                || span.LastSegment < span.FirstSegment
                || span.LastSegment >= hasil.Sidik.Segments.Count)
            {
                continue;
            }
            // The sample times are offset by ActiveTraceOffset here, in SelectSegment and in
            // ToPlotTime alike, so phase, segment and cursor windows all land on the same plot
            // axis.
            double dari = GetTimeAtIndex(hasil, hasil.Sidik.Segments[span.FirstSegment].StartIndex)
                - ActiveTraceOffset;
            double sampai = GetTimeAtIndex(hasil, hasil.Sidik.Segments[span.LastSegment].EndIndex)
                - ActiveTraceOffset;
            terkecil = double.IsNaN(terkecil) ? dari : Math.Min(terkecil, dari);
            terbesar = double.IsNaN(terbesar) ? sampai : Math.Max(terbesar, sampai);
        }
        // Null means there is no zoomable window; BuildPhaseRow then omits the marker and
        // SetActivePhase leaves the zoom as it is.
        return double.IsNaN(terkecil) || !(terbesar > terkecil) ? null : new[] { terkecil, terbesar };
    }

    /// <summary>
    /// Clamps the sample index into [0, Length-1] before reading, so with 1000 samples index 1200
    /// reads Waktu[999] and -5 reads Waktu[0]. Waktu must be non-null and non-empty.
    /// GetPhaseWindowRelative and BuildPhaseBands check this before calling.
    /// </summary>
    private static double GetTimeAtIndex(JalankanAnalisa.Hasil hasil, int indeks)
    {
        if (indeks < 0)
        {
            indeks = 0;
        }
        if (indeks >= hasil.Waktu.Length)
        {
            indeks = hasil.Waktu.Length - 1;
        }
        return hasil.Waktu[indeks];
    }

    /// <summary>
    /// Tapping the phase that is already active passes -1 and clears the selection. Tapping any
    /// other phase switches to it.
    /// </summary>
    private void TogglePhase(int indeks)
    {
        SetActivePhase(FirstTraceIndex == indeks ? -1 : indeks);
    }

    /// <summary>
    /// Toggles the selected segment. A second tap on the same row clears the highlight and resets
    /// both sliders. Otherwise the view zooms to a window three times the segment's length, centred
    /// on it and subject to ZoomToRange's clamps. It reads LastAnalysisResult, so the index is
    /// checked again against that result's segment count.
    /// </summary>
    private void SelectSegment(int indeks)
    {
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null || hasil.Sidik == null || hasil.Sidik.Segments == null
            || indeks < 0 || indeks >= hasil.Sidik.Segments.Count)
        {
            return;
        }
        if (LastTraceIndex == indeks)
        {
            LastTraceIndex = -1;
            RefreshSegmentHighlights();
            ResetZoomSliders();
            return;
        }
        LastTraceIndex = indeks;
        RefreshSegmentHighlights();
        WaveSegment segmen = hasil.Sidik.Segments[indeks];
        ZoomToRange(
            GetTimeAtIndex(hasil, segmen.StartIndex) - ActiveTraceOffset,
            GetTimeAtIndex(hasil, segmen.EndIndex) - ActiveTraceOffset,
            3.0);
    }

    /// <summary>
    /// Marks every row whose recorded phase equals FirstTraceIndex, so duplicate rows for one phase
    /// all light up. A value of -1 marks none. The TraceIndices bound covers a row that has no
    /// matching phase entry.
    /// </summary>
    private void RefreshPhaseHighlights()
    {
        for (int indeks = 0; indeks < PlotHosts.Count; indeks++)
        {
            bool terpilih = indeks < TraceIndices.Count && FirstTraceIndex >= 0
                            && TraceIndices[indeks] == FirstTraceIndex;
            PlotHosts[indeks].BackgroundColor = terpilih ? Theme.Current.Selected : Theme.Current.ControlQuiet;
        }
    }

    /// <summary>
    /// Only the row at LastTraceIndex is marked; -1 leaves every row unselected.
    /// </summary>
    private void RefreshSegmentHighlights()
    {
        for (int indeks = 0; indeks < LegendGrids.Count; indeks++)
        {
            LegendGrids[indeks].BackgroundColor = indeks == LastTraceIndex ? Theme.Current.Selected : Theme.Current.ControlQuiet;
        }
    }

    /// <summary>
    /// Converts a plot-time range into slider positions in [0, 1]. ZoomSlider is logarithmic,
    /// ln(faktor)/ln(50), where faktor is the base window divided by the shown length, kept between
    /// 1 and 50. For TimeSlider, 0 puts the window at the left end of the base view and 1 puts it
    /// at BaseViewRight. Example with base 10 s, BaseViewRight 10, range 4–5 and extra factor 3:
    /// target 3 s, faktor 3.33, zoom 0.308, start 3.0, time 1 − 4/7 = 0.429.
    /// </summary>
    private void ZoomToRange(double awalDetik, double akhirDetik, double faktorTambahan)
    {
        if (ZoomSlider == null || TimeSlider == null)
        {
            return;
        }
        double dasarPanjang = BaseWindowSeconds;
        if (dasarPanjang <= 0)
        {
            return;
        }
        double panjangDipilih = akhirDetik - awalDetik;
        // A zero or reversed range falls back to the tightest zoom, one fiftieth of the base
        // window.
        if (panjangDipilih <= 0)
        {
            panjangDipilih = dasarPanjang / 50.0;
        }
        double panjangTarget = panjangDipilih * faktorTambahan;
        if (panjangTarget > dasarPanjang)
        {
            panjangTarget = dasarPanjang;
        }
        if (panjangTarget < dasarPanjang / 50.0)
        {
            panjangTarget = dasarPanjang / 50.0;
        }
        // The length is then recomputed from the clamped factor, so both sliders describe exactly
        // the same window.
        double faktor = dasarPanjang / panjangTarget;
        if (faktor < 1.0)
        {
            faktor = 1.0;
        }
        if (faktor > 50.0)
        {
            faktor = 50.0;
        }
        panjangTarget = dasarPanjang / faktor;
        // The window is centred on the range midpoint, then pushed back inside [BaseViewRight −
        // base, BaseViewRight].
        double awalMinimum = BaseViewRight - dasarPanjang;
        double geser = (awalDetik + akhirDetik) * 0.5 - (panjangTarget * 0.5);
        if (geser < awalMinimum)
        {
            geser = awalMinimum;
        }
        if (geser + panjangTarget > BaseViewRight)
        {
            geser = BaseViewRight - panjangTarget;
        }
        ZoomSlider.Value = ClampUnit(Math.Log(faktor) / Math.Log(50.0));
        // With no room left to pan (fully zoomed out), TimeSlider is set to 0 instead of dividing
        // by zero.
        double ruang = dasarPanjang - panjangTarget;
        TimeSlider.Value = ruang <= 0
            ? 0.0
            : ClampUnit(1.0 - ((BaseViewRight - geser - panjangTarget) / ruang));
    }

    /// <summary>
    /// NaN and negative values become 0, and anything above 1 becomes 1.
    /// </summary>
    private static double ClampUnit(double nilai)
    {
        if (double.IsNaN(nilai) || nilai < 0)
        {
            return 0.0;
        }
        return nilai > 1 ? 1.0 : nilai;
    }

    /// <summary>
    /// A zoom value of 0 maps to factor 1 under ZoomToRange's log scale, which is the whole base
    /// window.
    /// </summary>
    private void ResetZoomSliders()
    {
        if (TimeSlider != null)
        {
            TimeSlider.Value = 0.0;
        }
        if (ZoomSlider != null)
        {
            ZoomSlider.Value = 0.0;
        }
    }

    /// <summary>
    /// The flag flips even when the controls are missing, so the next toggle can still bring the
    /// result stack back in step.
    /// </summary>
    private void OnSummaryToggled(object sender, EventArgs e)
    {
        IsTraceVisible = !IsTraceVisible;
        if (ResultStack != null)
        {
            ResultStack.IsVisible = IsTraceVisible;
        }
        if (LegendLabel != null)
        {
            LegendLabel.Text = IsTraceVisible ? "▾" : "▸";
        }
    }

    private void OnSegmentsToggled(object sender, EventArgs e)
    {
        AreSegmentsShown = !AreSegmentsShown;
        if (SegmentStack != null)
        {
            SegmentStack.IsVisible = AreSegmentsShown;
        }
        if (SegmentsToggleLabel != null)
        {
            SegmentsToggleLabel.Text = AreSegmentsShown ? "▾" : "▸";
        }
    }

    /// <summary>
    /// Maps seconds measured from the first sample onto the plot axis: with Waktu[0] = 0.2, 1.5 s
    /// and offset 0.2, it returns 1.5. It returns NaN for missing samples or NaN input.
    /// </summary>
    private double ToPlotTime(JalankanAnalisa.Hasil hasil, double detik)
    {
        if (hasil == null || hasil.Waktu == null || hasil.Waktu.Length == 0 || double.IsNaN(detik))
        {
            return double.NaN;
        }
        return hasil.Waktu[0] + detik - ActiveTraceOffset;
    }

    /// <summary>
    /// Selecting a phase clears the time cursor, so the cursor and a phase zoom are never shown
    /// together from this path. -1 resets the zoom. A phase with no window keeps the current zoom.
    /// The 1.3 factor leaves a 30% margin around the phase. The plot is redrawn last, so it shows
    /// the new highlight, zoom and cursor state.
    /// </summary>
    private void SetActivePhase(int indeks)
    {
        FirstTraceIndex = indeks;
        LastSampleTime = double.NaN;
        RefreshPhaseHighlights();
        if (indeks < 0)
        {
            ResetZoomSliders();
        }
        else
        {
            double[] rentang = GetPhaseWindowRelative(LastAnalysisResult, indeks);
            if (rentang != null)
            {
                ZoomToRange(rentang[0], rentang[1], 1.3);
            }
        }
        RefreshSweepPlot();
    }

    /// <summary>
    /// Binds the key to this page in a RetryHandler and queues its Invoke on the page dispatcher.
    /// It returns without waiting for it to run.
    /// </summary>
    private void InvokeOnUiThread(string pintasan)
    {
        var handler = new RetryHandler { Page = this, Key = pintasan };
        base.Dispatcher.Dispatch(handler.Invoke);
    }

    /// <summary>
    /// Handles three path forms. "wave/fase/N" with N from 0 to 5 selects that phase. Any path
    /// starting with "wave/penuh" clears the phase. "wave/t/S" places the cursor S seconds after
    /// the first sample. Unparseable or out-of-range values, and any other paths, are ignored.
    /// </summary>
    private void NavigateToWaveTarget(string jalur)
    {
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null || string.IsNullOrEmpty(jalur))
        {
            return;
        }
        if (jalur.StartsWith("wave/fase/", StringComparison.Ordinal))
        {
            if (int.TryParse(jalur.Substring("wave/fase/".Length),
                             System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out int fase) && fase >= 0 && fase <= 5)
            {
                SetActivePhase(fase);
            }
            return;
        }
        if (jalur.StartsWith("wave/penuh", StringComparison.Ordinal))
        {
            SetActivePhase(-1);
            return;
        }
        if (jalur.StartsWith("wave/t/", StringComparison.Ordinal))
        {
            if (!double.TryParse(jalur.Substring("wave/t/".Length),
                                 System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 out double detik))
            {
                return;
            }
            double waktu = ToPlotTime(hasil, detik);
            if (double.IsNaN(waktu))
            {
                return;
            }
            // The cursor is set without touching FirstTraceIndex, so an active phase highlight
            // stays. The zoom targets a 1 s window, limited to between base/50 and the whole base
            // window.
            LastSampleTime = waktu;
            ZoomToRange(waktu - 0.5, waktu + 0.5, 1.0);
            RefreshSweepPlot();
        }
    }

    /// <summary>
    /// Draws the cursor as a two-point scatter from 0 to SkalaTampil with zero-size markers, so
    /// only a vertical line shows. It draws only when the cursor lies inside the visible range.
    /// </summary>
    private void DrawCursorLine()
    {
        if (double.IsNaN(LastSampleTime) || LastSampleTime < ViewLeft || LastSampleTime > ViewRight)
        {
            return;
        }
        ScottPlot.Plottables.Scatter garisKursor = MainPlot.Plot.Add.Scatter(
            new[] { LastSampleTime, LastSampleTime }, new[] { 0.0, SkalaTampil });
        garisKursor.Color = ScottPlot.Color.FromHex("#4FC6E6");
        garisKursor.LineWidth = 1.0f;
        garisKursor.MarkerSize = 0.0f;
    }

    private void OnVerdictModeOff(object sender, EventArgs e)
    {
        SetVerdictMode(false);
    }

    private void OnVerdictModeOn(object sender, EventArgs e)
    {
        SetVerdictMode(true);
    }

    /// <summary>
    /// Stores the mode and updates both buttons, then applies the bands for that mode.
    /// RefreshSweepPlot is called here only when there is no result or ApplyOffsetToRecordings
    /// returns 0.
    /// </summary>
    private void SetVerdictMode(bool tampilkanSemuaPola)
    {
        IsPhaseMode = tampilkanSemuaPola;
        UpdateVerdictButtons();
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null || ApplyOffsetToRecordings(GetBandsForMode(hasil), hasil.NamaRekaman, hasil.Meta == null ? null : hasil.Meta.CaptureId) == 0)
        {
            RefreshSweepPlot();
        }
    }

    private void UpdateVerdictButtons()
    {
        SetButtonActive(SegmentModeButton, !IsPhaseMode);
        SetButtonActive(PhaseModeButton, IsPhaseMode);
    }

    /// <summary>
    /// Binds resource keys instead of fixed colours, so the buttons follow later theme resource
    /// changes. A null button is ignored.
    /// </summary>
    private static void SetButtonActive(Button tombol, bool aktif)
    {
        if (tombol == null)
        {
            return;
        }
        tombol.SetDynamicResource(VisualElement.BackgroundColorProperty, aktif ? "AccentDeep" : "ControlQuietTembus");
        tombol.SetDynamicResource(Button.TextColorProperty, aktif ? "TextPrimary" : "TextGhost");
    }

    /// <summary>
    /// IsPhaseMode false uses the segment ranges; true uses the phase bands.
    /// </summary>
    private PhaseBand[] GetBandsForMode(JalankanAnalisa.Hasil hasil)
    {
        if (!IsPhaseMode)
        {
            return BuildSegmentRanges(hasil);
        }
        return BuildPhaseBands(hasil);
    }

    private static string PhaseLabel(int fase)
    {
        return "FASE" + fase.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds plot bands on the raw Waktu axis, without ActiveTraceOffset. Time is a band's start
    /// and Level is its end. Valid phase spans are sorted by start, gaps are filled with
    /// uncaptioned bands in the PhaseColor(-1) colour, and a final filler band runs to the last
    /// sample. Example with samples spanning 0–10 and phases at 2–4 and 3–6: idle 0–2, 2–4, 3–6,
    /// idle 6–10. Overlaps are kept, because the cursor only ever moves forward.
    /// </summary>
    private static PhaseBand[] BuildPhaseBands(JalankanAnalisa.Hasil hasil)
    {
        if (hasil == null || hasil.Sidik == null || hasil.Sidik.Segments == null ||
            hasil.Sidik.Segments.Count == 0 || hasil.Waktu == null || hasil.Waktu.Length < 2)
        {
            return null;
        }
        // Short patterns get no bands at all, the same as missing data.
        if (PmicDiagram.BootReport.IsShortPattern(hasil.Pola))
        {
            return null;
        }
        var berkas = new System.Collections.Generic.List<PhaseBand>();
        if (hasil.Fase != null && hasil.Fase.Spans != null)
        {
            foreach (var span in hasil.Fase.Spans)
            {
                if (span.FirstSegment < 0 || span.LastSegment < span.FirstSegment
                    || span.LastSegment >= hasil.Sidik.Segments.Count)
                {
                    continue;
                }
                var band = new PhaseBand();
                band.Time = GetTimeAtIndex(hasil, hasil.Sidik.Segments[span.FirstSegment].StartIndex);
                band.Level = GetTimeAtIndex(hasil, hasil.Sidik.Segments[span.LastSegment].EndIndex);
                band.Tint = ScottPlot.Color.FromHex(PmicDiagram.BootReport.PhaseColor(span.Phase));
                band.Caption = PhaseLabel(span.Phase);
                // Bands without positive length are dropped before sorting.
                if (band.Level > band.Time)
                {
                    berkas.Add(band);
                }
            }
        }
        berkas.Sort((kiri, kanan) => kiri.Time.CompareTo(kanan.Time));
        var nganggurWarna = ScottPlot.Color.FromHex(PmicDiagram.BootReport.PhaseColor(-1));
        var hasilKemasan = new System.Collections.Generic.List<PhaseBand>(berkas.Count + 2);
        double bidikWaktu = hasil.Waktu[0];
        foreach (var span in berkas)
        {
            if (span.Time > bidikWaktu)
            {
                hasilKemasan.Add(new PhaseBand
                {
                    Time = bidikWaktu,
                    Level = span.Time,
                    Tint = nganggurWarna,
                    Caption = "",
                });
            }
            hasilKemasan.Add(span);
            if (span.Level > bidikWaktu)
            {
                bidikWaktu = span.Level;
            }
        }
        double hasilAkhir = hasil.Waktu[hasil.Waktu.Length - 1];
        if (hasilAkhir > bidikWaktu)
        {
            hasilKemasan.Add(new PhaseBand
            {
                Time = bidikWaktu,
                Level = hasilAkhir,
                Tint = nganggurWarna,
                Caption = "",
            });
        }
        // With no valid spans, the result is a single idle band over the whole recording.
        return hasilKemasan.Count == 0 ? null : hasilKemasan.ToArray();
    }

    /// <summary>
    /// Draws a vertical line and a bold label for each found anchor whose time falls inside the
    /// visible range. Labels are staggered over three heights (0.97, 0.91 and 0.85 of SkalaTampil),
    /// cycling by how many have been drawn, to reduce overlap.
    /// </summary>
    private void PlotPhaseAnchors(CaptureTrace jejak)
    {
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null || hasil.Fase == null || hasil.Fase.Anchors == null)
        {
            return;
        }
        int gambaritem = 0;
        foreach (var anchor in hasil.Fase.Anchors)
        {
            if (!anchor.Found || double.IsNaN(anchor.AtMilliseconds))
            {
                continue;
            }
            // When Label is empty the number is used as the label, so an unlabelled anchor
            // numbered 1 or 3 is skipped as well.
            string label = string.IsNullOrEmpty(anchor.Label)
                ? anchor.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : anchor.Label;
            if (label == "1" || label == "3")
            {
                continue;
            }
            double detik = ToPlotTime(hasil, anchor.AtMilliseconds / 1000.0);
            if (double.IsNaN(detik) || detik < ViewLeft || detik > ViewRight)
            {
                continue;
            }
            // Colour choice: label "2" uses phase 2, label "3b" or number 4 uses phase 3, number 5
            // uses phase 4, and anything else uses the PhaseColor(-1) colour.
            ScottPlot.Color warna = ScottPlot.Color.FromHex(
                PmicDiagram.BootReport.PhaseColor(
                    label == "2" ? 2 : label == "3b" || anchor.Number == 4
                        ? 3
                        : anchor.Number == 5 ? 4 : -1));
            ScottPlot.Plottables.Scatter gambar = MainPlot.Plot.Add.Scatter(
                new[] { detik, detik }, new[] { 0.0, SkalaTampil });
            gambar.Color = warna;
            gambar.LineWidth = 1.0f;
            gambar.MarkerSize = 0.0f;
            ScottPlot.Plottables.Text plotTeks = MainPlot.Plot.Add.Text(PmicDiagram.BootReport.AnchorLabel(anchor), detik,
                                                 SkalaTampil * (0.97 - 0.06 * (gambaritem % 3)));
            plotTeks.LabelFontSize = 11.0f;
            plotTeks.LabelFontColor = warna;
            plotTeks.LabelBold = true;
            gambaritem++;
        }
    }

    /// <summary>
    /// Uses the result's own folder when set. Otherwise it uses a folder named VerdictReleaseKey
    /// under app data, which CreateDirectory creates if it is absent.
    /// </summary>
    private static string ResolveJournalFolder(JalankanAnalisa.Hasil hasil)
    {
        if (hasil != null && !string.IsNullOrEmpty(hasil.Folder))
        {
            return hasil.Folder;
        }
        string verdictFolder = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                                                VerdictReleaseKey);
        Directory.CreateDirectory(verdictFolder);
        return verdictFolder;
    }

    /// <summary>
    /// Runs OpenVerdictAsync on the dispatcher and returns a task that completes when it finishes
    /// or carries its exception. Without a dispatcher, the task completes at once and nothing is
    /// opened.
    /// </summary>
    public Task BukaVonisAsync(Vonis tautAwal = null)
    {
        var sumber = new TaskCompletionSource();
        if (base.Dispatcher != null)
        {
            base.Dispatcher.Dispatch(async () =>
            {
                try
                {
                    await OpenVerdictAsync(tautAwal);
                    sumber.SetResult();
                }
                catch (Exception ex)
                {
                    sumber.SetException(ex);
                }
            });
        }
        else
        {
            sumber.SetResult();
        }
        return sumber.Task;
    }

    /// <summary>
    /// Same dispatch pattern as BukaVonisAsync, for OpenJournalAsync.
    /// </summary>
    public Task BukaJurnalAsync()
    {
        var sumber = new TaskCompletionSource();
        if (base.Dispatcher != null)
        {
            base.Dispatcher.Dispatch(async () =>
            {
                try
                {
                    await OpenJournalAsync();
                    sumber.SetResult();
                }
                catch (Exception ex)
                {
                    sumber.SetException(ex);
                }
            });
        }
        else
        {
            sumber.SetResult();
        }
        return sumber.Task;
    }

    /// <summary>
    /// Fills a ReportData with the capture id (Detail), board id (Remark), journal folder (Footer),
    /// first shown pattern id (Title) and suspect block (Summary). A null or failed result yields a
    /// default-constructed ReportData.
    /// </summary>
    private ReportData BuildVerdictContext(JalankanAnalisa.Hasil hasil)
    {
        var konteks = new ReportData();
        if (hasil == null || !hasil.Ok)
        {
            return konteks;
        }
        konteks.Detail = hasil.Meta == null ? "" : hasil.Meta.CaptureId ?? "";
        konteks.Remark = hasil.Meta == null ? "" : hasil.Meta.BoardId ?? "";
        konteks.Footer = ResolveJournalFolder(hasil);
        konteks.Title = hasil.Pola != null
            && hasil.Pola.Shown != null && hasil.Pola.Shown.Count > 0
            ? hasil.Pola.Shown[0].Id
            : "";
        konteks.Summary = FindSuspectBlockId(hasil.Keadaan);
        // Any failure reading or searching the journal is swallowed, leaving Verdict and Verdicts
        // with whatever was set before the failure.
        try
        {
            var jurnal = JurnalVonisIO.Baca(konteks.Footer);
            if (konteks.Detail.Length > 0) konteks.Verdict = JurnalVonisIO.CariDariCaptureId(jurnal, konteks.Detail);
            // Collects earlier journal entries for the same board (case-insensitive) that are not
            // at Terbukti and whose CaptureId does not contain this capture id as a substring.
            if (konteks.Remark.Length > 0 && konteks.Detail.Length > 0)
            {
                for (int i = 0; i < jurnal.Berlaku.Count; i++)
                {
                    var v = jurnal.Berlaku[i];
                    if (string.Equals(v.BoardId, konteks.Remark, StringComparison.OrdinalIgnoreCase)
                        && v.Tingkat != Atribusi.Terbukti
                        && !v.CaptureId.Contains(konteks.Detail))
                        konteks.Verdicts.Add(v);
                }
            }
        }
        catch (Exception) { }
        return konteks;
    }

    /// <summary>
    /// Rebuilds the panel from scratch each time. Earlier candidate verdicts take precedence and
    /// show the relink prompt. Otherwise, a known capture id with no verdict of its own shows the
    /// tool panel. In every other case the panel is hidden.
    /// </summary>
    private void RefreshVerdictPanel()
    {
        if (ModeStack == null)
        {
            return;
        }
        ModeStack.Children.Clear();
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null || !hasil.Ok)
        {
            ModeStack.IsVisible = false;
            return;
        }
        ReportData konteks = BuildVerdictContext(hasil);
        if (konteks.Verdicts.Count > 0)
        {
            ModeStack.Children.Add(BuildRelinkPanel(konteks));
            ModeStack.IsVisible = true;
            return;
        }
        if (konteks.Verdict == null && konteks.Detail.Length > 0)
        {
            ModeStack.Children.Add(BuildToolPanel(konteks));
            ModeStack.IsVisible = true;
            return;
        }
        ModeStack.IsVisible = false;
    }

    private View BuildRelinkPanel(ReportData konteks)
    {
        var konteksJepit = new LinkButtonHandler();
        konteksJepit.Page = this;
        var baris = new Grid { ColumnSpacing = 6 };
        baris.Padding = new Microsoft.Maui.Thickness(8, 5);
        baris.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Star));
        baris.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        baris.Add(new Label
        {
            Text = Bahasa.Translate("Papan ini pernah divonis lalu diperbaiki. Ini rekaman sesudahnya?"),
            FontSize = 11,
            TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#C9D4E5"),
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        // The handler gets a verdict only when there is exactly one candidate; with several it
        // gets null.
        konteksJepit.Verdict = konteks.Verdicts.Count == 1 ? konteks.Verdicts[0] : null;
        var yesButton = CreateButton(Bahasa.Translate("Ya, tautkan →"), true);
        yesButton.Clicked += konteksJepit.OnClicked;
        baris.Add(yesButton, 1, 0);
        return WrapWithAccentBar(baris);
    }

    /// <summary>
    /// Shows the tool's reading of the pattern (Title) and suspect block (Summary), with two
    /// buttons that share one ExportHandler holding this report. The primary button is wired to
    /// OnExport and the secondary to OnExportAsync. The star column takes the remaining width, so
    /// both buttons stay at the left.
    /// </summary>
    private View BuildToolPanel(ReportData konteks)
    {
        var konteksJepit = new ExportHandler();
        konteksJepit.Page = this;
        konteksJepit.Report = konteks;
        var kotak = new VerticalStackLayout { Spacing = 4 };
        kotak.Padding = new Microsoft.Maui.Thickness(8, 5);
        kotak.Add(new Label
        {
            Text = Bahasa.Translate("Alat membaca: ")
                   + Kosakata.BentukLabel(konteksJepit.Report.Title) + "  ·  "
                   + Kosakata.SistemLabel(konteksJepit.Report.Summary),
            FontSize = 11,
            TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#C9D4E5"),
        });
        var baris = new Grid { ColumnSpacing = 6 };
        baris.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        baris.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        baris.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Star));
        var terimaTempo = CreateButton(Bahasa.Translate("Vonis cepat: alat benar"),
                                                     true);
        terimaTempo.Clicked += konteksJepit.OnExport;
        baris.Add(terimaTempo, 0, 0);
        var koreksiTunggal = CreateButton(Bahasa.Translate("Koreksi…"),
                                                    false);
        koreksiTunggal.Clicked += konteksJepit.OnExportAsync;
        baris.Add(koreksiTunggal, 1, 0);
        kotak.Add(baris);
        return WrapWithAccentBar(kotak);
    }
}
