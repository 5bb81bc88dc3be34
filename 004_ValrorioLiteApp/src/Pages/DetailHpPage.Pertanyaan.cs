/*
 * Loads board packages and schematics for the detail page and keeps the viewer's position when the
 * detail level changes. StartRefresh takes the highlighted type and gets a package through
 * LoadPackageAsync, which shares loads already in progress through packageTasks. It puts the
 * preferred schema first, adds a chip for each schema and loads the first chip.
 * RefreshActiveMultilayer attaches a package to the active tab's multilayer view, and
 * ApplyBoardAsync lets only one board open at a time through loadGate. The counters
 * multilayerRevision, loadGeneration and modeSwitchGeneration let awaited work find out that a
 * newer call has replaced it.
 */
using System.Globalization;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Multilayer;
using Valrorio.Lite.App.Services;
using Microsoft.Web.WebView2.Core;
using PmicDiagram;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage
{
    /// <summary>
    /// Memasang paket papan ke tampilan multilayer tab aktif bila belum terpasang.
    /// </summary>
    private async void RefreshActiveMultilayer()
    {
        BoardEntry entry = activeTab;
        if (entry == null) return;
        string packagePath = entry.Detail;
        if (packagePath.Length == 0) return;
        MultilayerView view = GetMultilayerView(entry);
        if (view == null) return;
        // The key joins title and path, so Title "A" with Detail "x/y" gives "ML|A|x/y"; this
        // comparison is case-sensitive, while the PackagePath check below ignores case.
        string key = "ML|" + entry.Title + "|" + packagePath;
        if (string.Equals(view.PapanTerpasang, key, StringComparison.Ordinal)) return;
        // Taken before any await, so the check after the fetch can tell whether another refresh
        // started meanwhile.
        int revision = ++multilayerRevision;
        try
        {
            // PackagePath records which package path entry.package came from; a changed Detail path
            // forces a fresh fetch even when a package is cached.
            if (entry.package == null
                || !string.Equals(entry.PackagePath, packagePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                PaketPapan paket = await MlPaket.AmbilPaketAsync(
                    view, entry.Title, packagePath);
                if (paket == null) return;
                // The package load awaited; a newer refresh bumped multilayerRevision or the tab was
                // closed meanwhile, so storing this package would attach it to a stale or dead
                // entry.
                if (revision != multilayerRevision || !openTabs.Contains(entry)) return;
                entry.package = paket;
                entry.PackagePath = packagePath;
            }
            // Runs with either the cached package or the one just stored.
            await MlPaket.BukaDariPaketAsync(
                view, entry.Title, packagePath, entry.package);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Paket papan per folder/berkas; pemuatan yang sedang berjalan dipakai bersama.
    /// </summary>
    private async Task<PaketPapan> LoadPackageAsync(string folder, string fileName)
    {
        string cacheKey = string.Concat(folder, "/", fileName);
        // Tabs use the same "folder/fileName" key, so a tab that already holds a package returns
        // it without starting a load.
        BoardEntry tab = FindTabByKey(cacheKey);
        if (tab != null && tab.secondaryPackage != null)
            return tab.secondaryPackage;
        // A load already in the dictionary is awaited again, so concurrent calls for the same key
        // start only one LoadRemotePackageAsync.
        if (!packageTasks.TryGetValue(cacheKey, out Task<PaketPapan> loadTask))
        {
            loadTask = LoadRemotePackageAsync(folder, fileName);
            packageTasks[cacheKey] = loadTask;
        }
        // The catalog is captured before the await, so sourceCatalog records the catalog that was
        // current when the load began.
        object sourceCatalog = SumberKonten.Katalog;
        PaketPapan paket;
        try
        {
            paket = await loadTask;
        }
        finally
        {
            // Runs even when the load throws, so a failed task is not reused; the entry is removed
            // only while it is still this task, which keeps any newer task stored under the key.
            if (packageTasks.TryGetValue(cacheKey, out Task<PaketPapan> current)
                && ReferenceEquals(current, loadTask))
                packageTasks.Remove(cacheKey);
        }
        // Looked up again because the tab may have been opened or closed during the await.
        tab = FindTabByKey(cacheKey);
        if (tab != null && paket != null && tab.secondaryPackage == null)
        {
            tab.secondaryPackage = paket;
            tab.sourceCatalog = sourceCatalog;
        }
        return tab != null && tab.secondaryPackage != null
            ? tab.secondaryPackage
            : paket;
    }

    /// <summary>
    /// Membuka papan di layanan konten; hanya satu pembukaan berjalan sekaligus.
    /// </summary>
    private async Task<bool> ApplyBoardAsync(string typeName, string schemaName)
    {
        LayananKonten service = SumberKonten.Layanan;
        if (service == null) return false;
        // Null names count as empty and are trimmed, so (" A ", null) gives "A|".
        string boardKey = (typeName ?? "").Trim() + "|" + (schemaName ?? "").Trim();
        // Returns early without taking the gate when the board is already active.
        if (string.Equals(service.PapanAktif, boardKey, StringComparison.Ordinal))
            return true;
        // Waits at most 20000 ms; on timeout the message names the current holder.
        if (!await loadGate.WaitAsync(20000).ConfigureAwait(true))
            throw new TimeoutException(
                "The board package is still being opened by another task ("
                + loadGateHolder + ").");
        // Records the key and clock time for the timeout message; the finally block resets it to
        // "-".
        loadGateHolder = boardKey + " " + DateTime.Now.ToString("HH:mm:ss");
        try
        {
            // Checked again inside the gate because the previous holder may have opened this same
            // board.
            if (string.Equals(service.PapanAktif, boardKey, StringComparison.Ordinal))
                return true;
            await service.BukaPapanAsync(
                typeName, schemaName, CancellationToken.None,
                ShowStatusOnMainThread);
        }
        finally
        {
            loadGateHolder = "-";
            loadGate.Release();
        }
        // True only if the service now reports this board, so an open that left another board
        // active gives false.
        return string.Equals(service.PapanAktif, boardKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Menyiapkan daftar skema untuk tipe terpilih lalu membuka skema utamanya.
    /// </summary>
    private async void StartRefresh()
    {
        // A null path counts as empty, and an empty type never skips; a list already built for the
        // same type (any case) means nothing to do.
        string selectedType = highlightedPath == null ? "" : highlightedPath;
        if (selectedType.Length > 0
            && string.Equals(schematicListType, selectedType,
                StringComparison.OrdinalIgnoreCase))
            return;
        ParkActiveTab();
        // The revision is checked again after the package await, so a newer refresh makes this one
        // stop.
        int revision = ++loadGeneration;
        if (string.IsNullOrEmpty(highlightedGroup) || string.IsNullOrEmpty(highlightedItem))
        {
            SetProgress(false, "");
            diagramStatusLabel.Text = Bahasa.Translate(
                "Pilih TYPE dulu untuk membuka skemanya.");
            return;
        }
        // When RestoreParkedTab returns an entry, its schematic is loaded directly and no package
        // is fetched.
        NetEntry parked = RestoreParkedTab(FindTabByKey(selectedType));
        if (parked != null)
        {
            diagramStatusLabel.Text = "";
            await LoadSchematicChipAsync(parked).ConfigureAwait(true);
            return;
        }
        try
        {
            SetProgress(true, Bahasa.Translate("Menyiapkan skema…"));
            diagramStatusLabel.Text = Bahasa.Translate("Menyiapkan skema…");
            PaketPapan paket = await LoadPackageAsync(highlightedGroup, highlightedItem)
                .ConfigureAwait(true);
            if (revision != loadGeneration) return;
            IList<string> schemas = paket == null
                ? new List<string>()
                : SumberKonten.DaftarSkema(paket);
            if (schemas.Count == 0)
            {
                SetProgress(false, "");
                diagramStatusLabel.Text = Bahasa.Translate(
                    "Tipe ini belum punya berkas skema.");
                return;
            }
            // Reorders matching case-insensitively: schemas ["b","A","c"] with preferred "a"
            // become ["a","b","c"], keeping the preferred string's spelling.
            string preferred = SumberKonten.PilihSkema(schemas);
            if (!string.IsNullOrEmpty(preferred))
            {
                List<string> ordered = new List<string> { preferred };
                for (int i = 0; i < schemas.Count; i++)
                {
                    if (!string.Equals(schemas[i], preferred,
                        StringComparison.OrdinalIgnoreCase))
                        ordered.Add(schemas[i]);
                }
                schemas = ordered;
            }
            NetEntry first = null;
            for (int i = 0; i < schemas.Count; i++)
            {
                NetEntry item = AddSchematicChip(schemas[i]);
                // The first chip is chosen unless a later chip matches preferred; if preferred is
                // empty, the first chip is used.
                if (first == null
                    || string.Equals(schemas[i], preferred,
                        StringComparison.OrdinalIgnoreCase))
                    first = item;
            }
            // Stored only after the chips exist, so the check at the top skips a repeat refresh
            // for this type.
            schematicListType = selectedType;
            schematicListGroup = highlightedGroup;
            schematicListItem = highlightedItem;
            diagramStatusLabel.Text = "";
            await LoadSchematicChipAsync(first).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any failure hides progress and shows the exception message after the translated
            // prefix.
            SetProgress(false, "");
            diagramStatusLabel.Text = string.Concat(
                Bahasa.Translate("Skema tidak dapat dibuka: "), ex.Message);
        }
    }

    /// <summary>
    /// Memastikan WebView2 siap dan host skema lokal sudah dipetakan.
    /// </summary>
    private async Task<bool> EnsureWebViewReadyAsync(NetEntry host)
    {
        // isWebViewReady turns true once setup succeeded, so later calls
        // return at once.
        if (host.isWebViewReady) return true;
        // The WinUI control comes from the handler; while it is null the method returns false and
        // leaves the flag unset, so a later call tries again.
        Microsoft.UI.Xaml.Controls.WebView2 webView =
            host.webView.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
        if (webView == null) return false;
        try
        {
            Task initTask = webView.EnsureCoreWebView2Async().AsTask();
            // Races initialisation against 8000 ms; a timeout throws into the catch and the method
            // returns false.
            if (await Task.WhenAny(initTask, Task.Delay(8000)).ConfigureAwait(true)
                != initTask)
                throw new TimeoutException("WebView2 did not initialise in time.");
            // Awaited again so that an exception from the completed task is thrown here.
            await initTask;
            WebViewHardening.ApplySecuritySettings(webView.CoreWebView2);
            // Maps the host name to PenampilSkema.Akar so pages can load from that folder through
            // the host name.
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "valrorio-skema.local", PenampilSkema.Akar,
                CoreWebView2HostResourceAccessKind.Allow);
            PenampilSkema.Layani(webView.CoreWebView2);
            // Set only after every step succeeded, so any exception leaves it false.
            host.isWebViewReady = true;
        }
        catch (Exception)
        {
        }
        return host.isWebViewReady;
    }

    /// <summary>
    /// Mengganti tingkat detail; posisi tampilan sekarang disimpan lebih dulu.
    /// </summary>
    private async void SetModeAsync(int revision)
    {
        // modeSwitchGeneration counts mode switches; a newer switch during the await makes this one give
        // up.
        int generation = ++modeSwitchGeneration;
        // Reads the current position only when the level really changes.
        if (revision != detailLevel)
        {
            string typeSnapshot = highlightedPath;
            await RefreshPreviewAsync();
            // Gives up without changing detailLevel if another switch started or the highlighted
            // type changed during the read.
            if (generation != modeSwitchGeneration
                || !string.Equals(typeSnapshot, highlightedPath,
                    StringComparison.OrdinalIgnoreCase))
                return;
        }
        detailLevel = revision;
        // Redraws only in view mode 0.
        if (viewMode == 0)
            RenderDiagram();
    }

    /// <summary>
    /// Membaca zoom dan geser dari penampil skema untuk tingkat detail aktif.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        BoardEntry entry = activeTab;
        // Continues only with an active tab, a loaded PMIC file equal to the pending one, a
        // highlighted type equal to the tab code, and lastKey different from that code.
        if (entry == null
            || currentPmicFile == null
            || !ReferenceEquals(currentPmicFile, pendingPmicFile)
            || !string.Equals(highlightedPath, entry.Code,
                StringComparison.OrdinalIgnoreCase)
            || string.Equals(lastKey, entry.Code, StringComparison.OrdinalIgnoreCase))
            return;
        // Limits the slot to 0..2, so a level of 5 uses slot 2 and -1 uses slot 0.
        int index = Math.Clamp(renderedDetailLevel, 0, 2);
        int token = viewerPageToken;
        try
        {
            // The script returns "Z|PX|PY" only when the page's __valrorioHal value equals the
            // current token and Z is a number, and returns an empty string otherwise.
            Task<string> evalTask = datasheetWeb.EvaluateJavaScriptAsync(
                "(window.__valrorioHal===" + token.ToString()
                + "&&typeof Z==='number')?(Z+'|'+PX+'|'+PY):''");
            // Gives up after 1500 ms without storing anything.
            if (await Task.WhenAny(evalTask, Task.Delay(1500)) != evalTask)
                return;
            string result = await evalTask;
            if (string.IsNullOrEmpty(result)) return;
            // The result may come quoted, so "\"1.5|-20|30\"" gives zoom 1.5, panX -20 and panY
            // 30, parsed with invariant culture.
            string[] parts = result.Trim().Trim('"').Split('|');
            if (parts.Length != 3
                || !double.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double zoom)
                || !double.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double panX)
                || !double.TryParse(parts[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double panY)
                || zoom <= 0d)
                return;
            // The values go into the slot for the clamped level; hasPosition marks that slot as
            // filled.
            entry.hasPosition[index] = true;
            entry.zooms[index] = zoom;
            entry.panXs[index] = panX;
            entry.panYs[index] = panY;
        }
        catch (Exception)
        {
        }
    }
}
