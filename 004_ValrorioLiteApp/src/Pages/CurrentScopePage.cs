/*
 * Drives a current-scope page: it builds status and scroll labels from capture state, sizes and
 * scales two ScottPlot controls, and runs timer-driven playback that advances the time slider. It
 * also moves the options panel in and out of the page layout and manages overlay traces, including
 * cached capture files, phase bands and analysis dispatch. Slider, panel and trace changes end in
 * RefreshSweepPlot and RefreshCurrentPlot. The renderers below then read ViewLeft and ViewRight,
 * cut each array to the visible span plus one neighbour point, and decimate any slice over 2000
 * points. Analysis results of type JalankanAnalisa.Hasil feed BuildSegmentRanges,
 * ApplyOffsetToRecordings and RebuildPhaseView.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using ScottPlot.Plottables;

namespace Valrorio.Lite.App.Pages
{
    public partial class CurrentScopePage : ContentPage
    {

        #region Ekstensi

        /// <summary>
        /// Chooses the status line from CurrentPhase, and the default branch covers every other
        /// phase value. The Minimal case without auto trigger and the High case return fixed
        /// literals that do not pass through Bahasa.Translate.
        /// </summary>
        private string StatusText()
        {
            switch (CurrentPhase)
            {
                case CaptureLevel.Minimal:
                    if (IsAutoTrigger)
                    {
                        // When LastCurrentMa is NaN the suffix is empty, so the waiting text shows
                        // only the threshold. Otherwise a value of 12.345 appears as "12.35".
                        var diamCur = double.IsNaN(LastCurrentMa) ? "" : string.Format(Bahasa.Translate("  ·  sekarang {0} mA"), LastCurrentMa.ToString("0.##"));
                        // Whether the trigger is armed selects which of the two waiting messages
                        // is built around TriggerMilliAmps.
                        if (IsTriggerArmed)
                            return string.Format(Bahasa.Translate("BERSIAGA — menunggu {0} mA{1}"), TriggerMilliAmps.ToString("0.##"), diamCur);
                        return string.Format(Bahasa.Translate("BERSIAGA — menunggu arus turun di bawah {0} mA{1}"), TriggerMilliAmps.ToString("0.##"), diamCur);
                    }
                    return "BERSIAGA"; 
                case CaptureLevel.High: return "MENGGULIR";
                case CaptureLevel.Low:
                    // Elapsed time is LastHostSeconds minus SequenceStartSeconds, shown against
                    // WindowSeconds. For example, 0.25 s into a 2 s window reads "250 ms" and "2
                    // s", and a negative difference shows as 0 ms.
                    return string.Format(Bahasa.Translate("MENYAPU — {0} dari {1}"),
                        FormatSeconds(LastHostSeconds - SequenceStartSeconds), FormatSeconds(WindowSeconds));
                case CaptureLevel.Medium:
                    // When the buffer is full, the message shows the time of the last recorded
                    // sample. With RecordedCountA at 0 it shows 0 instead of indexing
                    // CurrentTimes[-1].
                    if (IsBufferFull)
                        return string.Format(Bahasa.Translate("TAHAN — terpotong di {0}"), FormatSeconds(RecordedCountA > 0 ? CurrentTimes[RecordedCountA - 1] : 0));
                    return Bahasa.Translate("TAHAN — sesuaikan batas Triger kemudian klik RUN");
                default:
                    return "BERHENTI";
            }
        }

        /// <summary>
        /// Builds the pan percentage, then shows either the total duration (whole width visible) or
        /// the length, visible span and start. For example, LebarTampil 10, ViewLeft 2, ViewRight
        /// 4.5 and PanFraction 0.25 give "25%", "10 s", "2.5 s" and "2 s".
        /// </summary>
        private void UpdateScrollLabel()
        {
            if (ZoomLabel == null) return;
            double lebar = LebarTampil;
            double visibleSpan = ViewRight - ViewLeft;
            double mula = ViewLeft;
            string panText = Bahasa.Translate("GESER ") + (PanFraction * 100).ToString("0",CultureInfo.InvariantCulture) + "%";
            string labelText;
            // The 1e-9 tolerance keeps a full view with rounding error in the duration-only
            // branch.
            if (visibleSpan >= lebar - 1e-9)
                labelText = panText + Bahasa.Translate("  ·  DURASI ") + FormatSeconds(lebar);
            else
                labelText = panText +
                      Bahasa.Translate("  ·  PANJANG ") + FormatSeconds(lebar) +
                      Bahasa.Translate("  ·  TAMPAK ") + FormatSeconds(visibleSpan) +
                      Bahasa.Translate("  ·  MULAI ") + FormatSeconds(mula);
            // Unchanged text is skipped. ResetCapture sets StatusMessage to null, so the next call
            // always writes the label again.
            if (string.Equals(labelText, StatusMessage, StringComparison.Ordinal))
                return;
            StatusMessage = labelText;
            ZoomLabel.Text = labelText;
        }

        /// <summary>
        /// Negative input clamps to zero. Values under one second show as whole milliseconds
        /// (0.0456 gives "46 ms"), and larger ones use two decimals (1.234 gives "1.23 s"). Both
        /// use the current culture.
        /// </summary>
        private static string FormatSeconds(double detik)
        {
            if (detik < 0) detik = 0;
            if (detik < 1)
                return (detik * 1000).ToString("0") + " ms";
            return detik.ToString("0.##") + " s";
        }

        /// <summary>
        /// Reads the screen density, falling back to 1 if reading throws or returns a non-positive,
        /// NaN or infinite value. The same factor goes to both plots, so their fonts and lines
        /// scale alike, and SecondaryPlot is optional.
        /// </summary>
        private void ApplyDisplayScale()
        {
            float kp;
            try
            {
                kp = (float)DeviceDisplay.MainDisplayInfo.Density;
            }
            catch { kp = 1f; }
            if (kp <= 0f || float.IsNaN(kp) || float.IsInfinity(kp)) kp = 1f;
            MainPlot.IgnorePixelScaling = false;
            MainPlot.Plot.ScaleFactor = kp;
            MainPlot.DisplayScale = kp;
            if (SecondaryPlot != null)
            {
                SecondaryPlot.IgnorePixelScaling = false;
                SecondaryPlot.Plot.ScaleFactor = kp;
                SecondaryPlot.DisplayScale = kp;
            }
        }

        /// <summary>
        /// Subtracts 8 from the border size for the plot request. It skips NaN sizes or anything
        /// under 40. Changes under half a unit are ignored, so repeated size events with the same
        /// size do not refresh the plot again.
        /// </summary>
        private void OnPrimaryHostSizeChanged(object sender, EventArgs e)
        {
            ApplyDisplayScale();
            double pr = ResultBorder.Width - 8;
            double ti = ResultBorder.Height - 8;
            if (double.IsNaN(pr) || double.IsNaN(ti) || pr < 40 || ti < 40) return;
            if (Math.Abs(MainPlot.WidthRequest - pr) < 0.5 && Math.Abs(MainPlot.HeightRequest - ti) < 0.5) return;
            MainPlot.WidthRequest = pr;
            MainPlot.HeightRequest = ti;
            MainPlot.Refresh();
        }

        private void OnSecondaryHostSizeChanged(object sender, EventArgs e)
        {
            ApplyDisplayScale();
            double pr = SummaryBorder.Width - 8;
            double ti = SummaryBorder.Height - 8;
            // The secondary plot accepts heights down to 20, lower than the 40 required for the
            // main plot.
            if (double.IsNaN(pr) || double.IsNaN(ti) || pr < 40 || ti < 20) return;
            if (Math.Abs(SecondaryPlot.WidthRequest - pr) < 0.5 && Math.Abs(SecondaryPlot.HeightRequest - ti) < 0.5) return;
            SecondaryPlot.WidthRequest = pr;
            SecondaryPlot.HeightRequest = ti;
            SecondaryPlot.Refresh();
        }


        /// <summary>
        /// Binds the list to the shared Traces collection, so additions and removals elsewhere show
        /// without rebinding, then recomputes the statistics.
        /// </summary>
        private void BindRecordingList()
        {
            TraceList.ItemsSource = Traces;
            UpdateStatistics();
        }

        private void OnStretchSliderChanged(object sender, ValueChangedEventArgs e)
        {
            // skala [0,1] → faktor logaritmik 1..50.
            ZoomFactor = Math.Pow(50.0, e.NewValue);
            // A negative slider value would give a factor below 1, so it is raised back to 1.
            if (ZoomFactor < 1.0) ZoomFactor = 1.0;
            // At 1x the whole record is already visible, so panning is disabled. The small
            // tolerance absorbs rounding near 1.
            TimeSlider.IsEnabled = ZoomFactor > 1.0001;
            StretchLabel.Text = Bahasa.Translate("REGANG ") + ZoomFactor.ToString("0.0",CultureInfo.InvariantCulture) + "x";
            RefreshSweepPlot();
            RefreshCurrentPlot();
        }

        private void OnScrollSliderChanged(object sender, ValueChangedEventArgs e)
        {
            PanFraction = e.NewValue;
            RefreshSweepPlot();
            RefreshCurrentPlot();
        }


        private void OnTimeScaleChanged(object sender, EventArgs e)
        {
            // A zero or negative scale is forced to 1, so the playback step in OnPlaybackTick
            // never stalls or runs backward.
            DisplayScale = ScaleSelector.Value;
            if (DisplayScale <= 0) DisplayScale = 1;
            if (IsPlaying)
                SetStatusMessage(Bahasa.Translate("SKALA WAKTU ") + ScaleSelector.Value.ToString("0.##",CultureInfo.InvariantCulture) + "x");
        }

        private void OnPlayClicked(object sender, EventArgs e)
        {
            // While playing, a second click acts as stop.
            if (IsPlaying)
            {
                StopPlayback("DIHENTIKAN");
                return;
            }
            // Playback needs either recorded samples or a positive RentangTinjau. Otherwise only a
            // message is shown.
            if (RecordedCountA < 1 && RentangTinjau <= 0)
            {
                SetStatusMessage(Bahasa.Translate("BELUM ADA YANG DIPUTAR — rekam dulu, atau buka berkas."));
                return;
            }
            // This value satisfies 50^value = 10, the same mapping the stretch handler uses,
            // giving the 10x stretch that the status message reports.
            ZoomSlider.Value = Math.Log(10.0) / Math.Log(50.0);
            // A slider parked at the end is rewound, so playback does not stop on its first tick.
            if (TimeSlider.Value >= 0.999) TimeSlider.Value = 0;
            IsPlaying = true;
            PlayButton.Text = "STOP";
            PlayButton.BackgroundColor = Theme.Current.AccentDeep;
            PlayButton.TextColor = Theme.Current.TextPrimary;
            // The timer owns the time slider while playing. StopPlayback re-enables it by the zoom
            // rule.
            TimeSlider.IsEnabled = false;
            // The timer is created once and its Tick handler attached once. Later plays only
            // restart it, so ticks never double up.
            if (PaintTimer == null)
            {
                PaintTimer = Dispatcher.CreateTimer();
                PaintTimer.Interval = PollInterval;
                PaintTimer.Tick += OnPlaybackTick;
            }
            PaintTimer.Start();
            SetStatusMessage(string.Format(Bahasa.Translate("DIPUTAR — regang {0}x, skala waktu {1}x."),
                10.0.ToString("0",CultureInfo.InvariantCulture), DisplayScale.ToString("0.##",CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Each tick moves the pan fraction by real elapsed time times DisplayScale, divided by the
        /// pannable range. For example, a 0.05 s interval, scale 1 and a 5 s range give 0.01 per
        /// tick, so 100 ticks cross the record in 5 s.
        /// </summary>
        private void OnPlaybackTick(object sender, EventArgs e)
        {
            if (!IsPlaying) return;
            double rentang = BaseWindowSeconds - ZoomWindowSeconds;
            // With no pannable range (view not narrower than the base window), the step would
            // divide by zero or less, so playback stops.
            if (rentang <= 1e-9)
            {
                StopPlayback("DONE");
                return;
            }
            double maju = PollInterval.TotalSeconds * DisplayScale / rentang;

            double lanjut = TimeSlider.Value + maju;
            // Reaching or passing the end pins the slider to 1.0 before stopping, so the view ends
            // exactly at the record end.
            if (lanjut >= 1.0)
            {
                TimeSlider.Value = 1.0;
                StopPlayback(Bahasa.Translate("SELESAI — di ujung rekaman."));
                return;
            }
            TimeSlider.Value = lanjut;
        }

        private void StopPlayback(string warta)
        {
            // The guard makes repeated stops harmless, for example a tick arriving after a click.
            // An empty message leaves the current status untouched.
            if (!IsPlaying) return;
            IsPlaying = false;
            if (PaintTimer != null)
                PaintTimer.Stop();
            PlayButton.Text = "PLAY";
            PlayButton.BackgroundColor = Theme.Current.Control;
            PlayButton.TextColor = Theme.Current.TextPrimary;
            TimeSlider.IsEnabled = ZoomFactor > 1.0001;
            if (!string.IsNullOrEmpty(warta))
                SetStatusMessage(warta);
        }

        /// <summary>
        /// Detaches the options border from its parent layout and hands it to the caller. The
        /// parent is kept in ContentLayout and the border in ContentBorder so PasangPanelKanan can
        /// put it back. OptionsBorder becomes null, which makes the toggle handler a no-op. It
        /// returns null when the panel is already detached.
        /// </summary>
        public View LepasPanelKanan()
        {
            if (OptionsBorder == null) return null;
            View panel = OptionsBorder;
            Layout induk = panel.Parent as Layout;
            if (induk != null)
                induk.Remove(panel);
            ContentLayout = induk;
            ContentBorder = OptionsBorder;
            panel.IsVisible = true;
            // -1 clears the fixed width, so the new host decides the panel size.
            panel.WidthRequest = -1;
            if (PageContent != null)
                PageContent.IsVisible = false;
            OptionsBorder = null;
            // Plot refresh failures during the move are swallowed, so the panel is still returned.
            try
            {
                RefreshSweepPlot();
                RefreshCurrentPlot();
            }
            catch (Exception) { }
            return panel;
        }

        /// <summary>
        /// Reverses LepasPanelKanan and returns false when nothing was detached. The panel goes
        /// back into column 0 of the remembered layout with its fixed 260 width, and the page
        /// content is shown again.
        /// </summary>
        public bool PasangPanelKanan()
        {
            if (ContentBorder == null || ContentLayout == null) return false;
            Border panel = ContentBorder;
            Layout induk = panel.Parent as Layout;
            if (induk != null)
                induk.Remove(panel);
            ContentLayout.Add(panel);
            Grid.SetColumn(panel, 0);
            panel.WidthRequest = 260;
            panel.IsVisible = true;
            OptionsBorder = panel;
            ContentBorder = null;
            ContentLayout = null;
            if (PageContent != null)
                PageContent.IsVisible = true;
            try
            {
                RefreshSweepPlot();
                RefreshCurrentPlot();
            }
            catch (Exception) { }
            return true;
        }

        private void OnTogglePanelClicked(object o, EventArgs e)
        {
            // Does nothing while the panel is detached. The toggle handle is then synced so its
            // state matches the new visibility.
            if (OptionsBorder == null) return;
            OptionsBorder.IsVisible = !OptionsBorder.IsVisible;
            SyncPanelToggle();
            Bunyi.TabBerpindah();
            RefreshSweepPlot();
            RefreshCurrentPlot();
        }

        private void SyncPanelToggle()
        {
            if (HandleView == null) return;
            // The handle reads off when the panel is detached as well as when it is hidden.
            HandleView.On = OptionsBorder != null && OptionsBorder.IsVisible;
        }

        private void OnShowOverlayToggled(object o, EventArgs e)
        {
            // The trace list is visible only while AutoScaleCheck is checked, the same flag
            // RenderOverlays uses to draw every trace.
            if (TraceList != null && AutoScaleCheck != null)
                TraceList.IsVisible = AutoScaleCheck.IsChecked;
            RefreshSweepPlot();
        }

        private void OnRecordingPropertyChanged(object o, PropertyChangedEventArgs e)
        {
            RefreshSweepPlot();
        }

        /// <summary>
        /// Unsubscribes from and deletes each trace's cached file before clearing the collection,
        /// so no handlers or files remain for removed traces. It returns how many traces were
        /// removed.
        /// </summary>
        private int ClearRecordings()
        {
            int jumlah = Traces.Count;
            foreach (CaptureTrace jejak in Traces)
            {
                jejak.PropertyChanged -= OnRecordingPropertyChanged;
                DeleteRecordingFile(jejak);
            }
            Traces.Clear();
            LastFingerprintText = null;
            return jumlah;
        }

        /// <summary>
        /// Zeroes the sample counters, peaks and buffer state and resets the trigger buffer.
        /// Overlay traces are left alone.
        /// </summary>
        private void ResetCapture()
        {
            RecordedCountA = 0;
            RecordedCountB = 0;
            ProgressTick = 0;
            PeakCurrentMa = 0.0;
            PeakSupplyVolts = 0.0;
            FullScaleIndex = 0;
            IsBufferFull = false;
            ResetTriggerBuffer();
            ShowStatistics(false);
            StatusMessage = null;
        }

        private void OnClearClicked(object o, EventArgs e)
        {
            // Sampled before clearing, so the message can tell whether screen data existed as well
            // as overlays.
            bool adaJejak = RecordedCountA > 0 || RecordedCountB > 0 || ProgressTick > 0;
            int jumlahDihapus = ClearRecordings();
            if (jumlahDihapus == 0 && !adaJejak)
            {
                SetStatusMessage(Bahasa.Translate("TIDAK ADA YANG DIHAPUS — layar sudah kosong."));
                return;
            }
            ResetCapture();
            RefreshSweepPlot();
            // Picks one of three messages. For example, 2 overlays plus on-screen data gives the
            // combined message with 2.
            if (jumlahDihapus > 0 & adaJejak)
                SetStatusMessage(string.Format(Bahasa.Translate("DIHAPUS — {0} berkas overlay dan jejak di layar."),
                    jumlahDihapus));
            else if (jumlahDihapus > 0)
                SetStatusMessage(string.Format(Bahasa.Translate("DIHAPUS — {0} berkas overlay."), jumlahDihapus));
            else
                SetStatusMessage(Bahasa.Translate("DIHAPUS — jejak di layar."));
        }

        private void OnRemoveRecordingClicked(object o, EventArgs e)
        {
            Button button = o as Button;
            if (button == null) return;
            // The button's CommandParameter carries the trace's Jalur. Only the first ordinal
            // match is removed, and break stops the loop before RemoveAt can shift indices under
            // it.
            string jalur = button.CommandParameter as string;
            if (string.IsNullOrEmpty(jalur)) return;
            for (int jt = 0; jt < Traces.Count; jt++)
            {
                if (string.Equals(Traces[jt].Jalur, jalur, StringComparison.Ordinal))
                {
                    Traces[jt].PropertyChanged -= OnRecordingPropertyChanged;
                    DeleteRecordingFile(Traces[jt]);
                    Traces.RemoveAt(jt);
                    break;
                }
            }
            // The plot is redrawn even when no trace matched.
            RefreshSweepPlot();
        }

        /// <summary>
        /// When AutoScaleCheck is checked, every trace whose Tampil is set is drawn. Otherwise the
        /// loop starts at the last index, so only the newest trace is drawn and Tampil is ignored.
        /// Traces need at least two X values.
        /// </summary>
        private void RenderOverlays()
        {
            if (Traces.Count == 0) return;
            double kiri = ViewLeft, kanan = ViewRight;
            bool semua = AutoScaleCheck != null && AutoScaleCheck.IsChecked;
            for (int idx = (semua ? 0 : Traces.Count - 1); idx < Traces.Count; idx++)
            {
                CaptureTrace jejak = Traces[idx];
                if (!semua || jejak.Tampil)
                {
                    if (jejak.XValues != null && jejak.XValues.Length >= 2)
                    {
                        RenderRecordingPlot(jejak);
                        if (jejak.Traces != null && jejak.Traces.Length != 0)
                        {
                            // Traces with phase bands are drawn band by band in band colours.
                            // Anchors are added only for the active trace in phase mode when the
                            // last result is not a short pattern.
                            RenderSegments(jejak, kiri, kanan);
                            if (IsPhaseMode && jejak == ActiveTrace && (LastAnalysisResult == null || !PmicDiagram.BootReport.IsShortPattern(LastAnalysisResult.Pola))) PlotPhaseAnchors(jejak);
                        }
                        else
                        {
                            // The slice is widened by one point on each side so the line reaches
                            // the plot edges. For example, with X [0,1,2,3,4] and view 1.5 to 3.2,
                            // the bound indices 2 and 4 widen to 1 and 5, copying 4 points. This
                            // assumes FirstIndexAtOrAbove returns the first index whose value is
                            // at or above the bound.
                            int awal = FirstIndexAtOrAbove(jejak.XValues, jejak.XValues.Length, kiri);
                            int akhir = FirstIndexAtOrAbove(jejak.XValues, jejak.XValues.Length, kanan);
                            if (awal > 0) awal--;
                            if (akhir < jejak.XValues.Length) akhir++;
                            int panj = akhir - awal;
                            if (panj >= 2)
                            {
                                double[] xs;
                                double[] ys;
                                // Up to 2000 points are copied directly and larger slices are
                                // decimated. YValues is read with XValues bounds, so it must be at
                                // least as long as XValues.
                                if (panj <= 2000)
                                {
                                    xs = new double[panj];
                                    ys = new double[panj];
                                    Array.Copy(jejak.XValues, awal, xs, 0, panj);
                                    Array.Copy(jejak.YValues, awal, ys, 0, panj);
                                }
                                else DecimateForPlot(jejak.XValues, jejak.YValues, awal, panj, out xs, out ys);
                                Scatter garis = MainPlot.Plot.Add.Scatter(xs, ys);
                                garis.Color = jejak.Tint;
                                garis.LineWidth = 1.0f;
                                garis.MarkerSize = 0;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Draws LowValues as X against HighValues as Y on VoltageAxis, in the envelope colour. It
        /// uses the same one-point widening and 2000-point limit, and HighValues must be at least
        /// as long as LowValues.
        /// </summary>
        private void RenderRecordingPlot(CaptureTrace item)
        {
            if (item.LowValues == null || item.LowValues.Length < 2) return;
            int awal = FirstIndexAtOrAbove(item.LowValues, item.LowValues.Length, ViewLeft);
            int akhir = FirstIndexAtOrAbove(item.LowValues, item.LowValues.Length, ViewRight);
            if (awal > 0) awal--;
            if (akhir < item.LowValues.Length) akhir++;
            int panj = akhir - awal;
            if (panj < 2) return;
            double[] xs;
            double[] ys;
            if (panj <= 2000)
            {
                xs = new double[panj];
                ys = new double[panj];
                Array.Copy(item.LowValues, awal, xs, 0, panj);
                Array.Copy(item.HighValues, awal, ys, 0, panj);
            }
            else DecimateForPlot(item.LowValues, item.HighValues, awal, panj, out xs, out ys);
            Scatter garis = MainPlot.Plot.Add.Scatter(xs, ys);
            garis.Color = EnvelopeColor;
            garis.LineWidth = 1.0f;
            garis.MarkerSize = 0;
            garis.Axes.YAxis = VoltageAxis;
        }

        /// <summary>
        /// Each band runs from Time to Level (as BuildSegmentRanges fills them), clipped to the
        /// view. Only the end index is widened by one point. The band whose caption matches the
        /// phase label at FirstTraceIndex is drawn at 2.5 instead of 1.5 while phase mode is on.
        /// </summary>
        private void RenderSegments(CaptureTrace item, double kiri, double kanan)
        {
            int pointCount = item.XValues.Length;
            for (int bandIndex = 0; bandIndex < item.Traces.Length; bandIndex++)
            {
                var band = item.Traces[bandIndex];
                double mula = band.Time < kiri ? kiri : band.Time;
                double akhir = band.Level > kanan ? kanan : band.Level;
                if (akhir <= mula) continue;
                int idxMula = FirstIndexAtOrAbove(item.XValues, pointCount, mula);
                int idxAkhir = FirstIndexAtOrAbove(item.XValues, pointCount, akhir);
                if (idxAkhir < pointCount) idxAkhir++;
                int panj = idxAkhir - idxMula;
                if (panj < 2) continue;
                double[] xs;
                double[] ys;
                if (panj <= 2000)
                {
                    xs = new double[panj];
                    ys = new double[panj];
                    Array.Copy(item.XValues, idxMula, xs, 0, panj);
                    Array.Copy(item.YValues, idxMula, ys, 0, panj);
                }
                else DecimateForPlot(item.XValues, item.YValues, idxMula, panj, out xs, out ys);
                Scatter garis = MainPlot.Plot.Add.Scatter(xs, ys);
                garis.Color = band.Tint;
                garis.LineWidth = (IsPhaseMode && FirstTraceIndex >= 0 && band.Caption == PhaseLabel(FirstTraceIndex))
                    ? 2.5f : 1.5f;
                garis.MarkerSize = 0;
            }
        }

        public void SetelTuanRumahHasil(Grid grid)
        {
        }

        /// <summary>
        /// Creates the report window once and only when RootGrid exists. It is placed in grid cell
        /// (2, 0) and docked at 560, and its Lapor event is marshalled through InvokeOnUiThread.
        /// </summary>
        private void EnsureResultWindow()
        {
            if (ReportWindow != null) return;
            if (RootGrid == null) return;
            ReportWindow = new JendelaLaporan(RootGrid, "ANALYSIS RESULT",
                new string[] { "OBSERVASI", "ANALISIS" });
            ReportWindow.Pasang(2, 0);
            ReportWindow.Labuhkan(560);
            ReportWindow.Lapor += InvokeOnUiThread;
        }

        public void TampilkanLagiHasil()
        {
            // Does nothing until EnsureResultWindow has created the window.
            if (ReportWindow != null) ReportWindow.BukaLagi();
        }

        private void OnAnalysisReady(object o, EventArgs e)
        {
            // State is reset only when HasilAnalisa.Ada is false, and the reset is queued on the
            // dispatcher rather than run inline.
            if (HasilAnalisa.Ada) return;
            Dispatcher.Dispatch(ResetState);
        }

        /// <summary>
        /// A trace matches by Status (case-insensitive) when both a status and the trace's status
        /// are set. Otherwise it matches by file name, and an empty name matches every trace. Each
        /// match gets its own copy of the bands shifted by its Offset, so a band 1.0 to 2.5 with
        /// Offset 0.4 becomes 0.6 to 2.1. The return value is the match count.
        /// </summary>
        private int ApplyOffsetToRecordings(PhaseBand[] pita, string namaBerkas, string status)
        {
            if (pita == null) return 0;
            bool pakaiStatus = !string.IsNullOrEmpty(status);
            int jumlah = 0;
            foreach (CaptureTrace jejak in Traces)
            {
                bool cocok;
                if (pakaiStatus && !string.IsNullOrEmpty(jejak.Status))
                    cocok = string.Equals(jejak.Status, status, StringComparison.OrdinalIgnoreCase);
                else
                    cocok = string.IsNullOrEmpty(namaBerkas) || MatchesFileName(jejak.Nama, namaBerkas);
                if (!cocok) continue;
                PhaseBand[] geser = new PhaseBand[pita.Length];
                for (int i = 0; i < pita.Length; i++)
                {
                    PhaseBand baru = new PhaseBand();
                    baru.Time = pita[i].Time - jejak.Offset;
                    baru.Level = pita[i].Level - jejak.Offset;
                    baru.Tint = pita[i].Tint;
                    baru.Caption = pita[i].Caption;
                    geser[i] = baru;
                }
                jejak.Traces = geser;
                jumlah++;
            }
            if (jumlah > 0) RefreshSweepPlot();
            return jumlah;
        }

        /// <summary>
        /// Matches names equal ignoring case, or with the same name without extension, so
        /// "run1.csv" matches "RUN1.txt". Empty input or a Path exception gives false.
        /// </summary>
        private static bool MatchesFileName(string nama, string pembanding)
        {
            if (string.IsNullOrEmpty(nama) || string.IsNullOrEmpty(pembanding)) return false;
            if (string.Equals(nama, pembanding, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                string dasarNama = Path.GetFileNameWithoutExtension(nama);
                string dasarPembanding = Path.GetFileNameWithoutExtension(pembanding);
                return !string.IsNullOrEmpty(dasarNama) && string.Equals(dasarNama, dasarPembanding, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The result is cached in a static field. The first successful call deletes files already
        /// in the folder, ignoring per-file failures, or creates the folder. On failure it stays
        /// null, so the next call tries again.
        /// </summary>
        private static string EnsureCacheFolder()
        {
            if (CacheFolder != null) return CacheFolder;
            try
            {
                string folder = Path.Combine(FileSystem.CacheDirectory, "rekaman-dibuka");
                if (Directory.Exists(folder))
                    foreach (string berkas in Directory.GetFiles(folder))
                        try { File.Delete(berkas); } catch { }
                else
                    Directory.CreateDirectory(folder);
                CacheFolder = folder;
            }
            catch
            {
                CacheFolder = null;
            }
            return CacheFolder;
        }

        /// <summary>
        /// Writes bytes under a counter prefix with invalid file-name characters replaced by
        /// underscores. For example, counter 7 and "a/b.csv" give "007-a_b.csv". The counter
        /// advances even if the write then fails. Empty data, no folder or any exception returns
        /// null.
        /// </summary>
        private static string SaveCaptureBytes(string nama, byte[] isi)
        {
            if (isi == null || isi.Length == 0) return null;
            string folder = EnsureCacheFolder();
            if (folder == null) return null;
            try
            {
                CaptureFileCounter++;
                string namaAman = nama == null ? "rekaman" : nama;
                char[] terlarang = Path.GetInvalidFileNameChars();
                for (int x = 0; x < terlarang.Length; x++)
                    namaAman = namaAman.Replace(terlarang[x], '_');
                string jalur = Path.Combine(folder,
                    CaptureFileCounter.ToString("D3", CultureInfo.InvariantCulture) + "-" + namaAman);
                File.WriteAllBytes(jalur, isi);
                return jalur;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Label holds the cached file path. Clearing it makes a second call a no-op, and
        /// AnalyzeRecordingFile then reports the copy as missing.
        /// </summary>
        private static void DeleteRecordingFile(CaptureTrace jejak)
        {
            if (jejak == null || string.IsNullOrEmpty(jejak.Label)) return;
            try { File.Delete(jejak.Label); } catch { }
            jejak.Label = null;
        }

        private void MaybeScheduleAnalysis()
        {
            // Analysis is scheduled only when ToneMode is exactly "none" and no sequence is
            // active.
            if (IsAnalysisScheduled) return;
            if (ToneMode != "none") return;
            if (IsSequenceActive) return;
            // At least two samples are needed before analysis is scheduled. IsAnalysisScheduled keeps it
            // to one scheduling.
            if (RecordedCountA < 2) return;
            IsAnalysisScheduled = true;
            Dispatcher.Dispatch(StartAnalysis);
        }

        private void DispatchRecordingAction(CaptureTrace jejak)
        {
            // The runner carries the page and the trace. Its Run method is queued on the
            // dispatcher, and nothing is queued for a null trace.
            AnalysisRunner runner = new AnalysisRunner();
            runner.Page = this;
            runner.Scope = jejak;
            if (runner.Scope == null) return;
            Dispatcher.Dispatch(runner.Run);
        }

        private JalankanAnalisa.Hasil BuildCurrentResult()
        {
            // Only the first RecordedCountA samples are copied, so analysis gets arrays sized to
            // the recorded data. The live buffers are not handed over.
            double[] waktu = new double[RecordedCountA];
            double[] arus = new double[RecordedCountA];
            Array.Copy(CurrentTimes, waktu, RecordedCountA);
            Array.Copy(CurrentValues, arus, RecordedCountA);
            return JalankanAnalisa.DariLarik(waktu, arus,
                RecordingBannerText);
        }

        /// <summary>
        /// Analysis reads the cached copy named by Label, not the on-screen arrays. A missing copy,
        /// or CaptureFile.Plain returning null with its error text, becomes a result carrying only
        /// the name and Galat.
        /// </summary>
        private static JalankanAnalisa.Hasil AnalyzeRecordingFile(CaptureTrace jejak)
        {
            if (string.IsNullOrEmpty(jejak.Label) || !File.Exists(jejak.Label))
                return CreateErrorResult(jejak.Nama,
                    Bahasa.Translate("Salinan berkas asalnya sudah tidak ada, dan menyusunnya ulang dari layar akan membuang kanal tegangan, kanal 3, dan kepala berkasnya. Buka berkas itu lagi lewat OPEN CSV."));
            string galat;
            string teks = CaptureFile.Plain(File.ReadAllBytes(jejak.Label), out galat);
            if (teks == null)
                return CreateErrorResult(jejak.Nama,
                    Bahasa.Translate("Gagal membuka segel berkas: ") + galat);
            JalankanAnalisa.Hasil ke = JalankanAnalisa.DariTeks(teks, jejak.Nama);
            // Folder comes from Jalur's directory, or an empty string when Jalur has none.
            ke.Folder = Path.GetDirectoryName(jejak.Jalur) ?? "";
            return ke;
        }

        private static JalankanAnalisa.Hasil CreateErrorResult(string nama, string galat)
        {
            return new JalankanAnalisa.Hasil
            {
                NamaRekaman = nama ?? "",
                Galat = galat
            };
        }

        /// <summary>
        /// Turns analysis segments into time bands, clamping indices into the Waktu array. For
        /// example, with 100 samples a segment 90 to 120 becomes Waktu[90] to Waktu[99]. Inverted
        /// or zero-length bands are dropped, and the method returns null when no band remains.
        /// </summary>
        private static PhaseBand[] BuildSegmentRanges(JalankanAnalisa.Hasil hasil)
        {
            if (hasil == null || hasil.Sidik == null || hasil.Sidik.Segments == null ||
                hasil.Sidik.Segments.Count == 0 || hasil.Waktu == null || hasil.Waktu.Length == 0)
                return null;
            List<PhaseBand> daftar = new List<PhaseBand>(hasil.Sidik.Segments.Count);
            for (int i = 0; i < hasil.Sidik.Segments.Count; i++)
            {
                WaveSegment segmen = hasil.Sidik.Segments[i];
                int awal = segmen.StartIndex < 0 ? 0 : segmen.StartIndex;
                int akhir = segmen.EndIndex >= hasil.Waktu.Length ? hasil.Waktu.Length - 1 : segmen.EndIndex;
                if (akhir < awal) continue;
                PhaseBand pita = new PhaseBand();
                pita.Time = hasil.Waktu[awal];
                pita.Level = hasil.Waktu[akhir];
                pita.Tint = ScottPlot.Color.FromHex(JalankanAnalisa.HexSegmen(segmen.Kind));
                pita.Caption = segmen.Kind.ToString();
                if (pita.Level > pita.Time) daftar.Add(pita);
            }
            return daftar.Count == 0 ? null : daftar.ToArray();
        }

        private void ShowResult(JalankanAnalisa.Hasil hasil)
        {
            RebuildPhaseView(hasil);
            RebuildSegmentList(hasil);
        }

        /// <summary>
        /// Clears rows, plot hosts and trace indices, and resets FirstTraceIndex to -1, which also
        /// turns off the thick band in RenderSegments. A null result, a missing phase, or a short
        /// pattern leaves just one info label.
        /// </summary>
        private void RebuildPhaseView(JalankanAnalisa.Hasil hasil)
        {
            if (ResultStack == null) return;
            ResultStack.Children.Clear();
            PlotHosts.Clear();
            TraceIndices.Clear();
            FirstTraceIndex = -1;
            if (hasil == null)
            {
                ResultStack.Children.Add(CreateInfoLabel(Bahasa.Translate("belum ada hasil analisa")));
                return;
            }
            if (hasil.Fase == null)
            {
                ResultStack.Children.Add(CreateInfoLabel(Bahasa.Translate("tahap boot tidak dianalisa")));
                return;
            }
            if (PmicDiagram.BootReport.IsShortPattern(hasil.Pola))
            {
                ResultStack.Children.Add(CreateInfoLabel(Bahasa.Translate("arus short — tahap boot tidak berlaku")));
                return;
            }
            // An unusable phase adds a note but still falls through to build the rows.
            if (!hasil.Fase.Usable || hasil.Fase.ReachedPhase < 0)
                ResultStack.Children.Add(CreateInfoLabel(Bahasa.Translate("penanda terlalu sedikit untuk menomori fase")));
            string[] statuses = PmicDiagram.BootReport.PhaseStatusesFor(hasil.Fase);
            string[] names = BootPhaseMap.PhaseNamesFor(hasil.Meta == null ? "" : hasil.Meta.Platform);
            // Exactly six rows are built, so the names and statuses arrays must each hold at least
            // six entries.
            for (int i = 0; i < 6; i++)
                ResultStack.Children.Add(BuildPhaseRow(hasil, i, names[i], statuses[i]));
            RefreshPhaseHighlights();
        }

        #endregion
    }
}
