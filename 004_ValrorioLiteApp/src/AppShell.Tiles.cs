/*
 * Builds the shell's side-rail tile groups (fault mapping, work mode and instrument), keeps the UI
 * tab in step between shell navigation and the session ProbeService, and shows or swaps demo and
 * detail content. Each tile is a tappable card frame whose parts are stored as an object array in
 * a per-group list. The Refresh methods restyle tiles from shared static state: the current route,
 * PilihanSolusi.Mode and AlatFault.Terbuka. Navigation events drive the tab tone, sending the tab
 * to the probe and the demo banner. SyncUiTabFromProbe works the other way, following the probe's
 * tab back into shell navigation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Valrorio.App.Services;
using Valrorio.Hal;
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App;

public partial class AppShell : Shell
{
    /// <summary>
    /// Builds a two-column grid with the FAULT MAPPING and BOARD DIAGNOSTIC tiles, then styles them
    /// once so the tile matching the current route starts highlighted.
    /// </summary>
    private View BuildFaultMappingView()
    {
        Grid kroki = new Grid();
        kroki.ColumnSpacing = 0;
        kroki.Margin = new Thickness(10, 0, 10, 0);
        kroki.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        kroki.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        this.faultMappingTile = this.CreateFaultTile("blokdiagram", "FAULT MAPPING", "\uE458", "Block map: roles, complaint, and the three USB tools.");
        kroki.Add(this.faultMappingTile, 0, 0);
        this.boardViewTile = this.CreateFaultTile("boardview", "BOARD DIAGNOSTIC", "\uF462", "Board: pads, nets, schematic, and its meters.");
        kroki.Add(this.boardViewTile, 1, 0);

        // The refresh comes after both tiles are added, so the loop sees every entry in
        // faultMappingTiles.
        this.RefreshFaultMappingTiles();
        return kroki;
    }

    /// <summary>
    /// Creates one route tile: a glyph above a single-line bold label inside the frame from
    /// BuildCardFrame, with a tap handler that carries the route name and title. The label text is
    /// read back from handler.DialogTitle, so it always matches the title passed in.
    /// </summary>
    private View CreateFaultTile(string rute, string label, string ikon, string tooltip)
    {
        RouteDialogHandler handler = new RouteDialogHandler();
        handler.RouteName = rute;
        handler.DialogTitle = label;

        // InputTransparent on the icon and the label lets taps fall through to the wrapper, which
        // holds the gesture recognizer.
        var ikonView = new Image
        {
            Source = new FontImageSource
            {
                FontFamily = "FluentUI",
                Glyph = ikon,
                Size = 15,
                Color = Theme.Current.TextDim
            },
            Aspect = Aspect.Center,
            WidthRequest = 16,
            HeightRequest = 16,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Center
        };

        var labelView = new Label
        {
            Text = handler.DialogTitle,
            FontSize = 9,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            InputTransparent = true,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Theme.Current.TextDim
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            Padding = new Thickness(2, 6),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { ikonView, labelView }
        };

        // mintu comes out of BuildCardFrame and is kept with the tile so the refresh step can pass
        // it back to ApplyRowStyle.
        var wrapper = this.BuildCardFrame(stack, 42, out var mintu);

        var gesture = new TapGestureRecognizer();
        gesture.Tapped += handler.OnTapped;
        wrapper.GestureRecognizers.Add(gesture);

        ToolTipProperties.SetText(wrapper, tooltip);

        // Slot layout is fixed: 0 route name, 1 wrapper, 2 label, 3 icon, 4 glyph, 5 mintu.
        // RefreshFaultMappingTiles casts by these positions and reads slot 1 as a Grid, so the
        // order and types here must stay in step with it.
        this.faultMappingTiles.Add(new object[] { handler.RouteName, wrapper, labelView, ikonView, ikon, mintu });
        return wrapper;
    }

    /// <summary>
    /// Locks the flyout open when the form found for the current route has PakaiRel set and
    /// disables it otherwise, then updates the rail. If no form is found, nothing changes, not even
    /// the rail.
    /// </summary>
    private void RefreshFlyout()
    {
        Form form = FindForm(AppShell.currentRoute);
        if (form == null) return;
        base.FlyoutBehavior = form.PakaiRel ? FlyoutBehavior.Locked : FlyoutBehavior.Disabled;
        this.UpdateRail();
    }

    private void RefreshFaultMappingTiles()
    {
        for (int i = 0; i < this.faultMappingTiles.Count; i++)
        {
            var c = this.faultMappingTiles[i];
            string rute = (string)c[0];
            var penampung = (Grid)c[1];
            var labelView = (Label)c[2];
            var ikonView = (Image)c[3];
            string unicode = (string)c[4];
            var mintu = (BoxView)c[5];

            // Selection is a case-insensitive substring match. For example, a current route of
            // "//main/boardview" selects the "boardview" tile, and a route containing both names
            // would select both.
            bool selected = AppShell.currentRoute.IndexOf(rute, StringComparison.OrdinalIgnoreCase) >= 0;
            // Unlike the other two groups, the fault tiles pass Theme.Current.Control rather than
            // Selected as the last style colour.
            this.ApplyRowStyle(penampung, mintu, labelView, ikonView, unicode, selected, selected ? Theme.Current.AccentText : Theme.Current.TextDim, selected ? Theme.Current.Accent : Theme.Current.TextDim, Theme.Current.Control);
        }
    }

    /// <summary>
    /// Builds the WORK MODE header, three mode tiles and a hidden hint label stored in searchLabel.
    /// RefreshWorkModeTiles decides when the hint shows.
    /// </summary>
    private View BuildWorkModePage()
    {
        var labelModeHeader = new Label
        {
            Text = "WORK MODE",
            FontSize = 10,
            CharacterSpacing = 1.2,
            TextColor = Theme.Current.TextDim,
            Margin = new Thickness(8, 10, 8, 6)
        };

        var gridModes = new Grid
        {
            ColumnSpacing = 0,
            Margin = new Thickness(8, 0, 8, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };

        // The first argument is the mode number compared with PilihanSolusi.Mode, not the column.
        // Column 1 holds mode 3, column 2 holds mode 2, and no tile here uses mode 1.
        gridModes.Add(this.CreateWorkModeTile(0, "MANUAL", "\uF57D", "The technician picks the nets on the board. The meter uses its own names: M1, M2, M3…"), 0, 0);
        gridModes.Add(this.CreateWorkModeTile(3, "RAIL CHECK", "\uF298", "RAIL CHECK files — 34 probe points in 6 stages, the measuring component is circled on the board."), 1, 0);
        gridModes.Add(this.CreateWorkModeTile(2, "TRACING", "\uE458", "HARDWARE SOLUTION files — one net at a time, through the Board View panel."), 2, 0);

        this.searchLabel = new Label
        {
            Text = "No role picked yet — open FAULT MAPPING and tap a role box to load its file.",
            FontSize = 10,
            LineHeight = 1.3,
            BackgroundColor = Theme.Current.Selected,
            TextColor = Theme.Current.TextDim,
            Padding = new Thickness(12, 10, 12, 12),
            IsVisible = false
        };

        return new VerticalStackLayout
        {
            Spacing = 0,
            Children = { labelModeHeader, gridModes, this.searchLabel }
        };
    }

    /// <summary>
    /// Uses the same tile layout as CreateFaultTile, but the tap handler carries a mode number. The
    /// entry goes to workModeTiles with that int in slot 0.
    /// </summary>
    private View CreateWorkModeTile(int mode, string label, string unicodeChar, string tooltip)
    {
        ModeSelectionHandler handler = new ModeSelectionHandler();
        handler.ModeIndex = mode;

        var ikonView = new Image
        {
            Source = new FontImageSource
            {
                FontFamily = "FluentUI",
                Glyph = unicodeChar,
                Size = 15,
                Color = Theme.Current.TextDim
            },
            Aspect = Aspect.Center,
            WidthRequest = 16,
            HeightRequest = 16,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Center
        };

        var labelView = new Label
        {
            Text = label,
            FontSize = 9,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            InputTransparent = true,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Theme.Current.TextDim
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            Padding = new Thickness(2, 6),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { ikonView, labelView }
        };

        var wrapper = this.BuildCardFrame(stack, 42, out var mintu);

        var gesture = new TapGestureRecognizer();
        gesture.Tapped += handler.HandleTap;
        wrapper.GestureRecognizers.Add(gesture);

        ToolTipProperties.SetText(wrapper, tooltip);

        this.workModeTiles.Add(new object[] { handler.ModeIndex, wrapper, labelView, ikonView, unicodeChar, mintu });
        return wrapper;
    }

    /// <summary>
    /// Highlights only the tile whose mode equals PilihanSolusi.Mode, then updates the hint label.
    /// </summary>
    private void RefreshWorkModeTiles()
    {
        for (int i = 0; i < this.workModeTiles.Count; i++)
        {
            var c = this.workModeTiles[i];
            int mode = (int)c[0];
            var penampung = (Grid)c[1];
            var labelView = (Label)c[2];
            var ikonView = (Image)c[3];
            string unicode = (string)c[4];
            var mintu = (BoxView)c[5];

            bool selected = mode == Valrorio.Lite.App.Analysis.PilihanSolusi.Mode;
            this.ApplyRowStyle(penampung, mintu, labelView, ikonView, unicode, selected, selected ? Theme.Current.AccentText : Theme.Current.TextDim, selected ? Theme.Current.Accent : Theme.Current.TextDim, Theme.Current.Selected);
        }

        // searchLabel stays null until BuildWorkModePage has run, so a refresh before that only
        // restyles the tiles.
        if (this.searchLabel != null)
        {
            // The hint shows only in mode 3 or 2 while PilihanSolusi.Berkas is null or empty. For
            // example, mode 2 with no file loaded shows it, and mode 0 never does.
            bool showInfo = Valrorio.Lite.App.Analysis.PilihanSolusi.Mode == 3 || Valrorio.Lite.App.Analysis.PilihanSolusi.Mode == 2;
            this.searchLabel.IsVisible = showInfo && string.IsNullOrEmpty(Valrorio.Lite.App.Analysis.PilihanSolusi.Berkas);
        }
    }

    /// <summary>
    /// Builds the INSTRUMENT header and two tool tiles, wires AlatFault.Berubah to OnPageAppearing,
    /// and styles the tiles once.
    /// </summary>
    private View BuildInstrumentPage()
    {
        var labelToolsHeader = new Label
        {
            Text = "INSTRUMENT",
            FontSize = 10,
            CharacterSpacing = 1.2,
            TextColor = Theme.Current.TextDim,
            Margin = new Thickness(8, 10, 8, 6)
        };

        var gridTools = new Grid
        {
            ColumnSpacing = 0,
            Margin = new Thickness(8, 0, 8, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };

        // 0 and 2 are the tool numbers checked by IsInstrumentEnabled and compared with
        // AlatFault.Terbuka. The '\n' in each label splits it over two lines.
        gridTools.Add(this.CreateInstrumentTile(0, "WAVE\nANALYST", "\uE9DD", "CURRENT WAVE ANALYSIS — off for complaints whose current shape is not measured."), 0, 0);
        gridTools.Add(this.CreateInstrumentTile(2, "BOOT\nSTAGE", "\uE5F3", "BOOT STAGE MONITORING"), 1, 0);

        Valrorio.Lite.App.Analysis.AlatFault.Berubah += new System.EventHandler(this.OnPageAppearing);
        this.RefreshInstrumentTiles();

        return new VerticalStackLayout
        {
            Spacing = 0,
            Children = { labelToolsHeader, gridTools }
        };
    }

    private View CreateInstrumentTile(int alat, string label, string unicodeChar, string tooltip)
    {
        FaultToolHandler handler = new FaultToolHandler();
        handler.FaultIndex = alat;

        var ikonView = new Image
        {
            Source = new FontImageSource
            {
                FontFamily = "FluentUI",
                Glyph = unicodeChar,
                Size = 15,
                Color = Theme.Current.TextDim
            },
            Aspect = Aspect.Center,
            WidthRequest = 16,
            HeightRequest = 16,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Center
        };

        // MaxLines 2 with a fixed HeightRequest of 24 gives both two-line labels the same height.
        // The frame is 56 tall instead of 42 to fit them.
        var labelView = new Label
        {
            Text = label,
            FontSize = 9,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2,
            HeightRequest = 24,
            VerticalTextAlignment = TextAlignment.Start,
            InputTransparent = true,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Theme.Current.TextDim
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            Padding = new Thickness(2, 4),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { ikonView, labelView }
        };

        var wrapper = this.BuildCardFrame(stack, 56, out var mintu);

        var gesture = new TapGestureRecognizer();
        gesture.Tapped += handler.HandleTap;
        wrapper.GestureRecognizers.Add(gesture);

        ToolTipProperties.SetText(wrapper, tooltip);

        this.instrumentTiles.Add(new object[] { handler.FaultIndex, wrapper, labelView, ikonView, unicodeChar, mintu });
        return wrapper;
    }

    /// <summary>
    /// Tools 4 and 5 are always off. Tool 0 is off when the chosen complaint's fault has
    /// CurrentWaveBerlaku false. Every other number, including 2, is on.
    /// </summary>
    private static bool IsInstrumentEnabled(int state)
    {
        if (state == 4 || state == 5) return false;
        if (state == 0 && !Valrorio.Lite.App.Analysis.PilihanKeluhan.Fault.CurrentWaveBerlaku) return false;
        return true;
    }

    private void RefreshInstrumentTiles()
    {
        for (int i = 0; i < this.instrumentTiles.Count; i++)
        {
            var c = this.instrumentTiles[i];
            int alat = (int)c[0];
            var penampung = (Grid)c[1];
            var labelView = (Label)c[2];
            var ikonView = (Image)c[3];
            string unicode = (string)c[4];
            var mintu = (BoxView)c[5];

            bool enabled = AppShell.IsInstrumentEnabled(alat);
            // A disabled tool is never shown as selected, even when AlatFault.Terbuka points at
            // it.
            bool selected = enabled && alat == Valrorio.Lite.App.Analysis.AlatFault.Terbuka;

            // Disabled tiles use TextDim at 35% alpha for both label and icon. Enabled tiles
            // follow the same selected and unselected colours as the other groups.
            Color cWarna = !enabled ? Theme.Current.TextDim.WithAlpha(0.35f) : selected ? Theme.Current.AccentText : Theme.Current.TextDim;

            // Making the frame input-transparent keeps its tap recognizer from firing, so a
            // disabled tool cannot be opened by tapping.
            penampung.InputTransparent = !enabled;
            this.ApplyRowStyle(penampung, mintu, labelView, ikonView, unicode, selected, cWarna, selected ? Theme.Current.Accent : cWarna, Theme.Current.Selected);
        }
    }

    /// <summary>
    /// Returns the first two characters of the trimmed text in upper case. For example, " asus "
    /// gives "AS", "x" gives "X", and null or blank gives "?".
    /// </summary>
    private static string InitialsOf(string merek)
    {
        if (string.IsNullOrWhiteSpace(merek)) return "?";
        string potong = merek.Trim();
        if (potong.Length < 2) return potong.ToUpperInvariant();
        return potong.Substring(0, 2).ToUpperInvariant();
    }

    /// <summary>
    /// Matches the brand and model against KatalogPapan before handing them to
    /// PilihanPapan.Kini.Pasang. The model is only looked up when the brand is known. The third
    /// argument is true unless both matched: a known brand with an unknown model passes the catalog
    /// brand, the trimmed raw model and true.
    /// </summary>
    public static void PasangPapan(string merek, string tipe)
    {
        // Null inputs become empty strings, so Trim is never called on null.
        string merekRapi = merek == null ? "" : merek.Trim();
        string tipeRapi = tipe == null ? "" : tipe.Trim();
        string merekKatalog = Valrorio.Lite.App.Analysis.KatalogPapan.SamakanMerek(merekRapi);
        bool merekDikenal = merekKatalog.Length > 0;
        if (merekDikenal) merekRapi = merekKatalog;
        string tipeKatalog = merekDikenal ? Valrorio.Lite.App.Analysis.KatalogPapan.SamakanTipe(merekRapi, tipeRapi) : "";
        bool tipeDikenal = tipeKatalog.Length > 0;
        if (tipeDikenal) tipeRapi = tipeKatalog;
        Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Pasang(merekRapi, tipeRapi, !(merekDikenal && tipeDikenal));
    }

    /// <summary>
    /// Builds the alert text from the KatalogPapan.Masalah note, or a fixed line when that note is
    /// empty. It then lists each searched location in the order DaftarTempat returns them.
    /// </summary>
    private async Task ShowNoBoardListAlert()
    {
        System.Text.StringBuilder pesan = new System.Text.StringBuilder();
        string catatan = Valrorio.Lite.App.Analysis.KatalogPapan.Masalah;
        pesan.Append((catatan.Length > 0) ? catatan : "The board list is empty.");
        pesan.Append("\n\nLooked for, in order:");
        IList<string> tempat = Valrorio.Lite.App.Analysis.KatalogPapan.DaftarTempat();
        for (int i = 0; i < tempat.Count; i++) {
            pesan.Append('\n');
            // i + 1 numbers the list from one, so two places print as "1. …" and "2. …".
            pesan.Append(i + 1);
            pesan.Append(". ");
            pesan.Append(tempat[i]);
        }
        await base.DisplayAlert("NO BOARD LIST YET", pesan.ToString(), "CLOSE");
    }

    /// <summary>
    /// Keeps both the border and its label in fields, so OnDemoBannerNavigated can toggle
    /// visibility and UpdateDemoLabel can rewrite the text later.
    /// </summary>
    private View BuildDemoBanner()
    {
        this.demoLabel = new Label();
        this.demoLabel.Text = "DEMO MODE\nSIMULATION";
        this.demoLabel.FontSize = 9;
        this.demoLabel.FontAttributes = FontAttributes.Bold;
        this.demoLabel.HorizontalTextAlignment = TextAlignment.Center;
        this.demoLabel.VerticalTextAlignment = TextAlignment.Center;
        this.demoLabel.TextColor = Theme.Current.WarnAccent;
        this.demoLabel.LineBreakMode = LineBreakMode.WordWrap;

        this.demoBanner = new Border();
        this.demoBanner.StrokeThickness = 0;
        this.demoBanner.BackgroundColor = Theme.Current.WarnBgDeep;
        this.demoBanner.Padding = new Thickness(2, 4);
        this.demoBanner.Content = this.demoLabel;
        this.demoBanner.IsVisible = false;

        return this.demoBanner;
    }

    /// <summary>
    /// Maps a route or location to a tab number by case-insensitive substring, checked in order:
    /// scope 1, pasive 2, active 3, psu 4, otherwise 0. For example, "//main/psu" gives 4, and an
    /// empty string gives 0.
    /// </summary>
    private static int TabIndexFromRoute(string kunci)
    {
        if (string.IsNullOrEmpty(kunci)) return 0;
        if (kunci.IndexOf("scope", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
        if (kunci.IndexOf("pasive", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
        if (kunci.IndexOf("active", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
        if (kunci.IndexOf("psu", StringComparison.OrdinalIgnoreCase) >= 0) return 4;
        return 0;
    }

    /// <summary>
    /// The inverse of TabIndexFromRoute for 1 to 4. Any other number, including 0, yields null, so
    /// callers can skip navigation.
    /// </summary>
    private static string? RouteForTab(int tab)
    {
        switch (tab)
        {
            case 1: return "scope";
            case 2: return "pasive";
            case 3: return "active";
            case 4: return "psu";
            default: return null;
        }
    }

    /// <summary>
    /// Skips the tone on the first navigation event. After that it plays a tab-change tone through
    /// the session probe when there is one, and otherwise falls back to Bunyi.TabBerpindah.
    /// </summary>
    private void OnTabChangedTone(object? sender, ShellNavigatedEventArgs e)
    {
        if (!this.firstNavigationDone) { this.firstNavigationDone = true; return; }
        ProbeService? p = this.sessionProbe;
        if (p != null) { p.PlayTone(Tones.TabChanged()); return; }
        Bunyi.TabBerpindah();
    }

    /// <summary>
    /// When navigation lands on a tab route, records it as currentStep, sends it to the session
    /// probe and calls ApplyUiTabAsync. It does nothing while isStepActive is set, for non-tab
    /// routes (tab 0), or without a probe.
    /// </summary>
    private void SendTabOnNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        if (this.isStepActive) return;
        // A null at any level gives an empty location, which maps to tab 0 and returns.
        string location = (e != null && e.Current != null && e.Current.Location != null) ? e.Current.Location.ToString() : string.Empty;
        int tab = AppShell.TabIndexFromRoute(location);
        if (tab == 0) return;

        ProbeService? p = this.sessionProbe;
        if (p == null) return;
        this.currentStep = tab;
        p.SendUiTab(tab);
        this.ApplyUiTabAsync(p, tab);
    }

    /// <summary>
    /// Static entry for sending a tab from outside the shell. A null probe or tab 0 is ignored.
    /// With no current AppShell the tab only goes to the probe. Otherwise currentStep is also set
    /// and ApplyUiTabAsync runs, as in SendTabOnNavigated.
    /// </summary>
    public static void KirimUiTab(ProbeService probe, int tab)
    {
        if (probe == null || tab == 0) return;
        AppShell? shell = Shell.Current as AppShell;
        if (shell == null) { probe.SendUiTab(tab); return; }

        shell.currentStep = tab;
        probe.SendUiTab(tab);

        shell.ApplyUiTabAsync(probe, tab);
    }

    /// <summary>
    /// Follows the probe's own tab only while no step is recorded (currentStep 0) and none is
    /// active. It maps CurrentUiTab to a route, and a tab with no route, such as 0, stops here.
    /// </summary>
    private void SyncUiTabFromProbe(object? sender, EventArgs args)
    {
        RetryNavigationRunner runner = new RetryNavigationRunner();
        runner.Shell = this;
        Valrorio.App.Services.ProbeService? p = this.sessionProbe;
        if (p == null) return;
        if (this.currentStep != 0) return;
        if (this.isStepActive) return;

        runner.ExpectedIndex = p.CurrentUiTab;
        runner.Route = AppShell.RouteForTab(runner.ExpectedIndex);
        if (runner.Route == null) return;

        // BeginInvokeOnMainThread queues the runner's Start on the UI thread, whatever thread
        // raised this handler.
        MainThread.BeginInvokeOnMainThread(runner.Start);
    }

    private void ReservedHook()
    {
    }

    /// <summary>
    /// Turns the demo label into a readout: an optional DEMO line, the current item's route, the
    /// last navigated location and manualIndex, with each route passed through ShortenRoute.
    /// </summary>
    private void UpdateDemoLabel(object? sender, EventArgs args)
    {
        if (this.demoLabel == null) return;
        string selectedRoute;
        try
        {
            // "(null)" marks no current item and "(no route)" an item whose Route is null. Any
            // exception while reading them becomes "ERROR" plus the exception type name.
            selectedRoute = base.CurrentItem != null ? base.CurrentItem.Route ?? "(no route)" : "(null)";
        }
        catch (Exception ex)
        {
            selectedRoute = "ERROR " + ex.GetType().Name;
        }
        this.demoLabel.Text = (DemoMode.Active ? "DEMO\n" : string.Empty) + "sel\n" + ShortenRoute(selectedRoute) + "\nroute\n" + ShortenRoute(this.lastNavigatedLocation) + "\nnav " + this.manualIndex;
    }

    /// <summary>
    /// Keeps the part after the last '/' unless the slash is the last character, then cuts to 12
    /// characters. For example, "//main/boardview" gives "boardview", "abc/" stays "abc/", and null
    /// or empty gives "-".
    /// </summary>
    private static string ShortenRoute(string r)
    {
        if (string.IsNullOrEmpty(r)) return "-";
        int garis = r.LastIndexOf('/');
        if (garis >= 0 && garis < r.Length - 1) r = r.Substring(garis + 1);
        return (r.Length <= 12) ? r : r.Substring(0, 12);
    }

    /// <summary>
    /// After each navigation, the banner is visible only while DemoMode.Active is set.
    /// </summary>
    private void OnDemoBannerNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        if (this.demoBanner == null) return;
        this.demoBanner.IsVisible = DemoMode.Active;
    }

    /// <summary>
    /// Clears the detail section, detaches isi from any previous parent so it can be added here,
    /// then sets it as the content. Null leaves the section empty and hidden, and nothing happens
    /// before detailSection exists.
    /// </summary>
    public static void SetelIsiRel(View? isi)
    {
        if (AppShell.detailSection == null) return;
        AppShell.detailSection.Content = null;
        AppShell.DetachFromParent(isi);
        AppShell.detailSection.Content = isi;
        AppShell.detailSection.IsVisible = (isi != null);
    }

    /// <summary>
    /// If isi is the detail section's content, that section is cleared and hidden. Otherwise, if
    /// its parent is a ContentView, that parent is emptied and hidden. Any other parent is left as
    /// it is.
    /// </summary>
    public static void LepasIsiRel(View? isi)
    {
        if (isi == null) return;
        if (AppShell.detailSection != null && AppShell.detailSection.Content == isi) {
            AppShell.detailSection.Content = null;
            AppShell.detailSection.IsVisible = false;
            return;
        }
        var induk = isi.Parent as ContentView;
        if (induk == null) return;
        induk.Content = null;
        induk.IsVisible = false;
    }
}
