/*
 * Loads a board's content and guide data into the page: a selected board is parsed and shown, a
 * guide page is opened, guide entries are read, pin documents are loaded, and board packages are
 * opened. Most slow work runs on the thread pool or through the content service, and results come
 * back on the captured context. Stale results are dropped by comparing a version or generation
 * counter, or the selected board, after each await. EnsureBoardPackageAsync serializes package
 * opening through loadGate and is awaited by LoadSelectedBoard on both its cached and uncached
 * paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Analysis.Pmic;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap {
    /// <summary>
    /// Returns at once when no bundle exists, its entries are already loaded, or another load is
    /// running. isGuideBusy is cleared in finally, so a failed load does not block later calls.
    /// That failure still reaches the caller and skips the rebuild below.
    /// </summary>
    private async Task LoadGuideEntriesAsync(string merek, string tipe) {
        GuideCache.GuideBundle? bundel = GuideCache.FindBundle(merek, tipe);
        if (bundel == null || bundel.Entries != null || this.isGuideBusy) {
            return;
        }
        this.isGuideBusy = true;
        try {
            await GuideCache.LoadEntriesAsync(bundel);
        }
        finally {
            this.isGuideBusy = false;
        }
        this.RebuildBoardTree();
        this.OpenFirstBoard(merek, tipe);
        // Guide measuring only runs when WarnaPapan has nothing for this brand and type, and any
        // error while reading guide.json is ignored so the tree stays rebuilt.
        try {
            if (!WarnaPapan.Ada(merek, tipe)) {
                BerkasGuide.Isi guide = await BerkasGuide.BacaAsync(bundel.Source, bundel.GetFile("guide.json"));
                MeasureBoardImage(merek, tipe, bundel, guide);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Callers pass the pinVersion current when they start. A newer request bumps it while this one
    /// waits, and the stale result is then dropped silently, before the null check, so no message
    /// is shown.
    /// </summary>
    private async Task BuildPinPageAsync(int versi, string pathPmic, string pathSunting, string pathRf) {
        PinPairArgs berkas = new PinPairArgs();
        berkas.PmicSource = pathPmic;
        berkas.EditSource = pathSunting;
        berkas.RfSource = pathRf;
        BerkasPmic.BoardDocument? pmic = null;
        BerkasRf.Isi? rf = null;
        try {
            // The loader runs on the thread pool and returns a two-slot array: the PMIC document
            // at index 0 and the RF content at index 1. A null array or any exception leaves pmic
            // null.
            object[] hasil = await Task.Run<object[]>(berkas.LoadPmicAndRf).ConfigureAwait(true);
            if (hasil != null) {
                pmic = (BerkasPmic.BoardDocument)hasil[0];
                rf = (BerkasRf.Isi)hasil[1];
            }
        }
        catch (Exception) { }
        if (versi != this.pinVersion) {
            return;
        }
        if (pmic == null) {
            this.ShowPinMessage(Bahasa.Translate("Uraian pin tipe ini tidak terbaca."));
            return;
        }
        // The same parsed document feeds every PMIC panel and the diagram. rf may still be null
        // here when only the PMIC part was read.
        this.parsedPmic = pmic;
        this.pmicPanel.LoadBoard(pmic);
        this.rfBlockView.Load(rf, "");
        this.moduleDiagram.LoadDiagram(pmic);
        this.rfPmicPanel.LoadBoard(pmic);
        this.uiPmicPanel.LoadBoard(pmic);
        this.pinMessageOverlay.IsVisible = false;
        this.UpdateSourceTabs();
    }

    /// <summary>
    /// Being async void, every exception is caught here, since none could reach a caller.
    /// </summary>
    private async void LoadGuideData() {
        BoardInfo? papan = this.selectedBoard;
        if (papan == null || papan.Series.Length == 0) {
            return;
        }
        if (this.IsSubBoardMode()) {
            this.RebuildStages();
            return;
        }
        try {
            // Stages are rebuilt first with whatever data exists, so the page shows something
            // while the rail data loads.
            this.RebuildStages();
            if (!this.HasRailData(papan.Brand, papan.Series)) {
                try {
                    this.SetProgress(true, "Loading guide data…");
                    await this.LoadPageAsync(papan.Brand, papan.Series, this.ReportProgress).ConfigureAwait(true);
                }
                catch (Exception) { }
                finally {
                    this.SetProgress(false, "");
                }
                // After the await the user may have picked another board, or the panel or window
                // state may have changed, and then the result is not applied.
                if (papan != this.selectedBoard || !this.PanelDilepas || !this.isWindowReady) {
                    return;
                }
            }
            // Both remembered keys are reset before the second rebuild. This happens whether or
            // not rail data had to be loaded.
            this.lastPetaBoot = null; this.lastBoardKey = null;
            this.RebuildStages();
        }
        catch (Exception) { }
    }

    private async void LoadSelectedBoard() {
        BoardJsonReader pembaca = new BoardJsonReader();
        this.isRefreshing = false;
        if (!Valrorio.Lite.App.Analysis.PilihanPapan.Kini.AdaPapanKatalog) {
            this.ClearBoard();
            this.statusLabel.Text = Bahasa.Translate("Papan ini tidak ada di katalog — pilih tipenya dari pohon.");
            this.busyOverlay.IsVisible = false;
            return;
        }
        string merek = Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Merek, tipe = Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Tipe;
        pembaca.JsonName = merek + "/" + tipe;
        string kunci = pembaca.JsonName;
        // The key is "brand/type". If it matches boardKey, nothing needs loading.
        if (string.Equals(kunci, this.boardKey, StringComparison.Ordinal)) {
            return;
        }
        // While isPreparingRails the load is deferred: isSelecting is set and the overlay shows the last
        // status.
        if (this.isPreparingRails) {
            this.isSelecting = true;
            if (!this.busyOverlay.IsVisible) {
                this.progressLabel.Text = string.IsNullOrEmpty(this.statusLabel.Text) ? Bahasa.Translate("Menyiapkan…") : this.statusLabel.Text;
                this.busyOverlay.IsVisible = true;
            }
            return;
        }
        // Within refreshInterval of lastUpdated, the same key gets the status kept in currentSort
        // instead of a new load attempt.
        if (string.Equals(kunci, this.currentFilter, StringComparison.Ordinal) && DateTime.UtcNow - this.lastUpdated < refreshInterval) {
            this.statusLabel.Text = this.currentSort;
            this.busyOverlay.IsVisible = false;
            return;
        }
        // Each call takes a new generation and compares it after every await. If call A holds 5
        // and call B starts and takes 6, A returns at its next check. A's finally then leaves the
        // overlay to B.
        int angka = ++this.loadGeneration;
        try {
            BoardData Deras;
            // On a cache hit the parsed board is reused. The package is still opened when
            // boardview is not allowed and no rail cache entry exists for the key.
            if (this.boardCache.TryGetValue(kunci, out Deras)) {
                this.TouchRecentBoard(kunci);
                if (!this.allowBoardview && !this.railCache.ContainsKey(kunci)) {
                    await this.EnsureBoardPackageAsync(merek, tipe, null);
                    if (angka != this.loadGeneration) {
                        return;
                    }
                }
                this.ApplyBoard(Deras, kunci);
                return;
            }
            this.statusLabel.Text = Bahasa.Translate("Memuat papan…");
            this.loadProgress.Progress = 0;
            this.progressLabel.Text = Bahasa.Translate("Memuat papan…");
            this.busyOverlay.IsVisible = true;
            await this.EnsureBoardPackageAsync(merek, tipe, null);
            if (angka != this.loadGeneration) {
                return;
            }
            // A package without board.json clears the board, switches to mode 0 and records the
            // status for this key.
            pembaca.JsonBytes = Valrorio.Lite.App.Analysis.SumberKonten.BoardJson();
            if (pembaca.JsonBytes == null) {
                this.ClearBoard();
                this.SetMode(0);
                this.statusLabel.Text = Bahasa.Translate("Papan ini tidak punya board.json.");
                this.RecordLookupStamp(kunci, this.statusLabel.Text);
                return;
            }
            // Parsing runs off the UI thread. The result is cached only if this call is still the
            // current generation.
            BoardData data = await Task.Run<BoardData>(pembaca.LoadBoard);
            if (angka != this.loadGeneration) {
                return;
            }
            this.boardCache[kunci] = data;
            this.TouchRecentBoard(kunci);
            this.ApplyBoard(data, kunci);
        }
        catch (Exception cari) {
            // An error from a superseded load is not shown, so it cannot overwrite the newer
            // board's status.
            if (angka != this.loadGeneration) {
                return;
            }
            this.ClearBoard();
            this.statusLabel.Text = Bahasa.Translate("Papan gagal dimuat: ") + cari.Message;
            this.RecordLookupStamp(kunci, this.statusLabel.Text);
        }
        finally {
            if (angka == this.loadGeneration) {
                this.busyOverlay.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// When no guide bundle is cached, the guide package is fetched and stored. Store is called
    /// even with a null package when the content service is missing, and fetch errors appear in the
    /// subtitle label.
    /// </summary>
    private async Task OpenGuidePageAsync(BoardInfo papan) {
        GuideCache.GuideBundle? bundel = GuideCache.FindBundle(papan.Brand, papan.Series);
        if (bundel == null) {
            try {
                LayananKonten? Mesin = Valrorio.Lite.App.Analysis.SumberKonten.Layanan;
                PaketPapan? Pemasok = null;
                if (Mesin != null) {
                    Pemasok = await Mesin.AmbilPaketLepasAsync(papan.Brand, papan.Series, KelompokPaket.Guide, CancellationToken.None, this.RunStatusOnMainThread);
                }
                GuideCache.Store(papan.Brand, papan.Series, Pemasok);
            } catch (Exception Ex) {
                this.guideSubtitleLabel.Text = Ex.Message;
            }
            bundel = GuideCache.FindBundle(papan.Brand, papan.Series);
            // The bundle may still be missing, or the selection may have changed during the fetch.
            // Either way nothing is opened.
            if (bundel == null || this.selectedBoard != papan) {
                return;
            }
        }
        BerkasGuide.Isi guide = await BerkasGuide.BacaAsync(bundel.Source, bundel.GetFile("guide.json"));
        if (this.selectedBoard != papan) {
            return;
        }
        BerkasGuide.Halaman halaman;
        // The page is looked up by the board's Layer. A missing page still switches to mode 2,
        // showing the message.
        if (guide == null || !guide.Halaman.TryGetValue(papan.Layer, out halaman)) {
            this.guideSubtitleLabel.Text = Bahasa.Translate("Halaman ini tidak ada di guide.json.");
            this.SetMode(2);
            return;
        }
        MeasureBoardImage(papan.Brand, papan.Series, bundel, guide);
        this.selectedGuideSheet = guide;
        this.guideName = bundel.Source;
        this.guideBundle = bundel;
        this.selectedGuidePage = halaman;
        this.guideIndex = papan.Index;
        // Guide mode is active only when the board names neither a stackup nor a footprint. The
        // alignment falls back to the page's first side when Package is empty.
        this.isGuideActive = papan.Stackup.Length == 0 && string.IsNullOrEmpty(papan.Footprint);
        this.guideAlign = papan.Package.Length > 0 ? papan.Package : GetFirstSide(halaman);
        this.guideTitle = papan.Stackup;
        this.guideCaption = "";
        this.selectedGuidePoint = null;
        this.selectedGuidePath = null;
        this.guideQuery = papan.Series;
        this.guideSort = papan.Layer;
        this.guideTitleLabel.Text = papan.Connector.Length > 0 ? papan.Connector : papan.Title;
        this.guideSubtitleLabel.Text = GetModeHelpText(halaman);
        // WasOpened marks a board already opened: images are arranged and fitted to the canvas
        // only on the first open.
        if (!papan.WasOpened) {
            this.ArrangeGuideImages();
        }
        this.RebuildFilterButtons();
        // The caption is the stackup or the default group. In connector mode an empty title takes
        // the caption.
        this.guideCaption = papan.Stackup.Length > 0 ? papan.Stackup : this.GetDefaultGroup();
        if (this.IsConnectorMode() && this.guideTitle.Length == 0) {
            this.guideTitle = this.guideCaption;
        }
        this.selectedGuidePoint = this.FindTitikByName(papan.Footprint);
        this.selectedGuidePath = this.FindJalurByName(papan.Footprint);
        this.RebuildItemList();
        this.SetMode(2);
        this.RefreshGuideSelection();
        // WasOpened is set once, so later opens keep the user's pan and zoom instead of refitting
        // to the canvas size.
        if (!papan.WasOpened) {
            papan.WasOpened = true;
            this.gambarGuide.Paskan((float)this.kanvasGuide.Width, (float)this.kanvasGuide.Height);
            this.FitConnectorGuide();
        }
        this.kanvasGuide.Invalidate();
        this.RebuildBoardTree();
    }

    /// <summary>
    /// The cache is checked before and again after taking loadGate. Callers that waited behind a
    /// load of the same board then return without opening the package a second time.
    /// </summary>
    private async Task EnsureBoardPackageAsync(string merek, string tipe, Action<double, string>? progres) {
        string kunci = merek + "/" + tipe;
        if (this.TryOpenCachedBoard(merek, tipe)) {
            return;
        }
        await this.loadGate.WaitAsync().ConfigureAwait(true);
        try {
            if (this.TryOpenCachedBoard(merek, tipe)) {
                return;
            }
            LayananKonten? Mesin = Valrorio.Lite.App.Analysis.SumberKonten.Layanan;
            PaketPapan? Paket = null;
            if (Mesin != null) {
                // Bitmap and light package groups are requested together. Progress goes to the
                // caller's callback, or to RunStatusOnMainThread when none is given.
                Paket = await Mesin.BukaPapanAsync(merek, tipe, KelompokPaket.Bitmap | KelompokPaket.Ringan, CancellationToken.None, progres ?? new Action<double, string>(this.RunStatusOnMainThread));
            }
            if (Paket == null) {
                this.lastNet = "";
                // lastNet is cleared on failure. The message is a "service not ready" text when no
                // service exists, otherwise the service's Masalah text if non-empty, otherwise a
                // generic "cannot open" text.
                throw new InvalidOperationException(Mesin == null ? Bahasa.Translate("Layanan konten belum siap.") : Mesin.Masalah.Length > 0 ? Mesin.Masalah : Bahasa.Translate("Paket papan ini tidak dapat dibuka."));
            }
            this.LoadPaketCache(merek, tipe, Paket);
            this.lastNet = kunci;
        }
        finally {
            // The gate is released in finally so a thrown failure does not block every later load.
            this.loadGate.Release();
        }
    }
}
