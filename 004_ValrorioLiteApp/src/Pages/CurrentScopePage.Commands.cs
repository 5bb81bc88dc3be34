/*
 * Runs the page's button commands: reopening the last analysis result, opening the journal and
 * verdict views, loading a recording from disk, starting or stopping a run, and saving a capture.
 * To load a recording, LoadAnalysisAsync picks a file, then CaptureFile.Plain and CurrentCsv.Read
 * turn its bytes into a current series and an optional voltage series. These become a CaptureTrace
 * that is added to Traces and plotted. The handlers are async void, so each one catches its own
 * exceptions and reports them through DisplayAlert or SetStatusMessage. Both pickers need the main
 * window handle before they can be shown.
 */
using System.Globalization;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Valrorio.Reference;
using PmicDiagram;
using Windows.Storage.Pickers;
using WinRT.Interop;

using M = Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

public partial class CurrentScopePage : ContentPage
{
    private async void OnOpenResultClicked(object? sender, EventArgs e)
    {
        // The result can be reopened only when ReportWindow exists and PernahTampil is set;
        // otherwise an alert explains how to produce one.
        if (ReportWindow is null || !ReportWindow.PernahTampil)
        {
            await DisplayAlert("ANALYSIS RESULT", Bahasa.Translate("Belum ada hasil analisa untuk dibuka. Tekan RUN, atau buka satu rekaman lewat OPEN CSV — analisanya berjalan sendiri sesudahnya."), Bahasa.Translate("Tutup"));
            return;
        }
        TampilkanLagiHasil();
    }
    private async void OnOpenJournalClicked(object? sender, EventArgs e)
    {
        try
        {
            await BukaJurnalAsync();
        }
        catch (Exception ex) { await DisplayAlert(Bahasa.Translate("JURNAL GAGAL"), ex.Message, Bahasa.Translate("Tutup")); }
    }
    private async void OnOpenCsvClicked(object? sender, EventArgs e)
    {
        // These are declared outside the try so that the save and the dispatch below run after the
        // session scope has closed, and still run after a caught exception.
        CaptureTrace? dimuat = null;
        string? teksTanpaSegel = null;
        try
        {
            var berkas = await LoadAnalysisAsync();
            if (berkas is null) return;
            using (await OpenSessionAsync(string.Format(Bahasa.Translate("Membuka rekaman {0}…"), berkas.FileName)))
            {
                // The whole file is held in memory because the raw bytes are needed again for
                // SaveCaptureBytes and LooksSealed.
                byte[] mentah;
                using (var sumber = berkas.Content)
                using (var penampung = new MemoryStream())
                {
                    berkas.Content.CopyTo(penampung);
                    mentah = penampung.ToArray();
                }
                // Plain gives null plus a reason when the bytes cannot become text, and loading
                // stops with that reason in the status bar.
                string? teks = CaptureFile.Plain(mentah, out string alasan);
                if (teks is null)
                {
                    SetStatusMessage(Bahasa.Translate("TIDAK DAPAT DIBUKA — ") + alasan);
                    return;
                }
                CurrentCsv.Result hasil;
                using (var aliran = CaptureFile.AsStream(teks))
                    hasil = CurrentCsv.Read(aliran, 600000);
                // A trace needs at least two current samples; a failed read or a shorter series
                // ends the load, and Error is appended when it is not empty.
                if (hasil is null || !hasil.Ok || hasil.Current.Count < 2)
                {
                    SetStatusMessage(Bahasa.Translate("TIDAK ADA KOLOM ARUS YANG DAPAT DIBACA") + (hasil is null || string.IsNullOrEmpty(hasil.Error) ? "." : " — " + hasil.Error));
                    return;
                }
                int n = hasil.Current.Count;
                var waktu = new double[n];
                var arus = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Times are made relative to Origin. For example, a sample at 12.5 with Origin
                    // 10.0 is plotted at 2.5, and Origin is kept in Offset.
                    waktu[i] = hasil.TimeCurrent[i] - hasil.Origin;
                    arus[i] = hasil.Current[i];
                }
                var jejak = new CaptureTrace();
                jejak.Jalur = berkas.ContentType;
                jejak.Nama = berkas.FileName;
                jejak.XValues = waktu;
                jejak.YValues = arus;
                // The voltage series is optional and is attached only when it has at least two
                // points, using LowValues for its times and HighValues for its values.
                if (hasil.TimeVolt.Count >= 2)
                {
                    int nv = hasil.TimeVolt.Count;
                    var waktuV = new double[nv];
                    var tegangan = new double[nv];
                    for (int i = 0; i < nv; i++)
                    {
                        waktuV[i] = hasil.TimeVolt[i] - hasil.Origin;
                        tegangan[i] = hasil.Volt[i];
                    }
                    jejak.LowValues = waktuV;
                    jejak.HighValues = tegangan;
                }
                LastFingerprintText = berkas.FileName;
                jejak.Label = SaveCaptureBytes(berkas.FileName, mentah);
                jejak.Enabled = ValrorioCaptureFormat.LooksSealed(mentah);
                jejak.Offset = hasil.Origin;
                var meta = CaptureMeta.Read(teks);
                jejak.Status = meta.CaptureId;
                // Text with no metadata is remembered so the recording is saved once the session
                // has closed.
                if (meta.Absent) teksTanpaSegel = teks;
                // Colours cycle by the number of traces already loaded. With four colours, for
                // example, the fifth trace reuses the first. The colour is chosen before any
                // clearing below.
                string warna = TraceColors[Traces.Count % TraceColors.Length];
                jejak.Tint = ScottPlot.Color.FromHex(warna);
                jejak.WarnaTeks = M.Color.FromArgb(warna);
                jejak.Tampil = true;
                jejak.PropertyChanged += OnRecordingPropertyChanged;
                // Unless AutoScaleCheck exists and is checked, earlier recordings are removed so
                // the new one replaces them.
                if (AutoScaleCheck is null || !AutoScaleCheck.IsChecked) ClearRecordings();
                Traces.Add(jejak);
                RefreshSweepPlot();
                SetStatusMessage(string.Format(Bahasa.Translate("DIMUAT — {0} · {1} titik"), jejak.Nama, n.ToString("N0", CultureInfo.InvariantCulture)));
                dimuat = jejak;
            }
        }
        catch (Exception ex) { SetStatusMessage(Bahasa.Translate("TIDAK DAPAT DIBUKA — ") + ex.Message); }
        if (dimuat is not null && teksTanpaSegel is not null)
            await SaveRecordingAsync(dimuat, teksTanpaSegel);
        // This is reached on every path, with null when nothing was loaded.
        DispatchRecordingAction(dimuat);
    }
    private async void OnRunClickedAsync(object? sender, EventArgs e)
    {
        // The button's meaning depends on state, checked in this order: stop an active sequence,
        // cancel a Minimal-phase arm, close a started sweep in the Low phase, then check the
        // connection, arming and the hold before requesting a start.
        if (IsSequenceActive) { StopRun(Bahasa.Translate("BERHENTI — catu dimatikan, sapuan ditutup di tempatnya."), "user"); return; }
        if (CurrentPhase == CaptureLevel.Minimal)
        {
            CurrentPhase = CaptureLevel.None;
            ResetTriggerBuffer();
            RunToggleButton.Text = "RUN";
            SetStatusMessage(Bahasa.Translate("SIAGA DIBATALKAN — tidak ada yang terekam."));
            return;
        }
        if (HasSweepStarted && CurrentPhase == CaptureLevel.Low)
        {
            ToneMode = "user";
            LastWindowStart = LastHostSeconds - SequenceStartSeconds;
            EndSequence();
            RefreshSweepPlot();
            SetStatusMessage(Bahasa.Translate("BERHENTI — sapuan ditutup di tempatnya. Tekan SAVE untuk menyimpannya."));
            return;
        }
        if (Probe is null || !Probe.IsConnected)
        { await DisplayAlert(Bahasa.Translate("BELUM TERSAMBUNG"), Bahasa.Translate("Sambungkan alat VALRORIO lebih dulu sebelum menjalankan urutan."), Bahasa.Translate("Tutup")); return; }
        if (IsArmed) { StartArmed(); return; }
        if (GerbangJeda.Menahan)
        { await DisplayAlert(Bahasa.Translate("DITAHAN"), Bahasa.Translate("Gerbang jeda sedang menahan, jadi catu tidak dapat dinaikkan sekarang."), Bahasa.Translate("Tutup")); return; }
        // The handler does not start the run here; it only sets IsStartPending and stamps
        // StartedAt in UTC.
        IsStartPending = true;
        StartedAt = DateTime.UtcNow;
    }
    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // IsSaving ignores repeated clicks while a save is being awaited, and finally clears it
        // whether or not the save threw.
        if (IsSaving) return;
        IsSaving = true;
        try
        {
            await SaveSealedCaptureAsync(false);
        }
        catch (Exception ex) { SetStatusMessage(Bahasa.Translate("SIMPAN GAGAL — ") + ex.Message); }
        finally { IsSaving = false; }
    }
    private async void OnOpenVerdictClicked(object? sender, EventArgs e)
    {
        try
        {
            await BukaVonisAsync(null);
        }
        catch (Exception ex) { await DisplayAlert(Bahasa.Translate("VONIS GAGAL"), ex.Message, Bahasa.Translate("Tutup")); }
    }
    private static async Task<string?> PickSaveFileAsync(string suggestedFileName, string fileTypeLabel, string extension)
    {
        nint jendela = WindowChrome.GetMainWindowHandle();
        // With no window handle, no dialog is shown and a path is built in the capture folder,
        // e.g. "run1" plus ".csv" gives run1.csv there.
        if (jendela == IntPtr.Zero)
            return Path.Combine(GetCaptureFolder(), suggestedFileName + extension);
        var pemilih = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = suggestedFileName,
            SettingsIdentifier = "Valrorio.CurrentScope"
        };
        pemilih.FileTypeChoices.Add(fileTypeLabel, new List<string> { extension });
        // A WinRT picker in a desktop app must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(pemilih, jendela);
        var berkas = await pemilih.PickSaveFileAsync();
        // The result is null when the user cancels the dialog.
        return berkas?.Path;
    }
    private async Task<ExportFile?> LoadAnalysisAsync()
    {
        nint jendela = WindowChrome.GetMainWindowHandle();
        if (jendela == IntPtr.Zero)
        {
            // Unlike the save picker, this one has no fallback path; it returns null and the
            // caller stops.
            SetStatusMessage(Bahasa.Translate("PEMILIH BERKAS BELUM BISA DIBUKA — jendelanya belum punya handle."));
            return null;
        }
        var pemilih = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SettingsIdentifier = "Valrorio.CurrentScope.Buka",
            FileTypeFilter = { ".gamiwave", ".csv", ".nexawave" }
        };
        InitializeWithWindow.Initialize(pemilih, jendela);
        var berkas = await pemilih.PickSingleFileAsync();
        if (berkas is null) return null;
        // ContentType carries the file's full path rather than a media type, and the caller owns
        // and disposes the read stream.
        return new ExportFile
        {
            FileName = berkas.Name,
            ContentType = berkas.Path,
            Content = new FileStream(berkas.Path, FileMode.Open, FileAccess.Read)
        };
    }
}
