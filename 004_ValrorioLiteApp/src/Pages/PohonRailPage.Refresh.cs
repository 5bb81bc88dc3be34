/*
 * Refreshes the board page's rail list, catalog and cached analysis results, and pushes highlight
 * or state scripts into embedded web views. These async void handlers share page state. loadCount
 * tags each refresh so only the latest one clears overlays and rebuilds the tree. openKeys blocks
 * a second load for a key that is already loading. lastCatalog lets a finished indexer run drop
 * results that are no longer current. Each handler catches its own exceptions, so failures stay
 * inside the handler.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    public enum JenisBaris
    {
        Merek, Tipe, Stage, Item, Sub, Kategori, Akar, Golongan, Halaman, Pilihan
    }

    private async void RefreshBoard(string mrek, string tipe)
    {
        // Each call takes a new generation number. If another refresh starts during the await,
        // jana no longer equals loadCount, and this call leaves the overlay and tree to the newer
        // one. For example, when calls 1 and 2 overlap, call 1 sees 1 != 2 and skips clearing.
        int jana = ++loadCount;
        isPreparingRails = true;
        statusLabel.Text = Bahasa.Translate("Menyiapkan daftar rail…");
        if (viewMode == 1) { loadProgress.Progress = 0; progressLabel.Text = Bahasa.Translate("Menyiapkan daftar rail…"); busyOverlay.IsVisible = true; }
        lastQuery = "";
        messageLabel.Text = Bahasa.Translate("Menyiapkan daftar rail…"); messageLabel.IsVisible = true;
        bool galat = false;
        try { await PrepareRailsAsync(mrek, tipe, null); }
        catch (Exception x) { statusLabel.Text = x.Message; lastQuery = x.Message; galat = true; }
        // Checked after the await because the selection may have changed meanwhile; brand and type
        // are compared case-insensitively.
        bool cocok = string.Equals(mrek, PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
                  && string.Equals(tipe, PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase);
        isPreparingRails = false;
        if (jana == loadCount) { busyOverlay.IsVisible = false; messageLabel.IsVisible = false; }
        if (jana != loadCount || cocok)
        {
            if (jana == loadCount) { if (!galat) statusLabel.Text = ""; RebuildTree(); }
            // Runs even when a newer refresh owns the tree, provided this preparation succeeded
            // and the selection still matches.
            if (!galat && cocok && isSelecting) LoadSelectedBoard();
        }
    }

    private async void OpenNetTabAsync(MapItem item, string name, string value)
    {
        // Skips items that are hidden, not busy or lack a diagram view.
        if (item is null || !item.IsBusy || item.DiagramView is null || !item.IsVisible) return;
        try
        {
            // Both arguments pass through QuoteForScript to become script literals, and the call
            // does nothing unless the page defines sorotLuar.
            await item.DiagramView.EvaluateJavaScriptAsync("(function(n,i){if(typeof sorotLuar==='function')sorotLuar(n,i);})(" + QuoteForScript(name ?? "") + "," + QuoteForScript(value ?? "") + ")");
        }
        catch { }
    }

    private async void LoadCatalogAsync(object payload)
    {
        var worker = new SocIndexer();
        worker.Target = payload;
        try
        {
            try { await Task.Run(worker.Run).ConfigureAwait(true); }
            catch { }
        }
        finally { catalogLoading = false; }
        // If another catalog was requested while indexing ran, lastCatalog differs and the stale
        // result is dropped.
        if (lastCatalog != worker.Target) return;
        try
        {
            RefreshIndexPickers();
            RebuildBoardTree();
        }
        catch { }
    }

    private async void ToggleSidebarAsync(bool verbose)
    {
        if (infoWebView is null || string.IsNullOrEmpty(currentPath)) return;
        PetaBoot.Hasil? hasil = LoadPetaBoot();
        if (hasil is null) return;
        PetaBoot.Sorotan sorot;
        // A failed translation of the analysis state abandons the update silently.
        try { sorot = PetaBoot.Terjemahkan(hasil, HasilAnalisa.Keadaan); }
        catch { return; }
        try
        {
            string skrip = "valrorioKeadaan(" + PmicDiagram.BoardviewPage.KeystateJson(sorot) + "," + (verbose ? "true" : "false") + ")";
            await infoWebView.EvaluateJavaScriptAsync(skrip).ConfigureAwait(true);
        }
        catch { }
    }

    private async void FillPageCache(string h, string a)
    {
        string kunci = h + "/" + a;
        // Add returns false while the same h/a pair is already loading, so duplicate loads return
        // at once; the finally block frees the key.
        if (!openKeys.Add(kunci)) return;
        PetaBoot.Hasil? hasil = null;
        try
        {
            try
            {
                var loader = new BootLoader();
                var dok = SumberKonten.Paket;
                if (dok is null || !TryOpenCachedBoard(h, a)) return;
                loader.Path = SumberKonten.TeksPmic(dok);
                loader.EditPath = SumberKonten.TeksPmicSunting(dok);
                if (!String.IsNullOrEmpty(loader.Path))
                {
                    hasil = await Task.Run(loader.Load).ConfigureAwait(true);
                }
                PruneResultCache();
                // A null result is cached too, when there is no PMIC text path or loading throws.
                analysisCache[kunci] = hasil;
            }
            catch { analysisCache[kunci] = null; }
        }
        finally { openKeys.Remove(kunci); }
        // The early return above skips this, so the debounce starts only after a load attempt.
        StartRefreshDebounce();
    }
}
