using Valrorio.Lite.App.BoardViewer;
using Valrorio.App.Services;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Valrorio.Lite.App.Analysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// HandlerChanged fires when the canvas gets or changes its platform handler, so the wheel hook
    /// attaches then. Calling this method twice would subscribe AttachWheelHandler twice.
    /// </summary>
    void SubscribeHandlerChanged()
    {
        boardCanvas.HandlerChanged += AttachWheelHandler;
    }

    /// <summary>
    /// Searches the schematic for the pad's net name. When the pad has no net, it searches for the
    /// owning component's name instead.
    /// </summary>
    void HighlightPadNet(BoardViewer.Pad pad)
    {
        var net = pad.Net;
        FindTextInWeb(net != null ? net.Name : pad.Component.Name);
    }

    void FindTextInWeb(string name)
    {
        // Null or empty names never reach the page, so findText is never called with an empty
        // query.
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            // Serializing turns the name into a JSON string literal, so quotes or backslashes in a
            // name cannot break the script. For example, A"B becomes "A\"B".
            var lit = System.Text.Json.JsonSerializer.Serialize(name);
            schematicWebView.EvaluateJavaScriptAsync($"findText({lit})");
        }
        catch { }
    }

    /// <summary>
    /// Sends every selected net to the page as a list of [name, hex colour] pairs. Each colour is
    /// taken from WarnaNet using the net's position in NetTerpilih, so the first selected net gets
    /// index 0, the second index 1, and so on.
    /// </summary>
    void HighlightSelectedNets()
    {
        if (boardDrawable is null) return;
        try
        {
            var terpilih = boardDrawable.NetTerpilih;
            var senarai = new List<string[]>(terpilih.Count);
            for (int i = 0; i < terpilih.Count; i++)
            {
                var warna = Valrorio.Lite.App.BoardViewer.BoardDrawable.WarnaNet(i);
                senarai.Add(new[] { terpilih[i].Name, ToHexColor(warna) });
            }
            
            // The whole list goes in one sorotNet call. An empty selection sends [], which lets
            // the page clear its highlights.
            var lit = System.Text.Json.JsonSerializer.Serialize(senarai);
            schematicWebView.EvaluateJavaScriptAsync($"sorotNet({lit})");
        }
        catch { }
    }

    void OnWebNavigating(object sender, WebNavigatingEventArgs e)
    {
        if (e.Url == null) return;
        if (e.Url.StartsWith("bvpick://n/", StringComparison.OrdinalIgnoreCase))
        {
            // Cancelling keeps the web view on its current page instead of trying to open the
            // custom scheme.
            e.Cancel = true;
            var nama = Uri.UnescapeDataString(e.Url.Substring("bvpick://n/".Length));
            // The lookup is queued on the main thread because it changes selection state and UI.
            MainThread.BeginInvokeOnMainThread(() => AddNetByName(nama));
            return;
        }
        if (!e.Url.StartsWith("bvfind://q/", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        e.Cancel = true;
        var teks = Uri.UnescapeDataString(e.Url.Substring("bvfind://q/".Length));
        MainThread.BeginInvokeOnMainThread(() => SearchComponentOrNet(teks));
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased with the invariant culture, so "PP_3V3-A" becomes
    /// "pp3v3a". The buffer is sized to the input because the result can never be longer. A null
    /// input throws.
    /// </summary>
    static string NormalizeLookupKey(string teks)
    {
        var abjad = new char[teks.Length];
        var panjang = 0;
        foreach (var huruf in teks)
        {
            if (char.IsLetterOrDigit(huruf))
            {
                abjad[panjang++] = char.ToLowerInvariant(huruf);
            }
        }
        return new string(abjad, 0, panjang);
    }

    /// <summary>
    /// Looks for an exact normalized match across all nets first. Only after that does it take the
    /// first net whose key contains the query. So "gnd" picks a net named "GND" over "AGND"
    /// wherever each one sits in the dictionary. Among several partial matches, dictionary order
    /// decides which one wins.
    /// </summary>
    BoardViewer.NetInfo FindNetByName(string teks)
    {
        if (boardData is null)
        {
            return null;
        }
        var abjad = NormalizeLookupKey(teks);
        // A query with no letters or digits (such as "--") stops here. Without this check,
        // Contains("") would be true for every net and the first net would be returned.
        if (abjad.Length == 0)
        {
            return null;
        }

        foreach (var net in boardData.Nets.Values)
        {
            if (NormalizeLookupKey(net.Name) == abjad)
            {
                return net;
            }
        }
        foreach (var net in boardData.Nets.Values)
        {
            if (NormalizeLookupKey(net.Name).Contains(abjad))
            {
                return net;
            }
        }
        return null;
    }

    /// <summary>
    /// Handles a net picked in the schematic. It does nothing without a board or with blank text.
    /// It is refused while the list comes from a file. Otherwise the resolved net is handed to
    /// ToggleNetSelection.
    /// </summary>
    void AddNetByName(string teks)
    {
        if (boardData is null || string.IsNullOrWhiteSpace(teks))
        {
            return;
        }
        if (isLockedByNetList)
        {
            SetStatusText("The net list is locked from a file — press Clear first if you want to pick " +
                   "from the schematic yourself.");
            return;
        }
        var net = FindNetByName(teks);
        if (net is null)
        {
            SetStatusText($"\"{teks}\" is not a net name on this board — not added.");
            return;
        }
        ToggleNetSelection(net);
    }

    /// <summary>
    /// A freshly loaded page carries no highlights, so the current selection is sent again after
    /// each successful load. Failed loads are skipped because the script functions would not exist.
    /// </summary>
    void OnWebNavigated(object sender, WebNavigatedEventArgs e)
    {
        if (e.Result != WebNavigationResult.Success)
        {
            return;
        }
        HighlightSelectedNets();
    }

    /// <summary>
    /// Resolves search text in this order: exact component name, then net (exact, then partial),
    /// then a component name containing the text, then one starting with it. The first hit is
    /// focused. The search box is filled with the text and the results list is hidden before the
    /// lookup, so a search started from the schematic shows up in the board's own box.
    /// </summary>
    void SearchComponentOrNet(string teks)
    {
        if (boardData is null || string.IsNullOrWhiteSpace(teks))
        {
            return;
        }
        var abjad = ToDisplayText(teks);
        if (abjad.Length == 0)
        {
            return;
        }

        searchEntry.Text = teks;
        searchResultsBorder.IsVisible = false;

        ComponentInfo ditemui = null;
        foreach (var komp in boardData.Components.Values)
        {
            if (NormalizeLookupKey(komp.Name) == abjad)
            {
                ditemui = komp;
                break;
            }
        }
        if (ditemui is not null)
        {
            FocusComponent(ditemui);
            return;
        }

        var net = FindNetByName(teks);
        if (net is not null)
        {
            FocusNet(net);
            return;
        }

        foreach (var komp in boardData.Components.Values)
        {
            if (NormalizeLookupKey(komp.Name).Contains(abjad))
            {
                ditemui = komp;
                break;
            }
        }
        if (ditemui is null)
        {
            foreach (var komp in boardData.Components.Values)
            {
                if (NormalizeLookupKey(komp.Name).StartsWith(abjad))
                {
                    ditemui = komp;
                    break;
                }
            }
        }
        if (ditemui is not null)
        {
            FocusComponent(ditemui);
            return;
        }

        // Reached only when none of the passes found anything. The user sees a status message
        // instead of a silent no-op.
        SetStatusText($"\"{teks}\" was not found on this board.");
    }

    /// <summary>
    /// Resizes the schematic panel from the width it had when the drag started plus the total
    /// horizontal movement. The result is clamped to 280..1400, so a 500-wide panel dragged +1000
    /// stops at 1400.
    /// </summary>
    void OnSchematicHandleDragged(object sender, PanUpdatedEventArgs e)
    {
        if (e.StatusType == GestureStatus.Started)
        {
            dragStartWidth = schematicBorder.WidthRequest;
            // Marks the width as user-set, so UpdatePanelWidth stops resizing the panel to half
            // the page.
            isWidthDragged = true;
            return;
        }
        if (e.StatusType != GestureStatus.Running)
        {
            return;
        }
        schematicBorder.WidthRequest = Math.Clamp(dragStartWidth + e.TotalX, 280, 1400);
    }

    async void OnBoardPickedAsync(object sender, EventArgs e)
    {
        // Another board was picked: reload it now if the page is on screen (PromptAsync returns
        // false at once otherwise, and OnAppearing loads it later). The values are matched to the
        // picked board's pins, so they are offered only once that board is loaded.
        if (!await PromptAsync())
        {
            return;
        }
        // The load is confirmed first because it clears the Nets Measured panel. MuatFailNilai
        // runs only when the user accepts.
        const string TAJUK = "Replace the whole measurement list?";
        const string ISI = "Everything in the Nets Measured panel will be cleared first, then the " +
                           "intact values recorded in \"values.csv\" will be loaded.";
        var teruskan = await ShowSoalAsync(TAJUK, "LOAD FROM FILE",
            ISI,
            "Apa guna dia bagi kita?", "Board View", "list.csv",
            "LOAD FROM FILE  📥", Theme.Current.StatusOk);
        if (!teruskan)
        {
            return;
        }
        MuatFailNilai();
    }

    /// <summary>
    /// Clears every piece of board state back to "no board". It returns at once when there is no
    /// board and no net text, so repeated calls are cheap.
    /// </summary>
    void ResetBoardState()
    {
        if (boardData is null && lastNetText.Length == 0)
        {
            return;
        }
        boardData = null;
        boardDrawable.Board = null;
        lastNetText = "";
        boardHash = "";
        boardDrawable.Keterangan = "";
        ClearSchematicNotice();
        isNetSelectionLocked = false;
        isLockedByNetList = false;
        boardDrawable.SelectedNet = null;
        boardDrawable.SelectedComponent = null;
        boardDrawable.SelectedPad = null;
        boardDrawable.KartuTerpaku = null;
        selectedComponent = null;
        boardDrawable.KomponenSorot = null;
        boardDrawable.PosisiKursor = null;
        componentByName.Clear();
        // Each UI step has its own try, so a failure in one still lets the others run, down to the
        // final Invalidate.
        try
        {
            UpdateButtonStyle();
        }
        catch { }
        try
        {
            BlinkPad(null);
        }
        catch { }
        try
        {
            SetNetPapan.Kosongkan();
        }
        catch { }
        try
        {
            boardCanvas?.Invalidate();
        }
        catch { }
    }
    
    /// <summary>
    /// Works synchronously and returns a completed task, so awaiting it adds no delay.
    /// </summary>
    Task ShowSchematicMovedNotice(string brand, string type)
    {
        ShowHtmlMessage("SCHEMATIC MOVED", $"{brand} {type}",
            "Board schematics are no longer shown in this panel.<br><br>" +
            "Open them from the main menu: <b>SCHEMATICS</b>, or the SCHEMATIC tab in " +
            "<b>CIRCUIT MAPPING</b> and <b>BOARDVIEW</b>.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only stores brand and type with a pending flag. RefreshViewAsync later reads schematicBrand
    /// and schematicType.
    /// </summary>
    void QueueSchematicNotice(string brand, string type)
    {
        schematicBrand = brand;
        schematicType = type;
        isNoticePending = true;
    }

    void ClearSchematicNotice()
    {
        schematicBrand = "";
        schematicType = "";
        isNoticePending = false;
    }

    /// <summary>
    /// Without a schematic type there is nothing to look up, so an explanation is shown instead.
    /// </summary>
    async Task RefreshViewAsync()
    {
        if (string.IsNullOrWhiteSpace(schematicType))
        {
            ShowHtmlMessage(
                "SCHEMATIC FOLDER IS NAMELESS",
                "—",
                "This build has no schematic folder path to look in (an old format that predates " +
                "the library). The board view still works; regenerate it to get the folder back.");
            return;
        }

        // The dialog returns true for BACK (accept), false for FRONT (cancel) and null when
        // dismissed.
        var jenis = await ShowPilihanAsync(
            title: $"Show which schematic of {schematicBrand} {schematicType}?",
            message: "Each board has two schematics:\n\n" +
                     "BACK = the full-size physical schematic of the board.\n\n" +
                     "FRONT = the scaffold schematic — most parts shrunk down to small boxes, " +
                     "with the bigger distinctive blocks such as FPC flex motors drawn " +
                     "full-size so you can still recognise them.",
            acceptLabel: "BACK", cancelLabel: "FRONT",
            iconAccept: "page-box-2-bold.png", iconCancel: "clip-scissors-left-bold.png",
            colorAccept: Theme.Current.StatusOk, colorCancel: Theme.Current.StatusWarning,
            monoMessage: false);
        if (jenis is null)
        {
            return; // cancel — keep whatever was already open
        }

        // FRONT asks the catalogue for the scaffold schematic, so jenis == false maps to scaffold:
        // true. A found schematic is not loaded here; only the moved notice is shown.
        var skema = await KatalogPapan.CariSkemaAsync(schematicBrand, schematicType, scaffold: jenis == false);
        if (skema is null)
        {
            ShowSchematicMissing(schematicBrand, schematicType);
            return;
        }

        await ShowSchematicMovedNotice(schematicBrand, schematicType);
    }

    /// <summary>
    /// The expected folder path is escaped because it goes into the body, which ShowHtmlMessage
    /// inserts raw. The title and type become the subtitle, which ShowHtmlMessage escapes itself.
    /// </summary>
    void ShowSchematicMissing(string title, string jalur)
    {
        var folder = KatalogPapan.FolderSkemaDiharapkan(title, jalur);
        ShowHtmlMessage(
            "SCHEMATIC NOT AVAILABLE YET",
            $"{title} {jalur}",
            $"File Schematic.pdf was not found.<br><br>" +
            $"Looked for:<br><code>{EscapeHtml(folder)}</code><br><br>" +
            $"The board can still be measured; only its schematic is missing. Copy the " +
            $"file into the folder above, then pick the type again.");
    }

    /// <summary>
    /// Replaces whatever the schematic web view showed with a themed message page. tajuk and
    /// subtajuk are escaped, but isi is inserted as-is so callers can pass markup such as
    /// &lt;br&gt; and &lt;b&gt;. Callers must escape any plain-text parts of isi themselves.
    /// </summary>
    void ShowHtmlMessage(string tajuk, string subtajuk, string isi)
    {
        var latar = ToHexColor(Theme.Current.PageBg);
        var warnaGhost = ToHexColor(Theme.Current.TextGhost);
        var warnaUtama = ToHexColor(Theme.Current.TextPrimary);

        var html =
            $"<body style=\"margin:0;background:{latar};color:{warnaGhost};font-family:Segoe UI,sans-serif;font-size:14px\">" +
            $"<div style=\"padding:28px 26px;max-width:640px\">" +
            $"<div style=\"font-size:12px;letter-spacing:1px;color:{warnaGhost}\">{EscapeHtml(subtajuk)}</div>" +
            $"<h2 style=\"margin:6px 0 14px;font-size:18px;color:{warnaUtama}\">{EscapeHtml(tajuk)}</h2>" +
            $"<div style=\"line-height:1.6\">{isi}</div>" +
            $"</div></body>";
        schematicWebView.Source = new Microsoft.Maui.Controls.HtmlWebViewSource { Html = html };
    }

    /// <summary>
    /// '&amp;' is replaced first, so the '&amp;' inside entities made by the later replacements is
    /// not escaped a second time. Quotes are left as they are, so the output is meant for element
    /// text, not attribute values.
    /// </summary>
    static string EscapeHtml(string teks)
    {
        if (string.IsNullOrEmpty(teks))
        {
            return "";
        }
        return teks.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    void ShowBoardCounts(BoardData papan)
    {
        // A pad counts as measured when its NilaiUkur string is non-empty.
        var bilUkur = papan.Pads.Count(p => p.NilaiUkur.Length > 0);
        titleLabel.Text = $"{papan.Components.Count} components · {papan.Nets.Count} nets · " +
                   $"{papan.Pads.Count} pads · {bilUkur} measured values";
    }

    /// <summary>
    /// Installs a new board. Old selections, cards, blinking and the net set are cleared before the
    /// viewer state, condition panel and notes are rebuilt for the new board.
    /// </summary>
    void LoadBoard(BoardData papan)
    {
        InfoNet.TutupSemua();
        boardData = papan;
        boardDrawable.Board = papan;
        boardHash = "";
        isNetSelectionLocked = false;
        isLockedByNetList = false;
        UpdateButtonStyle();
        BlinkPad(null);
        SetNetPapan.Kosongkan();
        boardDrawable.KartuTerpaku = null;
        selectedComponent = null;
        boardDrawable.KomponenSorot = null;
        boardDrawable.PosisiKursor = null;
        componentByName.Clear();

        ApplyViewerState();
        RebuildConditionPanel();
        isSyncing = true;
        if (isOnScreen)
        {
            UpdateBoardNotes();
        }

        boardDrawable.SelectedNet = null;
        boardDrawable.SelectedComponent = null;
        boardDrawable.SelectedPad = null;
        ShowBoardCounts(papan);
        SetStatusText("Click a pad to see its net — every pad on that net lights up red.");

        // Fitting comes before ApplyPendingInitialView, so the one-time tilt captures its focus
        // point from the fitted view.
        FitBoardToView();
        // Arms the one-shot initial 3D view. If the canvas is still smaller than 24×24, the flag
        // stays set and the tilt waits for a later call.
        isPreviewVisible = true;
        ApplyPendingInitialView();
        boardCanvas.Invalidate();
        // When tracking was requested, it is consumed here. StartLoadAsync is dispatched once, to
        // run after the current work.
        if (!isTracking)
        {
            return;
        }
        isTracking = false;
        Dispatcher.Dispatch(StartLoadAsync);
    }

    /// <summary>
    /// Clamps the zoom so the pad is readable without zooming the whole board: a scale of 40
    /// becomes 150, and 900 becomes 600. Only the scale changes here; the offsets stay as they are.
    /// </summary>
    void FocusPad(Pad padpilihan)
    {
        boardDrawable.Scale = Math.Clamp(boardDrawable.Scale, 150f, 600f);
        SelectPad(padpilihan, true);
    }

    /// <summary>
    /// An unsized canvas (width or height 0) would give a meaningless fit, so the call is skipped.
    /// A later size change fits again. The 40 passed to FitToView is the margin argument.
    /// </summary>
    void FitBoardToView()
    {
        if (boardCanvas.Width <= 0 || boardCanvas.Height <= 0)
        {
            return;
        }
        boardDrawable.FitToView((float)boardCanvas.Width, (float)boardCanvas.Height,
                                40f);
    }

    void OnCanvasSizeChanged(object sender, EventArgs e)
    {
        FitBoardToView();
        boardCanvas.Invalidate();
    }

    void OnZoomInClicked(object sender, EventArgs e)
    {
        ZoomByFactor(1.5f);
    }

    void OnZoomOutClicked(object sender, EventArgs e)
    {
        ZoomByFactor(1f / 1.5f);
    }

    /// <summary>
    /// Zooms around the canvas centre. Using 1.5 and 1/1.5 means one click in followed by one click
    /// out returns to the same scale, unless a limit was hit.
    /// </summary>
    void ZoomByFactor(float faktor)
    {
        float pusatX = (float)boardCanvas.Width / 2;
        float pusatY = (float)boardCanvas.Height / 2;
        ZoomAtPoint(pusatX, pusatY, boardDrawable.Scale * faktor);
        boardCanvas.Invalidate();
    }

    /// <summary>
    /// The upper zoom limit comes from the median pad size: 800 divided by the size in mm, clamped
    /// to 800..80000. A 0.5 mm median gives 1600, 2 mm gives 800 after clamping, and 0.005 mm gives
    /// 80000. With no pad size the limit is 3200.
    /// </summary>
    float GetMaxScale()
    {
        double padTerbesar = boardDrawable.MedianPadMm;
        if (padTerbesar <= 0)
        {
            return 3200f;
        }
        return (float)Math.Clamp(800d / padTerbesar, 800d, 80000d);
    }

    // 0.6 keeps a hairline of the board around it instead of clipping it dead at the edge.
    float GetMinScale()
    {
        // Returns 2 when there is no board or the canvas is unsized.
        if (boardData is null || boardCanvas.Width <= 0 || boardCanvas.Height <= 0) return 2f;
        double w = boardDrawable.LebarPutar, h = boardDrawable.TinggiPutar;
        if (w <= 0 || h <= 0) return 2f;
        // The fit scale uses the rotated board size. For a 1000×600 canvas and a 100×50 board it
        // is min(10, 12) = 10, so the minimum scale is 6. The minimum is never below 1 or above
        // the maximum scale.
        float skalaPapan = MathF.Min((float)(boardCanvas.Width / w), (float)(boardCanvas.Height / h));
        return MathF.Min(MathF.Max(1f, skalaPapan * 0.6f), GetMaxScale());
    }

    /// <summary>
    /// Keeps the world point under (xSkrin, ySkrin) fixed while the scale changes. Example: offset
    /// 100 and x 300, zooming from 2 to 4 gives a ratio of 2, so the new offset is 300 − 200×2 =
    /// −100. World point 100 sat at 300 before the zoom and still sits there after it.
    /// </summary>
    void ZoomAtPoint(float xSkrin, float ySkrin, float skalaBaru)
    {
        float skalaLama = boardDrawable.Scale;
        // A zero or negative current scale would make the ratio meaningless, so the zoom is
        // ignored.
        if (skalaLama <= 0f)
        {
            return;
        }
        // Refuses NaN / Infinity too.
        if (!float.IsFinite(skalaBaru))
        {
            return;
        }
        // Both limits are computed fresh on each call, because they depend on the canvas size and
        // the board.
        skalaBaru = Math.Clamp(skalaBaru, GetMinScale(), GetMaxScale());
        if (MathF.Abs(skalaBaru - skalaLama) < 1e-4f)
        {
            return; // already at the limit — keep the pan/zoom state unchanged
        }
        float nisbah = skalaBaru / skalaLama;
        boardDrawable.OffsetX = xSkrin - (xSkrin - boardDrawable.OffsetX) * nisbah;
        boardDrawable.OffsetY = ySkrin - (ySkrin - boardDrawable.OffsetY) * nisbah;
        boardDrawable.Scale = skalaBaru;
    }

    /// <summary>
    /// The out parameter fills knowledgeTab, whose On state ToggleSchematicPanel later keeps in
    /// step with the panel.
    /// </summary>
    void CreateHandlePanel()
    {
        boardHost.Content = HandlePanel.Buat(
            "Schematic", schematicBorder.IsVisible, true, OnSchematicHandleTapped, out knowledgeTab, "schematic", 126d);
    }

    /// <summary>
    /// Flips the schematic panel and its resize handle together. Showing the panel clears
    /// isWidthDragged, so it opens at half the page width again. It then refreshes the view without
    /// awaiting it.
    /// </summary>
    void ToggleSchematicPanel(object sender, EventArgs e)
    {
        Bunyi.TabBerpindah();
        schematicBorder.IsVisible = !schematicBorder.IsVisible;
        schematicResizeHandle.IsVisible = schematicBorder.IsVisible;
        if (knowledgeTab is not null)
        {
            knowledgeTab.On = schematicBorder.IsVisible;
        }
        if (schematicBorder.IsVisible)
        {
            isWidthDragged = false;
            UpdatePanelWidth();
            UpdateTabStyles();
            _ = RefreshViewAsync();
        }
    }

    /// <summary>
    /// Sets the panel to half of the page width minus 6, so a 1206-wide page gives 600. The call is
    /// skipped when the usable width is under 560 or when the user has dragged the width.
    /// </summary>
    void UpdatePanelWidth()
    {
        if (!schematicBorder.IsVisible || isWidthDragged)
        {
            return;
        }
        double lebar = Width;
        if (lebar <= 0)
        {
            return;
        }
        double jalurPapar = lebar - 6;
        if (jalurPapar < 560)
        {
            return;
        }
        schematicBorder.WidthRequest = jalurPapar / 2;
    }

    /// <summary>
    /// Only the help button selects the help tab; any other sender, null included, shows the
    /// schematic.
    /// </summary>
    void OnSchematicTabClicked(object sender, EventArgs e)
    {
        isHelpTabShown = sender == helpTabButton;
        UpdateTabStyles();
    }

    /// <summary>
    /// The two tabs are always opposite: the active one is bold in the label colour, and only its
    /// web view is visible.
    /// </summary>
    void UpdateTabStyles()
    {
        var warnaAktif = LabelTextColor;
        var warnaRehat = ghostTextColor;
        helpTabButton.TextColor = isHelpTabShown ? warnaAktif : warnaRehat;
        helpTabButton.FontAttributes = isHelpTabShown ? FontAttributes.Bold : FontAttributes.None;
        schematicTabButton.TextColor = !isHelpTabShown ? warnaAktif : warnaRehat;
        schematicTabButton.FontAttributes = !isHelpTabShown ? FontAttributes.Bold : FontAttributes.None;
        helpWebView.IsVisible = isHelpTabShown;
        schematicWebView.IsVisible = !isHelpTabShown;
    }

    static void LoadUrlIntoWebView(WebView webView, string jalurFail)
    {
        try
        {
            webView.Source = new Microsoft.Maui.Controls.UrlWebViewSource
            {
                Url = new Uri(jalurFail).AbsoluteUri,
            };
        }
        catch { }
    }

    /// <summary>
    /// Loads every PDF in the file's folder whose name contains "schem", ignoring case. Each match
    /// replaces the previous source, so the last one enumerated is the one left showing.
    /// </summary>
    void OpenSchematicFromFolder(string laluan)
    {
        try
        {
            if (string.IsNullOrEmpty(laluan))
            {
                return;
            }
            var folder = Path.GetDirectoryName(laluan);
            if (folder is null || !Directory.Exists(folder))
            {
                return;
            }
            var adaSkema = false;
            foreach (var helai in Directory.EnumerateFiles(folder, "*.pdf"))
            {
                if (Path.GetFileNameWithoutExtension(helai).ToLowerInvariant().Contains("schem"))
                {
                    LoadUrlIntoWebView(schematicWebView, helai);
                    adaSkema = true;
                }
            }
            // The panel opens only when it is hidden, because ToggleSchematicPanel flips the visibility.
            if (adaSkema && !schematicBorder.IsVisible)
            {
                ToggleSchematicPanel(null, EventArgs.Empty);
            }
        }
        catch { }
    }

    /// <summary>
    /// Flips between flat and perspective based on the drawable's current projection.
    /// </summary>
    void OnToggle3DClicked(object sender, EventArgs e)
    {
        Set3DMode(!boardDrawable.Proyeksi3DAktif);
    }

    /// <summary>
    /// Switches between flat and tilted while keeping the world point under the canvas centre in
    /// place. A canvas under 24 px on either side is treated as not laid out, and no re-centring is
    /// done.
    /// </summary>
    void Set3DMode(bool persepektif, bool animate = true)
    {
        if (boardData is null)
        {
            return;          // no board loaded — nothing to look at
        }
        if (!persepektif && !boardDrawable.Proyeksi3DAktif)
        {
            return;          // already flat, nothing to do
        }
        if (persepektif && boardDrawable.Proyeksi3DAktif && AyunanJalan)
        {
            return;          // already tilted and on its way — don't restart the swing
        }

        float pinggiranX = (float)boardCanvas.Width, pinggiranY = (float)boardCanvas.Height;
        bool skrinNyata = pinggiranX >= 24f && pinggiranY >= 24f;
        double focusX = 0, focusY = 0;
        if (skrinNyata)
        {
            // Remember what stood under the middle of the glass before the tilt starts, so the tilt
            // opens on that spot instead of whatever happened to be projected through the middle.
            var fokus = boardDrawable.ScreenToWorld(pinggiranX / 2, pinggiranY / 2);
            focusX = fokus.Item1;
            focusY = fokus.Item2;
        }
        // Tilting applies view preset 0. Flattening also stops any running swing before Reset3D,
        // so the timer cannot keep turning a flat board.
        if (persepektif)
        {
            ApplyViewPreset(0);
        }
        else
        {
            StopRotationTimer();
            boardDrawable.Reset3D();
        }
        if (skrinNyata)
        {
            boardDrawable.CenterOn(focusX, focusY, pinggiranX, pinggiranY);
        }
        UpdateViewModeButton();
        if (animate)
        {
            Bunyi.TabBerpindah();
        }
        boardCanvas.Invalidate();
    }

    /// <summary>
    /// One-shot: the flag is cleared before anything else, so the initial tilt happens at most once
    /// per LoadBoard. When the board is already in 3D, only the flag is consumed.
    /// </summary>
    void ApplyPendingInitialView()
    {
        if (!isPreviewVisible || boardData is null || boardCanvas.Width < 24 || boardCanvas.Height < 24)
        {
            return;
        }
        isPreviewVisible = false;
        if (boardDrawable.Proyeksi3DAktif) return;

        Set3DMode(true, animate: false);
    }

    /// <summary>
    /// The presets are stored in degrees and the drawable takes radians, so 30 becomes about
    /// 0.5236.
    /// </summary>
    void ApplyViewPreset(int indeks)
    {
        var sasaran = defaultOffsets[indeks];
        boardDrawable.Yaw3D = sasaran.Item1 * Math.PI / 180;
        boardDrawable.Pitch3D = sasaran.Item2 * Math.PI / 180;
    }

    void OnXrayClicked(object sender, EventArgs e)
    {
        // X-ray acts as a two-state switch: any positive value turns it off, and 0 sets it to
        // 0.72.
        boardDrawable.Xray = boardDrawable.Xray > 0 ? 0 : 0.72;
        UpdateXrayButton();
        boardCanvas.Invalidate();
    }

    /// <summary>
    /// False while the timer has not been created or is stopped.
    /// </summary>
    bool AyunanJalan => animationTimer?.IsRunning == true;

    /// <summary>
    /// The same button starts and stops the swing. It does nothing while no board is loaded.
    /// </summary>
    void OnRotateClicked(object sender, EventArgs e)
    {
        if (boardData is null)
        {
            return;          // don't start it while there is no board loaded
        }
        if (AyunanJalan)
        {
            StopRotationTimer();
        }
        else
        {
            // Starting from flat — tilt first, then turn — so it reads as a 3D swing.
            if (!boardDrawable.Proyeksi3DAktif)
            {
                ApplyViewPreset(0);
            }
            StartRotationTimer();
        }
        UpdateRotateButton();
        Bunyi.TabBerpindah();
        boardCanvas.Invalidate();
    }

    /// <summary>
    /// The timer is created and its Tick handler subscribed only once. Later starts reuse it, so
    /// ticks never double up. The 33 ms interval gives about 30 ticks per second.
    /// </summary>
    void StartRotationTimer()
    {
        if (animationTimer is null)
        {
            animationTimer = Dispatcher.CreateTimer();
            animationTimer.Interval = TimeSpan.FromMilliseconds(33);
            animationTimer.IsRepeating = true;
            animationTimer.Tick += OnAnimationTick;
        }
        if (!animationTimer.IsRunning)
        {
            animationTimer.Start();
        }
        boardDrawable.LajuPutar = 120;
    }

    /// <summary>
    /// LajuPutar goes back to 0 even when the timer was not running, so the state always reads as
    /// stopped.
    /// </summary>
    void StopRotationTimer()
    {
        if (animationTimer is not null && animationTimer.IsRunning)
        {
            animationTimer.Stop();
        }
        boardDrawable.LajuPutar = 0;
        UpdateRotateButton();
    }

    /// <summary>
    /// Stops itself when the board is gone or the page is off screen, so no frames are drawn in the
    /// background. Each tick adds a fixed yaw step and then re-centres on the captured mid-screen
    /// point.
    /// </summary>
    void RotateTick()
    {
        if (boardData is null || !isOnScreen)
        {
            StopRotationTimer();
            return;
        }
        // Spin around the middle of what the board glass showed — also while it is enlarged, where
        // this point is no longer the board's own middle; keeping the mid-world point still holds
        // every frame.
        float s = (float)boardCanvas.Width, t = (float)boardCanvas.Height;
        bool skrinNyata = s >= 24f && t >= 24f;
        double focusX = 0, focusY = 0;
        if (skrinNyata)
        {
            var fokus = boardDrawable.ScreenToWorld(s / 2, t / 2);
            focusX = fokus.Item1;
            focusY = fokus.Item2;
        }
        boardDrawable.Yaw3D += 0.06911503837897545;
        if (skrinNyata)
        {
            boardDrawable.CenterOn(focusX, focusY, s, t);
        }
        UpdateViewModeButton();
        QueueRedraw();
    }

    /// <summary>
    /// The glyph is switched together with the colours, so the button's icon and highlight always
    /// agree with AyunanJalan.
    /// </summary>
    void UpdateRotateButton()
    {
        if (swingButton is null)
        {
            return;
        }
        StyleToggleButton(swingButton, AyunanJalan);
        if (swingButton.ImageSource is FontImageSource fi)
        {
            fi.Glyph = AyunanJalan ? "\uF5A2" : "\uF606";
        }
    }

    void UpdateViewModeButton()
    {
        if (view3DButton is null)
        {
            return;
        }
        var p3D = boardDrawable.Proyeksi3DAktif;
        StyleToggleButton(view3DButton, p3D);
        view3DButton.TextColor = p3D ? accentHighlightColor : primaryTextColor;
        var teks = p3D ? "2D VIEW" : "3D VIEW";
        // Text is assigned only when it changes. Rotation ticks call this every frame, and this
        // avoids rewriting an unchanged label each time.
        if (view3DButton.Text != teks)
        {
            view3DButton.Text = teks;
        }
    }

    /// <summary>
    /// The editor is opened only when a capture was made. The title falls back to "papan" without a
    /// board, and the export name comes from BuildExportFileName.
    /// </summary>
    async void OnOpenImageEditorAsync(object sender, EventArgs e)
    {
        var canvas = await CaptureImageAsync();
        if (canvas is null)
        {
            return;
        }
        OpenImageEditorWindow();
        imageEditor.PasangGambar(canvas, "Board View — " + (boardData?.Name ?? "papan"), BuildExportFileName());
    }

    void OpenImageEditorWindow()
    {
        // While hostWindow is set, a second call brings the existing editor to the front and
        // reuses its page instead of opening another window.
        if (hostWindow is not null)
        {
            ActivateWindow(hostWindow);
            return;
        }
        imageEditor = new ImageEditorPage();
        var jendela = new Window(imageEditor)
        {
            Title = "ONION FIXIT — Image Editor",
            Width = 1180,
            Height = 780,
        };
        jendela.Destroying += OnEditorWindowDestroying;
        hostWindow = jendela;
        Application.Current?.OpenWindow(jendela);
    }

    /// <summary>
    /// Activation works only when the platform view is a WinUI window. Elsewhere, and on any error,
    /// nothing happens.
    /// </summary>
    static void ActivateWindow(Window jendela)
    {
        try
        {
            if (jendela.Handler?.PlatformView is Microsoft.UI.Xaml.Window asli)
            {
                asli.Activate();
            }
        }
        catch { }
    }

    /// <summary>
    /// Explicit background and icon colours override the active and inactive defaults. Only a
    /// FontImageSource icon is recoloured.
    /// </summary>
    static void StyleToggleButton(Button butang, bool aktif, Color latar = null, Color ikon = null)
    {
        if (butang is null)
        {
            return;
        }
        butang.BackgroundColor = latar ?? (aktif ? selectionHighlightColor : deepAccentColor);
        if (butang.ImageSource is FontImageSource fi)
        {
            fi.Color = ikon ?? (aktif ? accentHighlightColor : primaryTextColor);
        }
    }

    /// <summary>
    /// The menu button works as a toggle. The menu's left edge is 52 plus the button's X once
    /// measured, capped at grid width − 250 but never below 52. With an 800-wide grid and a button
    /// at 700, the edge is 550.
    /// </summary>
    void ShowFloatingToolbar(object sender, EventArgs e)
    {
        Bunyi.TabBerpindah();
        if (menuBorder.IsVisible)
        {
            HideFloatingToolbar();
            return;
        }
        double kiri = 52;
        if (menuButton.Width > 0)
        {
            kiri += menuButton.X;
        }
        double had = Math.Max(52, boardGrid.Width - 250);
        if (kiri > had)
        {
            kiri = had;
        }
        menuBorder.Margin = new Thickness(kiri, 4, 0, 0);
        // The full-page overlay appears together with the menu, so a tap anywhere outside closes
        // it through OnToolbarDismissTapped.
        menuDismissOverlay.IsVisible = true;
        menuBorder.IsVisible = true;
        StyleToggleButton(menuButton, true);
    }

    void OnToolbarDismissTapped(object sender, TappedEventArgs e)
    {
        HideFloatingToolbar();
    }

    void HideFloatingToolbar()
    {
        menuBorder.IsVisible = false;
        menuDismissOverlay.IsVisible = false;
        StyleToggleButton(menuButton, false);
    }

    /// <summary>
    /// Each menu entry closes the toolbar before starting its action. The action itself is not
    /// awaited.
    /// </summary>
    void OnMenuBackgroundTapped(object sender, TappedEventArgs e)
    {
        HideFloatingToolbar();
        ChooseBackgroundPictureAsync(sender, EventArgs.Empty);
    }

    void OnMenuExportNetsTapped(object sender, TappedEventArgs e)
    {
        HideFloatingToolbar();
        OnExportClickedAsync(sender, EventArgs.Empty);
    }

    void OnMenuSnapshotTapped(object sender, TappedEventArgs e)
    {
        HideFloatingToolbar();
        OnOpenImageEditorAsync(sender, EventArgs.Empty);
    }

    void OnSearchToggled(object sender, EventArgs e)
    {
        Bunyi.TabBerpindah();
        SetSearchBoxVisible(!searchEntry.IsVisible);
    }

    /// <summary>
    /// Asking to show a box that is already visible only refocuses it. Hiding the box clears its
    /// text, so an old query does not reappear.
    /// </summary>
    void SetSearchBoxVisible(bool tampil)
    {
        if (searchEntry is null || searchButton is null)
        {
            return;
        }
        if (tampil && searchEntry.IsVisible)
        {
            searchEntry.Focus();
            return;
        }
        searchEntry.IsVisible = tampil;
        StyleToggleButton(searchButton, tampil);
        if (tampil)
        {
            searchEntry.Focus();
            return;
        }
        searchEntry.Text = "";
        searchEntry.Unfocus();
    }

    /// <summary>
    /// Hooks the page's own HandlerChanged, so keyboard events attach once the page has a platform
    /// handler.
    /// </summary>
    void SubscribeWebHandlerChanged()
    {
        HandlerChanged += HookKeyboardEvents;
    }

    /// <summary>
    /// Builds brand_type and trims any '_' at the ends, so a missing part leaves no stray
    /// underscore: "" and "X1" give "X1". When both are empty it uses the board name, or
    /// "boardview" without a board. Characters not valid in file names become '_'.
    /// </summary>
    string BuildExportFileName()
    {
        var nama = (CurrentBoardBrand() + "_" + CurrentBoardType()).Trim('_');
        if (nama.Length == 0)
        {
            nama = boardData?.Name ?? "boardview";
        }
        foreach (var huruf in Path.GetInvalidFileNameChars())
        {
            nama = nama.Replace(huruf, '_');
        }
        return nama;
    }

    /// <summary>
    /// Turning this toggle off also clears the selected component, so no label stays pinned.
    /// </summary>
    void OnComponentLabelsTapped(object sender, TappedEventArgs e)
    {
        isAutoFit = !isAutoFit;
        if (!isAutoFit)
        {
            SetSelectedComponent(null, 0, 0);
        }
        UpdateToggleButtons();
        boardCanvas.Invalidate();
    }

    void OnAllCardsTapped(object sender, TappedEventArgs e)
    {
        isAnimating = !isAnimating;
        // All cards are shown only while the toggle is on and KartuBoleh allows cards. Flipping
        // the toggle in another mode leaves them hidden.
        boardDrawable.TampilSemuaKartu = isAnimating && KartuBoleh;
        UpdateToggleButtons();
        boardCanvas.Invalidate();
    }

    void UpdateToggleButtons()
    {
        // Returns while infoBorder is null, so calls made before the controls exist do nothing.
        if (infoBorder is null)
        {
            return;
        }
        ApplyToggleStyle(infoBorder, infoLabel, isAutoFit);
        ApplyToggleStyle(legendBorder, legendLabel, isAnimating);
    }

    void UpdateXrayButton()
    {
        if (xrayButton is null)
        {
            return;
        }
        StyleToggleButton(xrayButton, boardDrawable.Xray > 0);
    }

    /// <summary>
    /// True only while PilihanSolusi.Mode is 0.
    /// </summary>
    static bool KartuBoleh => PilihanSolusi.Mode == 0;
}
