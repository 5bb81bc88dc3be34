/*
 * Saves the traces in the visible window as a sealed capture file, records a quick verdict in the
 * verdict journal, and guides the user through copying an AI answer back from the clipboard.
 * Saving first checks that either trace has visible samples. It then reads a fingerprint, asks for
 * a path, and writes the file while a busy overlay is shown. Save failures become status messages,
 * while journal and answer failures are shown in alerts.
 */
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Valrorio.Lite.App.Pages;

public partial class CurrentScopePage : ContentPage
{
    /// <summary>
    /// Members are declared in ascending order, so their underlying values run from 0 for None to 4
    /// for High.
    /// </summary>
    private enum CaptureLevel
    {
        None,
        Minimal,
        Low,
        Medium,
        High,
    }

    private async Task SaveSealedCaptureAsync(bool includeHidden)
    {
        // Only the visible counts matter here; the start indexes are discarded.
        GetVisibleRange(CurrentTimes, RecordedCountA, out _, out int visibleA);
        GetVisibleRange(SupplyTimes, RecordedCountB, out _, out int visibleB);
        if (visibleA == 0 && visibleB == 0)
        {
            SetStatusMessage(Bahasa.Translate("TIDAK ADA YANG DISIMPAN — tidak ada jejak di jendela ini."));
            return;
        }
        // A null fingerprint ends the save with no further message from this method.
        CaptureFingerprint fingerprint = await ReadFingerprintAsync(includeHidden);
        if (fingerprint == null)
        {
            return;
        }
        try
        {
            // A null path means the save dialog was cancelled.
            string filePath = await PickSaveFileAsync(fingerprint.SuggestedFileName(TimestampNow()), "Sealed Valrorio capture", ".gamiwave");
            if (filePath == null)
            {
                return;
            }
            // When no overlay exists the session is null, and a using block on null skips
            // disposal, so the file is still written.
            using (await OpenSessionAsync(Bahasa.Translate("Menyimpan rekaman…")))
            {
                WriteCaptureFile(filePath, fingerprint);
            }
            SetStatusMessage(Bahasa.Translate("TERSIMPAN — ") + Path.GetFileName(filePath) + " · " + Path.GetDirectoryName(filePath));
        }
        catch (Exception e)
        {
            SetStatusMessage(Bahasa.Translate("SIMPAN GAGAL — ") + e.Message);
        }
    }

    private async Task<IDisposable> OpenSessionAsync(string busyMessage)
    {
        if (BusyOverlay == null)
        {
            return null;
        }
        BusyOverlay.Mulai(busyMessage);
        // Awaiting lets the UI thread run for about 48 ms, so the overlay can appear before the
        // synchronous write that follows.
        await Task.Delay(48);
        return new BusyIndicatorScope(BusyOverlay);
    }

    private async void SaveQuickVerdict(ReportData pendingVerdict)
    {
        // An empty Detail means there is no capture id to record, so nothing is saved.
        if (pendingVerdict == null || pendingVerdict.Detail.Length == 0)
        {
            return;
        }
        Vonis vonis = new Vonis();
        // Empty titles and summaries fall back to a fixed placeholder, and the labels shown later
        // are looked up from these values.
        vonis.Bentuk = (string.IsNullOrEmpty(pendingVerdict.Title) ? "tidak_tahu" : pendingVerdict.Title);
        vonis.Sistem = (string.IsNullOrEmpty(pendingVerdict.Summary) ? "tidak_tahu" : pendingVerdict.Summary);
        vonis.Tingkat = Atribusi.BelumSelesai;
        vonis.BoardId = pendingVerdict.Remark;
        vonis.CaptureId.Add(pendingVerdict.Detail);
        if (LastAnalysisResult != null && !string.IsNullOrEmpty(LastAnalysisResult.NamaRekaman))
        {
            vonis.Berkas.Add(LastAnalysisResult.NamaRekaman);
        }
        try
        {
            JurnalVonisIO.Tambah(pendingVerdict.Footer, vonis);
        }
        catch (Exception e)
        {
            await DisplayAlert(Bahasa.Translate("GAGAL MENULIS JURNAL"), e.Message, Bahasa.Translate("Tutup"));
            // Returning here skips the success status and the panel refresh.
            return;
        }
        SetStatusMessage(Bahasa.Translate("VONIS CEPAT TERSIMPAN — ") + Kosakata.BentukLabel(vonis.Bentuk) + "  ·  " + Kosakata.SistemLabel(vonis.Sistem));
        RefreshVerdictPanel();
    }

    private async Task WaitForAiAnswerAsync(string captureFolder, string promptText)
    {
        // The loop runs until the user picks Later, the answer is saved, or saving it fails.
        while (true)
        {
            StringBuilder stringBuilder = new StringBuilder(512);
            stringBuilder.Append("The prompt is copied to the clipboard.\n\n");
            stringBuilder.Append("1. Open ChatGPT or Claude, then paste the prompt.\n");
            stringBuilder.Append("2. Attach capture.png from:\n   ").Append(captureFolder).Append("\n");
            stringBuilder.Append("3. Salin jawaban AI-nya.\n");
            stringBuilder.Append("4. Come back here and press \"Save Answer\".\n\n");
            stringBuilder.Append(GuessWarningText);
            if (!await DisplayAlert("Waiting for the AI answer", stringBuilder.ToString(), "Save Answer", "Later"))
            {
                return;
            }
            string clipboardText = null;
            try
            {
                // A failed clipboard read is ignored and handled the same way as an empty
                // clipboard.
                clipboardText = await Clipboard.Default.GetTextAsync();
            }
            catch
            {
            }
            string text = null;
            if (string.IsNullOrWhiteSpace(clipboardText))
            {
                text = "The clipboard is still empty. Copy the AI answer first, then try again.";
            }
            else if (clipboardText == promptText)
            {
                text = "The clipboard still holds the prompt, not the AI answer. Copy the answer from ChatGPT first.";
            }
            if (text != null)
            {
                if (await DisplayAlert("The answer is not there yet", text, "Try again", "Later"))
                {
                    // Retrying shows the full instructions again before the clipboard is read once
                    // more.
                    continue;
                }
                return;
            }
            try
            {
                WriteAnalysisMarkdown(clipboardText, captureFolder);
                // LastAiAnswer changes only after the markdown write succeeds.
                LastAiAnswer = clipboardText;
            }
            catch (Exception e)
            {
                await DisplayAlert("The answer could not be saved", e.Message, "Close");
            }
            return;
        }
    }
}
