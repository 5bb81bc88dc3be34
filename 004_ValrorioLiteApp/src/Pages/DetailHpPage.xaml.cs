/*
 * Builds the page's diagram area: a three-tab header (block diagram, boardview, schematic), a
 * board canvas with gestures and a toolbar, a schematic chip strip over a left grid with a loading
 * overlay, and a web view that shows generated HTML diagrams. The integer viewMode (0, 1 or 2) is
 * the shared state: SetViewMode stores it, restyles the tabs, toggles the panels and then either
 * renders the diagram or starts a refresh. RenderDiagram rebuilds HTML only when one of its
 * recorded inputs has changed. Links inside that HTML that point at valrorio.local are cancelled
 * and routed to pin, net, tab, IC or info handlers instead of loading. Smaller builders supply the
 * filter pickers, a warning box and a menu panel.
 */
using PmicDiagram;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using static Valrorio.Lite.App.Analysis.BerkasRf;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    View BuildBoardView()
    {
        // Puts the drawable into a known baseline before wiring: no components, labels, card
        // display, pinned card, highlight or cursor; 3D view reset and x-ray at 0. Only net lines
        // stay on.
        boardDrawable.ShowKomponen = false;
        boardDrawable.ShowLabels = false;
        boardDrawable.ShowNetLines = true;
        boardDrawable.TampilSemuaKartu = false;
        boardDrawable.KartuTerpaku = null;
        boardDrawable.KomponenSorot = null;
        boardDrawable.PosisiKursor = null;
        boardDrawable.Reset3D();
        boardDrawable.Xray = 0;
        // Gives the drawable a callback into RedrawBoard so it can ask the page for a repaint
        // itself.
        boardDrawable.MintaGambarUlang = RedrawBoard;
        boardView.Drawable = boardDrawable;
        boardView.SizeChanged += OnBoardViewResized;
        WireHandlers();

        // Tap, pan and pinch are separate recognizers on the same view, and each forwards to its
        // own page handler.
        TapGestureRecognizer tap = new();
        tap.Tapped += OnBoardTapped;
        boardView.GestureRecognizers.Add(tap);
        PanGestureRecognizer pan = new();
        pan.PanUpdated += OnPanUpdated;
        boardView.GestureRecognizers.Add(pan);
        PinchGestureRecognizer pinch = new();
        pinch.PinchUpdated += OnPinchUpdated;
        boardView.GestureRecognizers.Add(pinch);

        diagramStatusLabel.FontSize = 11;
        diagramStatusLabel.TextColor = Theme.Current.TextDim;
        diagramStatusLabel.Margin = new Thickness(10, 4, 10, 6);
        diagramStatusLabel.LineBreakMode = LineBreakMode.TailTruncation;
        diagramStatusLabel.Text = Bahasa.Translate(
            "Ketuk netname di halaman kiri untuk menyalakannya di sini.");

        // The toolbar's callbacks are assigned before Rebind, so the rebind already sees the
        // diode, flag and redraw hooks.
        boardController = new BoardToolbar(boardDrawable, boardView);
        boardController.DiodeToggled = StartProbeAsync;
        boardController.FlagsRequested = ToggleAllFlags;
        boardController.Redrawn = UpdateCardVisibility;
        boardController.Rebind();

        // Rows are: tab header, toolbar, the stretching content row, and the status line.
        Grid wadah = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
            BackgroundColor = Theme.Current.PlotBg,
            IsClippedToBounds = true,
        };

        boardHost = boardController.BuildToolbar();
        datasheetWeb.Navigating += OnInfoNavigating;
        datasheetWeb.Navigated += OnWebNavigated;

        wadah.Add(BuildDiagramHeader(), 0, 0);
        wadah.Add(boardHost, 0, 1);
        // These four views share row 2 and stack in the order they are added, with later ones
        // drawn on top. Which one shows is decided by the IsVisible flags that SetViewMode sets.
        wadah.Add(boardView, 0, 2);
        wadah.Add(BuildMultilayerHost(), 0, 2);
        wadah.Add(BuildViewerGrid(), 0, 2);
        wadah.Add(BuildNetListPanel(), 0, 2);
        wadah.Add(diagramStatusLabel, 0, 3);
        // This runs last because SetViewMode toggles contentGrid, which BuildNetListPanel has just
        // created. Called earlier, its null checks would skip that panel.
        SetViewMode(viewMode);
        return wadah;
    }

    // Bar jenis visual: block diagram · boardview · schematic.
    View BuildDiagramHeader()
    {
        // The indices 0, 1 and 2 are the same values that viewMode holds, so UpdateTabStyles can
        // match each tab to a mode by position.
        blockDiagramTab = CreateTabButton("BLOCK DIAGRAM", 0);
        boardViewTab = CreateTabButton("BOARDVIEW", 1);
        schematicTab = CreateTabButton("SCHEMATIC", 2);
        // The schematic tab starts hidden, and only UpdateSchematicAvailability makes it visible.
        schematicTab.IsVisible = false;

        HorizontalStackLayout tabs = new()
        {
            Spacing = 3,
            Padding = new Thickness(9, 6, 9, 0),
        };
        tabs.Add(blockDiagramTab);
        tabs.Add(boardViewTab);
        tabs.Add(schematicTab);

        Grid header = new()
        {
            BackgroundColor = Theme.Current.Surface,
        };
        header.Add(tabs);
        // The call works here because all three tab fields are now set; before that, the guard in
        // UpdateTabStyles returns early.
        UpdateTabStyles();
        return header;
    }

    Border CreateTabButton(string text, int index)
    {
        // The tap is forwarded to a small handler object that holds this page and the tab's index.
        IndexTapHandler handler = new()
        {
            page = this,
            index = index,
        };
        Label label = new()
        {
            Text = text,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            VerticalOptions = LayoutOptions.Center,
        };
        Border tab = new()
        {
            Content = label,
            Padding = new Thickness(16, 7),
            StrokeThickness = 1,
        };
        // Only the top corners are rounded, so the tab sits flush against the content below it.
        tab.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        {
            CornerRadius = new CornerRadius(7, 7, 0, 0),
        };
        TapGestureRecognizer tap = new();
        tap.Tapped += handler.OnTapped;
        tab.GestureRecognizers.Add(tap);
        return tab;
    }

    void UpdateTabStyles()
    {
        if (blockDiagramTab == null || boardViewTab == null || schematicTab == null) return;

        Border[] tabs = [blockDiagramTab, boardViewTab, schematicTab];
        // Exactly one tab is active when viewMode is 0, 1 or 2. Any other value leaves all three
        // in the inactive style.
        bool[] active = [viewMode == 0, viewMode == 1, viewMode == 2];
        for (int i = 0; i < tabs.Length; i++)
        {
            tabs[i].BackgroundColor = active[i] ? Theme.Current.PlotBg : Theme.Current.ControlQuiet;
            tabs[i].Stroke = active[i] ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
            if (tabs[i].Content is Label label)
                label.TextColor = active[i] ? Theme.Current.AccentText : Theme.Current.TextSecondary;
        }
    }

    /// <summary>
    /// Mode 0 shows boardModePanel and renders the diagram. Mode 2 shows contentGrid and starts a
    /// refresh. Mode 1 hides both panels and triggers neither.
    /// </summary>
    void SetViewMode(int mode)
    {
        viewMode = mode;
        UpdateTabStyles();
        if (boardModePanel != null) boardModePanel.IsVisible = mode == 0;
        if (contentGrid != null) contentGrid.IsVisible = mode == 2;
        UpdateLayout();
        if (mode == 0)
        {
            RenderDiagram();
            return;
        }
        if (mode == 2)
            StartRefresh();
    }

    /// <summary>
    /// When a package is given, availability means at least one schematic in it, and the result is
    /// cached under a non-empty key. Without a package, the cached value for the key is used. With
    /// an empty key or no cache entry, the tab is left as it is. Example: key "A" with a package
    /// that has zero schematics caches false and hides the tab.
    /// </summary>
    void UpdateSchematicAvailability(string key, PaketPapan package)
    {
        if (schematicTab == null) return;

        string name = key ?? "";
        bool available;
        if (package != null)
        {
            available = SumberKonten.DaftarSkema(package).Count > 0;
            if (name.Length > 0)
                schematicAvailability[name] = available;
        }
        else if (name.Length == 0 || !schematicAvailability.TryGetValue(name, out available))
        {
            return;
        }

        schematicTab.IsVisible = available;
        // The schematic view can't stay open once it is unavailable, so the page falls back to
        // boardview.
        if (!available && viewMode == 2)
            SetViewMode(1);
    }

    /// <summary>
    /// contentGrid has a chip strip in row 0 and leftGrid in row 1. It is returned hidden, and only
    /// mode 2 shows it.
    /// </summary>
    View BuildNetListPanel()
    {
        chipRow = new HorizontalStackLayout
        {
            Spacing = 3,
            Padding = new Thickness(6, 4),
        };
        // Bungkus di ScrollView horizontal agar chip tetap bisa digulir bila layar sempit.
        ScrollView chipScroll = new()
        {
            Orientation = ScrollOrientation.Horizontal,
            Content = chipRow,
            BackgroundColor = Theme.Current.ControlQuiet,
        };

        leftGrid = new Grid();

        // Overlay status progres, ditumpuk di atas area konten.
        loadingBar = new ProgressBar
        {
            ProgressColor = Theme.Current.Accent,
            HeightRequest = 3,
            WidthRequest = 260,
        };
        progressLabel = new Label
        {
            FontSize = 11,
            TextColor = Theme.Current.TextMuted,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        VerticalStackLayout progressStack = new()
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { progressLabel, loadingBar },
        };
        loadingOverlay = new Grid
        {
            BackgroundColor = Theme.Current.PlotBg,
            IsVisible = false,
            Children = { progressStack },
        };

        contentGrid = new Grid
        {
            IsVisible = false,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        contentGrid.Add(chipScroll, 0, 0);
        contentGrid.Add(leftGrid, 0, 1);
        // The overlay is added after leftGrid in the same cell, so while it is visible it covers
        // the schematic content.
        contentGrid.Add(loadingOverlay, 0, 1);
        return contentGrid;
    }

    /// <summary>
    /// Each show resets the bar to 0 and sets the text. Hiding leaves the previous text in place.
    /// </summary>
    void SetProgress(bool show, string text)
    {
        if (loadingOverlay == null) return;
        loadingOverlay.IsVisible = show;
        if (!show) return;
        if (loadingBar != null) loadingBar.Progress = 0;
        if (progressLabel != null) progressLabel.Text = text;
    }

    void ClearSchematicChips()
    {
        // The counter goes up on every clear.
        loadGeneration++;
        schematicListType = "";
        pendingChip = null;
        // Release runs before Clear because ReleaseChips walks the same list.
        ReleaseChips(groupChips);
        groupChips.Clear();
        if (chipRow != null)
            chipRow.Clear();
    }

    /// <summary>
    /// For each entry: marks it released, detaches the navigation handler, blanks its web view
    /// (ignoring any exception), and removes the web view and chip from their parents. The entries
    /// stay in the list; the caller clears it.
    /// </summary>
    void ReleaseChips(IList<NetEntry> entries)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].isReleased = true;
            WebView web = entries[i].webView;
            if (web != null)
            {
                web.Navigating -= OnWebNavigating;
                try
                {
                    web.Source = new HtmlWebViewSource { Html = "" };
                }
                catch (Exception)
                {
                }
                if (leftGrid != null)
                    leftGrid.Remove(web);
            }
            if (chipRow != null && entries[i].border != null)
                chipRow.Remove(entries[i].border);
        }
    }

    /// <summary>
    /// The entry is created inside the tap handler and linked to its chip, then appended to both
    /// groupChips and chipRow. chipRow must already exist from BuildNetListPanel, or the Add call
    /// throws.
    /// </summary>
    NetEntry AddSchematicChip(string url)
    {
        SchematicChipTapHandler handler = new()
        {
            page = this,
            entry = new NetEntry { url = url },
        };
        Label label = new()
        {
            Text = ShortFileName(url),
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        Border chip = new()
        {
            Content = label,
            Padding = new Thickness(11, 5),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(5),
            },
        };
        TapGestureRecognizer tap = new();
        tap.Tapped += handler.OnTapped;
        chip.GestureRecognizers.Add(tap);
        handler.entry.border = chip;
        groupChips.Add(handler.entry);
        chipRow.Add(chip);
        return handler.entry;
    }

    /// <summary>
    /// Keeps the text after the last slash and drops a trailing ".pdf" in any case. Example:
    /// "docs/main.PDF" gives "main". A URL ending in a slash, such as "a/b/", is returned whole.
    /// </summary>
    static string ShortFileName(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        int slash = url.LastIndexOf('/');
        string name = slash >= 0 && slash + 1 < url.Length ? url.Substring(slash + 1) : url;
        if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - 4);
        return name;
    }

    void RefreshSchematicChipStyles()
    {
        for (int i = 0; i < groupChips.Count; i++)
        {
            // The active chip is matched by reference to pendingChip, so a null pendingChip leaves
            // every chip inactive.
            bool active = ReferenceEquals(groupChips[i], pendingChip);
            Border chip = groupChips[i].border;
            chip.BackgroundColor = active ? Theme.Current.AccentSurface : Theme.Current.Control;
            chip.Stroke = active ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
            if (chip.Content is Label label)
                label.TextColor = active ? Theme.Current.AccentText : Theme.Current.TextMuted;
        }
    }

    void RenderDiagram()
    {
        // With nothing pending, the web view is blanked and currentPmicFile is cleared, so the
        // next file always renders.
        if (pendingPmicFile == null)
        {
            datasheetWeb.Source = new HtmlWebViewSource { Html = "" };
            currentPmicFile = null;
            return;
        }

        // The RF file is fetched before the cache check because it is one of the five inputs
        // compared against the last render.
        Isi rf = GetRfFile();
        if (ReferenceEquals(currentPmicFile, pendingPmicFile)
            && renderedTheme == Theme.Kind
            && renderedDetailLevel == detailLevel
            && ReferenceEquals(currentRfFile, rf)
            && renderedInfoNetFlag == InfoNet.Aktif)
            return;

        try
        {
            // Level 1 gives the RF summary and level 2 the UI map. Any other level gives the
            // power-map SVG when IsLapisWithSoc holds, otherwise the board render for "soc".
            string html = detailLevel == 1 ? BoardLayoutBuilder.BuildRfSummary(rf, pendingPmicFile)
                : detailLevel == 2 ? UiMapDiagramBuilder.RenderDiagram(pendingPmicFile)
                : PowerMapBuilder.IsLapisWithSoc(pendingPmicFile) ? PowerMapBuilder.BuildSvg(pendingPmicFile)
                : PmicRenderer.RenderBoard(pendingPmicFile, "soc");
            html = InjectTabScript(html);
            datasheetWeb.Source = new HtmlWebViewSource { Html = html };
            // The render inputs are recorded only after the HTML has been assigned, so a failed
            // build leaves them unchanged and the next call tries again.
            currentPmicFile = pendingPmicFile;
            renderedTheme = Theme.Kind;
            renderedDetailLevel = detailLevel;
            currentRfFile = rf;
            renderedInfoNetFlag = InfoNet.Aktif;
            // An earlier build error in the status line is replaced by the hint text once a build
            // succeeds. Other status text is kept.
            if (diagramStatusLabel.Text != null
                && diagramStatusLabel.Text.StartsWith(Bahasa.Translate("Diagram tidak dapat disusun: "), StringComparison.Ordinal))
            {
                diagramStatusLabel.Text = Bahasa.Translate(
                    "Ketuk netname di halaman kiri untuk menyalakannya di sini.");
            }
        }
        catch (Exception ex)
        {
            // The clamp keeps the index valid for any level; for example, a level of 5 is reported
            // as "UI".
            string[] levels = ["SoC", "RF", "UI"];
            diagramStatusLabel.Text = Bahasa.Translate("Diagram tidak dapat disusun: ")
                + levels[Math.Clamp(detailLevel, 0, 2)] + " · " + ex.GetType().Name
                + " · " + ex.Message + " · " + FormatStackTrace(ex);
        }
    }

    /// <summary>
    /// Keeps the lines that start with "at " after trimming, strips that prefix and everything from
    /// the first "(", and joins at most three of them with " &lt; ". Example: "  at A.B.C(Int32 x)"
    /// becomes "A.B.C".
    /// </summary>
    static string FormatStackTrace(Exception ex)
    {
        if (string.IsNullOrEmpty(ex.StackTrace)) return "";

        List<string> frames = [];
        foreach (string line in ex.StackTrace.Split('\n'))
        {
            string trimmed = line.Trim();
            if (!trimmed.StartsWith("at ", StringComparison.Ordinal)) continue;
            frames.Add(trimmed.Substring(3).Split('(')[0]);
            if (frames.Count == 3) break;
        }
        return string.Join(" < ", frames);
    }

    void OnInfoNavigating(object sender, WebNavigatingEventArgs e)
    {
        string url = e.Url ?? "";
        // Only links containing "valrorio.local/" are handled in the app; any other URL keeps its
        // normal navigation.
        if (url.IndexOf("valrorio.local/", StringComparison.OrdinalIgnoreCase) < 0) return;

        // The navigation is cancelled before parsing, so even a malformed app link never loads.
        e.Cancel = true;
        int start = url.IndexOf("valrorio.local/", StringComparison.OrdinalIgnoreCase);
        // The path after the marker is split at its first slash into a kind and the rest. For
        // example, "valrorio.local/pin/U1/VDD" gives kind "pin" and rest "U1/VDD".
        string path = url.Substring(start + "valrorio.local/".Length);
        int slash = path.IndexOf('/');
        // A slash at index 0 means an empty kind, and -1 means there is no target part. Both stop
        // here.
        if (slash <= 0) return;

        string kind = path.Substring(0, slash);
        string rest = path.Substring(slash + 1);
        string target = Uri.UnescapeDataString(rest);
        if (target.Length == 0) return;

        try
        {
            // The flag is set for the whole routing step, and the finally block clears it even
            // when an exception is swallowed.
            isApplyingHighlight = true;
            if (string.Equals(kind, "pin", StringComparison.OrdinalIgnoreCase))
            {
                // The split uses the still-escaped rest, so an encoded slash inside a part does
                // not split it. "U1/VDD" routes as ("U1", "VDD").
                int split = rest.IndexOf('/');
                if (split > 0)
                    RouteByKind(Uri.UnescapeDataString(rest.Substring(0, split)), Uri.UnescapeDataString(rest.Substring(split + 1)));
                else
                    icPanel.SelectNet("", target);
            }
            else if (string.Equals(kind, "net", StringComparison.OrdinalIgnoreCase))
            {
                // A net goes through RouteByKind only in the UI level (2) and only when kamusView
                // knows it. Otherwise FocusNet handles it.
                if (detailLevel == 2 && kamusView.ContainsNet(target))
                    RouteByKind("", target);
                else
                    FocusNet(target);
            }
            else if (string.Equals(kind, "tab", StringComparison.OrdinalIgnoreCase))
            {
                int split = rest.IndexOf('/');
                string tab = split > 0 ? rest.Substring(0, split) : rest;
                string net = split > 0 ? Uri.UnescapeDataString(rest.Substring(split + 1)) : "";
                // "rf" maps to 1, "ui" to 2, and any other tab name to 0. The tab name is compared
                // without unescaping.
                int mode = tab == "rf" ? 1 : tab == "ui" ? 2 : 0;
                // currentTypeName is set before SetMode, to the net or to null when no net was
                // given.
                currentTypeName = net.Length > 0 ? net : null;
                SetMode(mode);
                if (mode == 2 && kamusView.ContainsNet(net))
                    kamusView.SelectNet("", net);
                else if (net.Length > 0)
                    FocusNet(net);
            }
            else if (string.Equals(kind, "ic", StringComparison.OrdinalIgnoreCase))
            {
                // An IC name is first tried as a net, and only if that fails does the IC panel get
                // the request.
                if (!TrySelectNet(target, "", false))
                    icPanel.RequestIcSelection(target);
            }
            else if (string.Equals(kind, "info", StringComparison.OrdinalIgnoreCase))
            {
                InfoNet.Buka(datasheetWeb, target, InfoNet.KiriDari(datasheetWeb), CreateContext(), FocusNet, true);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            isApplyingHighlight = false;
        }
    }

    View BuildFilterPanel()
    {
        StylePicker(vendorPicker, "Vendor");
        StylePicker(familyPicker, Bahasa.Translate("Keluarga"));
        StylePicker(chipsetPicker, "Chipset");
        vendorPicker.SelectedIndexChanged += OnVendorPickerChanged;
        familyPicker.SelectedIndexChanged += OnFamilyPickerChanged;
        chipsetPicker.SelectedIndexChanged += OnChipsetPickerChanged;

        VerticalStackLayout filters = new()
        {
            Spacing = 0,
            Children = { vendorPicker, familyPicker, chipsetPicker },
            IsVisible = false,
        };
        // The hidden filter stack is also kept as emptyStateView.
        emptyStateView = filters;
        return filters;
    }

    View BuildWarningBox()
    {
        Border box = new()
        {
            BackgroundColor = Theme.Current.WarnBg,
            Stroke = new SolidColorBrush(Theme.Current.WarnAccent),
            StrokeThickness = 1,
            Padding = new Thickness(10, 8),
            Margin = new Thickness(8, 2, 8, 7),
            Content = warningLabel,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 6,
            },
        };
        // The box's visibility is bound to the label's IsVisible, so showing or hiding
        // warningLabel shows or hides the whole framed box.
        box.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible", source: warningLabel));
        return box;
    }

    static void StylePicker(Picker picker, string title)
    {
        picker.Title = title;
        picker.FontSize = 13;
        picker.Margin = new Thickness(8, 3, 8, 0);
        picker.TextColor = Theme.Current.TextPrimary;
        picker.TitleColor = Theme.Current.TextDim;
        picker.BackgroundColor = Theme.Current.Control;
    }

    View BuildMenuPanel()
    {
        VerticalStackLayout menu = new()
        {
            Spacing = 0,
            BackgroundColor = Theme.Current.Surface,
        };
        BoxView divider = new()
        {
            HeightRequest = 1,
            Color = Theme.Current.SurfaceStroke,
            Margin = new Thickness(4, 2, 4, 4),
        };
        // The menu shows a divider, then the back button, then the connection chip, in the order
        // they are added.
        menu.Add(divider);

        Button menuButton = new()
        {
            Text = "◀  MENU",
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            HeightRequest = 30,
            Margin = new Thickness(6, 0, 6, 4),
            CornerRadius = 4,
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextSecondary,
        };
        menuButton.Clicked += MenuClickHandlers.Instance.OnBackTapped;
        menu.Add(menuButton);
        menu.Add(BuildConnectionChip());
        return menu;
    }
}
