using System.Globalization;
using System.Text;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// The run sequence and the trigger, the capture files and the small handlers the panels hand out.
/// </summary>
public partial class CurrentScopePage : ContentPage
{
    // Pre-trigger history while armed: current in FastTimes/FastValues, supply in
    // SlowSupplyTimes/SlowSupplyValues, both as rings.
    int TriggerRingNext, TriggerRingCount;
    int PowerRingNext, PowerRingCount;
    bool ArmedAbove;

    /// <summary>
    /// Starts or ends the run each tick. A RUN press only raises the request; the sweep starts here
    /// once samples flow, so its zero is the moment the supply is switched on.
    /// </summary>
    void UpdateSweepProgress()
    {
        if (IsStartPending)
        {
            if (LastHostSeconds <= 0d)
            {
                if ((DateTime.UtcNow - StartedAt).TotalSeconds > MaxWaitSeconds)
                {
                    IsStartPending = false;
                    SetStatusMessage(Bahasa.Translate("TIDAK ADA SAMPEL — alat tidak mengirim data. Periksa sambungannya, lalu tekan RUN lagi."));
                }
                return;
            }
            IsStartPending = false;
            BeginCapture();
            IsTriggered = false;
            IsSequenceActive = true;
            HasSweepStarted = true;
            SequenceStartSeconds = LastHostSeconds;
            CurrentPhase = CaptureLevel.Low;
            RelaySwitch?.Nyalakan();
            RunToggleButton.Text = "STOP";
            SetStatusMessage(StatusText());
            return;
        }
        // The sweep closed itself (window or buffer full): the sequence ends with the supply off, so
        // the next RUN records a fresh power-on, and the capture goes to analysis.
        if (IsSequenceActive && CurrentPhase != CaptureLevel.Low)
        {
            IsSequenceActive = false;
            RelaySwitch?.Padam();
            RunToggleButton.Text = "RUN";
            SetStatusMessage(StatusText());
            MaybeScheduleAnalysis();
            return;
        }
        if (CurrentPhase == CaptureLevel.Low) ProgressTick++;
    }

    void BeginCapture()
    {
        ResetCapture();
        IsFrozen = false;
        IsAnalysisScheduled = false;
        ToneMode = "none";
    }

    /// <summary>
    /// Ends a running sequence where it stands: the supply goes off, a sweep in progress is closed
    /// with what it holds, and the tone names why it stopped.
    /// </summary>
    void StopRun(string pesan, string nada)
    {
        IsStartPending = false;
        IsSequenceActive = false;
        ToneMode = nada;
        RelaySwitch?.Padam();
        if (CurrentPhase == CaptureLevel.Low)
        {
            LastWindowStart = LastHostSeconds - SequenceStartSeconds;
            EndSequence();
        }
        RunToggleButton.Text = "RUN";
        RefreshSweepPlot();
        SetStatusMessage(pesan);
    }

    /// <summary>
    /// Arms the trigger. Armed while the current is already above the level, the trigger first
    /// waits for it to fall.
    /// </summary>
    void StartArmed()
    {
        BeginCapture();
        IsTriggered = false;
        ArmedAbove = !double.IsNaN(LastCurrentMa) && LastCurrentMa >= TriggerMilliAmps;
        IsTriggerArmed = !ArmedAbove;
        CurrentPhase = CaptureLevel.Minimal;
        RunToggleButton.Text = "STOP";
        SetStatusMessage(StatusText());
        RefreshSweepPlot();
    }

    /// <summary>
    /// The trigger fired at host time t: the sweep starts there, and the pre-trigger history goes
    /// in front of it at negative times.
    /// </summary>
    void CaptureTriggerEvent(double t)
    {
        IsTriggerArmed = false;
        IsTriggered = true;
        HasSweepStarted = true;
        LastTriggerLevel = TriggerMilliAmps;
        SequenceStartSeconds = t;
        RecordedCountA = 0;
        RecordedCountB = 0;
        CopyRing(FastTimes, FastValues, TriggerRingNext, TriggerRingCount, out double[] xs, out double[] ys);
        for (int i = 0; i < xs.Length; i++) AppendSample(CurrentTimes, CurrentValues, ref RecordedCountA, xs[i] - t, ys[i]);
        CopyRing(SlowSupplyTimes, SlowSupplyValues, PowerRingNext, PowerRingCount, out xs, out ys);
        for (int i = 0; i < xs.Length; i++) AppendSample(SupplyTimes, SupplyValues, ref RecordedCountB, xs[i] - t, ys[i]);
        CurrentPhase = CaptureLevel.Low;
    }

