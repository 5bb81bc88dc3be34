/*
 * Builds and manages the controls around the board and measurement views on this page. These are a
 * header tile showing whether the probe is connected, a left panel whose width can be dragged and
 * is saved per module kind, and collapsible tabs for the board list, rail and net table. It also
 * runs a floating preview card that hosts another page and relays that page's readiness queries.
 * SetMode switches which views are visible and then refreshes the dependent panels. The timers
 * poll SetNetPapan change counters against the cached previewIndexX and previewIndexY, which
 * drives row highlighting and the step to the next measurement row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, Controls.ITuanRumahJendela, Services.IJedaSiap
{
    /// <summary>
    /// Builds a 34-pixel row with the icon in an auto-width column and the hint in a star column.
    /// The row sits inside a rounded, tappable border, and a MENU button is stacked above it.
    /// </summary>
    View BuildHeader()
    {
        boardImage.Aspect = Aspect.Center;
        boardImage.WidthRequest = 18;
        boardImage.HeightRequest = 18;
        // The icon and the label ignore input, so a tap on either one reaches the recognizer on
        // imageBorder.
        boardImage.InputTransparent = true;
        boardImage.VerticalOptions = LayoutOptions.Center;
        imageHintLabel.FontSize = 11;
        imageHintLabel.FontAttributes = FontAttributes.Bold;
        imageHintLabel.CharacterSpacing = 0.5;
        // Tail truncation keeps the hint on one line when the star column is narrow.
        imageHintLabel.LineBreakMode = LineBreakMode.TailTruncation;
        imageHintLabel.InputTransparent = true;
        imageHintLabel.VerticalOptions = LayoutOptions.Center;
        var grid = new Grid();
        grid.ColumnSpacing = 8;
        grid.Padding = new Thickness(10, 0);
        grid.HeightRequest = 34;
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(boardImage, 0, 0);
        grid.Add(imageHintLabel, 1, 0);
        imageBorder.StrokeThickness = 0;
        imageBorder.Padding = new Thickness(0);
        imageBorder.Margin = new Thickness(4, 2, 4, 6);
        imageBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 };
        imageBorder.Content = grid;
        var tap = new TapGestureRecognizer();
        tap.Tapped += ClickHandlerCache.Instance.OnOpenToolFormTapped;
        imageBorder.GestureRecognizers.Add(tap);
        // MENU back to the choices above the device tile, as on the boot map.
        var menu = PetaBootPage.MenuButton();
        menu.Clicked += ClickHandlerCache.Instance.OnBackToSelectionClicked;
        // UpdateConnectionState runs before the header is returned, so its colours, icon and text
        // are set the first time it is shown.
        UpdateConnectionState(); return new VerticalStackLayout { Spacing = 0, Children = { menu, imageBorder } };
    }
    /// <summary>
    /// Reads IsConnected from ProbeService taken from App.Services. When connected, the tile uses
    /// an accent background with page-coloured text; otherwise it uses control colours with
    /// secondary text.
    /// </summary>
    void UpdateConnectionState()
    {
        bool t = false;
        // If the service is missing, has the wrong type or throws during lookup, t stays false and
        // the tile shows the disconnected state.
        try { var ps = App.Services?.GetService(typeof(Valrorio.App.Services.ProbeService)) as Valrorio.App.Services.ProbeService; t = ps != null && ps.IsConnected; } catch { }
        var bg = t ? Theme.Current.Accent : Theme.Current.Control;
        var fg = t ? Theme.Current.PageBg : Theme.Current.TextSecondary;
        imageBorder.BackgroundColor = bg; imageHintLabel.TextColor = fg;
        // The icon source is recreated on every update because its glyph colour has to match fg.
        boardImage.Source = new FontImageSource { FontFamily = "FluentUI", Glyph = "\uEDD0", Size = 18, Color = fg };
        imageHintLabel.Text = t ? "VALRORIO DEVICE CONNECTED" : "CONNECT VALRORIO DEVICE";
    }
    // Pengatur lebar panel kiri: pakai kunci terpisah per jenis modul.
    string KunciLebarKiri => allowBoardview ? "pohon_lebar_kiri_boardview"
                                : (allowBasicTs ? "pohon_lebar_kiri_tahap" : "pohon_lebar_kiri");
    /// <summary>
    /// Loads the width once, while sidebarWidth is zero or negative. It reads the preference under
    /// the key for the current module kind, with a default of 340 for boardview and 260 otherwise,
    /// then clamps it. After that the cached value is returned, even if the module flags change.
    /// </summary>
    double LebarPanelKiri
    {
        get
        {
            if (sidebarWidth <= 0) sidebarWidth = ClampLeftPanelWidth(Preferences.Default.Get(KunciLebarKiri, allowBoardview ? 340.0 : 260.0));
            return sidebarWidth;
        }
    }
    // Penjepit lebar panel kiri: minimal 200 px, dan sisakan paling sedikit
    // 240 px untuk konten di kanan.
    double ClampLeftPanelWidth(double v)
    {
        // Example: with mainGrid 700 wide, infoMaks = min(640, 460) = 460, so 500 becomes 460 and
        // 150 becomes 200. Before the grid has been laid out, the cap stays at 640.
        double infoMaks = 640;
        if (mainGrid is not null && mainGrid.Width > 0) infoMaks = Math.Min(infoMaks, mainGrid.Width - 240);
        if (double.IsNaN(v) || v < 200) return 200;
        // On a narrow grid, for example 400 wide, infoMaks is 160 and Math.Max returns 200. The
        // 200 minimum therefore wins over the space reserved for the content.
        if (v > infoMaks) return Math.Max(200, infoMaks);
        return v;
    }
    View BuildResizeHandle()
    {
        const double gripHeight = 36;
        var pegangan = new BoxView { Color = Theme.Current.TextGhost, WidthRequest = 2, HeightRequest = gripHeight, CornerRadius = 1, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        var grip = new Grid { BackgroundColor = Theme.Current.Surface };
        grip.Add(pegangan);
        ToolTipProperties.SetText(grip, Localize("Seret untuk mengubah lebar panel kiri", "Drag to resize the left panel"));
        // Native pointer events can only be attached once a platform handler exists, which is why
        // this waits for HandlerChanged.
        grip.HandlerChanged += delegate { AttachResizeHandlers(grip); };
        // The grip is kept in leftPanel so that SetLeftPanelOpen can hide it together with its
        // column.
        leftPanel = grip; return grip;
    }
    /// <summary>
    /// Attaches resize handling only when the platform view is a WinUI UIElement; otherwise it
    /// returns without doing anything. isSplitterDragging is set after the first successful attach,
    /// which stops later handler changes from subscribing the events a second time.
    /// </summary>
    void AttachResizeHandlers(View v)
    {
        if (isSplitterDragging) return;
        var native = v.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
        if (native is null) return;
        // arm, startX and startW are captured by the lambdas below and shared by one
        // press-move-release sequence.
        isSplitterDragging = true; bool arm = false; double startX = 0, startW = 0;
        native.PointerPressed += (_, e) =>
        {
            if (!isLeftPanelOpen) return;
            arm = true;
            // The drag is measured from the press point and the width at that moment. Example:
            // pressed at x=3 with width 260, then moved to x=43, asks for 300.
            startX = e.GetCurrentPoint(native).Position.X; startW = LebarPanelKiri;
            // Capturing the pointer keeps move events coming when the cursor leaves the narrow
            // grip.
            native.CapturePointer(e.Pointer); e.Handled = true;
        };
        native.PointerMoved += (_, e) =>
        {
            if (!arm) return;
            double d = e.GetCurrentPoint(native).Position.X - startX;
            ApplyLeftPanelWidth(startW + d); e.Handled = true;
        };
        native.PointerReleased += (_, e) =>
        {
            if (!arm) return;
            arm = false;
            // The width is saved only on release, not on every move, and under the key for the
            // current module kind.
            if (isLeftPanelOpen) Preferences.Default.Set(KunciLebarKiri, LebarPanelKiri);
            try { native.ReleasePointerCapture(e.Pointer); } catch { }
            e.Handled = true;
        };
        // Losing the capture disarms the drag without saving the width.
        native.PointerCaptureLost += (_, _) => arm = false;
    }
    /// <summary>
    /// Rounds and clamps the width, then returns early if nothing changed or the panel is closed.
    /// Otherwise it sets both the grid column and the content host's WidthRequest, so the two stay
    /// the same size.
    /// </summary>
    void ApplyLeftPanelWidth(double px)
    {
        px = ClampLeftPanelWidth(Math.Round(px));
        if (px == sidebarWidth || !isLeftPanelOpen) return;
        sidebarWidth = px;
        if (leftColumn is not null) leftColumn.Width = new GridLength(px);
        if (contentHost is not null) contentHost.WidthRequest = px;
    }
    View BuildBoardListTab()
    {
        // The tab's On state starts from isLeftPanelOpen; SetLeftPanelOpen updates it later
        // through railTab.
        railTab = new Valrorio.Lite.App.Multilayer.KnowledgeTab
            {
                Teks = "Board List",
                Ikon = "list",
                On = isLeftPanelOpen,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
        // A 30 by 126 tab with only its right-hand corners rounded; tapping it calls
        // OnToggleTapped.
        var btn = new Microsoft.Maui.Controls.Border
        {
            WidthRequest = 30, HeightRequest = 126, Padding = new Thickness(2),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Theme.Current.Surface,
            Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 8, 0, 8) },
            Content = railTab
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnToggleTapped;
        btn.GestureRecognizers.Add(tap);
        return btn;
    }
    /// <summary>
    /// Moves currentView's left margin to width. Changes under half a pixel are skipped, so
    /// repeated calls with the same width do not trigger a relayout.
    /// </summary>
    void UpdateRailMargin(double width)
    {
        if (currentView is null) return;
        var m = currentView.Margin;
        if (Math.Abs(m.Left - width) < 0.5) return;
        currentView.Margin = new Thickness(width, m.Top, m.Right, m.Bottom);
    }
    /// <summary>
    /// In boardview mode, builds a stack of tabs and cards 52 pixels from the top and keeps it in
    /// currentView for UpdateRailMargin. Otherwise it returns one HandlePanel, which also fills
    /// railTab through the out parameter.
    /// </summary>
    View BuildRailPanel()
    {
        if (allowBoardview)
        {
            var stack = new VerticalStackLayout { Spacing = 6, Margin = new Thickness(0, 52, 0, 0), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start };
            stack.Add(BuildBoardListTab());
            // The info card joins this stack only when InfoDiKiri is set and the card has already
            // been built.
            if (InfoDiKiri && infoCard is not null) stack.Add(infoCard);
            if (netCategoryCard is not null) stack.Add(netCategoryCard);
            stack.Add(BuildPinPanelHandle());
            stack.Add(BuildHandlePanel());
            stack.Add(BuildDiagnosisPanel());
            currentView = stack;
            return stack;
        }
        return Valrorio.Lite.App.Controls.HandlePanel.Buat("Rail", isLeftPanelOpen, true, ToggleLeftPanel, out railTab, "list", 126);
    }
    View BuildNetTable()
    {
        // The net table handle fills netTableTab through the out parameter and sits 138 pixels
        // below the top.
        panelView = Valrorio.Lite.App.Controls.HandlePanel.Buat("Net Table", isNetTableOpen, false, ToggleNetTable, out netTableTab, "list", 126);
        panelView.VerticalOptions = LayoutOptions.Start;
        panelView.Margin = new Thickness(0, 138, 0, 0);
        return panelView;
    }
    /// <summary>
    /// Opens the measure column at a fixed 260 pixels or collapses it to 0. It also updates the
    /// arrow button and the tab state to match.
    /// </summary>
    void SetNetTableOpen(bool on)
    {
        isNetTableOpen = on;
        if (measureColumn is not null) measureColumn.Width = new GridLength(on ? 260 : 0);
        if (measurePanel is not null) measurePanel.IsVisible = on;
        RequestLayoutRefresh();
        actionButton.Text = on ? "»" : "«";
        if (netTableTab is not null) netTableTab.On = on;
    }
    /// <summary>
    /// Invalidates the grid now and again through the dispatcher, so the panel is measured after
    /// the column width change has been applied.
    /// </summary>
    void RequestLayoutRefresh()
    {
        if (mainGrid is null) return;
        mainGrid.InvalidateMeasure();
        Dispatcher.Dispatch(InvalidatePanelMeasure);
    }
    // Pasang/lepas layout tiga-kolom (panel kiri | garis | konten).
    void SetLeftPanelOpen(bool on)
    {
        isLeftPanelOpen = on;
        // Reopening uses LebarPanelKiri, so the panel comes back at the cached or saved width.
        if (leftColumn is not null) leftColumn.Width = new GridLength(on ? LebarPanelKiri : 0);
        if (contentHost is not null) contentHost.IsVisible = on;
        // The 7-pixel column holds the resize grip and collapses along with the panel.
        if (gripColumn is not null) gripColumn.Width = new GridLength(on ? 7 : 0);
        if (leftPanel is not null) leftPanel.IsVisible = on;
        RequestLayoutRefresh();
        backButton.Text = on ? "«" : "»";
        if (railTab is not null) railTab.On = on;
    }
    /// <summary>
    /// Mode 1, or mode 3 while MlAktif is set, shows contentGrid; borderLeft shows only in mode 1,
    /// the plot header in mode 0 and the guide stack in mode 2. Visibility is applied before
    /// LoadSelectedBoard and the timer and text refreshes that follow.
    /// </summary>
    void SetMode(int m)
    {
        viewMode = m;
        var multilayerAsBoard = m == 3 && MlAktif;
        if (contentGrid is not null) contentGrid.IsVisible = m == 1 || multilayerAsBoard;
        if (plotHeaderGrid is not null) plotHeaderGrid.IsVisible = m == 0;
        if (borderLeft is not null) borderLeft.IsVisible = m == 1;
        UpdateViewerContent(m);
        RefreshPanelVisibility();
        // In the boardview module, switching to a board display closes the left panel if it is
        // open.
        if (allowBoardview && (m == 1 || multilayerAsBoard) && isLeftPanelOpen) SetLeftPanelOpen(false);
        guideTopStack.IsVisible = m == 2;
        UpdateViewerVisibility(); UpdatePanelVisibility(); UpdateGuideModeVisibility();
        if (m == 1) LoadSelectedBoard();
        UpdateFlowTimer(); RefreshPinDescription();
        RefreshResultText();
    }
    void OnSearchTextChanged(object s, TextChangedEventArgs e)
    {
        // Jeda pencarian, bukan mencari di setiap huruf.
        if (animationTimer is null)
        {
            // The timer is created once and reused. Each keystroke restarts it, so
            // StopHintAndRefresh fires 350 ms after the last change.
            animationTimer = Dispatcher.CreateTimer();
            animationTimer.Interval = TimeSpan.FromMilliseconds(350);
            animationTimer.Tick += StopHintAndRefresh;
        }
        // Stop + Start = penundaan ulang.
        animationTimer.Stop(); animationTimer.Start();
    }
    static AppShell GetAppShell() => Microsoft.Maui.Controls.Shell.Current as AppShell;
    /// <summary>
    /// This and the next three members forward to meterPage when it implements IJedaSiap. With no
    /// such page they answer ready, an empty waiting text and a period of 0.
    /// </summary>
    public bool JedaSiap()
    {
        var j = meterPage as Services.IJedaSiap;
        return j == null || j.JedaSiap();
    }
    public string JedaMenunggu()
    {
        var j = meterPage as Services.IJedaSiap;
        return j != null ? j.JedaMenunggu() : "";
    }
    public int PeriodeDituntutUs()
    {
        var j = meterPage as Services.IJedaSiap;
        return j != null ? j.PeriodeDituntutUs() : 0;
    }
    /// <summary>
    /// Unlike JedaSiap, this answers false when there is no hosted page.
    /// </summary>
    public bool TegakkanKonfigurasi()
    {
        var j = meterPage as Services.IJedaSiap;
        return j != null && j.TegakkanKonfigurasi();
    }
    /// <summary>
    /// Builds the hidden preview card, placed 24 pixels in on each axis inside boardContainer. The
    /// close button calls OnReloadRequested, and dragging the title bar calls PanInfoPanel.
    /// </summary>
    void BuildPopup()
    {
        previewLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1, TextColor = Theme.Current.Accent, VerticalOptions = LayoutOptions.Center };
        var close = new Button
        {
            Text = "✕", FontSize = 12, Padding = new Thickness(8, 2), MinimumWidthRequest = 32,
            BackgroundColor = Theme.Current.AccentDeep, TextColor = Theme.Current.AccentText
        };
        close.Clicked += OnReloadRequested;
        var titleBar = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 4), BackgroundColor = Theme.Current.Surface,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        titleBar.Add(previewLabel, 0, 0); titleBar.Add(close, 1, 0);
        var drag = new Microsoft.Maui.Controls.PanGestureRecognizer();
        drag.PanUpdated += PanInfoPanel;
        titleBar.GestureRecognizers.Add(drag);
        // The hosted content keeps a 480 by 350 layout and is drawn at 72 percent scale from its
        // top-left corner.
        previewContent = new ContentView
        {
            WidthRequest = 480,
            HeightRequest = 350,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            AnchorX = 0, AnchorY = 0, Scale = 0.72
        };
        // 480*0.72 = 345.6 and 350*0.72 = 252. The clipping grid matches the scaled size, and the
        // card adds 32 pixels for the title bar.
        var panel = previewGrid = new Grid { WidthRequest = 480 * 0.72, HeightRequest = 350 * 0.72, IsClippedToBounds = true };
        panel.Add(previewContent);
        var col = new Grid();
        col.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        col.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        col.Add(titleBar, 0, 0);
        col.Add(panel, 0, 1);
        infoPanel = new Border
        {
            WidthRequest = 480 * 0.72, HeightRequest = 350 * 0.72 + 32,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start,
            TranslationX = 24, TranslationY = 24,
            StrokeThickness = 1,
            Stroke = Theme.Current.Accent,
            BackgroundColor = Theme.Current.PageBg.WithAlpha(0.85f),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = col,
            IsVisible = false
        };
        boardContainer.Add(infoPanel);
    }
    /// <summary>
    /// Stops the hover timer, which clears row highlights, then hides the card. If a page is
    /// hosted, it sends that page its disappearing calls and returns previewView to the page's
    /// Content. ResumeScope runs on both paths.
    /// </summary>
    void HidePopup()
    { StopHoverTimer(); if (infoPanel is not null) infoPanel.IsVisible = false; if (meterPage is null) { ResumeScope(); return; } NotifyDisappearing(meterPage); if (previewContent is not null) previewContent.Content = null; if (previewView is not null) { meterPage.Content = previewView; previewView = null; } meterPage = null; ResumeScope(); }
    void SubscribeContentHeight(Microsoft.Maui.Controls.ContentPage p)
    {
        // Only a MemoryMeterPage reports content height changes, so other pages keep the default
        // height.
        if (p is not (MemoryMeterPage m)) return;
        m.TinggiIsiBerubah += delegate { OnContentHeightChanged(m); };
    }
    /// <summary>
    /// Other page types use 350. Example: h=400 gives a grid of 288 and a card of 320, keeping the
    /// 0.72 scale and the 32-pixel title bar.
    /// </summary>
    void OnContentHeightChanged(Microsoft.Maui.Controls.ContentPage p)
    {
        if (previewContent is null || previewGrid is null || infoPanel is null) return;
        var h = (p is MemoryMeterPage m ? m.TinggiIsiDiinginkan : 350);
        if (previewContent.HeightRequest == h) return;
        previewContent.HeightRequest = h;
        previewGrid.HeightRequest = h * 0.72;
        infoPanel.HeightRequest = h * 0.72 + 32;
    }
    // Panggil OnAppearing/OnDisappearing halaman yang ditampung secara reflektif.
    static void NotifyAppearing(Microsoft.Maui.Controls.ContentPage p)
    {
        if (p is null) return;
        // SendAppearing is called first, and any exception from it is swallowed, so the reflective
        // call below still runs.
        try { p.SendAppearing(); } catch { }
        InvokeLifecycleMethod(p, "OnAppearing");
    }
    static void NotifyDisappearing(Microsoft.Maui.Controls.ContentPage p)
    {
        if (p is null) return;
        try { p.SendDisappearing(); } catch { }
        InvokeLifecycleMethod(p, "OnDisappearing");
    }
    /// <summary>
    /// Looks up a parameterless instance method with this name, public or not, and calls it if one
    /// exists. A missing method or an exception thrown inside it is ignored.
    /// </summary>
    static void InvokeLifecycleMethod(Microsoft.Maui.Controls.ContentPage p, string nama)
    {
        try
        {
            var m = p.GetType().GetMethod(nama, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy, null, System.Type.EmptyTypes, null);
            m?.Invoke(p, null);
        }
        catch (System.Exception) { }
    }
    /// <summary>
    /// Does nothing while the card is hidden. It also skips when the net name, file, brand and type
    /// held by SetNetPapan already match what is shown; a missing net counts as an empty name.
    /// </summary>
    void OnPopupRefreshRequested()
    {
        if (infoPanel is null || !infoPanel.IsVisible) return;
        var np = Valrorio.Lite.App.Analysis.SetNetPapan.Di(0);
        var shownNet = netRef is null ? "" : netRef.Net;
        var panelNet = np is null ? "" : np.Nama;
        if (shownNet == panelNet
            && Valrorio.Lite.App.Analysis.PilihanSolusi.Berkas == pendingNet
            && Valrorio.Lite.App.Analysis.SetNetPapan.Merek == Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Merek
            && Valrorio.Lite.App.Analysis.SetNetPapan.Tipe == Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Tipe) return;
        RefreshPopupData();
    }
    /// <summary>
    /// Publishes at most one row, built from netRef when it has Info, or an empty list otherwise.
    /// The colour is left empty when Nomor is negative. The file is netRef.Berkas if that is
    /// non-empty, otherwise pendingNet.
    /// </summary>
    void RefreshPopupData()
    {
        var bn = new List<Valrorio.Lite.App.Analysis.BarisNet>();
        var u = netRef;
        if (u is not null && u.Info is not null)
        {
            bn.Add(new Valrorio.Lite.App.Analysis.BarisNet
            {
                Nama = u.Net,
                Komponen = u.Komponen,
                Dioda = u.Acuan,
                JumlahPad = u.Info.Pads.Count,
                Warna = u.Nomor >= 0 ? ToHexColor(Valrorio.Lite.App.BoardViewer.BoardDrawable.WarnaNet(u.Nomor)) : ""
            });
        }
        Valrorio.Lite.App.Analysis.SetNetPapan.Pasang(boardData != null ? boardData.Name : "", Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Merek, Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Tipe, "", bn);
        Valrorio.Lite.App.Analysis.PilihanSolusi.PasangMode(2);
        Valrorio.Lite.App.Analysis.PilihanSolusi.PasangBerkas(u is not null && u.Berkas.Length > 0 ? u.Berkas : pendingNet);
    }
    /// <summary>
    /// Produces "#RRGGBB" from the colour's components; alpha is dropped.
    /// </summary>
    static string ToHexColor(Color c) => string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", ToByteValue(c.Red), ToByteValue(c.Green), ToByteValue(c.Blue));
    /// <summary>
    /// Creates the 450 ms timer once. It sets both cached counters to -1, so SyncHighlight treats
    /// the next counters it reads as new unless they equal -1.
    /// </summary>
    void StartHoverTimer()
    {
        if (previewTimer is null)
        {
            previewTimer = Dispatcher.CreateTimer();
            previewTimer.Interval = TimeSpan.FromMilliseconds(450);
            previewTimer.Tick += OnLegendTick;
        }
        previewIndexX = previewIndexY = -1;
        if (!previewTimer.IsRunning) previewTimer.Start();
    }
    void StopHoverTimer()
    {
        if (previewTimer is not null && previewTimer.IsRunning) previewTimer.Stop();
        // Stopping also clears the Aktif flag on every row.
        for (int i = 0; i < netRows.Count; i++) netRows[i].Aktif = false;
    }
    /// <summary>
    /// If the card shows a net with Info but SetNetPapan holds no set, the data is published again.
    /// A changed highlight counter marks only netRef's row as active, and only while Sorot is
    /// non-negative. A changed result counter reevaluates every row and then moves to the next one.
    /// </summary>
    void SyncHighlight()
    {
        if (infoPanel is not null && infoPanel.IsVisible && netRef is not null && netRef.Info is not null
            && !Valrorio.Lite.App.Analysis.SetNetPapan.Ada) RefreshPopupData();
        if (Valrorio.Lite.App.Analysis.SetNetPapan.CapSorot != previewIndexX)
        {
            previewIndexX = Valrorio.Lite.App.Analysis.SetNetPapan.CapSorot;
            var s = Valrorio.Lite.App.Analysis.SetNetPapan.Sorot >= 0 ? netRef : null;
            for (int i = 0; i < netRows.Count; i++) netRows[i].Aktif = netRows[i] == s;
        }
        if (Valrorio.Lite.App.Analysis.SetNetPapan.CapHasil != previewIndexY)
        {
            previewIndexY = Valrorio.Lite.App.Analysis.SetNetPapan.CapHasil;
            RefreshAllRows();
            AdvanceToNextRow();
        }
    }
    // Setelah hasil ukur masuk, pindah ke baris berikutnya dan gulir supaya terlihat.
    void AdvanceToNextRow()
    {
        // In continuity mode on a MemoryMeterPage, the selection stays on the current row.
        if (meterPage is MemoryMeterPage m && m.Continuity) return;
        if (infoPanel is null || !infoPanel.IsVisible) return;
        if (netRef is null) return;
        var np = Valrorio.Lite.App.Analysis.SetNetPapan.Di(0);
        // A NaN result means no reading has arrived yet, so the selection does not move.
        if (np is null || double.IsNaN(np.Hasil)) return;
        var i = netRows.IndexOf(netRef);
        // Stops at the last row, or when netRef is not in netRows.
        if (i < 0 || i + 1 >= netRows.Count) return;
        var nextRow = netRows[i + 1];
        SelectMeasurementRow(nextRow, false);
        // Scroll failures are ignored; the row is selected even if it cannot be scrolled into
        // view.
        try { componentList.ScrollTo(nextRow, null, ScrollToPosition.MakeVisible, false); } catch (Exception) { }
    }
    /// <summary>
    /// Reevaluates every row in list order.
    /// </summary>
    void RefreshAllRows() { for (int i = 0; i < netRows.Count; i++) EvaluateMeasurement(netRows[i]); }
}
