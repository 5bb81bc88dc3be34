/*
 * Builds the tree rows for a board's troubleshooting and guideline entries, reacts to taps on
 * those rows, and creates the guide-mode panels: progress overlay, canvas panel, toolbar, search
 * panel and list row template. AddTroubleshootingRow calls AddGuideRows, which calls AddPageRows,
 * and each of them appends to BoardRowList in that order. Expansion state lives in expandedKeys,
 * keyed by BuildRowKey, so a rebuild restores which roots are open. Page rows wait for GuideCache
 * bundle entries to load, and HandleRowTap or an expanded root starts that load.
 * UpdateGuideModeVisibility switches between guide mode and the component view and moves the
 * shared canvas host with SwitchCanvasParent.
 */
using App.Analysis.Pmic;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// Wraps the action in an AltTapInvoker and hooks its OnAltTapped to a new
    /// TapGestureRecognizer. Each call adds one more recognizer to the view.
    /// </summary>
    private static void AttachTapHandler(View view, Action action)
    {
        AltTapInvoker invoker = new();
        invoker.AltTapAction = action;
        TapGestureRecognizer recognizer = new();
        recognizer.Tapped += invoker.OnAltTapped;
        view.GestureRecognizers.Add(recognizer);
    }

    /// <summary>
    /// For example kind "T", brand "X", type "Y" gives "A|T|X|Y". The kind letter keeps the
    /// troubleshooting and guideline roots of the same board apart in expandedKeys, and page rows
    /// use a "GH|" prefix instead.
    /// </summary>
    private static string BuildRowKey(string kind, string brand, string type)
    {
        return ("A|" + kind) + "|" + brand + "|" + type;
    }

    /// <summary>
    /// Adds nothing at all, not even guideline rows, when allowBoardview is set. When allowBasicTs
    /// is off, the troubleshooting root and its stage rows are added before the guideline rows,
    /// which sets their order in BoardRowList.
    /// </summary>
    private void AddTroubleshootingRow(string brand, string type)
    {
        if (allowBoardview)
        {
            return;
        }

        string key = BuildRowKey("T", brand, type);
        if (!allowBasicTs)
        {
            Baris row = this.GetOrCreateRow(key);
            row.Jenis = JenisBaris.Akar;
            // The level is shifted down by GeserTingkat. With GeserTingkat 1 this root sits at
            // level 1.
            row.Tingkat = 2 - GeserTingkat;
            row.Merek = brand;
            row.Tipe = type;
            row.Berkas = "T";
            row.Teks = "TROUBLESHOOTING";
            row.Glif = "\uE639";
            row.Ada = true;
            row.PunyaAnak = true;
            // Expansion is read back from expandedKeys, so a rebuild keeps the state the user
            // left.
            row.Terbuka = expandedKeys.Contains(key);
            row.Warna = Theme.Current.TextPrimary;
            row.Latar = Colors.Transparent;
            row.Ket = "";
            BoardRowList.Add(row);
            // Stage rows are appended right after their root, so they follow it in list order.
            this.BuildSolutionStageRows(brand, type);
        }

        this.AddGuideRows(brand, type, 0);
    }

    /// <summary>
    /// The two branches cannot both run. The placeholder needs a null bundle, and the loaded root
    /// needs a non-null one. With no bundle, no row is added if GuideCache already holds the board
    /// or KatalogGuide does not list it. depth moves the whole subtree down by that many levels.
    /// </summary>
    private void AddGuideRows(string brand, string type, int depth)
    {
        GuideCache.GuideBundle bundle = GuideCache.FindBundle(brand, type);
        string key = BuildRowKey("G", brand, type);
        if (bundle == null && !GuideCache.Contains(brand, type) && Analysis.KatalogGuide.Ada(brand, type))
        {
            Baris pending = this.GetOrCreateRow(key);
            pending.Jenis = JenisBaris.Akar;
            pending.Tingkat = 2 - GeserTingkat + depth;
            pending.Merek = brand;
            pending.Tipe = type;
            pending.Berkas = "G";
            pending.Teks = "GUIDELINE";
            pending.Glif = "\uE179";
            // The "…" note appears only when the root is expanded and the board is not in
            // guideKeys. Otherwise this method leaves Ket as the row already had it.
            if (!guideKeys.Contains(brand + "/" + type))
            {
                pending.Ket = expandedKeys.Contains(key) ? "…" : "";
            }

            pending.Ada = true;
            pending.PunyaAnak = true;
            pending.Terbuka = expandedKeys.Contains(key);
            pending.Warna = Theme.Current.TextPrimary;
            pending.Latar = Colors.Transparent;
            BoardRowList.Add(pending);
        }

        if (bundle != null)
        {
            Baris row = this.GetOrCreateRow(key);
            row.Jenis = JenisBaris.Akar;
            row.Tingkat = 2 - GeserTingkat + depth;
            row.Merek = brand;
            row.Tipe = type;
            row.Berkas = "G";
            row.Teks = "GUIDELINE";
            row.Glif = "\uE179";
            row.Ada = true;
            row.PunyaAnak = true;
            row.Terbuka = expandedKeys.Contains(key);
            row.Warna = Theme.Current.TextPrimary;
            row.Latar = Colors.Transparent;
            // "…" marks a bundle whose page entries are not loaded yet.
            row.Ket = bundle.Entries == null ? "…" : "";
            BoardRowList.Add(row);
            // Entries load lazily, only for an expanded root. The load is not awaited, so
            // AddPageRows below adds nothing until entries are set and rows are built again.
            if (row.Terbuka && bundle.Entries == null)
            {
                this.LoadGuideEntriesAsync(brand, type);
            }

            // Page rows are appended whether or not the root is expanded.
            this.AddPageRows(brand, type, bundle, depth);
        }
    }

    /// <summary>
    /// Adds nothing with no bundle. With entries not yet loaded it starts the load and returns
    /// without rows. Otherwise it adds page rows at depth 0.
    /// </summary>
    private void LoadGuideRows(string brand, string type)
    {
        GuideCache.GuideBundle bundle = GuideCache.FindBundle(brand, type);
        if (bundle == null)
        {
            return;
        }

        if (bundle.Entries == null)
        {
            this.LoadGuideEntriesAsync(brand, type);
            return;
        }

        this.AddPageRows(brand, type, bundle, 0);
    }

    /// <summary>
    /// Returns with no rows while entries are null. A null title counts as "", and titles found in
    /// connectorNames after trimming are skipped. Each page gets the key "GH|brand|type|Id" and
    /// sits one level below the guideline root at the same depth.
    /// </summary>
    private void AddPageRows(string brand, string type, GuideCache.GuideBundle bundle, int depth)
    {
        IList<GuideCache.GuideEntry> entries = bundle.Entries;
        if (entries == null)
        {
            return;
        }

        foreach (GuideCache.GuideEntry entry in entries)
        {
            string title = entry.Title == null ? "" : entry.Title.Trim();
            if (connectorNames.Contains(title))
            {
                continue;
            }

            Baris row = this.GetOrCreateRow("GH|" + brand + "|" + type + "|" + entry.Id);
            // A page shows as selected only when its Id matches guideSort exactly and its type
            // matches guideQuery in any letter case.
            bool selected = string.Equals(guideSort, entry.Id, StringComparison.Ordinal) && string.Equals(guideQuery, type, StringComparison.OrdinalIgnoreCase);
            row.Jenis = JenisBaris.Halaman;
            row.Tingkat = 3 - GeserTingkat + depth;
            row.Merek = brand;
            row.Tipe = type;
            row.Berkas = entry.Id;
            row.Teks = FriendlyPageTitle(title);
            // The glyph depends on Kind being exactly "nets", with case counted.
            row.Glif = string.Equals(entry.Kind, "nets", StringComparison.Ordinal) ? "\uDB80\uDDD0" : "\uF782";
            row.Ket = "";
            row.Ada = true;
            row.PunyaAnak = false;
            row.Terbuka = false;
            // Page rows get accent colours only when selected, so clearing guideSort deselects
            // every page.
            row.Warna = selected ? Theme.Current.AccentText : Theme.Current.TextSecondary;
            row.Latar = selected ? Theme.Current.Selected : Colors.Transparent;
            BoardRowList.Add(row);
        }
    }

    /// <summary>
    /// Matching ignores case through ToUpperInvariant, so "cpu volt" gives "SoC Power Input". An
    /// unmatched title comes back with its own casing. A null title would throw, but AddPageRows
    /// passes "" instead of null.
    /// </summary>
    private static string FriendlyPageTitle(string title)
    {
        switch (title.ToUpperInvariant())
        {
            case "CPU VOLT":
            case "CPU VOLT (VALUE)":
                return "SoC Power Input";
            case "IN OUT VOLT":
            case "IN OUT VOLT (VALUE)":
                return "POWER DISTRIBUTION";
            case "BEFORE AFTER":
            case "FIRST BOOT VOLT (DEAD PHONE VOLTAGE ANALYSIS)":
                return "POWER DISTRIBUTION & SOC";
            default:
                return title;
        }
    }

    /// <summary>
    /// Returns true for every row kind it handles, even when nothing changes, and false for any
    /// other kind. activate forces a root or group open, while a plain tap toggles it.
    /// </summary>
    private bool HandleRowTap(Baris row, bool activate)
    {
        switch (row.Jenis)
        {
            // A root whose Ada is false takes the tap and does nothing.
            case JenisBaris.Akar when !row.Ada:
                return true;

            case JenisBaris.Akar:
                // With activate true the row stays open. Without it an open row closes, for
                // example.
                row.Terbuka = activate || !row.Terbuka;
                if (row.Terbuka)
                {
                    expandedKeys.Add(row.Kunci);
                }
                else
                {
                    expandedKeys.Remove(row.Kunci);
                }

                // Visible rows are rebuilt before any loading starts, so the new expansion shows
                // at once. Closing stops here.
                RebuildVisibleRows();
                if (!row.Terbuka)
                {
                    return true;
                }

                // The current board selection is replaced only when brand or type differs,
                // ignoring case.
                if (!string.Equals(row.Merek, Analysis.PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(row.Tipe, Analysis.PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase))
                {
                    Analysis.PilihanPapan.Kini.Pasang(row.Merek, row.Tipe);
                }

                // A guideline root with no cached bundle goes to LoadGuideline with the row key.
                // Otherwise the entries load is started whenever a bundle exists.
                if (row.Berkas == "G")
                {
                    if (GuideCache.FindBundle(row.Merek, row.Tipe) == null)
                    {
                        this.LoadGuideline(row.Merek, row.Tipe, row.Kunci);
                    }
                    else
                    {
                        this.LoadGuideEntriesAsync(row.Merek, row.Tipe);
                    }
                }

                // A troubleshooting root opens the board and records a history entry with an empty
                // file and the type as its title.
                if (row.Berkas == "T")
                {
                    this.OpenBoard(row.Merek, row.Tipe, true);
                    this.AddBoardHistory(row.Merek, row.Tipe, "", row.Tipe);
                }

                return true;

            // Group rows only toggle and rebuild; they do not change the selected board.
            case JenisBaris.Golongan:
                row.Terbuka = activate || !row.Terbuka;
                if (row.Terbuka)
                {
                    expandedKeys.Add(row.Kunci);
                }
                else
                {
                    expandedKeys.Remove(row.Kunci);
                }

                RebuildVisibleRows();
                return true;

            // A page opens only when activate is set. A plain tap is still reported as handled.
            case JenisBaris.Halaman:
                if (activate)
                {
                    this.OpenPageRow(row.Merek, row.Tipe, row.Berkas, row.Teks);
                }

                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Sets up the shared guideProgress, guideLabel and guideGrid fields and stacks the label above
    /// the bar in the middle. The overlay starts hidden over a translucent black background.
    /// </summary>
    private View BuildProgressOverlay()
    {
        guideProgress.ProgressColor = Theme.Current.Accent;
        guideProgress.HeightRequest = 3;
        guideProgress.WidthRequest = 260;
        guideLabel.FontSize = 13;
        guideLabel.TextColor = Theme.Current.TextPrimary;
        guideLabel.HorizontalTextAlignment = TextAlignment.Center;
        guideLabel.Margin = new Thickness(0, 0, 0, 8);
        VerticalStackLayout stack = new()
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        stack.Add(guideLabel);
        stack.Add(guideProgress);
        guideGrid.IsVisible = false;
        guideGrid.BackgroundColor = Color.FromArgb("#99000000");
        guideGrid.Add(stack);
        return guideGrid;
    }

    /// <summary>
    /// Does nothing without a bundle or content, with no photos, or when WarnaPapan already has
    /// data for this board. It prefers the "top" photo and otherwise takes the first one the
    /// dictionary yields. The measurement is started without being awaited.
    /// </summary>
    private static void MeasureBoardImage(string brand, string type, GuideCache.GuideBundle bundle, BerkasGuide.Isi content)
    {
        if (bundle == null || content == null || content.Foto == null || content.Foto.Count == 0 || WarnaPapan.Ada(brand, type))
        {
            return;
        }

        BerkasGuide.Foto photo;
        if (!content.Foto.TryGetValue("top", out photo))
        {
            // The photo count is above zero here, so this loop always sets photo before it breaks.
            foreach (BerkasGuide.Foto candidate in content.Foto.Values)
            {
                photo = candidate;
                break;
            }
        }

        if (photo != null && !string.IsNullOrEmpty(photo.Berkas))
        {
            WarnaPapan.UkurAsync(brand, type, bundle.GetFile(photo.Berkas));
        }
    }

    /// <summary>
    /// History is recorded only when the board's bundle is cached, so a tap with no bundle does
    /// nothing.
    /// </summary>
    private void OpenPageRow(string brand, string type, string file, string title)
    {
        if (GuideCache.FindBundle(brand, type) != null)
        {
            this.AddGuidelineHistory(brand, type, file, title);
        }
    }

    /// <summary>
    /// Returns the side of the first point in variant 0, or "top" when that variant has no points.
    /// </summary>
    private static string GetFirstSide(BerkasGuide.Halaman page)
    {
        IList<BerkasGuide.Titik> points = page.TitikVarian(0);
        if (points.Count <= 0)
        {
            return "top";
        }

        return points[0].Sisi;
    }

    private static bool IsNetsPage(BerkasGuide.Halaman page)
    {
        return string.Equals(page.Jenis, "nets", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the selected board's painter when it has one, and otherwise the page's own
    /// guideDrawable.
    /// </summary>
    private GuideDrawable gambarGuide
    {
        get
        {
            if (selectedBoard == null || selectedBoard.GuidePainter == null)
            {
                return guideDrawable;
            }

            return selectedBoard.GuidePainter;
        }
    }

    /// <summary>
    /// Only a selected board with Version 2 and a non-null Canvas replaces the page's guideCanvas.
    /// </summary>
    private GraphicsView kanvasGuide
    {
        get
        {
            if (selectedBoard == null || selectedBoard.Version != 2 || selectedBoard.Canvas == null)
            {
                return guideCanvas;
            }

            return selectedBoard.Canvas;
        }
    }

    /// <summary>
    /// The panel starts hidden. In board-view-only mode, meaning allowBoardview is on and
    /// allowExplore off, it gets a star column for the header and a zero-width side column kept in
    /// guideSideColumn. guideRootGrid is set here, and SwitchCanvasParent and
    /// UpdateGuideModeVisibility skip their work while it is null.
    /// </summary>
    private View BuildGuidePanel()
    {
        SetupGuideCanvas(guideDrawable, guideCanvas);
        guideHeaderGrid.IsClippedToBounds = true;
        guideHeaderGrid.Add(guideCanvas);
        Grid panel = new()
        {
            BackgroundColor = Theme.Current.PlotBg,
            IsClippedToBounds = true,
            IsVisible = false
        };
        panel.Add(guideHeaderGrid);
        if (allowBoardview && !allowExplore)
        {
            panel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            guideSideColumn = new ColumnDefinition(new GridLength(0.0));
            panel.ColumnDefinitions.Add(guideSideColumn);
            Grid.SetColumn(guideHeaderGrid, 0);
        }

        if (allowBasicTs)
        {
            this.BuildLayout(panel);
        }

        guideRootGrid = panel;
        return panel;
    }

    /// <summary>
    /// The diode and volt buttons open the same meter popup, with true and false respectively.
    /// ROTATE rotates the guide photo and refreshes.
    /// </summary>
    private View BuildToolbar()
    {
        guideTopStack.VerticalOptions = LayoutOptions.Center;
        guideTopStack.IsVisible = false;
        guideTopStack.Add(CreateIconButton("DIODE", ImageSource.FromFile("ic_diode.png"), Bahasa.Translate("Diode Mode — jendela di atas papan"), () => OpenMeterPopup(true)));
        guideTopStack.Add(CreateIconButton("VOLT", ImageSource.FromFile("ic_voltmeter.png"), Bahasa.Translate("Volt Meter — jendela di atas papan"), () => OpenMeterPopup(false)));
        guideTopStack.Add(CreateIconButton("ROTATE", new FontImageSource
        {
            FontFamily = "FluentUI",
            Glyph = "\uF186",
            Size = 18.0,
            Color = Theme.Current.TextPrimary
        }, Bahasa.Translate("Putar foto 90° searah jarum jam"), RotateGuideAndRefresh));
        return guideTopStack;
    }

    /// <summary>
    /// The list sits in the only star row, so it takes the height left after the auto rows. The
    /// list has no selection; taps come from the recognizer in BuildRowTemplate. MeasureFirstItem
    /// fits rows because the template fixes every row at height 30.
    /// </summary>
    private View BuildSearchPanel()
    {
        guideTitleLabel.FontSize = 12.0;
        guideTitleLabel.FontAttributes = FontAttributes.Bold;
        guideTitleLabel.TextColor = Theme.Current.TextPrimary;
        guideTitleLabel.Margin = new Thickness(8.0, 6.0, 8.0, 4.0);
        guideTitleLabel.LineBreakMode = LineBreakMode.TailTruncation;
        guideTabStack.Spacing = 4.0;
        guideTabStack.Margin = new Thickness(8.0, 0.0, 8.0, 4.0);
        guideChipStack.Spacing = 4.0;
        guideChipStack.Margin = new Thickness(8.0, 0.0, 8.0, 4.0);
        guideChipStack.IsVisible = false;
        guideSearchEntry.Placeholder = Bahasa.Translate("Cari nama…");
        guideSearchEntry.FontSize = 12.0;
        guideSearchEntry.Margin = new Thickness(8.0, 0.0, 8.0, 4.0);
        guideSearchEntry.TextColor = Theme.Current.TextPrimary;
        guideSearchEntry.BackgroundColor = Theme.Current.Control;
        guideSearchEntry.TextChanged += OnGuideSearchTextChanged;
        guideList.ItemsSource = guideItems;
        guideList.ItemTemplate = new DataTemplate((Func<View>)BuildRowTemplate);
        guideList.SelectionMode = SelectionMode.None;
        guideList.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;
        guideList.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepScrollOffset;
        guideSubtitleLabel.FontSize = 10.5;
        guideSubtitleLabel.TextColor = Theme.Current.TextDim;
        guideSubtitleLabel.Margin = new Thickness(8.0, 4.0, 8.0, 8.0);
        guideSubtitleLabel.LineBreakMode = LineBreakMode.WordWrap;
        Grid panel = new()
        {
            BackgroundColor = Theme.Current.Control,
            IsVisible = false
        };
        panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        panel.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        panel.Add(guideTitleLabel, 0, 0);
        panel.Add(guideTabStack, 0, 1);
        panel.Add(guideChipStack, 0, 2);
        panel.Add(guideSearchEntry, 0, 3);
        panel.Add(guideList, 0, 4);
        panel.Add(guideSubtitleLabel, 0, 5);
        guideRightGrid = panel;
        return panel;
    }

    /// <summary>
    /// Bindings name item properties as strings, so renaming those properties silently breaks the
    /// display. The divider is placed in column 0 and then spans all four columns, pinned to the
    /// row's bottom.
    /// </summary>
    private View BuildRowTemplate()
    {
        Grid row = new()
        {
            ColumnSpacing = 6.0
        };
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(16.0)));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12.0)));
        row.HeightRequest = 30.0;
        Border swatch = new()
        {
            WidthRequest = 14.0,
            HeightRequest = 14.0,
            StrokeThickness = 0.0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 3.0
            },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        swatch.SetBinding(VisualElement.BackgroundColorProperty, "WarnaKotak");
        swatch.SetBinding(VisualElement.IsVisibleProperty, "AdaWarna");
        Label textLabel = new()
        {
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        textLabel.SetBinding(Label.TextProperty, "Teks");
        textLabel.SetBinding(Label.TextColorProperty, "Warna");
        textLabel.SetBinding(Label.FontSizeProperty, "Ukuran");
        textLabel.SetBinding(Label.FontAttributesProperty, "Tebal");
        Label noteLabel = new()
        {
            FontSize = 10.5,
            FontAttributes = FontAttributes.Italic,
            VerticalOptions = LayoutOptions.Center
        };
        noteLabel.SetBinding(Label.TextProperty, "Ket");
        noteLabel.SetBinding(Label.TextColorProperty, "WarnaKet");
        Label markLabel = new()
        {
            FontSize = 9.0,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End
        };
        markLabel.SetBinding(Label.TextProperty, "Tanda");
        markLabel.SetBinding(Label.TextColorProperty, "Warna");
        BoxView divider = new()
        {
            HeightRequest = 1.0,
            Color = Theme.Current.SurfaceStroke,
            VerticalOptions = LayoutOptions.End
        };
        row.Add(swatch, 0, 0);
        row.Add(textLabel, 1, 0);
        row.Add(noteLabel, 2, 0);
        row.Add(markLabel, 3, 0);
        row.Add(divider, 0, 0);
        Grid.SetColumnSpan(divider, 4);
        row.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty, "Sela");
        row.SetBinding(VisualElement.BackgroundColorProperty, "Latar");
        TapGestureRecognizer tapGestureRecognizer = new();
        tapGestureRecognizer.Tapped += OnGuideTapped;
        row.GestureRecognizers.Add(tapGestureRecognizer);
        return row;
    }

    /// <summary>
    /// Moves footerHostGrid, and infoCard when present, between its first parent and guideRootGrid.
    /// The footer lands in column 1 and the card in column 0 of the target grid. The layout width
    /// is then updated.
    /// </summary>
    private void SwitchCanvasParent(bool toGuide)
    {
        if (footerHostGrid == null || guideRootGrid == null)
        {
            return;
        }

        // The first parent is captured on the first call, before any move, so it can be restored
        // later.
        if (guideLeftGrid == null)
        {
            guideLeftGrid = footerHostGrid.Parent as Grid;
        }

        // Returns when the footer already sits where it should. With toGuide true and the parent
        // already guideRootGrid, true == true, so nothing moves.
        if (guideLeftGrid == null || (footerHostGrid.Parent == guideRootGrid) == toGuide)
        {
            return;
        }

        Grid source = (toGuide ? guideLeftGrid : guideRootGrid);
        Grid target = (toGuide ? guideRootGrid : guideLeftGrid);
        source.Remove(footerHostGrid);
        if (infoCard != null)
        {
            source.Remove(infoCard);
        }

        target.Add(footerHostGrid, 1, 0);
        if (infoCard != null)
        {
            target.Add(infoCard, 0, 0);
        }

        UpdateLayoutWidth();
    }

    /// <summary>
    /// viewMode 2 is guide mode. It shows the guide panels and hides the component views, or the
    /// reverse. In board-view-only mode it also moves the canvas host and syncs the net table.
    /// </summary>
    private void UpdateGuideModeVisibility()
    {
        bool isGuideMode = viewMode == 2;
        if (guideRootGrid != null)
        {
            guideRootGrid.IsVisible = isGuideMode;
        }

        if (guideRightGrid != null)
        {
            guideRightGrid.IsVisible = isGuideMode;
        }

        if (panelGridC != null)
        {
            panelGridC.IsVisible = !isGuideMode;
        }

        componentList.IsVisible = !isGuideMode;
        if (allowBoardview && !allowExplore)
        {
            if (panelView != null)
            {
                panelView.IsVisible = isGuideMode;
            }

            // The net table is toggled only when isNetTableOpen differs from the mode flag, so
            // repeated calls do not flip it again.
            if (measurePanel != null && isNetTableOpen != isGuideMode)
            {
                SetNetTableOpen(isGuideMode);
            }

            SwitchCanvasParent(isGuideMode);
            UpdateVisibility();
        }

        // Leaving guide mode clears guideSort, so no page row counts as selected on the next
        // build.
        if (!isGuideMode)
        {
            guideSort = "";
            UpdateAnimationTimer();
        }
    }
}
