/*
 * Runs recording analysis and then keeps the page's shared state in step: LastAnalysisResult,
 * ActiveTrace, LastFingerprint and CaptureSignature. Several methods open a separate window around
 * a page, hand it JendelaInduk, and await the page's Completion task. A null completion is treated
 * as a cancel. The journal and verdict actions work on LastAnalysisResult, so they only do
 * something after a reload has succeeded. Saving a capture shows the AI prompt steps, copies the
 * prompt, and then waits for the answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public partial class CurrentScopePage : ContentPage
{
    /// <summary>
    /// Analysis runs inside the OpenSessionAsync scope, which is disposed whether analysis returns
    /// or throws. On an exception or a result that is not Ok, only the status line changes, and the
    /// earlier result stays in place.
    /// </summary>
    private async Task ReloadRecordingAsync(CaptureTrace recording)
    {
        JalankanAnalisa.Hasil hasil;
        try
        {
            using (await OpenSessionAsync(Bahasa.Translate("Menganalisa rekaman…")))
            {
                // A null recording means the live capture is analysed through BuildCurrentResult
                // instead of a file.
                hasil = recording == null ? BuildCurrentResult() : AnalyzeRecordingFile(recording);
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage(Bahasa.Translate("ANALISA GAGAL — ") + ex.Message);
            return;
        }
        if (hasil == null || !hasil.Ok)
        {
            // A null result gets a generic "unreadable" message, while a failed result shows its
            // own Galat text.
            SetStatusMessage(Bahasa.Translate("ANALISA GAGAL — ") + (hasil == null ? Bahasa.Translate("Rekamannya tidak dapat dibaca.") : hasil.Galat));
            return;
        }
        // Page state is replaced only at this point, after analysis has succeeded.
        LastAnalysisResult = hasil;
        ActiveTrace = recording;
        // Without a recording (live result), the offset falls back to 0.
        ActiveTraceOffset = recording == null ? 0d : recording.Offset;
        // These are reset to NaN and -1 so values from the previous recording are not carried
        // over.
        LastSampleTime = double.NaN;
        FirstTraceIndex = -1;
        HasilAnalisa.Setel(hasil.NamaRekaman, hasil.Observasi, hasil.Analisis, hasil.Keadaan);
        if (ReportWindow != null)
        {
            // The report window is refilled only if it is already open, with the observation and
            // analysis text.
            ReportWindow.Isi(new string[2] { hasil.Observasi, hasil.Analisis }, Bahasa.Translate("HASIL · ") + hasil.NamaRekaman);
        }
        // The return value is the number of traces that were coloured. CaptureId is passed as null
        // when the result has no Meta.
        int colouredCount = ApplyOffsetToRecordings(GetBandsForMode(hasil), hasil.NamaRekaman, hasil.Meta == null ? null : hasil.Meta.CaptureId);
        ShowResult(hasil);
        if (colouredCount == 0)
        {
            // RefreshSweepPlot is called here only when no trace was coloured.
            RefreshSweepPlot();
        }
        string statusText = Bahasa.Translate("DIANALISA — ") + hasil.NamaRekaman;
        // Suffixes stack up: a missing Fase and zero coloured traces together add both notes.
        if (hasil.Fase == null)
        {
            statusText += Bahasa.Translate("  ·  lapisan boot tidak dijalankan");
        }
        if (colouredCount == 0)
        {
            statusText += Bahasa.Translate("  ·  jejaknya tidak diwarnai");
        }
        SetStatusMessage(statusText);
        // Failures while refreshing the verdict panel are swallowed, so a successful reload keeps
        // its status message.
        try
        {
            RefreshVerdictPanel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// caseName only appears in the message text. Only the "Copy Prompt" button makes DisplayAlert
    /// return true; "Close" ends here.
    /// </summary>
    private async Task SaveCaptureAsync(string caseName, string prompt, string promptText, bool isReadOnlyFolder)
    {
        StringBuilder sb = new StringBuilder(1024);
        sb.Append("Case saved: ").Append(caseName).Append("\n");
        sb.Append(prompt).Append("\n\n");
        if (isReadOnlyFolder)
        {
            sb.Append("Note: the app folder is not writable, so this case is saved in Documents.\n\n");
        }
        sb.Append(Bahasa.Translate("Langkah berikutnya:\n"));
        sb.Append("1. Press \"Copy Prompt\" below.\n");
        sb.Append("2. Open ChatGPT or Claude, then paste the prompt.\n");
        sb.Append("3. Attach capture.png from the folder above.\n");
        sb.Append("4. Copy the AI answer, then press \"Save Answer\".\n\n");
        sb.Append(GuessWarningText);
        if (!await DisplayAlert("AI prompt ready", sb.ToString(), "Copy Prompt", "Close"))
        {
            return;
        }
        try
        {
            // If copying fails, an alert is shown and WaitForAiAnswerAsync is never reached.
            await Clipboard.Default.SetTextAsync(promptText);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Copy failed", ex.Message, "Close");
            return;
        }
        await WaitForAiAnswerAsync(prompt, promptText);
    }

    /// <summary>
    /// When reuseExisting is true, no form is opened and null is returned if nothing was saved yet.
    /// Otherwise the identity form is shown and null means it was cancelled.
    /// </summary>
    private async Task<CaptureFingerprint> ReadFingerprintAsync(bool reuseExisting)
    {
        if (reuseExisting)
        {
            if (LastFingerprint == null)
            {
                SetStatusMessage(Bahasa.Translate("BELUM ADA SIDIK JARI — simpan sekali dulu lewat formnya."));
                return null;
            }
            // All the edits below are made on this Copy of LastFingerprint.
            CaptureFingerprint reused = LastFingerprint.Copy();
            reused.Note = string.Empty;
            // The board match is checked before Brand and Model are overwritten from the current
            // board choice, so it judges the stored values.
            bool matches = IsBoardMatch(reused);
            if (PilihanPapan.Kini.AdaPapan)
            {
                reused.Brand = PilihanPapan.Kini.Merek;
                reused.Model = PilihanPapan.Kini.Tipe;
            }
            // Example: if the stored board does not match, or the Condition is empty, the current
            // fault's KunciSidik replaces the Condition.
            if (!matches || string.IsNullOrEmpty(reused.Condition))
            {
                reused.Condition = PilihanKeluhan.Fault.KunciSidik;
            }
            reused.IdentitySource = "reused";
            return reused;
        }
        // IsArmed decides the mode string that is handed to the form.
        string mode = IsArmed ? "trigger" : "power_on";
        CaptureFingerprint draft = LastFingerprint != null ? LastFingerprint.Copy() : new CaptureFingerprint();
        if (!IsBoardMatch(draft) || draft.Condition.Length == 0)
        {
            draft.Condition = PilihanKeluhan.Fault.KunciSidik;
        }
        CaptureFingerprintPage page = new CaptureFingerprintPage(draft, mode, true);
        Window window = new Window(page);
        window.Title = Bahasa.Translate("Identitas Handphone");
        window.Width = 560d;
        window.Height = 820d;
        page.JendelaInduk = window;
        Application.Current.OpenWindow(window);
        CaptureFingerprint result = await page.Completion;
        // On cancel, LastFingerprint is left unchanged.
        if (result == null)
        {
            return null;
        }
        // Only the stored copy gets Note cleared and the board fields overridden. The returned
        // result keeps what the form produced.
        LastFingerprint = result.Copy();
        LastFingerprint.Note = string.Empty;
        if (PilihanPapan.Kini.AdaPapan)
        {
            LastFingerprint.Brand = PilihanPapan.Kini.Merek;
            LastFingerprint.Model = PilihanPapan.Kini.Tipe;
        }
        return result;
    }

    /// <summary>
    /// Unlike the verdict action, this only requires that a result exists, not that it is Ok. The
    /// journal window is opened but not awaited.
    /// </summary>
    private async Task OpenJournalAsync()
    {
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null)
        {
            await DisplayAlert(Bahasa.Translate("JURNAL VONIS"), Bahasa.Translate("Belum ada rekaman yang dianalisa, jadi belum ada jurnal untuk dibuka. Tekan RUN, atau buka satu rekaman lewat OPEN CSV."), Bahasa.Translate("Tutup"));
            return;
        }
        JurnalVonis jurnal;
        try
        {
            // The journal folder is resolved from the current result, and read errors are reported
            // in an alert.
            jurnal = JurnalVonisIO.Baca(ResolveJournalFolder(hasil));
        }
        catch (Exception ex)
        {
            await DisplayAlert(Bahasa.Translate("JURNAL VONIS"), Bahasa.Translate("Gagal membaca jurnal: ") + ex.Message, Bahasa.Translate("Tutup"));
            return;
        }
        JurnalPage page = new JurnalPage(jurnal);
        Window window = new Window(page);
        window.Title = Bahasa.Translate("Jurnal vonis");
        window.Width = 720d;
        window.Height = 760d;
        page.JendelaInduk = window;
        Application.Current.OpenWindow(window);
    }

    /// <summary>
    /// initialVonis is passed through to the page. A null completion means nothing is written.
    /// </summary>
    private async Task OpenVerdictAsync(Vonis initialVonis)
    {
        JalankanAnalisa.Hasil hasil = LastAnalysisResult;
        if (hasil == null || !hasil.Ok)
        {
            await DisplayAlert(Bahasa.Translate("VONIS"), Bahasa.Translate("Vonis itu milik sebuah rekaman, dan belum ada rekaman yang dianalisa. Tekan RUN, atau buka satu rekaman lewat OPEN CSV."), Bahasa.Translate("Tutup"));
            return;
        }
        ReportData inputs = BuildVerdictContext(hasil);
        VonisPage page = new VonisPage(inputs.Detail, hasil.NamaRekaman, inputs.Remark, inputs.Title, inputs.Summary, inputs.Verdict, inputs.Verdicts, initialVonis);
        Window window = new Window(page);
        // When the context already holds a verdict, the window is titled as a correction, and the
        // status text further down says so too.
        window.Title = inputs.Verdict == null ? Bahasa.Translate("Vonis") : Bahasa.Translate("Koreksi vonis");
        window.Width = 560d;
        window.Height = 760d;
        page.JendelaInduk = window;
        Application.Current.OpenWindow(window);
        Vonis vonis = await page.Completion;
        if (vonis == null)
        {
            return;
        }
        try
        {
            // The verdict is appended to the journal in the folder given by inputs.Footer. That
            // same folder's journal path is shown in the status.
            JurnalVonisIO.Tambah(inputs.Footer, vonis);
        }
        catch (Exception ex)
        {
            await DisplayAlert(Bahasa.Translate("GAGAL MENULIS JURNAL"), ex.Message, Bahasa.Translate("Tutup"));
            return;
        }
        // Atribusi.Terbukti gets the literal "TERBUKTI", and every other level uses
        // Kosakata.AtribusiKeTeks.
        string level = vonis.Tingkat == Atribusi.Terbukti ? "TERBUKTI" : Kosakata.AtribusiKeTeks(vonis.Tingkat);
        SetStatusMessage(string.Concat(new string[]
        {
            inputs.Verdict == null ? Bahasa.Translate("VONIS TERSIMPAN") : Bahasa.Translate("KOREKSI TERSIMPAN"),
            " — ",
            Kosakata.BentukLabel(vonis.Bentuk),
            " · ",
            Kosakata.SistemLabel(vonis.Sistem),
            " · ",
            level,
            "  ·  ",
            JurnalVonisIO.PathUntukFolder(inputs.Footer)
        }));
        // Here the refresh is not wrapped in a try, unlike in ReloadRecordingAsync.
        RefreshVerdictPanel();
    }

    /// <summary>
    /// The form is pre-filled from CaptureSignature. On cancel, nothing is saved and only the
    /// status changes. Any exception along the way ends up in the status line.
    /// </summary>
    private async Task SaveRecordingAsync(CaptureTrace recording, string extraIdentity)
    {
        try
        {
            CaptureFingerprint draft = CaptureSignature != null ? CaptureSignature.Copy() : new CaptureFingerprint();
            draft.Note = string.Empty;
            CaptureFingerprintPage page = new CaptureFingerprintPage(draft, "power_on", false);
            Window window = new Window(page);
            window.Title = Bahasa.Translate("Identitas rekaman CSV");
            window.Width = 560d;
            window.Height = 820d;
            page.JendelaInduk = window;
            Application.Current.OpenWindow(window);
            CaptureFingerprint identity = await page.Completion;
            if (identity == null)
            {
                SetStatusMessage(Bahasa.Translate("TANPA IDENTITAS — rekaman dianalisa dengan penamaan umum."));
                return;
            }
            CaptureSignature = identity.Copy();
            // The writer uses InvariantCulture, so formatted values do not depend on the user's
            // locale. extraIdentity is appended after the identity block.
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                identity.WriteIdentitas(writer);
                writer.Write(extraIdentity);
                string savedPath = SaveCaptureBytes(recording.Nama, Encoding.UTF8.GetBytes(writer.ToString()));
                if (savedPath != null)
                {
                    // Only when SaveCaptureBytes returns a path is the file at the old Label
                    // deleted, with errors ignored. Label is then pointed at the new path.
                    try
                    {
                        if (!string.IsNullOrEmpty(recording.Label))
                        {
                            File.Delete(recording.Label);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    recording.Label = savedPath;
                }
            }
        }
        catch (Exception ex)
        {
            SetStatusMessage(Bahasa.Translate("IDENTITAS GAGAL DIPAKAI — ") + ex.Message);
        }
    }

    private async Task<AiContext> AskAiContextAsync()
    {
        // The selected and hovered trace indices are passed to the page. The method returns
        // whatever the page's Completion yields.
        AiContextPage page = new AiContextPage(SelectedTraceIndex, HoveredTraceIndex);
        Window window = new Window(page);
        window.Title = "Context for the AI";
        window.Width = 420d;
        window.Height = 380d;
        page.JendelaInduk = window;
        Application.Current.OpenWindow(window);
        return await page.Completion;
    }
}
