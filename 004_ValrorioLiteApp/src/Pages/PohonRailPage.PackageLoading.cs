/*
 * Loads board packages and schematic pages for the rail page, with one shared semaphore, loadGate,
 * letting only one package fetch run at a time. LoadPageAsync tries a light package and falls back
 * to EnsureBoardPackageAsync; LoadSelectedSchematics and LoadPinPageAsync both build on it. After
 * awaiting, those two drop their results if a newer generation or pin token has replaced theirs.
 * CheckBoardContent and LoadGuideline use the key sets flagKeys and guideKeys to allow one pending
 * job per "group/name" key. EnsureViewerReadyAsync prepares a diagram's WebView2, with an
 * eight-second limit on initialisation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages
{
    public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
    {
        // Coba paket ringan dulu; kalau belum cukup, buka paket papan lengkap.
        private async Task LoadPageAsync(string brand, string type, Action<double, string> progress)
        {
            // Returns early when rail data already exists, so no lock or service call happens.
            if (HasRailData(brand, type)) return;
            if (allowBoardview)
            {
                LayananKonten? layanan = SumberKonten.Layanan;
                if (layanan != null)
                {
                    await loadGate.WaitAsync().ConfigureAwait(true);
                    try
                    {
                        // Checks again after taking the gate, because another caller may have
                        // loaded the same data while this one waited.
                        if (HasRailData(brand, type)) return;
                        PaketPapan? paket = await layanan.AmbilRinganAsync(brand, type, CancellationToken.None, progress);
                        // A light package with multiple PMIC files is not cached here, so control
                        // falls through to the full board package.
                        if (paket != null && !HasMultiplePmicFiles(paket))
                        {
                            LoadPaketCache(brand, type, paket);
                            if (HasRailData(brand, type)) return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Releasing in finally frees the gate on the early returns and on
                        // swallowed failures alike.
                        loadGate.Release();
                    }
                }
            }
            // Reached when boardview is not allowed, the service is missing, the light path threw
            // or was rejected, or it still left no rail data.
            await EnsureBoardPackageAsync(brand, type, progress).ConfigureAwait(true);
        }

        /// <summary>
        /// Opens the schematic group for selectedBoard, keyed "Brand/Series" and matched
        /// case-insensitively against existing groups; a board with empty Series just clears the
        /// loading state.
        /// </summary>
        private async void LoadSelectedSchematics()
        {
            BoardInfo? board = selectedBoard;
            if (board == null || board.Series.Length == 0)
            {
                SetLoadingState(false, "");
                return;
            }
            string key = board.Brand + "/" + board.Series;
            // Each call bumps the generation, so a later call or a changed selection makes an
            // earlier call drop its results after the package await.
            int generation = ++pageLoadGeneration;
            LoadEntry? entry = null;
            for (int i = 0; i < groups.Count; i++)
            {
                if (string.Equals(groups[i].GroupTitle, key, StringComparison.OrdinalIgnoreCase))
                {
                    entry = groups[i];
                    break;
                }
            }
            // Because of short-circuiting, TryOpenCachedBoard runs only in wide layout with mode
            // 0; skipLoad is then true if that open fails or no schematic file is present.
            bool skipLoad = HasWideLayout() && activeMode == 0 && (!TryOpenCachedBoard(board.Brand, board.Series) || !HasSchematicFile());
            bool isNew = entry == null;
            if (!isNew)
            {
                ActivatePage(entry!);
                // An existing group stops right after activation if it is already open or loading
                // is skipped.
                if (entry!.IsOpen | skipLoad) return;
            }
            else
            {
                entry = new LoadEntry();
                entry.GroupTitle = key;
                entry.GroupKey = board.Brand;
                entry.GroupNote = board.Series;
                ActivatePage(entry);
                if (skipLoad)
                {
                    // A skipped new group gets only its block map item before being registered,
                    // trimmed and shown.
                    AddBlockMapItem(entry);
                    groups.Add(entry);
                    TrimOpenPages();
                    await LoadTabAsync(PickDefaultItem(entry)).ConfigureAwait(true);
                    return;
                }
            }
            try
            {
                SetLoadingState(true, Bahasa.Translate("Menyiapkan skema…"));
                await LoadPageAsync(board.Brand, board.Series, ReportPageLoadProgress).ConfigureAwait(true);
                if (generation != pageLoadGeneration || board != selectedBoard) return;
                IList<string> daftar = SumberKonten.DaftarSkema();
                // Berkas skema didahulukan, berkas lain menyusul.
                List<string> urut = new List<string>(daftar.Count);
                // Two passes keep the original order within each part, so [a.pdf, schem1.pdf,
                // b.txt] becomes [schem1.pdf, a.pdf, b.txt].
                for (int i = 0; i < daftar.Count; i++)
                {
                    if (GetFileName(daftar[i]).IndexOf("schem", StringComparison.OrdinalIgnoreCase) >= 0)
                        urut.Add(daftar[i]);
                }
                for (int i = 0; i < daftar.Count; i++)
                {
                    if (GetFileName(daftar[i]).IndexOf("schem", StringComparison.OrdinalIgnoreCase) < 0)
                        urut.Add(daftar[i]);
                }
                if (urut.Count == 0)
                {
                    SetLoadingState(false, "");
                    statusLabel.Text = Bahasa.Translate("Tipe ini belum punya berkas skema.");
                    // Records false in loadFlags for this key, and the new entry is never added to
                    // groups.
                    loadFlags[key] = false;
                    RefreshLayoutState();
                    return;
                }
                // Only a newly created group gets a block map item, placed ahead of its text
                // items.
                if (isNew) AddBlockMapItem(entry);
                for (int i = 0; i < urut.Count; i++)
                    AddTextItem(entry, urut[i]);
                entry.IsOpen = true;
                if (isNew)
                {
                    // The group joins groups only after its items are filled, then TrimOpenPages
                    // limits the open set.
                    groups.Add(entry);
                    TrimOpenPages();
                }
                await LoadTabAsync(PickDefaultItem(entry)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // On failure a new entry is not registered; the status label shows the exception
                // message.
                SetLoadingState(false, "");
                statusLabel.Text = Bahasa.Translate("Skema tidak dapat dibuka: ") + ex.Message;
            }
        }

        /// <summary>
        /// Opens the full schematic package under loadGate, checking IsBoardOpen before and after
        /// the wait. Throws InvalidOperationException if there is no service, no package, or the
        /// board is still not open, using the service's Masalah text when it is non-empty.
        /// </summary>
        private async Task AddCardRow(string packageKey, string packageName, Action<double, string> progressCallback)
        {
            if (IsBoardOpen(packageKey, packageName)) return;
            await loadGate.WaitAsync().ConfigureAwait(true);
            try
            {
                if (IsBoardOpen(packageKey, packageName)) return;
                LayananKonten? layanan = SumberKonten.Layanan;
                PaketPapan? paket = layanan == null
                    ? null
                    : await layanan.BukaPapanAsync(packageKey, packageName, KelompokPaket.Skema, CancellationToken.None, progressCallback);
                if (paket == null || !IsBoardOpen(packageKey, packageName))
                {
                    throw new InvalidOperationException(layanan == null
                        ? Bahasa.Translate("Layanan konten belum siap.")
                        : layanan.Masalah.Length > 0 ? layanan.Masalah : Bahasa.Translate("Berkas skema ini tidak dapat dibuka."));
                }
            }
            finally
            {
                loadGate.Release();
            }
        }

        /// <summary>
        /// Checks on a worker thread whether the board has valid content, using the open package
        /// when the cached board opens, else the cached rail index's KeyFilter as fallback text.
        /// </summary>
        private async void CheckBoardContent(string group, string name)
        {
            string key = group + "/" + name;
            bool cached = TryOpenCachedBoard(group, name);
            NetLineIndex? index = cached ? null : GetCachedRail(group, name);
            if (!cached && index == null) return;
            ContentSourceCheck check = new ContentSourceCheck();
            check.Package = cached ? SumberKonten.Paket : null;
            if (cached && check.Package == null) return;
            check.FallbackText = cached ? null : index!.KeyFilter;
            // A false Add means a check for this key is already running, so the duplicate returns;
            // the key is added only after the early returns, and finally removes it.
            if (!flagKeys.Add(key)) return;
            bool hasContent = true;
            try
            {
                hasContent = await Task.Run<bool>(check.HasValidContent).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // A failed check records nothing in expandedRows.
                return;
            }
            finally
            {
                flagKeys.Remove(key);
            }
            // The result is stored for any key, but the UI reacts only when the key is still the
            // selected board and no content was found.
            expandedRows[key] = hasContent;
            BoardInfo? board = selectedBoard;
            if (board == null || !string.Equals(board.Brand + "/" + board.Series, key, StringComparison.OrdinalIgnoreCase)) return;
            if (hasContent) return;
            if (detailOpen) SetPinPanelOpen(false);
            // Outside compact mode and mode 1, the block view for the current mode is shown,
            // except in mode 2 when sub-board points exist.
            if (!isCompactMode && activeMode != 1)
            {
                if (activeMode != 2 || !HasSubBoardPoints())
                    ShowBlockAsync(activeMode);
            }
            UpdateVisibility();
        }

        /// <summary>
        /// IsLoaded caches success, so later calls return at once; returns false when the handler's
        /// platform view is not a WebView2.
        /// </summary>
        private static async Task<bool> EnsureViewerReadyAsync(MapItem item)
        {
            if (item.IsLoaded) return true;
            Microsoft.UI.Xaml.Controls.WebView2? webView = item.DiagramView.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
            if (webView == null) return false;
            try
            {
                Task init = webView.EnsureCoreWebView2Async().AsTask();
                // Races initialisation against an 8000 ms delay; on timeout the thrown exception
                // is caught and the method returns false.
                if (await Task.WhenAny(init, Task.Delay(8000)).ConfigureAwait(true) != init)
                    throw new TimeoutException("WebView2 did not initialise in time.");
                // Awaiting again surfaces any exception from initialisation itself.
                await init;
                global::PmicDiagram.WebViewHardening.ApplySecuritySettings(webView.CoreWebView2);
                // The viewer then loads files from the PenampilSkema.Akar folder under this
                // virtual host name.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("valrorio-skema.local", PenampilSkema.Akar, CoreWebView2HostResourceAccessKind.Allow);
                PenampilSkema.Layani(webView.CoreWebView2);
                // Set only after every setup step succeeds, so any failure leaves it false and the
                // next call retries.
                item.IsLoaded = true;
            }
            catch (Exception)
            {
            }
            return item.IsLoaded;
        }

        /// <summary>
        /// Package load failures are swallowed, so pin content is still tried from whatever is
        /// cached.
        /// </summary>
        private async Task LoadPinPageAsync(int token, string group, string name)
        {
            try
            {
                await LoadPageAsync(group, name, ScheduleNameUpdate).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
            // A newer pin request has changed pinVersion, so this one stops.
            if (token != pinVersion) return;
            try
            {
                if (!TryGetPinContent(group, name, out string content, out string extra, out string note))
                {
                    // pmicFilter is cleared only when pin content cannot be derived, not when it
                    // is merely empty.
                    pmicFilter = "";
                    ShowPinMessage(Bahasa.Translate("Uraian pin tipe ini belum bisa diturunkan."));
                    return;
                }
                if (string.IsNullOrEmpty(content))
                {
                    ShowPinMessage(Bahasa.Translate("Tipe ini belum punya berkas uraian pin."));
                    return;
                }
                pinMessageLabel.Text = Bahasa.Translate("Menyusun halaman…");
                pinMessageOverlay.IsVisible = true;
                UpdateSourceTabs();
                await BuildPinPageAsync(token, content, extra, note).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// guideKeys allows one load per "group/name" key; the progress grid stays visible while
        /// any load is pending.
        /// </summary>
        private async void LoadGuideline(string group, string name, string rowKey)
        {
            string key = group + "/" + name;
            if (!guideKeys.Add(key)) return;
            Baris row = GetOrCreateRow(rowKey);
            row.Ket = "…";
            guideProgress.Progress = 0d;
            guideLabel.Text = "GUIDELINE · " + name;
            guideGrid.IsVisible = true;
            try
            {
                LayananKonten? layanan = SumberKonten.Layanan;
                PaketPapan? paket = layanan == null
                    ? null
                    : await layanan.AmbilGuideTipeAsync(KatalogGuide.Kunci(group, name));
                // Stored even when paket is null.
                global::App.Analysis.Pmic.GuideCache.Store(group, name, paket);
                StartRefreshDebounce();
                // The row shows the service's Masalah only when nothing came back; otherwise this
                // method leaves "…" in place.
                if (paket == null && layanan != null && layanan.Masalah.Length > 0)
                    row.Ket = layanan.Masalah;
            }
            catch (Exception)
            {
            }
            finally
            {
                guideKeys.Remove(key);
                // The grid hides only when the last pending guideline load finishes.
                if (guideKeys.Count == 0)
                    guideGrid.IsVisible = false;
            }
            // Runs after every attempt, failed or not, but not for duplicates rejected at entry.
            RebuildTree();
        }
    }
}
