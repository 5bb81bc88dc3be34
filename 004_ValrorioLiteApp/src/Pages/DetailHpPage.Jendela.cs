/*
 * Builds and manages a floating card inside the page that borrows another page's content, along
 * with a connection status chip, page lifecycle handling, a search debounce and three cascading
 * filter pickers. BuildDetailPanel adds the hidden card to detailGrid. CloseMeterCard hides it and
 * hands the borrowed view back to hostedMeterPage, and the IJedaSiap members forward to that same
 * hosted page while one is set. On appearing, the page subscribes to catalog changes and may reset
 * or reload the board. On disappearing, it closes the card, clears shared selection state and
 * empties the board. The vendor, family and chipset pickers are refilled in that order, and each
 * refill keeps the previous choice by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, Valrorio.Lite.App.Controls.ITuanRumahJendela, Valrorio.Lite.App.Services.IJedaSiap
{
    /// <summary>
    /// Configures the existing connectionIcon, connectionLabel and connectionChip fields rather
    /// than creating them. The icon sits in an auto-width column and the label in the star column,
    /// so long text truncates at its tail. Icon and label are InputTransparent so taps pass to the
    /// chip's own tap recognizer. The status is applied once before returning, so the chip never
    /// shows unstyled.
    /// </summary>
    private View BuildConnectionChip()
    {
        connectionIcon.Aspect = Aspect.Center;
        connectionIcon.WidthRequest = 18;
        connectionIcon.HeightRequest = 18;
        connectionIcon.InputTransparent = true;
        connectionIcon.VerticalOptions = LayoutOptions.Center;

        connectionLabel.FontSize = 11;
        connectionLabel.FontAttributes = FontAttributes.Bold;
        connectionLabel.CharacterSpacing = 0.5;
        connectionLabel.LineBreakMode = LineBreakMode.TailTruncation;
        connectionLabel.InputTransparent = true;
        connectionLabel.VerticalOptions = LayoutOptions.Center;

        var visual = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(10, 0, 10, 0),
            HeightRequest = 30,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
        };
        visual.Add(connectionIcon, 0, 0);
        visual.Add(connectionLabel, 1, 0);

        connectionChip.StrokeThickness = 0;
        connectionChip.Padding = new Thickness(0);
        connectionChip.Margin = new Thickness(6, 0, 6, 6);
        connectionChip.StrokeShape = new RoundRectangle { CornerRadius = 4 };
        connectionChip.Content = visual;

        var ketuk = new TapGestureRecognizer();
        ketuk.Tapped += SiklusParitBebanKetuk;
        connectionChip.GestureRecognizers.Add(ketuk);

        UpdateConnectionStatus();
        return connectionChip;
    }

    private void UpdateConnectionStatus()
    {
        // Returns early when the chip has not been built yet, which lets OnAppearing call this
        // safely at any time.
        if (connectionChip is null) return;
        bool jalan = false;
        // Any exception while resolving the probe service is swallowed and treated as
        // disconnected. A null App.Services or a missing service also leaves jalan false.
        try
        {
            var probe = App.Services?.GetService(typeof(Valrorio.App.Services.ProbeService))
                          as Valrorio.App.Services.ProbeService;
            jalan = probe is not null && probe.IsConnected;
        }
        catch { /* servis belum siap */ }
        // Connected uses the accent background with page-background text; disconnected uses the
        // control background with secondary text.
        Color bg = jalan ? Theme.Current.Accent : Theme.Current.Control;
        Color fg = jalan ? Theme.Current.PageBg : Theme.Current.TextSecondary;

        connectionChip.BackgroundColor = bg;
        connectionLabel.TextColor = fg;
        // A new FontImageSource is created on each call because the glyph's color is fixed inside
        // it. The glyph is the same in both states; only its color changes.
        connectionIcon.Source = new FontImageSource
        {
            FontFamily = "FluentUI",
            Glyph      = "\uEDD0",
            Size       = 18,
            Color      = fg,
        };
        connectionLabel.Text = jalan
            ? "VALRORIO DEVICE CONNECTED"
            : "CONNECT VALRORIO DEVICE";
    }

    /// <summary>
    /// With no hosted page, or one that does not implement IJedaSiap, this reports ready (true).
    /// </summary>
    public bool JedaSiap()
    {
        var jeda = hostedMeterPage as Valrorio.Lite.App.Services.IJedaSiap;
        return jeda == null || jeda.JedaSiap();
    }

    /// <summary>
    /// Forwards to the hosted page; with none, the wait message is the empty string.
    /// </summary>
    public string JedaMenunggu()
    {
        var jeda = hostedMeterPage as Valrorio.Lite.App.Services.IJedaSiap;
        if (jeda != null) return jeda.JedaMenunggu();
        return "";
    }

    /// <summary>
    /// Forwards to the hosted page; with none, the demanded period is 0.
    /// </summary>
    public int PeriodeDituntutUs()
    {
        var jeda = hostedMeterPage as Valrorio.Lite.App.Services.IJedaSiap;
        if (jeda != null) return jeda.PeriodeDituntutUs();
        return 0;
    }

    /// <summary>
    /// Unlike JedaSiap, this defaults to false when there is no hosted page to enforce a
    /// configuration on.
    /// </summary>
    public bool TegakkanKonfigurasi()
    {
        var jeda = hostedMeterPage as Valrorio.Lite.App.Services.IJedaSiap;
        return jeda != null && jeda.TegakkanKonfigurasi();
    }

    /// <summary>
    /// Creates the card: a header row (title and close button) above a clipped grid that holds
    /// bannerContent. The card starts hidden and is offset 24,24 from the top-left of detailGrid.
    /// </summary>
    private void BuildDetailPanel()
    {
        bannerLabel = new Label
        {
            FontSize          = 12,
            FontAttributes    = FontAttributes.Bold,
            CharacterSpacing  = 1,
            TextColor         = Theme.Current.Accent,
            VerticalOptions   = LayoutOptions.Center,
        };

        var tutup = new Button
        {
            Text            = "✕",
            FontSize        = 12,
            Padding         = new Thickness(8, 2),
            MinimumWidthRequest = 32,
            BackgroundColor = Theme.Current.AccentDeep,
            TextColor       = Theme.Current.AccentText,
        };
        tutup.Clicked += (_, _) => CloseMeterCard();

        var header = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(10, 4),
            BackgroundColor = Theme.Current.Surface,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        header.Add(bannerLabel, 0, 0);
        header.Add(tutup, 1, 0);

        // Dragging the header moves the card through KartuSeret. Pointer-level handlers are added
        // on HandlerChanged because the platform view exists only once a handler is attached.
        var geser = new PanGestureRecognizer();
        geser.PanUpdated += KartuSeret;
        header.GestureRecognizers.Add(geser);
        header.HandlerChanged += (s, _) =>
        {
            if (s is View v) AttachPointerDrag(v);
        };

        // The anchor at 0,0 makes Scale shrink the content toward its top-left corner. The visible
        // area is then the content size times CardScale, which the clipped bannerGrid matches.
        bannerContent = new ContentView
        {
            WidthRequest = CardContentWidth,
            HeightRequest = CardContentHeight,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            AnchorX = 0,
            AnchorY = 0,
            Scale = CardScale,
        };

        // The fixed starting height of 252 is replaced by ApplyPanelHeight once a hosted meter
        // page reports its desired height.
        bannerGrid = new Grid
        {
            WidthRequest = CardWidth,
            HeightRequest = 252,
            IsClippedToBounds = true,
        };
        bannerGrid.Add(bannerContent);

        var susun = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        susun.Add(header, 0, 0);
        susun.Add(bannerGrid, 0, 1);

        bannerBorder = new Border
        {
            Stroke = Theme.Current.Accent,
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.PageBg.WithAlpha(CardBackgroundAlpha),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = susun,
            IsVisible = false,
            WidthRequest = CardWidth,
            HeightRequest = CardHeight,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            TranslationX = 24,
            TranslationY = 24,
        };

        detailGrid.Add(bannerBorder);
    }

    private void AttachPointerDrag(View penjaga)
    {
        // pointerDragAttached is set once and never cleared here, so the pointer handlers are attached at
        // most once. HandlerChanged can fire again, for example when the handler is recreated, and
        // that new platform view then gets no handlers.
        if (pointerDragAttached) return;

        // The platform view is cast to a WinUI UIElement. Where that cast yields null, the method
        // returns without setting pointerDragAttached, so a later HandlerChanged can try again.
        var elemen =
            (penjaga.Handler as IElementHandler)?.PlatformView
            as Microsoft.UI.Xaml.UIElement;
        if (elemen == null) return;

        pointerDragAttached = true;

        elemen.PointerPressed     += OnPointerPressed;
        elemen.PointerMoved       += OnPointerMoved;
        elemen.PointerReleased    += OnPointerReleased;
        elemen.PointerCaptureLost += OnPointerCanceled;
    }

    private void CloseMeterCard()
    {
        if (bannerBorder != null) bannerBorder.IsVisible = false;
        if (hostedMeterPage == null) return;
        // Order matters. The hosted page is told it is disappearing first. Next the card releases
        // bannerView, and only then is bannerView handed back to hostedMeterPage.Content, so the view
        // never has two parents at once. When hostedMeterPage is null, only the card is hidden.
        NotifyDisappearing(hostedMeterPage);
        if (bannerContent != null) bannerContent.Content = null;
        if (bannerView != null)
        {
            hostedMeterPage.Content = bannerView;
            bannerView = null;
        }
        hostedMeterPage = null;
    }

    /// <summary>
    /// Only a MemoryMeterPage gets a height listener. Each call adds one more subscription that
    /// resizes the card whenever the page's content height changes.
    /// </summary>
    private void AttachHeightListener(ContentPage? halaman)
    {
        if (halaman is not MemoryMeterPage meter) return;
        meter.TinggiIsiBerubah += (_, _) => ApplyPanelHeight(meter);
    }

    /// <summary>
    /// Keeps three sizes in step. Example: desired 400 with CardScale 0.5 gives content 400, grid
    /// 200 and border 232 (the scaled height plus 32).
    /// </summary>
    private void ApplyPanelHeight(ContentPage? halaman)
    {
        if (bannerContent == null || bannerGrid == null || bannerBorder == null) return;

        var meter = halaman as MemoryMeterPage;
        // A page that is not a MemoryMeterPage, or a null page, falls back to CardContentHeight.
        double diinginkan = meter?.TinggiIsiDiinginkan ?? CardContentHeight;
        // Returns when the height is already applied, which avoids a relayout on repeated
        // notifications.
        if (bannerContent.HeightRequest == diinginkan) return;

        bannerContent.HeightRequest = diinginkan;
        bannerGrid.HeightRequest = diinginkan * CardScale;
        bannerBorder.HeightRequest = diinginkan * CardScale + 32;
    }

    /// <summary>
    /// Sends the framework's appearing notification and then also invokes the page's own
    /// OnAppearing through reflection. Failures in either step are ignored.
    /// </summary>
    private static void NotifyAppearing(ContentPage? halaman)
    {
        if (halaman == null) return;
        try { halaman.SendAppearing(); } catch { }
        InvokeLifecycleMethod(halaman, "OnAppearing");
    }

    private static void NotifyDisappearing(ContentPage? halaman)
    {
        if (halaman == null) return;
        try { halaman.SendDisappearing(); } catch { }
        InvokeLifecycleMethod(halaman, "OnDisappearing");
    }

    /// <summary>
    /// Looks up a parameterless instance method by name, including non-public ones, since
    /// OnAppearing and OnDisappearing are protected. If no such method exists, nothing is invoked,
    /// and exceptions thrown by the method are swallowed.
    /// </summary>
    private static void InvokeLifecycleMethod(ContentPage halaman, string nama)
    {
        try
        {
            var metode = halaman.GetType().GetMethod(
                nama,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.FlattenHierarchy,
                null,
                Type.EmptyTypes,
                null);
            metode?.Invoke(halaman, null);
        }
        catch { }
    }

    /// <summary>
    /// Publishes at most one row for selectedNet, and only when its name is non-empty. Otherwise an
    /// empty list is still pushed, which clears the shared selection. The board name is empty when
    /// boardData is null, and PasangMode(2) is set after every push.
    /// </summary>
    private void PushNetSelection()
    {
        var daftar = new List<BarisNet>();
        if (selectedNet != null && selectedNet.Name.Length > 0)
        {
            daftar.Add(new BarisNet
            {
                Nama      = selectedNet.Name,
                Komponen  = pendingTitle,
                Dioda     = FirstPadValue(selectedNet, true),
                Volt      = FirstPadValue(selectedNet, false),
                JumlahPad = selectedNet.Pads.Count,
                Warna     = ToHexColor(BoardDrawable.WarnaNet(0)),
            });
        }
        SetNetPapan.Pasang(boardData != null ? boardData.Name : "", highlightedGroup, highlightedItem, "", daftar);
        PilihanSolusi.PasangMode(2);
    }

    /// <summary>
    /// Runs only while the card is visible. It pushes again only if the first shown row's net name
    /// differs case-insensitively from the selected net, or if the group or item changed. Example:
    /// selected "VBAT" with "vbat" shown under the same group and item does nothing.
    /// </summary>
    private void CheckNetSelectionChanged()
    {
        if (bannerBorder == null || !bannerBorder.IsVisible) return;
        BarisNet? pertama = SetNetPapan.Di(0);
        string aktif = selectedNet == null ? "" : selectedNet.Name;
        string tampil = pertama == null ? "" : pertama.Nama;
        if (string.Equals(aktif, tampil, StringComparison.OrdinalIgnoreCase) &&
            SetNetPapan.Merek == highlightedGroup &&
            SetNetPapan.Tipe == highlightedItem) return;
        PushNetSelection();
    }

    /// <summary>
    /// Walks the pads in order and returns the first non-null, non-empty value. It returns "" for a
    /// null net or when no pad has one.
    /// </summary>
    private static string FirstPadValue(NetInfo? net, bool dioda)
    {
        if (net == null) return "";
        foreach (Pad pad in net.Pads)
        {
            string nilai = dioda ? pad.Dioda : pad.Tegangan;
            if (nilai != null && nilai.Length > 0) return nilai;
        }
        return "";
    }

    /// <summary>
    /// Formats only red, green and blue as two-digit uppercase hex, dropping alpha, with invariant
    /// culture. Example: bytes 255, 128, 0 give "#FF8000".
    /// </summary>
    private static string ToHexColor(Color warna)
    {
        return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
            ToByte(warna.Red), ToByte(warna.Green), ToByte(warna.Blue));
    }

    /// <summary>
    /// Row template for a bound list. Marker, text, color, font size, weight, note, padding and
    /// background all come by name from the row's binding context. The columns are a fixed 16-wide
    /// marker, flexible text and an auto-width note, and taps go to OnRowTapped.
    /// </summary>
    private View BuildNetRow()
    {
        var baris = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(16)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            HeightRequest = 34,
        };

        var tanda = new Label
        {
            FontSize = 11,
            TextColor = Theme.Current.TextDim,
            VerticalOptions = LayoutOptions.Center,
        };
        tanda.SetBinding(Label.TextProperty, "Tanda");

        var teks = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        teks.SetBinding(Label.TextProperty, "Teks");
        teks.SetBinding(Label.TextColorProperty, "Warna");
        teks.SetBinding(Label.FontSizeProperty, "Ukuran");
        teks.SetBinding(Label.FontAttributesProperty, "Tebal");

        var ket = new Label
        {
            FontSize = 11,
            TextColor = Theme.Current.TextDim,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        ket.SetBinding(Label.TextProperty, "Ket");

        baris.Add(tanda, 0, 0);
        baris.Add(teks, 1, 0);
        baris.Add(ket, 2, 0);
        baris.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty, "Sela");
        baris.SetBinding(VisualElement.BackgroundColorProperty, "Latar");

        var ketuk = new TapGestureRecognizer();
        ketuk.Tapped += OnRowTapped;
        baris.GestureRecognizers.Add(ketuk);
        return baris;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing the handler before adding it keeps repeated appearances from subscribing
        // OnCatalogChanged twice.
        SumberKonten.KatalogBerubah -= OnCatalogChanged;
        SumberKonten.KatalogBerubah += OnCatalogChanged;
        UpdateConnectionStatus();
        // Stale tabs trigger a full reset, and the rest of the refresh is skipped.
        if (HasStaleTabs())
        {
            ResetBoardView();
            return;
        }
        RebuildRows();
        // The diagram is redrawn only in view mode 0 with a current file, and only when the
        // info-net state it was drawn with differs from the active one.
        if (viewMode == 0 && currentPmicFile != null && renderedInfoNetFlag != InfoNet.Aktif)
            RenderDiagram();
        // The board reloads only outside ML mode, when path, group and item are all set and the
        // focused key differs from the highlighted path. OnDisappearing clears focusKey, so
        // returning to the page with a highlight always reloads.
        if (!ModeMl && highlightedPath.Length > 0 && highlightedGroup.Length > 0 && highlightedItem.Length > 0 &&
            !string.Equals(focusKey, highlightedPath, StringComparison.OrdinalIgnoreCase))
        {
            ReloadBoardAsync(highlightedGroup, highlightedItem, highlightedPath);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The hosted page is given back before shared state is emptied. CloseMeterCard sends it its
        // disappearing notification and returns its original content.
        CloseMeterCard();
        InfoNet.TutupSemua();
        // Clearing the shared net selection here means the card's rows start empty on the next
        // appearance.
        SetNetPapan.Kosongkan();
        if (boardController != null) boardController.HaltSpin();
        SetFlowAnimation(false);
        SumberKonten.KatalogBerubah -= OnCatalogChanged;
        // A pending debounce is stopped so a search tick cannot run after the page has left.
        if (searchDebounceTimer != null && searchDebounceTimer.IsRunning) searchDebounceTimer.Stop();
        SaveActiveTabState();
        layoutStep++;
        focusKey = "";
        ClearBoard();
    }

    private void OnCatalogChanged(object? sender, EventArgs e)
    {
        // The catalog event may arrive off the UI thread, so the reset is queued onto the main
        // thread.
        MainThread.BeginInvokeOnMainThread(ResetBoardView);
    }

    /// <summary>
    /// Returns the page to its empty state. It drops tabs, forces view mode 1, empties the caches
    /// and the SoC index, clears every highlight and focus key, and shows the empty-state panel
    /// with its hint texts.
    /// </summary>
    private void ResetBoardView()
    {
        ClearAllTabs();
        if (viewMode != 1) SetViewMode(1);
        ClearMultilayerContent();
        UpdateLayout();
        pendingPmicFile = null;
        currentPmicFile = null;
        detailCache.Clear();
        recentRf.Clear();
        recentBoards.Clear();
        typesWithoutDetail.Clear();
        IndeksSoc.Lupakan();
        // Clearing pendingState and isRefreshing lets the next RequestBoardLoad start a load for
        // the same catalog object.
        pendingState = null;
        isRefreshing = false;
        loadVersion++;
        layoutStep++;
        ClearSchematicChips();
        SetProgress(false, "");
        UpdateSchematicAvailability("", null);
        schematicAvailability.Clear();
        highlightedPath = "";
        highlightedGroup = "";
        highlightedItem = "";
        focusKey = "";
        lastKey = "";
        ClearBoard();
        if (contentRoot != null) contentRoot.IsVisible = false;
        RefreshVisibility();
        emptyStatePanel.IsVisible = true;
        busyBar.IsVisible = false;
        hintLabel.IsVisible = true;
        hintLabel.Text = Bahasa.Translate("Pilih TYPE di pohon untuk membuka uraian pinnya.");
        diagramStatusLabel.Text = Bahasa.Translate("Ketuk netname di halaman kiri untuk menyalakannya di sini.");
        RebuildRows();
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The timer is created lazily on the first keystroke.
        if (searchDebounceTimer == null)
        {
            searchDebounceTimer = Dispatcher.CreateTimer();
            searchDebounceTimer.Interval = TimeSpan.FromMilliseconds(350);
            searchDebounceTimer.Tick += OnSearchDebounceTick;
        }
        // Stop followed by Start restarts the 350 ms interval on every keystroke.
        // OnSearchDebounceTick therefore fires only after typing pauses, as a debounce. The timer is
        // created once and reused.
        searchDebounceTimer.Stop();
        searchDebounceTimer.Start();
    }

    private void RequestBoardLoad()
    {
        // The catalog is compared by reference below, since both sides are typed object. A new
        // catalog object passes the isRefreshing check even while a refresh is marked.
        object katalog = SumberKonten.Katalog;
        // isCatalogLoading is set before the async load starts. Any further request returns here
        // until something clears that flag.
        if (isCatalogLoading) return;
        if (isRefreshing && pendingState == katalog) return;
        isRefreshing = true;
        pendingState = katalog;
        isCatalogLoading = true;
        // The load is started without awaiting, so this method returns before loading finishes.
        LoadBoardAsync(katalog);
    }

    /// <summary>
    /// Gathers board paths for every PMIC brand and its types, after dropping types known to lack
    /// detail. Paths are in brand-then-type order, and empty paths are skipped.
    /// </summary>
    private IList<string> CollectPmicPaths()
    {
        var jalur = new List<string>();
        IList<string> merek = KatalogPapan.MerekPmic();
        for (int i = 0; i < merek.Count; i++)
        {
            IList<string> tipe = FilterTypesWithoutDetail(merek[i], KatalogPapan.TipeMilikPmic(merek[i]));
            for (int j = 0; j < tipe.Count; j++)
            {
                string path = KatalogPapan.JalurPapan(merek[i], tipe[j]);
                if (path.Length > 0) jalur.Add(path);
            }
        }
        return jalur;
    }

    private void RefreshSocIndex()
    {
        // The empty-state view follows index readiness. When the index is not ready, the pickers
        // keep their current contents.
        if (emptyStateView != null) emptyStateView.IsVisible = IndeksSoc.Siap;
        if (!IndeksSoc.Siap) return;
        IList<string> jalur = CollectPmicPaths();
        // The order matters: family counts read the vendor picker just refilled, and chipset reads
        // both vendor and family.
        FillPicker(vendorPicker, VendorAllLabel, jalur.Count, IndeksSoc.Vendor(jalur));
        UpdateFamilyPicker(jalur);
        UpdateChipsetPicker(jalur);
    }

    /// <summary>
    /// Recollects paths on each call, so catalog filtering changes are picked up.
    /// </summary>
    private void RefreshFamilyList()
    {
        if (!IndeksSoc.Siap) return;
        UpdateFamilyPicker(CollectPmicPaths());
    }

    private void RefreshChipsetList()
    {
        if (!IndeksSoc.Siap) return;
        UpdateChipsetPicker(CollectPmicPaths());
    }

    private void UpdateFamilyPicker(IList<string> jalur)
    {
        string vendor = GetFilterValue(vendorPicker, VendorAllLabel);
        // A null family asks for the count across all families of the chosen vendor, which labels
        // the family picker's "all" entry.
        FillPicker(familyPicker, FamilyAllLabel,
            IndeksSoc.Jumlah(jalur, vendor, null), IndeksSoc.Keluarga(jalur, vendor));
    }

    private void UpdateChipsetPicker(IList<string> jalur)
    {
        string vendor = GetFilterValue(vendorPicker, VendorAllLabel);
        string keluarga = GetFilterValue(familyPicker, FamilyAllLabel);
        FillPicker(chipsetPicker, ChipsetAllLabel,
            IndeksSoc.Jumlah(jalur, vendor, keluarga), IndeksSoc.Chipset(jalur, vendor, keluarga));
    }

    /// <summary>
    /// The first entry is the "all" label with the total count, for example "All   (12)". The
    /// previous choice is matched by name, ignoring case, against each entry's Nama. If it is gone,
    /// selection falls back to index 0, the "all" entry.
    /// </summary>
    private void FillPicker(Picker picker, string labelSemua, int jumlah, List<IndeksSoc.Hitung> daftar)
    {
        string? terpilih = GetSelectedItemName(picker);
        bool sebelumnya = isFillingPicker;
        // isFillingPicker is raised while the picker is refilled, so selection-change handlers that
        // check it can ignore these programmatic changes. The previous value is restored in
        // finally rather than set to false, so a refill nested inside another load does not end
        // that load early.
        isFillingPicker = true;
        try
        {
            var isi = new List<string> { labelSemua + "   (" + jumlah.ToString() + ")" };
            int indeks = 0;
            for (int i = 0; i < daftar.Count; i++)
            {
                isi.Add(daftar[i].ToString());
                if (string.Equals(daftar[i].Nama, terpilih, StringComparison.OrdinalIgnoreCase))
                    indeks = i + 1;
            }
            picker.ItemsSource = isi;
            picker.SelectedIndex = indeks;
            picker.IsEnabled = true;
        }
        finally
        {
            isFillingPicker = sebelumnya;
        }
    }

    /// <summary>
    /// Returns null when there is no string list or the selected index is out of range, such as -1
    /// before any selection.
    /// </summary>
    private static string? GetSelectedItemName(Picker picker)
    {
        var isi = picker.ItemsSource as IList<string>;
        if (isi == null || picker.SelectedIndex < 0 || picker.SelectedIndex >= isi.Count) return null;
        return StripCountSuffix(isi[picker.SelectedIndex]);
    }

    /// <summary>
    /// Cuts the text at the last three-space-parenthesis marker, so "Foo   (3)" becomes "Foo". A
    /// marker at position 0 is not stripped, and text without the marker is returned unchanged.
    /// </summary>
    private static string StripCountSuffix(string teks)
    {
        if (string.IsNullOrEmpty(teks)) return teks;
        int posisi = teks.LastIndexOf("   (", StringComparison.Ordinal);
        if (posisi > 0) return teks.Substring(0, posisi);
        return teks;
    }
}