    void PushTriggerSample(double t, double ma) => PushRing(FastTimes, FastValues, ref TriggerRingNext, ref TriggerRingCount, t, ma);

    void PushPowerSample(double t, double volt) => PushRing(SlowSupplyTimes, SlowSupplyValues, ref PowerRingNext, ref PowerRingCount, t, volt);

    void ResetTriggerBuffer()
    {
        TriggerRingNext = TriggerRingCount = 0;
        PowerRingNext = PowerRingCount = 0;
    }

    static void PushRing(double[] times, double[] values, ref int next, ref int count, double t, double v)
    {
        times[next] = t;
        values[next] = v;
        next = (next + 1) % times.Length;
        if (count < times.Length) count++;
    }

    /// <summary>
    /// The ring's content, oldest first.
    /// </summary>
    static void CopyRing(double[] times, double[] values, int next, int count, out double[] xs, out double[] ys)
    {
        xs = new double[count];
        ys = new double[count];
        int awal = (next - count + times.Length) % times.Length;
        for (int i = 0; i < count; i++)
        {
            xs[i] = times[(awal + i) % times.Length];
            ys[i] = values[(awal + i) % times.Length];
        }
    }

    /// <summary>
    /// Makes room in a full frozen recording: the oldest quarter is dropped in one move, so
    /// trimming runs once per quarter buffer instead of on every sample.
    /// </summary>
    static void TrimSamples(double[] times, double[] values, ref int count)
    {
        int buang = Math.Max(1, count / 4);
        if (buang > count) buang = count;
        Array.Copy(times, buang, times, 0, count - buang);
        Array.Copy(values, buang, values, 0, count - buang);
        count -= buang;
    }

    /// <summary>
    /// The relay's notes go to the status line; when the board has turned the session down, the
    /// note is also shown as an alert.
    /// </summary>
    void ShowAlertIfRejected(string teks)
    {
        SetStatusMessage(teks);
        ProbeService.SessionOutcome sesi = Probe?.LastSession;
        if (sesi == null || DemoMode.Active) return;
        if (sesi.Status != ProbeService.ActivationStatus.Rejected && sesi.Status != ProbeService.ActivationStatus.Unauthenticated
            && sesi.Status != ProbeService.ActivationStatus.NotRegistered) return;
        Dispatcher.Dispatch(async () => await DisplayAlert("BOARD ACTIVATION", teks, Bahasa.Translate("Tutup")));
    }

