/*
 * Builds the shell's left rail and the layers laid over each registered page, and runs a timed
 * probe session. RegisterPage adds one FlyoutItem per new route and calls WrapPage, which fills
 * the shared lists (menuViews, hintLabels, brandRows, buttons, pageViews, boxViews).
 * UpdatePlaceholder and UpdateRail later walk those lists to show the pick screen and to set the
 * toggle buttons' visibility and icon. The rail is open when railPinned is set or when BolehMasuk
 * is false. StartSession stores the probe and period, then a 50 ms dispatcher timer feeds
 * gate.Tick until gate.Sedang turns false, and then the timer stops.
 */
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App;

public partial class AppShell : Shell
{
    /// <summary>
    /// The divider at the top of the rail, with the status banner under it.
    /// </summary>
    private View BuildRailHeader()
    {
        var hasil = new VerticalStackLayout { Spacing = 0 };
        EnsureInitialized();
        hasil.Children.Add(new BoxView
        {
            HeightRequest = 1,
            Color = Theme.Current.SurfaceStroke,
            Margin = new Thickness(4, 2, 4, 4),
        });
        hasil.Children.Add(BuildStatusBanner());
        return hasil;
    }

    /// <summary>
    /// A checkbox-and-word row: a fixed 34px row with the box and the word
    /// both centred vertically.
    /// </summary>
    private static View BuildCheckboxRow(string text, bool isChecked, Action<bool> onChanged)
    {
        var box = new CheckBox
        {
            IsChecked = isChecked,
            Color = Theme.Current.Accent,
            WidthRequest = 36,
            HeightRequest = 30,
            MinimumWidthRequest = 36,
            MinimumHeightRequest = 30,
        };
        // onChanged may be null, so a row can be built without a handler; e.Value is the new
        // checked state.
        box.CheckedChanged += (_, e) => onChanged?.Invoke(e.Value);
        var label = new Label
        {
            Text = text,
            FontSize = 10,
            TextColor = Theme.Current.TextSecondary,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.NoWrap,
        };
        // Padding of 1 above and below leaves 34 - 2 = 32px inside the row, enough for the 30px
        // checkbox.
        var row = new Grid { ColumnSpacing = 2, Padding = new Thickness(4, 1), HeightRequest = 34 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        row.Add(box, 0, 0);
        row.Add(label, 1, 0);
        return row;
    }

    private void OnNavigated(object sender, ShellNavigatedEventArgs e)
    {
        // A null argument or location becomes an empty string, so RequestPanelUpdate never
        // receives null.
        RequestPanelUpdate(e?.Current?.Location == null ? string.Empty : e.Current.Location.ToString());
    }

    private void RefreshCurrentRoute()
    {
        RequestPanelUpdate(currentRoute);
    }

    /// <summary>
    /// Reads default to true when the key is missing or Preferences throws; a failed write is
    /// dropped, so the setting may not be kept.
    /// </summary>
    private static bool AutoSembunyiRel
    {
        get
        {
            try
            {
                return Preferences.Default.Get("rel.autosembunyi", true);
            }
            catch
            {
                return true;
            }
        }
        set
        {
            try
            {
                Preferences.Default.Set("rel.autosembunyi", value);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Uses the static instance and does nothing when there is no shell, the rail is not pinned, or
    /// AutoSembunyiRel is false. It clears railPinned only in memory and does not write
    /// ShowRailKey, unlike OnRailToggleClicked.
    /// </summary>
    public static void SembunyikanRelBilaTampil()
    {
        var shell = instance;
        if (shell == null || !shell.railPinned) return;
        if (!AutoSembunyiRel) return;
        shell.railPinned = false;
        shell.UpdateRail();
    }

    private View BuildRailToggle()
    {
        // The icon is not set here; the button joins buttons so UpdateRail can set its visibility
        // and glyph together with every other page's toggle.
        var tombol = new Button { WidthRequest = 34, HeightRequest = 30, Padding = new Thickness(0), BackgroundColor = Theme.Current.Control };
        tombol.Clicked += this.OnRailToggleClicked;
        ToolTipProperties.SetText(tombol, Bahasa.Translate("Sembunyikan / tampilkan panel kiri"));
        buttons.Add(tombol);
        var baris = new Grid { VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(8, 6) };
        baris.Children.Add(tombol);
        return baris;
    }

    /// <summary>
    /// The BRAND & TYPE pick screen, shown in place of a page that cannot be
    /// used until a board is chosen.
    /// </summary>
    private View BuildPlaceholderPanel()
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(28),
        };
        var title = new Label();
        // Title and hint text are left empty here and are filled in by UpdatePlaceholder.
        secondaryLabels.Add(title);
        title.FontSize = 17;
        title.FontAttributes = FontAttributes.Bold;
        title.CharacterSpacing = 1;
        title.HorizontalTextAlignment = TextAlignment.Center;
        title.TextColor = Theme.Current.TextPrimary;
        var hint = new Label { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
        hintLabels.Add(hint);
        stack.Children.Add(title);
        stack.Children.Add(hint);
        // Indexes 0 and 1 pick slots in UpdatePlaceholder's filled array: 0 checks that Merek is
        // non-empty, and 1 checks AdaPapanKatalog.
        stack.Children.Add(BuildBrandRow(0, "BRAND", "the phone brand"));
        stack.Children.Add(BuildBrandRow(1, "TYPE", "the board model, from the list"));
        var frame = new Border { StrokeThickness = 0, BackgroundColor = Theme.Current.PageBg, Content = stack };
        // UpdatePlaceholder sets every frame in menuViews to the opposite of IsAllowed for the
        // current route.
        menuViews.Add(frame);
        return frame;
    }

    private View BuildBrandRow(int index, string name, string description)
    {
        var mark = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = 22,
            VerticalTextAlignment = TextAlignment.Center,
        };
        var text = new Label { FontSize = 12, VerticalTextAlignment = TextAlignment.Center };
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        row.Add(mark, 0, 0);
        row.Add(text, 1, 0);
        // Entries are positional: index, mark, text, name, description, row. UpdatePlaceholder
        // casts by these positions, so both places must keep the same order.
        brandRows.Add(new object[] { index, mark, text, name, description, row });
        return row;
    }

    private void RefreshPlaceholder()
    {
        UpdatePlaceholder(currentRoute);
    }

    private void UpdatePlaceholder(string route)
    {
        // Every page's pick screen gets the same visibility, decided only by the route passed in.
        bool allowed = IsAllowed(route);
        for (int i = 0; i < menuViews.Count; i++)
        {
            menuViews[i].IsVisible = !allowed;
        }
        UpdateRail();
        for (int i = 0; i < secondaryLabels.Count; i++)
        {
            secondaryLabels[i].Text = "PICK A BOARD";
        }
        for (int i = 0; i < hintLabels.Count; i++)
        {
            hintLabels[i].Text = "Fill in BRAND and TYPE in the left panel. A board typed in by hand has no board file, so this screen cannot draw it — BLOCK DIAGRAM is the one that works for it.";
            hintLabels[i].TextColor = Theme.Current.TextDim;
        }
        // Example: Merek is set but there is no catalog board, so filled is {true, false}. BRAND
        // then shows ✓ in AccentText, and TYPE shows · in TextDim.
        bool[] filled = { PilihanPapan.Kini.Merek.Length > 0, PilihanPapan.Kini.AdaPapanKatalog };
        for (int i = 0; i < brandRows.Count; i++)
        {
            object[] entry = brandRows[i];
            int index = (int)entry[0];
            var mark = (Label)entry[1];
            var text = (Label)entry[2];
            string name = (string)entry[3];
            string description = (string)entry[4];
            var row = (View)entry[5];
            // An index outside the array counts as not done instead of throwing.
            bool done = index >= 0 && index < filled.Length && filled[index];
            row.IsVisible = true;
            mark.Text = done ? "✓" : "·";
            mark.TextColor = done ? Theme.Current.AccentText : Theme.Current.TextDim;
            text.Text = name + " — " + description;
            text.TextColor = done ? Theme.Current.TextSecondary : Theme.Current.TextDim;
        }
    }

    private void OnRailToggleClicked(object sender, EventArgs e)
    {
        // The new state is saved under ShowRailKey, and a save failure is ignored. The rail is
        // redrawn before Bunyi.TabBerpindah runs.
        railPinned = !railPinned;
        try
        {
            Preferences.Default.Set(ShowRailKey, railPinned);
        }
        catch
        {
        }
        UpdateRail();
        Bunyi.TabBerpindah();
    }

    private void ReorderItems(params string[] urutan)
    {
        // No reordering happens while LapisPemilihBerdiri is true.
        if (LapisPemilihBerdiri) return;
        string[] routes = DistinctRoutes(urutan);
        // If the listed routes already lead Items in that order, the items are not removed and
        // reinserted. Example: Items [a,b,c] with order (b,a) fails this check, so moved becomes
        // [b,a] and Items ends as [b,a,c].
        if (IsRouteOrderValid(routes)) return;
        var moved = new List<ShellItem>();
        for (int r = 0; r < routes.Length; r++)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (string.Equals(Items[i].Route, routes[r], StringComparison.Ordinal))
                {
                    if (!moved.Contains(Items[i]))
                    {
                        moved.Add(Items[i]);
                    }
                    break;
                }
            }
        }
        // The selected item is read before the items are moved so it can be restored afterwards if
        // it is still in Items. A failed read leaves current null, and no restore is attempted.
        ShellItem current = null;
        try
        {
            current = CurrentItem;
        }
        catch (Exception)
        {
        }
        for (int i = 0; i < moved.Count; i++)
        {
            Items.Remove(moved[i]);
        }
        // Inserting at 0..n-1 in list order puts the moved items first in the requested order. The
        // other items keep their relative order after them.
        for (int i = 0; i < moved.Count; i++)
        {
            Items.Insert(i, moved[i]);
        }
        if (current == null) return;
        try
        {
            if (CurrentItem != current && Items.Contains(current))
            {
                CurrentItem = current;
            }
        }
        catch (Exception)
        {
        }
    }

