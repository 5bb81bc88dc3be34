/*
 * Loads the selected catalogue board into the page and overlays the nets of the selected solution
 * file on it. PromptAsync fetches the board through the content service with progress shown,
 * parses it on a worker thread and draws it, using lastNetText and lastStatus to skip boards
 * already shown or already loading. OnAppearing runs that load whenever the page shows, then
 * retries LoadBoardAsync when an earlier solution request was put off because no board was open.
 * LoadBoardAsync finds the solution file and passes its net list to the viewer, and the snapshot
 * handler sends a capture of the view to the image editor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Services;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage : IJedaSiap, ITuanRumahJendela
{
    /// <summary>
    /// Returns true when the board was drawn, was already current or became stale mid-load; returns
    /// false when the page is hidden, no catalogue board is chosen, the fetch fails or an exception
    /// occurs.
    /// </summary>
    async Task<bool> PromptAsync()
    {
        if (!isOnScreen)
            return false;

        if (!PilihanPapan.Kini.AdaPapanKatalog)
        {
            ResetBoardState();
            return false;
        }

        string merek = PilihanPapan.Kini.Merek;
        string tipe = PilihanPapan.Kini.Tipe;

        string hasilNama = merek + "/" + tipe;

        // lastNetText holds the brand/type key of the last board drawn successfully, so
        // reselecting it does no work.
        if (string.Equals(hasilNama, lastNetText, StringComparison.Ordinal))
            return true;

        // lastStatus marks a load still in progress, so a second call made during its awaits
        // returns instead of fetching again.
        if (string.Equals(hasilNama, lastStatus, StringComparison.Ordinal))
            return true;

        lastStatus = hasilNama;

        try
        {
            using (var sibuk = await Sibuk.MulaiAsync("Loading board " + hasilNama + "…"))
            {
                Sibuk.Kemajuan(0.02, "Loading board " + hasilNama + "…");

                LayananKonten? svc = SumberKonten.Layanan;
                if (svc != null)
                {
                    await svc.BukaPapanAsync(merek, tipe, KelompokPaket.Bitmap | KelompokPaket.Ringan | KelompokPaket.Skema, CancellationToken.None, (fraksi, teks) => Sibuk.Kemajuan(fraksi, teks));
                }

                var data = SumberKonten.BoardJson();
                if (data == null)
                {
                    ResetBoardState();
                    Manifest? manifes = SumberKonten.Katalog;
                    // An empty id picks the "not in the catalogue" wording below instead of
                    // printing an id.
                    string idBoard = manifes == null ? "" : manifes.BoardId(merek, tipe);
                    await DisplayAlert("BOARD NOT OPENED",
                        "Board " + hasilNama + " could not be fetched from the server." +
                        (idBoard.Length == 0 ? "\n\nThis board is not in the catalogue." : "\n\nboard_id " + idBoard) +
                        (svc == null ? "" : "\n\n" + svc.Masalah), "CLOSE");
                    return false;
                }

                Sibuk.Kemajuan(0.92, "Parsing board…");
                // Parsing runs on the thread pool so large board files do not block the UI thread.
                BoardData board = await Task.Run(() => BoardData.Parse(data, tipe));

                // The selection can change during the awaits above; the parsed board is then
                // dropped rather than drawn under another selection.
                if (!string.Equals(hasilNama, PilihanPapan.Kini.Merek + "/" + PilihanPapan.Kini.Tipe, StringComparison.Ordinal))
                    return true;

                Sibuk.Kemajuan(1.0, "Drawing board…");
                LoadBoard(board);
            }

            lastNetText = hasilNama;
            QueueSchematicNotice(merek, tipe);

            if (schematicBorder.IsVisible)
                await RefreshViewAsync();

            return true;
        }
        catch (Exception ex)
        {
            ResetBoardState();
            await DisplayAlert("Board could not be loaded", hasilNama + "\n\n" + ex.Message, "OK");
            return false;
        }
        finally
        {
            // Clears the marker only if it still names this load, so a newer load's marker is
            // kept.
            if (string.Equals(lastStatus, hasilNama, StringComparison.Ordinal))
                lastStatus = "";
        }
    }

    async Task FlushPendingNoticeAsync()
    {
        if (!isNoticePending)
            return;

        // The flag is cleared before awaiting so a second call during the notice does not show it
        // again.
        isNoticePending = false;
        await ShowSchematicMovedNotice(schematicBrand, schematicType);
    }

    async Task LoadBoardAsync()
    {
        string kategori = PilihanSolusi.Kategori;
        string berkas = PilihanSolusi.Berkas;
        ApplyViewerState();
        boardCanvas.Invalidate();

        // With no category or file chosen, the panel, details and name lookup are reset instead of
        // loading anything.
        if (kategori.Length == 0 || berkas.Length == 0)
        {
            isTracking = false;
            SetPanelVisible(false);
            detailBorder.IsVisible = false;
            componentByName.Clear();
            if (isLockedByNetList)
                ClearSelection(false);
            boardCanvas.Invalidate();
            return;
        }

        LayananKonten? svc = SumberKonten.Layanan;
        if (boardData == null || svc == null || svc.Paket == null || !svc.PapanTerbuka(CurrentBoardBrand(), CurrentBoardType(), KelompokPaket.Ringan))
        {
            isTracking = true;
            return;
        }

        string jalur = KatalogSolusi.Jalur(CurrentBoardBrand(), CurrentBoardType(), kategori, berkas);
        if (jalur.Length == 0)
        {
            await DisplayAlert("File not found", "No solution folder was found for this board.", "OK");
            return;
        }

        if (!KatalogSolusi.Ada(jalur))
        {
            SetPanelVisible(false);
            await DisplayAlert("Not available in this mode", berkas + ".txt is not in the " + kategori + " folder of this board.\n\nLooked for:\n" + jalur, "OK");
            return;
        }

        // A Mode value of 3 passes true to Baca; any other mode passes false.
        bool modeLengkap = PilihanSolusi.Mode == 3;
        IList<BarisNet> daftarNet = KatalogSolusi.Baca(jalur, modeLengkap);
        if (daftarNet.Count == 0)
        {
            await DisplayAlert("Empty file", berkas + ".txt does not contain a single net name.", "OK");
            return;
        }

        ShowSolutionNets(daftarNet, berkas);
    }

    protected override async void OnAppearing()
    {
        isOnScreen = true;
        UpdateViewVisibility();
        base.OnAppearing();

        // Restarts the open tool page and its refresh timer when returning to this page.
        if (activeToolIndex >= 0 && toolPages[activeToolIndex] != null)
        {
            WakePage(toolPages[activeToolIndex], ToolNames[activeToolIndex]);
            if (refreshTimer != null && !refreshTimer.IsRunning)
                refreshTimer.Start();
        }

        bool dimuat = await PromptAsync();
        UpdateBoardNotes();

        if (isTracking && boardData != null)
        {
            isTracking = false;
            try
            {
                await LoadBoardAsync();
            }
            catch (Exception)
            {
            }
        }

        // Runs only on the first appearance; if no board loaded then, the notice is started with
        // empty brand and type and not awaited.
        if (!isBoardReady)
        {
            isBoardReady = true;
            if (!dimuat)
                _ = ShowSchematicMovedNotice("", "");
        }
    }

    async void OnSnapshotClicked(object? sender, EventArgs e)
    {
        Bunyi.TabBerpindah();
        var gambar = await CaptureImageAsync();
        // A failed capture still opens the editor, with a warning title that includes the search
        // text.
        string judul = gambar != null
            ? "Board View — " + (boardData?.Name ?? "papan")
            : "⚠ board snapshot failed — " + searchText;
        OpenImageEditorWindow();
        imageEditor.PasangGambar(gambar, judul, BuildExportFileName());
    }
}