    /// <summary>
    /// A stored identity belongs to the selected board when brand and model match it. With no board
    /// selected there is nothing it could differ from.
    /// </summary>
    static bool IsBoardMatch(CaptureFingerprint sidik)
    {
        if (sidik == null) return false;
        if (!PilihanPapan.Kini.AdaPapan) return true;
        return string.Equals(sidik.Brand, PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
            && string.Equals(sidik.Model, PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase);
    }

    static string TimestampNow() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Documents\VALRORIO\Current Scope, made when missing (the documents folder too); the app
    /// data folder stands in where the system names no documents folder.
    /// </summary>
    static string GetCaptureFolder()
    {
        string dokumen = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(dokumen)) dokumen = FileSystem.AppDataDirectory;
        string folder = Path.Combine(dokumen, "VALRORIO", "Current Scope");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Writes the samples inside the view with the identity header: plain for a .csv path, sealed
    /// for any other.
    /// </summary>
    void WriteCaptureFile(string jalur, CaptureFingerprint sidik)
    {
        string teks = BuildCaptureText(sidik);
        if (string.Equals(Path.GetExtension(jalur), CaptureFile.PlainExtension, StringComparison.OrdinalIgnoreCase))
            CaptureFile.WritePlain(jalur, teks);
        else
            CaptureFile.WriteSealed(jalur, teks);
    }

    string BuildCaptureText(CaptureFingerprint sidik)
    {
        GetVisibleRange(CurrentTimes, RecordedCountA, out int offA, out int lenA);
        GetVisibleRange(SupplyTimes, RecordedCountB, out int offB, out int lenB);
        int periode = Probe == null ? 0 : Probe.AppliedReadPeriodMicroseconds;
        var run = new RunInfo
        {
            FirstSeconds = lenA > 0 ? CurrentTimes[offA] : 0,
            LastSeconds = lenA > 0 ? CurrentTimes[offA + lenA - 1] : 0,
            SampleRateSps = periode > 0 ? 1e6 / periode : 0,
            SampleCount = lenA,
            Mode = IsTriggered ? "trigger" : "run",
            ArmedAbove = ArmedAbove,
            Abort = ToneMode == "none" ? "none" : ToneMode,
        };
        if (IsTriggered)
        {
            run.TriggerSeconds = 0;
            run.TriggerMilliAmps = LastTriggerLevel;
        }
        // A RUN sweep's zero is the moment RUN switched the supply on (UpdateSweepProgress); the
        // page presses no power key of its own, so it knows no key press.
        else run.RailOnSeconds = 0;
        if (ToneMode != "none" && !double.IsNaN(LastWindowStart)) run.AbortSeconds = LastWindowStart;
        string id = Guid.NewGuid().ToString("N").Substring(0, 12);
        var w = new StringWriter(CultureInfo.InvariantCulture);
        sidik.WriteHeader(w, id, FullScaleTable[FullScaleTable.Length - 1], (int)Math.Round(run.SampleRateSps),
            Probe?.DeviceInfo?.HardwareRevision ?? "", run);
        // The 4-column form CurrentCsv reads back: current and supply each with its own time.
        w.Write("t_ch1_s,ch1_mA,t_ch2_s,ch2_V\n");
        for (int i = 0; i < Math.Max(lenA, lenB); i++)
        {
            if (i < lenA) w.Write(Num(CurrentTimes[offA + i], "0.######") + "," + Num(CurrentValues[offA + i], "0.####"));
            else w.Write(",");
            w.Write(",");
            if (i < lenB) w.Write(Num(SupplyTimes[offB + i], "0.######") + "," + Num(SupplyValues[offB + i], "0.####"));
            else w.Write(",");
            w.Write("\n");
        }
        return w.ToString();
    }

    static string Num(double v, string format) => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Saves the AI answer beside its case. An earlier answer is kept: the next one gets the first
    /// free number.
    /// </summary>
    void WriteAnalysisMarkdown(string jawaban, string folder)
    {
        Directory.CreateDirectory(folder);
        string jalur = Path.Combine(folder, "jawaban-ai.md");
        for (int n = 2; File.Exists(jalur); n++)
            jalur = Path.Combine(folder, "jawaban-ai-" + n.ToString(CultureInfo.InvariantCulture) + ".md");
        var sb = new StringBuilder();
        sb.Append("# AI answer · ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("\n\n");
        sb.Append("> ").Append(GuessWarningText).Append("\n\n");
        sb.Append(jawaban.Trim()).Append('\n');
        File.WriteAllText(jalur, sb.ToString(), new UTF8Encoding(false));
        SetStatusMessage(Bahasa.Translate("JAWABAN AI TERSIMPAN — ") + jalur);
    }

    private async void OnExportCsvClicked(object? sender, EventArgs e)
    {
        GetVisibleRange(CurrentTimes, RecordedCountA, out _, out int visibleA);
        GetVisibleRange(SupplyTimes, RecordedCountB, out _, out int visibleB);
        if (visibleA == 0 && visibleB == 0)
        {
            SetStatusMessage(Bahasa.Translate("TIDAK ADA YANG DIEKSPOR — tidak ada jejak di jendela ini."));
            return;
        }
        try
        {
            CaptureFingerprint sidik = LastFingerprint != null ? LastFingerprint.Copy() : new CaptureFingerprint();
            string jalur = await PickSaveFileAsync(sidik.SuggestedFileName(TimestampNow()), CaptureFile.PlainTypeLabel, CaptureFile.PlainExtension);
            if (jalur == null) return;
            WriteCaptureFile(jalur, sidik);
            SetStatusMessage(Bahasa.Translate("DIEKSPOR — ") + Path.GetFileName(jalur) + " · " + Path.GetDirectoryName(jalur));
        }
        catch (Exception ex)
        {
            SetStatusMessage(Bahasa.Translate("EKSPOR GAGAL — ") + ex.Message);
        }
    }

    /// <summary>
    /// Asks the symptom, then makes a case folder with the prompt and a picture of the plot, and
    /// hands over to the copy-and-wait dialogs. The case goes into the app folder, or into
    /// Documents when that is not writable.
    /// </summary>
    private async void OnCopyAiPromptClicked(object? sender, EventArgs e)
    {
        try
        {
            UpdateStatistics();
            if (StatSampleCount < 1)
            {
                SetStatusMessage(Bahasa.Translate("BELUM ADA JEJAK — rekam dulu, atau buka berkas."));
                return;
            }
            AiContext konteks = await AskAiContextAsync();
            if (konteks == null) return;
            SelectedTraceIndex = konteks.GejalaIndex;
            HoveredTraceIndex = konteks.KondisiIndex;
            string prompt = BuildAiPrompt(konteks);
            string nama = "ai-" + TimestampNow();
            bool tanpaFolderApp = false;
            string folder;
            try
            {
                folder = Path.Combine(FileSystem.AppDataDirectory, "kasus-ai", nama);
                Directory.CreateDirectory(folder);
            }
            catch (Exception)
            {
                tanpaFolderApp = true;
                folder = Path.Combine(GetCaptureFolder(), nama);
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(Path.Combine(folder, "prompt.txt"), prompt, new UTF8Encoding(false));
            MainPlot.Plot.SavePng(Path.Combine(folder, "capture.png"), 1200, 600);
            await SaveCaptureAsync(nama, folder, prompt, tanpaFolderApp);
        }
        catch (Exception ex)
        {
            SetStatusMessage(Bahasa.Translate("AI PROMPT GAGAL — ") + ex.Message);
        }
    }

    /// <summary>
    /// A link from the result window ("wave/...") moves the plot.
    /// </summary>
    sealed class RetryHandler
    {
        public CurrentScopePage Page;
        public string Key;

        public void Invoke() => Page.NavigateToWaveTarget(Key);
    }

    /// <summary>
    /// "Yes, link": opens the verdict form starting from the earlier verdict, or blank when there
    /// are several to choose from.
    /// </summary>
    sealed class LinkButtonHandler
    {
        public CurrentScopePage Page;
        public Vonis Verdict;

        public async void OnClicked(object sender, EventArgs e)
        {
            try { await Page.BukaVonisAsync(Verdict); }
            catch (Exception ex) { Page.SetStatusMessage(Bahasa.Translate("VONIS GAGAL — ") + ex.Message); }
        }
    }

    /// <summary>
    /// The confirm-or-correct panel: a quick verdict takes the tool's reading as it is; a
    /// correction opens the verdict form.
    /// </summary>
    sealed class ExportHandler
    {
        public CurrentScopePage Page;
        public ReportData Report;

        public void OnExport(object sender, EventArgs e) => Page.SaveQuickVerdict(Report);

        public async void OnExportAsync(object sender, EventArgs e)
        {
            try { await Page.BukaVonisAsync(null); }
            catch (Exception ex) { Page.SetStatusMessage(Bahasa.Translate("VONIS GAGAL — ") + ex.Message); }
        }
    }

    /// <summary>
    /// Analyses an opened recording from its cached original file.
    /// </summary>
    sealed class AnalysisRunner
    {
        public CurrentScopePage Page;
        public CaptureTrace Scope;

        public async void Run()
        {
            try { await Page.ReloadRecordingAsync(Scope); }
            catch (Exception ex) { Page.SetStatusMessage(Bahasa.Translate("ANALISA GAGAL — ") + ex.Message); }
        }
    }
}