    private bool HasRoute(string route)
    {
        // Null or empty routes never match; other routes are compared ordinally and exactly.
        if (string.IsNullOrEmpty(route)) return false;
        for (int i = 0; i < Items.Count; i++)
        {
            if (string.Equals(Items[i].Route, route, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private void SelectRoute(string route)
    {
        if (Items.Count == 0) return;
        if (!string.IsNullOrEmpty(route))
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (string.Equals(Items[i].Route, route, StringComparison.Ordinal))
                {
                    CurrentItem = Items[i];
                    return;
                }
            }
        }
        // When there is no match or the route is empty, the first item is chosen only if nothing
        // is selected yet, so an existing selection is kept.
        if (CurrentItem == null)
        {
            CurrentItem = Items[0];
        }
    }

    /// <summary>
    /// Drops null and empty entries and any repeat after the first. Example: (a, "", b, a) gives
    /// [a, b].
    /// </summary>
    private static string[] DistinctRoutes(string[] routes)
    {
        var result = new List<string>(routes.Length);
        for (int i = 0; i < routes.Length; i++)
        {
            if (string.IsNullOrEmpty(routes[i])) continue;
            bool seen = false;
            for (int j = 0; j < result.Count; j++)
            {
                if (string.Equals(result[j], routes[i], StringComparison.Ordinal))
                {
                    seen = true;
                    break;
                }
            }
            if (!seen)
            {
                result.Add(routes[i]);
            }
        }
        return result.ToArray();
    }

    private bool IsRouteOrderValid(string[] routes)
    {
        int position = 0;
        for (int r = 0; r < routes.Length; r++)
        {
            bool present = false;
            for (int i = 0; i < Items.Count; i++)
            {
                if (string.Equals(Items[i].Route, routes[r], StringComparison.Ordinal))
                {
                    present = true;
                    break;
                }
            }
            // Routes absent from Items are skipped. Each present route must sit at the next
            // position from Items[0] on. Example: Items [a,b,c] with routes [x,a,b] returns true,
            // and an empty list also returns true.
            if (!present) continue;
            if (position >= Items.Count) return false;
            if (!string.Equals(Items[position].Route, routes[r], StringComparison.Ordinal)) return false;
            position++;
        }
        return true;
    }

    private void UpdateRail()
    {
        // When BolehMasuk is false, the rail is forced open and the toggle buttons are hidden, so
        // the user cannot close it.
        bool locked = !BolehMasuk;
        bool open = railPinned || locked;
        FlyoutWidth = open ? UiMode.RailWidth : 0;
        Form form = FindForm(currentRoute);
        // Without a form for the route, the rail counts as in use only when FlyoutBehavior is not
        // Disabled. Otherwise the form's PakaiRel decides.
        bool usesRail = form == null ? FlyoutBehavior != FlyoutBehavior.Disabled : form.PakaiRel;
        for (int i = 0; i < buttons.Count; i++)
        {
            buttons[i].IsVisible = usesRail && !locked;
            // Each call builds a new icon for every button, so the glyph and colour follow the
            // open state and the current theme.
            buttons[i].ImageSource = new FontImageSource
            {
                FontFamily = "FluentUI",
                Glyph = open ? "\uE8B6" : "\uE8B1",
                Size = 18,
                Color = Theme.Current.TextPrimary,
            };
        }
    }

    /// <summary>
    /// Lays the page's own content under a dimmer, the pick screen, the busy
    /// curtain and the rail toggle.
    /// </summary>
    private void WrapPage(Page page)
    {
        // Pages that are not ContentPage, or that have no content, are left unwrapped.
        if (page is not ContentPage contentPage || contentPage.Content == null) return;
        View content = contentPage.Content;
        var host = new Grid();
        // The content leaves the page before the host takes it, so it keeps the host as its parent.
        contentPage.Content = null;
        // Grid children stack in the order they are added: content at the bottom, then the dimmer,
        // the pick screen, the busy curtain, and the toggle on top.
        host.Children.Add(content);
        // The dimmer starts hidden at opacity 0; because it is not input-transparent, it blocks
        // taps once shown. dimmerBox holds only the last wrapped page's dimmer, while boxViews
        // keeps them all.
        dimmerBox = new BoxView
        {
            Color = Color.FromArgb("#0A0E16"),
            Opacity = 0,
            IsVisible = false,
            InputTransparent = false,
        };
        host.Children.Add(dimmerBox);
        host.Children.Add(BuildPlaceholderPanel());
        var curtain = new TiraiSibuk(page.GetType().Name);
        host.Children.Add(curtain);
        Sibuk.Pasang(curtain);
        host.Children.Add(BuildRailToggle());
        // A tap or pointer press on the page content calls SembunyikanRelBilaTampil, so touching
        // the page can close a pinned rail.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SembunyikanRelBilaTampil();
        content.GestureRecognizers.Add(tap);
        var pointer = new PointerGestureRecognizer();
        pointer.PointerPressed += (_, _) => SembunyikanRelBilaTampil();
        content.GestureRecognizers.Add(pointer);
        pageViews.Add(content);
        boxViews.Add(dimmerBox);
        contentPage.Content = host;
    }

    private void SetPollingActive(bool active)
    {
    }

    private void StartSession(ProbeService probe, int periodUs, string route, Func<bool> check, string waitingText)
    {
        sessionProbe = probe;
        // A zero or negative period is stored as 0, which makes TryRequestReadPeriod return false.
        readPeriodUs = periodUs > 0 ? periodUs : 0;
        // The frame count at the start of the session is the baseline that OnTick compares against
        // to tell whether new frames have arrived.
        frameBaseline = ReadFrameCount(probe);
        gate.Mulai(route, readPeriodUs, check, waitingText);
        SetPollingActive(true);
        // Indicators are refreshed immediately, so they show the new session before the first
        // tick.
        for (int i = 0; i < indicators.Count; i++)
        {
            indicators[i].Perbarui(gate);
        }
        // The timer is created and its Tick handler attached only once; later sessions reuse it
        // and restart it if it has stopped.
        if (pollTimer == null)
        {
            pollTimer = Dispatcher.CreateTimer();
            pollTimer.Interval = TimeSpan.FromMilliseconds(50);
            pollTimer.Tick += OnTick;
        }
        if (!pollTimer.IsRunning)
        {
            pollTimer.Start();
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        var probe = sessionProbe;
        if (gate.Sedang)
        {
            bool connected = probe != null && probe.IsConnected;
            // The 50 passed here matches the 50 ms timer interval. Without a probe, the applied
            // period is 0 and the supply reading is -1, and new frames count only when the count
            // exceeds the session baseline.
            gate.Tick(
                50,
                connected,
                probe == null ? 0 : probe.AppliedReadPeriodMicroseconds,
                TryRequestReadPeriod,
                probe != null && ReadFrameCount(probe) > frameBaseline,
                probe == null ? -1 : ReadSupplyMilliVolts(probe));
        }
        for (int i = 0; i < indicators.Count; i++)
        {
            indicators[i].Perbarui(gate);
        }
        if (!gate.Sedang)
        {
            SetPollingActive(false);
        }
        // The timer stops on the first tick after gate.Sedang turns false, once the indicators
        // have shown the final state.
        if (!gate.Sedang && pollTimer != null && pollTimer.IsRunning)
        {
            pollTimer.Stop();
        }
    }

    private bool TryRequestReadPeriod()
    {
        var probe = sessionProbe;
        if (probe == null || readPeriodUs <= 0) return false;
        // When canProceed is set, its result replaces the probe request entirely, and
        // RequestReadPeriod is not called.
        var enforce = canProceed;
        if (enforce != null) return enforce();
        return probe.RequestReadPeriod(readPeriodUs);
    }

    private static int ReadFrameCount(ProbeService probe)
    {
        // A missing or disconnected probe, or a Snapshot that throws, reads as 0 frames.
        if (probe == null || !probe.IsConnected) return 0;
        try
        {
            return probe.Snapshot().Frames;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static int ReadSupplyMilliVolts(ProbeService probe)
    {
        // A missing or disconnected probe, or a reading of zero or less, all return -1 as the one
        // value for no reading.
        if (probe == null || !probe.IsConnected) return -1;
        int milliVolts = probe.SupplyMilliVoltsSeen;
        if (milliVolts <= 0) return -1;
        return milliVolts;
    }

    private void RegisterPage(Page page, string title, string railTitle, string compactTitle, string route, ImageSource icon, string description)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            // A route that is already registered returns early, so the page is not wrapped twice
            // and the caches keep their first values.
            if (string.Equals(Items[i].Route, route, StringComparison.Ordinal)) return;
        }
        // ResolveTitle returns the description stored here under the route.
        LocalizedText[route] = description;
        IconCache[route] = icon;
        GlyphCache[route] = railTitle;
        var content = new ShellContent { Title = title, Route = route, Content = page };
        WrapPage(page);
        Shell.SetNavBarIsVisible(page, false);
        Shell.SetTabBarIsVisible(page, false);
        var item = new FlyoutItem
        {
            Title = WideRail ? railTitle : compactTitle,
            Route = route,
            Icon = icon,
        };
        item.Items.Add(content);
        Items.Add(item);
    }

    internal static string ResolveTitle(string route)
    {
        if (string.IsNullOrEmpty(route)) return string.Empty;
        // An exact key match wins. Failing that, the first key found inside the route, ignoring
        // case, is used, so with several matches the dictionary's enumeration order decides.
        if (LocalizedText.TryGetValue(route, out var text)) return text;
        foreach (var pair in LocalizedText)
        {
            if (route.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0) return pair.Value;
        }
        return string.Empty;
    }

    private static ImageSource CreateIcon(string glyph)
    {
        // Colour is read once from Theme.Current when the icon is made. The 22 size is larger than
        // the toggle's 18.
        return new FontImageSource
        {
            FontFamily = "FluentUI",
            Glyph = glyph,
            Size = 22,
            Color = Theme.Current.TextPrimary,
        };
    }

    /// <summary>
    /// The background colours are bound as dynamic resources "Surface" and "PageBg" so they follow
    /// later resource changes. The flyout starts Disabled, which UpdateRail reads as not using the
    /// rail when a route has no form.
    /// </summary>
    private void InitializeComponent()
    {
        Resources = new ResourceDictionary
        {
            ["RailHint"] = new RailHintConverter(),
        };
        Title = "ONION FIXIT";
        SetDynamicResource(Shell.BackgroundColorProperty, "Surface");
        SetDynamicResource(Shell.FlyoutBackgroundColorProperty, "PageBg");
        FlyoutBehavior = FlyoutBehavior.Disabled;
    }
}
