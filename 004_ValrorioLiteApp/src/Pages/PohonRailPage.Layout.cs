/*
 * Builds a page's footer panel and its side tab cards in code, and keeps their visibility and
 * column widths in step with the page's mode flags. BuildLayout creates every control into fields,
 * wires their events, and ends with UpdateVisibility, so the other methods assume it has run or
 * null-check the controls first. UpdateVisibility reads viewMode, activeMode, allowBoardview,
 * allowExplore and several cached board facts to decide which cards and panels show. It closes a
 * panel whose view has just been hidden, and calls UpdateLayoutWidth to size the footer column.
 * The pad fact comes from RefreshPadStatus, which may start LoadPadAsync; that method fills the
 * expandedRows cache and calls UpdateVisibility again. The net search box ranks matching nets, and
 * picking one sends it through SelectSearchedNet into the selection header and UpdateNetPanel.
 */
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage,
    ITuanRumahJendela, IJedaSiap
{
    #region Implementasi
    /// <summary>
    /// Gives host a star column for the tab cards and a second column that starts at zero width;
    /// UpdateLayoutWidth later widens the second column to 260 when the footer sits there and is
    /// open.
    /// </summary>
    private void BuildLayout(Grid host)
    {
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        // Kept in a field so UpdateLayoutWidth can switch this column between 0 and 260 without
        // searching host's definitions.
        footerLeftColumn = new ColumnDefinition { Width = new GridLength(0) };
        host.ColumnDefinitions.Add(footerLeftColumn);

        selectionKindLabel = new Label
        {
            Text = "SELECTION",
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = Theme.ThemeColors.TextDim
        };
        selectionNameLabel = new Label
        {
            Text = Bahasa.Translate("Belum ada pad terpilih"),
            FontFamily = "Consolas",
            FontSize = 20,
            TextColor = Theme.ThemeColors.TextPrimary
        };
        // Hidden at first; ResetSelection and SelectSearchedNet hide it again whenever the
        // selection is cleared or replaced by a whole net.
        categoryPicker = new Picker
        {
            FontSize = 12,
            HeightRequest = 36,
            Margin = new Thickness(0, 4, 0, 0),
            TextColor = Theme.ThemeColors.TextPrimary,
            BackgroundColor = Theme.ThemeColors.Control,
            IsVisible = false
        };
        categoryPicker.SelectedIndexChanged += OnCategoryChanged;
        WarnaPemilih.Pasang(categoryPicker);

        VerticalStackLayout selectionStack = new VerticalStackLayout { Spacing = 4 };
        selectionStack.Add(selectionKindLabel);
        selectionStack.Add(selectionNameLabel);
        selectionStack.Add(categoryPicker);

        Grid pinHeader = new Grid
        {
            Padding = new Thickness(4, 0),
            ColumnSpacing = 4
        };
        pinHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        pinHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        pinHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pinHeader.Add(new Label { Text = "Pin", FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = Theme.ThemeColors.TextDim });
        pinHeader.Add(new Label { Text = "Net", FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = Theme.ThemeColors.TextDim }, 1, 0);
        pinHeader.Add(new Label { Text = "Kategori", FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = Theme.ThemeColors.TextDim }, 2, 0);

        // Bound straight to pinRows, so clearing or filling that collection updates the list; each
        // row's text and colour come from the Label and Warna properties of PinKonektivitasItem.
        pinList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            MaximumHeightRequest = 240,
            ItemsSource = pinRows,
            ItemTemplate = new DataTemplate(() =>
            {
                Label pinLabel = new Label
                {
                    FontFamily = "Consolas",
                    FontSize = 12,
                    Padding = new Thickness(2, 4)
                };
                pinLabel.SetBinding(Label.TextProperty, nameof(PinKonektivitasItem.Label));
                pinLabel.SetBinding(Label.TextColorProperty, nameof(PinKonektivitasItem.Warna));
                return pinLabel;
            })
        };
        pinList.SelectionChanged += OnPinSelectionChanged;

        detailHost = new ContentView { IsVisible = false };

        // Four auto rows hold the selection header, the pin header, the pin list and the net
        // search. The fifth, star-sized row (detailRow) takes the remaining height for detailHost.
        // The grid stays hidden until UpdateLayoutWidth opens it.
        footerHostGrid = new Grid
        {
            Padding = new Thickness(10),
            RowSpacing = 6,
            BackgroundColor = Theme.ThemeColors.Surface,
            IsVisible = false
        };
        footerHostGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footerHostGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footerHostGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footerHostGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detailRow = new RowDefinition { Height = GridLength.Star };
        footerHostGrid.RowDefinitions.Add(detailRow);
        footerHostGrid.Add(selectionStack, 0, 0);
        allNetsButton = new Button
        {
            Text = "Semua jalur",
            FontSize = 11,
            Padding = new Thickness(8, 2),
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.End
        };
        allNetsButton.Clicked += OnAllNetsClicked;
        // The check mark inside an 18 by 18 rounded border acts as a checkbox; tapping anywhere on
        // componentStack calls OnInfoTapped.
        componentLabel = new Label
        {
            Text = "✓",
            IsVisible = false,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.ThemeColors.Accent,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        componentBorder = new Border
        {
            WidthRequest = 18,
            HeightRequest = 18,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent,
            StrokeThickness = 2,
            Stroke = Theme.ThemeColors.TextDim,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = componentLabel
        };
        componentStack = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            IsVisible = false
        };
        componentStack.Add(componentBorder);
        componentStack.Add(new Label
        {
            Text = "Hanya pad",
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Theme.ThemeColors.TextDim
        });
        TapGestureRecognizer componentTap = new TapGestureRecognizer();
        componentTap.Tapped += OnInfoTapped;
        componentStack.GestureRecognizers.Add(componentTap);
        VerticalStackLayout actionStack = new VerticalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0)
        };
        actionStack.Add(allNetsButton);
        actionStack.Add(componentStack);
        // Shares row 0 with selectionStack; being end-aligned, the action buttons sit on the right
        // over the same row instead of taking a row of their own.
        footerHostGrid.Add(actionStack, 0, 0);
        footerHostGrid.Add(pinHeader, 0, 1);
        footerHostGrid.Add(pinList, 0, 2);
        footerHostGrid.Add(BuildNetSearch(), 0, 3);
        footerHostGrid.Add(detailHost, 0, 4);
        // The footer is placed in host column 1 only when InfoDiKiri is false; UpdateLayoutWidth
        // checks its parent later to decide which column to size.
        if (!InfoDiKiri)
        {
            host.Add(footerHostGrid, 1, 0);
        }

        // The info card toggles the group panel on tap, and it is left-aligned exactly when
        // InfoDiKiri is set.
        infoCard = CreateInfoCard(
            "Information",
            out infoTab,
            ToggleGroupOpen,
            126,
            "info",
            InfoDiKiri);
        infoCard.VerticalOptions = LayoutOptions.Start;
        if (!InfoDiKiri)
        {
            infoCard.Margin = new Thickness(0, 8, 0, 0);
            host.Add(infoCard, 0, 0);
        }

        blockCard = CreateInfoCard(
            "Architecture Block",
            out blockCardTab,
            ShowBlockMode,
            152,
            "block");
        schematicCard = CreateInfoCard(
            "Schematic",
            out schematicTab,
            ShowSchematicMode,
            134,
            "schematic");
        powerFlowCard = CreateInfoCard(
            "Power Sequence Flow",
            out powerFlowTab,
            ShowPowerFlowMode,
            165,
            "power");
        // Created with alignLeft true, so its rounded corners face right, unlike the other three
        // tab cards.
        netCategoryCard = CreateInfoCard(
            "Net Category",
            out netCategoryTab,
            ShowNetCategoryMode,
            134,
            "guide",
            true);

        VerticalStackLayout tabStack = new VerticalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };
        tabStack.VerticalOptions = LayoutOptions.Start;
        // Without InfoDiKiri the tab stack shares cell (0,0) with the info card, so it is pushed
        // below it: 8 + 126 + 4 = 138 points from the top. With InfoDiKiri the info card is not in
        // host, and only the 8-point gap is kept.
        tabStack.Margin = InfoDiKiri
            ? new Thickness(0, 8, 0, 0)
            : new Thickness(0, infoCard.Margin.Top + infoCard.HeightRequest + 4, 0, 0);
        // Cards stack top to bottom in this order: power flow, block, schematic.
        tabStack.Add(powerFlowCard);
        tabStack.Add(blockCard);
        tabStack.Add(schematicCard);
        host.Add(tabStack, 0, 0);

        // Sets the first visibility of every card and panel from the current flags, since all
        // cards are created hidden.
        UpdateVisibility();
    }

    /// <summary>
    /// Creates a hidden card, 30 wide and height tall, holding a KnowledgeTab. The tab is handed
    /// back through tab so the caller can flip its On state. CornerRadius takes top-left,
    /// top-right, bottom-left, bottom-right, so alignLeft rounds the right-hand corners and
    /// otherwise the left-hand ones are rounded.
    /// </summary>
    private Border CreateInfoCard(
        string title,
        out KnowledgeTab tab,
        Action onTap,
        double height,
        string icon = "doc",
        bool alignLeft = false)
    {
        tab = new KnowledgeTab
        {
            Teks = title,
            Ikon = icon,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        Border card = new Border
        {
            IsVisible = false,
            WidthRequest = 30,
            HeightRequest = height,
            Padding = new Thickness(2),
            HorizontalOptions = alignLeft ? LayoutOptions.Start : LayoutOptions.End,
            BackgroundColor = Theme.ThemeColors.Surface,
            Stroke = new SolidColorBrush(Theme.ThemeColors.SurfaceStroke),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = alignLeft
                    ? new CornerRadius(0, 8, 0, 8)
                    : new CornerRadius(8, 0, 8, 0)
            },
            Content = tab
        };
        TapGestureRecognizer tap = new TapGestureRecognizer();
        // The null-conditional call makes a card with no action ignore taps.
        tap.Tapped += (sender, e) => onTap?.Invoke();
        card.GestureRecognizers.Add(tap);
        return card;
    }

    /// <summary>
    /// Returns false with no board or an empty series. Otherwise it uses the loadFlags entry for
    /// "Brand/Series" when one exists, and asks KatalogPapan on each call when none does, without
    /// storing that answer here.
    /// </summary>
    private bool HasSchematicFile()
    {
        PohonRailPage.BoardInfo board = selectedBoard;
        if (board == null || board.Series.Length == 0)
        {
            return false;
        }

        bool cached;
        if (loadFlags.TryGetValue((board.Brand + "/" + board.Series), out cached))
        {
            return cached;
        }
        return KatalogPapan.PunyaPohon(board.Brand, board.Series, "SchematicsFiles");
    }

    /// <summary>
    /// Answers whether the selected board has pads, for UpdateVisibility. A cached expandedRows
    /// value wins. If neither a cached board opens nor a cached rail exists, it answers true
    /// without loading. Otherwise it starts LoadPadAsync and also answers true, so pads count as
    /// present until the real value lands in expandedRows.
    /// </summary>
    private bool RefreshPadStatus()
    {
        PohonRailPage.BoardInfo board = selectedBoard;
        if (board == null || board.Series.Length == 0)
        {
            return false;
        }

        string key = board.Brand + "/" + board.Series;
        bool cached;
        if (expandedRows.TryGetValue(key, out cached))
        {
            return cached;
        }
        if (!this.TryOpenCachedBoard(board.Brand, board.Series)
            && GetCachedRail(board.Brand, board.Series) is null)
        {
            return true;
        }

        // Not awaited; the call returns at its first await and the result is written to
        // expandedRows later.
        this.LoadPadAsync(board.Brand, board.Series);
        return true;
    }

    /// <summary>
    /// Answers true when there is no board data or net table. Otherwise it scans for at least three
    /// nets that are not ground and pass IsRealNetName, stopping at the third. The answer is stored
    /// against boardKey, compared case-insensitively, so a different board data object under the
    /// same key reuses the stored answer.
    /// </summary>
    private bool HasMultipleNets()
    {
        BoardData board = boardData;
        if (board == null || board.Nets == null)
        {
            return true;
        }
        // The answer is memoised per boardKey, so the net scan runs once per board rather than on
        // every visibility refresh.
        if (string.Equals(
            hasMultipleNetsKey,
            boardKey,
            StringComparison.OrdinalIgnoreCase))
        {
            return cachedHasMultipleNets;
        }

        int count = 0;
        foreach (NetInfo net in board.Nets.Values)
        {
            if (net == null || net.IsGround)
            {
                continue;
            }
            if (!IsRealNetName(net.Name))
            {
                continue;
            }
            count++;
            if (count >= 3)
            {
                break;
            }
        }
        hasMultipleNetsKey = boardKey;
        cachedHasMultipleNets = count >= 3;
        return cachedHasMultipleNets;
    }

    /// <summary>
    /// Rejects names shorter than three characters after trimming, names containing '$', and names
    /// made only of digits, so "A1", "N$5" and "123" all fail. A name that passes these checks is
    /// still rejected when KategoriNet.Dari puts it in "NC" or "GROUND".
    /// </summary>
    private static bool IsRealNetName(string name)
    {
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length < 3
            || trimmed.IndexOf('$') >= 0)
        {
            return false;
        }
        bool allDigits = true;
        string category;
        string text = trimmed;
        for (int i = 0; i < text.Length; i++)
        {
            if (!char.IsDigit(text[i]))
            {
                allDigits = false;
                break;
            }
        }
        if (allDigits)
        {
            return false;
        }
        category = KategoriNet.Dari(trimmed);
        return category != "NC"
            && category != "GROUND";
    }

    /// <summary>
    /// Fetches content for the board without a dialog and keeps the result only when prefix +
    /// content equals padRequestKey; otherwise the result is dropped with no cache write. A kept
    /// result is stored in expandedRows under "brand/series", so later RefreshPadStatus calls
    /// return it directly.
    /// </summary>
    private async void LoadPadAsync(string brand, string series)
    {
        string prefix = brand + "/" + series + "|";
        string content = await Valrorio.Lite.App.Analysis.NetlistKiCad
            .CobaAmbilBlokedDaftarTanpaDialogAsync(brand, series);
        if (!((prefix + content) == padRequestKey))
        {
            return;
        }

        expandedRows[(brand + "/" + series)] =
            Valrorio.Lite.App.Analysis.NetlistKiCad.AdaBlokedPad(content ?? "");
        // Visibility is recomputed only where the pad fact matters, in view modes 1 and 3, and
        // only when no cached rail exists for the board.
        if (allowBoardview
            && (viewMode == 1 || viewMode == 3)
            && GetCachedRail(brand, series) is null)
        {
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Maps the page state onto every card, tab and panel. The info card comes first, then the
    /// footer width, then the three content views and the cards. Next come the tab highlights, then
    /// the closing of one panel whose view just became hidden, and last the switch away from power
    /// flow mode.
    /// </summary>
    private void UpdateVisibility()
    {
        bool blockMode = allowBoardview && viewMode == 1;
        bool expanded = !isCompactMode;
        bool boardMode = allowBoardview && (viewMode == 1 || viewMode == 3);
        // May start LoadPadAsync, which can call this method again once the pad fact is known.
        bool hasPads = RefreshPadStatus();
        bool guideMode = allowBoardview
            && !allowExplore
            && viewMode == 2
            && isGuideLineMode;
        if (infoCard != null)
        {
            // Even in an allowed mode, the info card stays hidden for a board with fewer than
            // three real signal nets.
            infoCard.IsVisible = (boardMode || allowBasicTs || guideMode)
                && HasMultipleNets();
        }
        if (infoTab != null)
        {
            infoTab.On = groupOpen;
        }
        // Runs here because the footer's width in the right-column layout depends on viewMode as
        // well as groupOpen.
        UpdateLayoutWidth();
        if (handlePanelView != null)
        {
            handlePanelView.IsVisible = (boardMode
                && hasPads
                && !allowExplore
                && isPowerBootSelected);
        }
        if (pmicContentView != null)
        {
            pmicContentView.IsVisible = (boardMode && hasPads && allowExplore);
        }
        if (diagnosisView != null)
        {
            diagnosisView.IsVisible = (boardMode
                && !allowExplore
                && !isPowerBootSelected);
        }
        if (guideKnowledgeTab != null)
        {
            guideKnowledgeTab.On = isGuideVisible;
        }

        // Points on a sub-board count even when the main board has no pads, but only for the net
        // category card.
        bool hasPoints = hasPads || HasSubBoardPoints();
        // With PanelDilepas set, only the net category card can show, and its tab is lit only once
        // isWindowReady is true. The early return skips the activeMode highlights and the panel
        // closing below.
        if (PanelDilepas)
        {
            bool showCategory = (boardMode && hasPoints && HasSelection() && allowExplore);
            if (blockCard != null)
            {
                blockCard.IsVisible = false;
            }
            if (schematicCard != null)
            {
                schematicCard.IsVisible = false;
            }
            if (powerFlowCard != null)
            {
                powerFlowCard.IsVisible = false;
            }
            if (netCategoryCard != null)
            {
                netCategoryCard.IsVisible = showCategory;
            }
            if (netCategoryTab != null)
            {
                netCategoryTab.On = (showCategory && isWindowReady);
            }
            return;
        }

        if (blockCard != null)
        {
            blockCard.IsVisible = (blockMode && hasPads && allowExplore);
        }
        if (schematicCard != null)
        {
            schematicCard.IsVisible = (blockMode && HasSchematicFile());
        }
        if (netCategoryCard != null)
        {
            netCategoryCard.IsVisible = (boardMode && hasPoints && allowExplore);
        }
        if (powerFlowCard != null)
        {
            powerFlowCard.IsVisible = (blockMode && hasPads && (allowExplore || isPowerBootSelected));
        }

        // activeMode picks the lit tab: 0 block, 1 schematic, 2 net category, 3 power flow. In
        // compact mode no tab is lit.
        if (blockCardTab != null)
        {
            blockCardTab.On = (expanded && activeMode == 0);
        }
        if (schematicTab != null)
        {
            schematicTab.On = (expanded && activeMode == 1);
        }
        if (netCategoryTab != null)
        {
            netCategoryTab.On = (expanded && activeMode == 2);
        }
        if (powerFlowTab != null)
        {
            powerFlowTab.On = (expanded && activeMode == 3);
        }

        // Because this is an else-if chain, at most one panel is closed per call, checked in this
        // order: side pane, guide panel, pin panel.
        if (handlePanelView is not null
            && handlePanelView.IsVisible == false
            && guideVisible)
        {
            SetSidePaneVisible(false);
        }
        else if (diagnosisView is not null
            && diagnosisView.IsVisible == false
            && isGuideVisible)
        {
            this.SetGuidePanelOpen(false);
        }
        else if (pmicContentView is not null
            && pmicContentView.IsVisible == false
            && detailOpen)
        {
            this.SetPinPanelOpen(false);
        }

        // If power flow mode is active in view mode 1 but its card just became hidden,
        // ShowBlockAsync(3) is started without waiting for it.
        if (powerFlowCard is not null
            && powerFlowCard.IsVisible == false
            && !isCompactMode
            && activeMode == 3
            && viewMode == 1)
        {
            this.ShowBlockAsync(3);
        }
    }

    /// <summary>
    /// Returns an entry with a results list under it. The list stays hidden until a query matches,
    /// and picking an item goes to SelectNetFromList.
    /// </summary>
    private View BuildNetSearch()
    {
        netSearchEntry = new Entry
        {
            Placeholder = Bahasa.Translate("Cari netname…"),
            FontSize = 12,
            HeightRequest = 36,
            TextColor = Theme.ThemeColors.TextPrimary,
            PlaceholderColor = Theme.ThemeColors.TextDim,
            BackgroundColor = Theme.ThemeColors.PageBg,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };
        netSearchEntry.TextChanged += OnNetSearchTextChanged;
        netSearchEntry.Completed += OnSearchCompleted;
        netSearchList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            MaximumHeightRequest = 180,
            IsVisible = false,
            ItemTemplate = new DataTemplate(() =>
            {
                Label optionLabel = new Label
                {
                    FontFamily = "Consolas",
                    FontSize = 12,
                    Padding = new Thickness(8, 5)
                };
                optionLabel.SetBinding(Label.TextProperty, nameof(NetInfo.Name));
                return optionLabel;
            })
        };
        netSearchList.SelectionChanged += SelectNetFromList;
        VerticalStackLayout searchStack = new VerticalStackLayout { Spacing = 2 };
        searchStack.Add(netSearchEntry);
        searchStack.Add(netSearchList);
        return searchStack;
    }

    /// <summary>
    /// Rebuilds the match list on each keystroke. An empty query or missing board data leaves it
    /// empty and hidden. Ground nets and unnamed nets are skipped. An exact match ranks 0, a prefix
    /// match 1 and any other substring 2, with ties sorted case-insensitively by name; at most 30
    /// are kept. For "vcc": VCC, then VCC_MAIN, then PP_VCC.
    /// </summary>
    private void OnNetSearchTextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        string query = (e.NewTextValue ?? "").Trim();
        netSearchResults.Clear();
        if (boardData != null
            && query.Length > 0)
        {
            List<(NetInfo Net, int Rank)> candidates = new List<(NetInfo, int)>();
            foreach (NetInfo net in boardData.Nets.Values)
            {
                if (net == null
                    || net.Name.Length == 0
                    || net.IsGround
                    || net.Name.IndexOf(
                        query,
                        StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                int rank = net.Name.Equals(
                    query,
                    StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : (net.Name.StartsWith(
                        query,
                        StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : 2);
                candidates.Add((net, rank));
            }
            candidates.Sort(
                (left, right) =>
                {
                    int byRank = left.Rank.CompareTo(right.Rank);
                    return byRank != 0
                        ? byRank
                        : string.Compare(
                            left.Net.Name,
                            right.Net.Name,
                            StringComparison.
                                OrdinalIgnoreCase);
                });
            for (int i = 0; i < candidates.Count && i < 30; i++)
            {
                netSearchResults.Add(candidates[i].Net);
            }
        }
        netSearchList.SelectedItem = null;
        // Setting the source to null and then to a new copy makes the list rebind even when the
        // count is unchanged. The copy is not altered when netSearchResults is cleared on the next
        // keystroke.
        netSearchList.ItemsSource = null;
        netSearchList.ItemsSource = netSearchResults.Count > 0
            ? new List<NetInfo>(netSearchResults)
            : null;
        netSearchList.IsVisible = netSearchResults.Count > 0;
    }

    /// <summary>
    /// Pressing Enter picks the top-ranked match. With no match, the list is hidden and the raw
    /// text goes to UpdateNetPanel.
    /// </summary>
    private void OnSearchCompleted(
        object sender,
        EventArgs e)
    {
        string query = (netSearchEntry.Text ?? "").Trim();
        if (query.Length == 0)
        {
            return;
        }
        if (netSearchResults.Count > 0)
        {
            this.SelectSearchedNet(netSearchResults[0]);
            return;
        }

        netSearchList.IsVisible = false;
        UpdateNetPanel(query);
    }

    /// <summary>
    /// Selects a net through the first pad its Pads enumeration yields, then fits the view to the
    /// selected nets. A net with no pads only updates the net panel.
    /// </summary>
    private void SelectSearchedNet(NetInfo net)
    {
        netSearchList.IsVisible = false;
        netSearchEntry.Unfocus();
        Pad firstPad = null;
        foreach (Pad pad in net.Pads)
        {
            firstPad = pad;
            break;
        }
        if (firstPad == null)
        {
            UpdateNetPanel(net.Name);
            return;
        }

        this.SelectPad(firstPad, null, false);
        this.FitSelectedNetsToView();
        // These run after SelectPad and FitSelectedNetsToView, so the net's name and the empty pin list
        // replace whatever the selection left in the footer.
        selectionKindLabel.Text = "NET";
        selectionNameLabel.Text = net.Name;
        currentComponent = null;
        this.SetActionsEnabled(false);
        // isPinBusy is raised while the pin lists are cleared, and the finally block lowers it
        // even if clearing throws.
        isPinBusy = true;
        try
        {
            pinRows.Clear();
            allPins.Clear();
        }
        finally
        {
            isPinBusy = false;
        }
        categoryPicker.IsVisible = false;
        UpdateNetPanel(net.Name);
    }

    /// <summary>
    /// Stores the open state first, because UpdateLayoutWidth reads groupOpen to size and show the
    /// footer.
    /// </summary>
    private void SetGroupPanelOpen(bool open)
    {
        groupOpen = open;
        UpdateLayoutWidth();
        if (infoTab != null)
        {
            infoTab.On = open;
        }
    }

    /// <summary>
    /// Three layouts are handled. With footerRightColumn, the footer opens to 260 only in view
    /// modes 1 and 3. Without it and without InfoDiKiri, the 260 width goes to guideSideColumn when
    /// the footer sits in guideRootGrid and to footerLeftColumn otherwise, and the other column is
    /// zeroed. With InfoDiKiri and no right column, only visibility changes.
    /// </summary>
    private void UpdateLayoutWidth()
    {
        if (footerHostGrid == null)
        {
            return;
        }
        bool open = groupOpen;
        if (footerRightColumn != null)
        {
            open = (open && (viewMode == 1 || viewMode == 3));
            footerRightColumn.Width = new GridLength(open ? 260 : 0);
        }
        else if (!InfoDiKiri)
        {
            bool inGuide = (guideRootGrid != null
                && footerHostGrid.Parent == guideRootGrid);
            GridLength width = new GridLength(open ? 260 : 0);
            if (inGuide)
            {
                if (guideSideColumn != null)
                {
                    guideSideColumn.Width = width;
                }
                if (footerLeftColumn != null)
                {
                    footerLeftColumn.Width = new GridLength(0);
                }
            }
            else
            {
                if (footerLeftColumn != null)
                {
                    footerLeftColumn.Width = width;
                }
                if (guideSideColumn != null)
                {
                    guideSideColumn.Width = new GridLength(0);
                }
            }
        }
        // Visibility follows the same open value that set the width, so in the right-column layout
        // the footer also hides outside view modes 1 and 3.
        footerHostGrid.IsVisible = open;
    }

    /// <summary>
    /// Does nothing before BuildLayout has created the footer. Otherwise it restores the default
    /// header, clears the component and the pin lists, hides the category picker and empties the
    /// net panel.
    /// </summary>
    private void ResetSelection()
    {
        if (footerHostGrid == null)
        {
            return;
        }
        selectionKindLabel.Text = "SELECTION";
        selectionNameLabel.Text = Bahasa.Translate("Belum ada pad terpilih");
        currentComponent = null;
        this.SetActionsEnabled(false);
        isPinBusy = true;
        try
        {
            pinRows.Clear();
            allPins.Clear();
        }
        finally
        {
            isPinBusy = false;
        }
        categoryPicker.IsVisible = false;
        UpdateNetPanel("");
    }
    #endregion
}
