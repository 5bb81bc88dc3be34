using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Full page for choosing an item from a long list: search box, quantity label, a grid of
/// one-tap-select tiles (the current choice highlighted) and a Cancel button.
///
/// Call <see cref="MintaAsync(string, System.Collections.Generic.IList{string}, string)"/> —
/// pushed as a modal, returns the chosen item, or null if the user cancelled. The page
/// pops itself before handing back the choice. One generator, one page, every call site.
/// </summary>
public sealed class PilihDaftarPage : ContentPage
{
    /// <summary>
    /// Pushes the picker as a modal over the current page and awaits the user's choice.
    /// <paramref name="ikon"/>, when given, maps each item to a glyph shown in a large badge
    /// above its label — the caller decides which mark means what. <paramref name="ikonFluent"/>
    /// renders those glyphs in the FluentUI icon font instead of the system emoji font.
    /// <paramref name="gambar"/>, when given, maps an item to an image path that
    /// replaces the glyph badge.
    ///
    /// <paramref name="tanda"/>, when given, maps an item to per-level quality marks — one
    /// small chip per level next to the name.
    /// <paramref name="ket"/>, when given, maps an item to a one-line description shown as a
    /// tooltip and as an inline caption under the name.
    /// Selection-only callers leave both null.
    /// </summary>
    public static Task<string?> MintaAsync(
        string judul, IList<string>? pilihan, string terpilih,
        Func<string, string>? ikon, bool ikonFluent) =>
        MintaAsync(judul, pilihan, terpilih, ikon, ikonFluent, null);

    /// <summary>As above, with optional image mapping per item.</summary>
    public static Task<string?> MintaAsync(
        string judul, IList<string>? pilihan, string terpilih,
        Func<string, string>? ikon, bool ikonFluent, Func<string, string>? gambar) =>
        MintaAsync(judul, pilihan, terpilih, ikon, ikonFluent, gambar, null);

    /// <summary>As above, with optional per-level quality chips per item.</summary>
    public static Task<string?> MintaAsync(
        string judul, IList<string>? pilihan, string terpilih,
        Func<string, string>? ikon, bool ikonFluent, Func<string, string>? gambar,
        Func<string, string[]>? tanda) =>
        MintaAsync(judul, pilihan, terpilih, ikon, ikonFluent, gambar, tanda, null);

    /// <summary>As above, with an optional one-line description per item.</summary>
    public static Task<string?> MintaAsync(
        string judul, IList<string>? pilihan, string terpilih,
        Func<string, string>? ikon, bool ikonFluent, Func<string, string>? gambar,
        Func<string, string[]>? tanda, Func<string, string?>? ket)
    {
        var page = new PilihDaftarPage(judul, pilihan, terpilih);
        page.Ikon = ikon;
        page.IkonFluent = ikonFluent;
        page.Gambar = gambar;
        page.Tanda = tanda;
        page.Ket = ket;
        // With chips or captions each tile carries more content, so the grid drops from four
        // columns to three. This replaces the layout the constructor set up.
        if ((tanda != null || ket != null) && page.Grid != null)
        {
            var layout = new GridItemsLayout(3, ItemsLayoutOrientation.Vertical);
            layout.HorizontalItemSpacing = 4; layout.VerticalItemSpacing = 4;
            page.Grid.ItemsLayout = layout;
        }
        return TampilModalAsync(page);
    }

    /// <summary>
    /// Pushes the picker as a modal and awaits the user's choice — the overload for a plain
    /// selection list: no icons, everything shown as-is. One generator,
    /// one page, every call site.
    /// </summary>
    public static Task<string?> MintaAsync(string judul, IList<string>? pilihan, string terpilih) =>
        TampilModalAsync(new PilihDaftarPage(judul, pilihan, terpilih));

    private static Task<string?> TampilModalAsync(PilihDaftarPage page)
    {
        // Modal push off the window's root page.
        var host = Application.Current is { } app && app.Windows.Count > 0 ? app.Windows[0].Page : null;
        // Without a window there is nothing to present on, so the caller gets null at once, the
        // same answer as a cancel.
        if (host is null) return Task.FromResult<string?>(null);
        // The push is not awaited here. The returned task completes only when Selesai runs, not
        // when the modal finishes appearing.
        _ = host.Navigation.PushModalAsync(page, animated: false);
        return page.choiceSource.Task;
    }
    private readonly IList<string> all;
    private readonly CollectionView Grid;
    private readonly Label qty;
    /// <summary>
    /// The task completes exactly once, with null on cancel or when no window exists.
    /// </summary>
    private readonly TaskCompletionSource<string?> choiceSource = new();   // the caller's await
    private readonly string terpilik;                    // highlighted item, scrolled into view on appearing
    /// <summary>
    /// This is set on the first exit and never cleared. A page instance serves exactly one request.
    /// </summary>
    private bool selesai;                          // exactly one exit: a tile tap or the cancel button
    private const int kolom = 4;                   // tiles per row
    private Func<string, string>? Ikon;            // item → glyph shown in a large badge above the label
    private bool IkonFluent;                       // render Ikon's glyph in the FluentUI font (bundled, not the OS emoji font)
    private Func<string, string>? Gambar;          // item → image path, replaces the glyph badge when non-empty
    private Func<string, string[]>? Tanda;         // item → per-level mark (null = no chip) → chips next to the name
    private Func<string, string?>? Ket;            // item → one-line description → tooltip + inline caption

    /// <summary>
    /// The chip count and its labels come from this one list. Every chip array is sized to it.
    /// </summary>
    private static string[] NamaTanda => Controls.TandaMutu.Nama;

    /// <summary>Builds the hidden row of quality chips, one per level, filling the label and chip arrays.</summary>
    private static Grid BuatBarisTanda(Label[] teks, Border[] chips)
    {
        // The row starts hidden. It is shown only once an item with a complete mark array is
        // bound.
        var row = new Grid { ColumnSpacing = 3, IsVisible = false };
        // Column i holds chip i, so the level order on screen follows NamaTanda.
        for (int i = 0; i < NamaTanda.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new Label
            {
                Text = NamaTanda[i], FontSize = 9, FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 0.5,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };
            var chip = new Border
            {
                Padding = new Thickness(4, 1), Stroke = Colors.Transparent, StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(3) },
                Content = label,
            };
            teks[i] = label;
            chips[i] = chip;
            row.Add(chip, i, 0);
        }
        return row;
    }

    private PilihDaftarPage(string judul, IList<string>? pilihan, string terpilih)
    {
        // A null list is treated as empty, which shows the "list is empty" message.
        all = pilihan ?? new List<string>();
        // A null current choice becomes empty, which disables the highlight and the initial
        // scroll.
        terpilik = terpilih ?? "";
        Title = judul;
        BackgroundColor = Theme.Current.PageBg;

        var header = new Label
        {
            Text = judul, FontSize = 15, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1, TextColor = Theme.Current.TextPrimary,
            VerticalTextAlignment = TextAlignment.Center,
        };
        var cancel = new Button
        {
            Text = "CANCEL", FontSize = 11, HeightRequest = 30,
            Padding = new Thickness(12, 0),
            BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary,
        };
        cancel.Clicked += OnBackButtonHandler;
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Add(header, 0, 0);
        top.Add(cancel, 1, 0);

        var search = new Entry
        {
            Placeholder = Bahasa.Translate("cari…"), FontSize = 13, TextColor = Theme.Current.TextPrimary,
            PlaceholderColor = Theme.Current.TextGhost, BackgroundColor = Theme.Current.Surface,
        };
        search.TextChanged += (_, e) => UpdateSaring(e.NewTextValue);

        qty = new Label { FontSize = 10, CharacterSpacing = 1, TextColor = Theme.Current.TextDim };

        Grid = new CollectionView
        {
            ItemsLayout = new GridItemsLayout(kolom, ItemsLayoutOrientation.Vertical)
            {
                HorizontalItemSpacing = 4, VerticalItemSpacing = 4,
            },
            SelectionMode = SelectionMode.None,
            ItemTemplate = new DataTemplate(BuatTile),
        };

        var root = new Grid
        {
            RowSpacing = 8, Padding = new Thickness(14, 12),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
            },
        };
        root.Add(top, 0, 0);
        root.Add(search, 0, 1);
        root.Add(qty, 0, 2);
        root.Add(Grid, 0, 3);
        Content = root;
        // The constructor fills the grid once, before any typing, so the count and tiles are right
        // on first show.
        UpdateSaring("");
    }

    private void UpdateSaring(string filter)
    {
        // A null or whitespace-only filter becomes the empty key, which shows every item.
        var key = filter?.Trim() ?? "";
        var shown = new List<string>();
        foreach (var s in all)
            if (s != null && (key.Length == 0 ||
                              s.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0))
                shown.Add(s);
        Grid.ItemsSource = shown;
        // EmptyView is only set when nothing is shown. A stale message left from earlier is never
        // visible, because the grid displays it only when empty.
        if (shown.Count == 0)
            Grid.EmptyView = all.Count == 0
                ? "THE LIST IS EMPTY — the type database is not installed."
                : "NOTHING MATCHES \"" + key + "\".";
        // For example, "12 DARI 40" means 12 items match out of 40. The total counts null items
        // too.
        qty.Text = shown.Count + Bahasa.Translate(" DARI ") + all.Count;
    }

    /// <summary>Deterministic per-name tint for the Ikon badge when the glyph is not a Fluent icon.</summary>
    internal static Color AccentColorFor(string name)
    {
        string[] palet = { "#4FD1FF", "#3FD68A", "#FFB020", "#E879F9", "#FF8A8A", "#8A7AC8", "#7FD8F5", "#F0C674" };
        int h = 0;
        // Integer overflow wraps silently, and upper-casing makes the tint independent of case.
        // For "ab": h = 65, then 65*31 + 66 = 2081, and 2081 % 8 = 1, so the tint is "#3FD68A".
        // "AB" gets the same tint.
        foreach (char c in name) h = h * 31 + char.ToUpperInvariant(c);
        // The mask clears the sign bit so a wrapped negative hash still gives an index from 0 to
        // 7.
        return Color.FromArgb(palet[(h & 0x7FFFFFFF) % palet.Length]);
    }
    /// <summary>A tile: tappable, large glyph badge (when <see cref="Ikon"/> is on) above the name.
    /// The whole tile is the tap target.</summary>
    private View BuatTile()
    {
        var label = new Label { FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, VerticalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextPrimary };
        label.SetBinding(Label.TextProperty, ".");

        var frame = new Border { StrokeThickness = 0, Padding = new Thickness(10, 8), BackgroundColor = Theme.Current.Surface };

        // Badge glyph — filled when the caller supplied an Ikon, otherwise absent and the
        // tile stays plain.
        Label? badge = null;
        Image? badgeImage = null;
        Grid? badgeHost = null;
        Label? caption = null;
        // These arrays are indexed by level in step with NamaTanda. BuatBarisTanda fills every
        // slot.
        var chipTeks = new Label[NamaTanda.Length];
        var chips = new Border[NamaTanda.Length];
        Grid? chipRow = null;
        if (Tanda != null)
        {
            chipRow = BuatBarisTanda(chipTeks, chips);
        }
        if (Ikon == null)
        {
            // Tiles without glyphs get a larger name and taller padding so they keep a comparable
            // tap area.
            label.FontSize = 16;
            frame.Padding = new Thickness(12, 22);
            if (chipRow != null)
            {   // chips right-aligned, name fills the rest — keep free tile height
                // The chips sit at the right end of one row beside the name, instead of below it,
                // so the tile height stays the same as a tile without chips.
                chipRow.HorizontalOptions = LayoutOptions.End;
                chipRow.VerticalOptions = LayoutOptions.Center;
                label.VerticalTextAlignment = TextAlignment.Center;
                var hg = new Grid { ColumnSpacing = 8 };
                hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                hg.Add(label, 0, 0);
                hg.Add(chipRow, 1, 0);
                frame.Content = hg;
            }
            else
                frame.Content = label;
        }
        else
        {
            badge = new Label
            {
                FontSize = IkonFluent ? 34 : 24,
                FontAttributes = IkonFluent ? FontAttributes.None : FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Theme.Current.Accent,
            };
            if (IkonFluent)
                badge.FontFamily = "FluentUI";   // bundled Fluent glyphs
            // Image badge — image only, or glyph. Fixed height so differently sized
            // images don't change the tile height.
            badgeImage = new Image
            {
                Aspect = Aspect.AspectFit,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            badgeHost = new Grid { HeightRequest = 46 };
            badgeHost.Add(badge);
            badgeHost.Add(badgeImage);
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.MaxLines = 2;   // names may wrap to two lines
            label.LineBreakMode = LineBreakMode.TailTruncation;
            if (Ket != null)
            {   // items with descriptions get a larger, bolder name
                label.FontSize = 16;
                label.FontAttributes = FontAttributes.Bold;
            }
            var vstack = new VerticalStackLayout { Spacing = 7 };
            vstack.Add(badgeHost);
            vstack.Add(label);
            if (Ket != null)
            {
                // Inline caption; a long one is also available via the tooltip.
                caption = new Label
                {
                    FontSize = 13,
                    LineHeight = 1.3,
                    MaxLines = 4,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Theme.Current.TextDim,
                    Margin = new Thickness(4, 0, 4, 2),
                };
                vstack.Add(caption);
            }
            if (chipRow != null)
            {
                chipRow.HorizontalOptions = LayoutOptions.Center;
                vstack.Add(chipRow);
            }
            frame.Padding = new Thickness(8, 12);
            frame.Content = vstack;
        }

        // Hover tooltip (desktop pointer); on mobile the inline caption is the whole look.
        frame.BindingContextChanged += (_, _) =>
        {
            var n = frame.BindingContext as string;
            // The highlight matches case-insensitively, so "int" in terpilih marks the "INT" tile.
            bool sel = n is not null && string.Equals(n, terpilik, StringComparison.OrdinalIgnoreCase);
            frame.BackgroundColor = sel ? Theme.Current.Selected : Theme.Current.Surface;
            label.TextColor = sel ? Theme.Current.AccentText : Theme.Current.TextPrimary;
            label.FontAttributes = sel ? FontAttributes.Bold : FontAttributes.None;
            // The full name goes in the tooltip because the visible label may be truncated.
            if (n is not null) ToolTipProperties.SetText(label, n);
            if (caption is not null)
            {
                // Ket is non-null here, because the caption is only built when Ket was supplied.
                string? d = n is null ? null : Ket!(n);
                bool ada = !string.IsNullOrEmpty(d);
                caption.IsVisible = ada;
                caption.Text = ada ? d : "";
                caption.TextColor = sel ? Theme.Current.TextSecondary : Theme.Current.TextDim;
                if (ada) ToolTipProperties.SetText(caption, d);
            }
            if (chipRow is not null)
            {
                string[]? t = n is null ? null : Tanda!(n);
                // A mark array shorter than the level list hides the whole chip row rather than
                // indexing past its end. Extra entries beyond the level count are ignored.
                bool ada = t is not null && t.Length >= NamaTanda.Length;
                chipRow.IsVisible = ada;
                if (ada)
                    for (int ci = 0; ci < NamaTanda.Length; ci++)
                    {
                        // A null entry hides only that level's chip. The other levels still show.
                        bool onC = t![ci] is not null;
                        chips[ci].IsVisible = onC;
                        if (onC)
                        {
                            chips[ci].BackgroundColor = Controls.TandaMutu.Latar(t[ci]);
                            chipTeks[ci].TextColor = Controls.TandaMutu.Teks(t[ci]);
                            // An empty mark string still shows its chip, and its tooltip reads "—"
                            // instead of a blank after the level name.
                            ToolTipProperties.SetText(chips[ci], NamaTanda[ci] + " — " + (t[ci].Length > 0 ? t[ci] : "—"));
                        }
                    }
            }
            // Plain tiles with no glyph badge stop here. Icon and image handling only applies when
            // Ikon was given.
            if (badge is null || n is null) return;
            badge.Text = Ikon!(n);
            // The glyph colour is reset on every rebind, because a recycled tile may still carry
            // the previous item's tint.
            badge.TextColor = IkonFluent ? Theme.Current.Accent : AccentColorFor(n);   // Fluent icons theme-tinted; other glyphs get a per-name tint
            // Gambar replaces the glyph, never tops it.
            string? img = Gambar is null ? null : Gambar(n);
            // An empty path counts as no image, so the glyph badge stays visible.
            bool ok = !string.IsNullOrEmpty(img);
            if (badgeImage is not null)
            {
                badgeImage.Source = ok ? ImageSource.FromFile(img!) : null;
                badgeImage.IsVisible = ok;
            }
            // The glyph is hidden whenever an image is shown, so the two never stack in the badge.
            badge.IsVisible = !ok;
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // The tile is recycled across items, so the name is read from the binding context at
            // tap time rather than captured when the tile is built.
            if (frame.BindingContext is string name) Selesai(name);
        };
        frame.GestureRecognizers.Add(tap);
        return frame;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Bring the current choice into view.
        if (terpilik.Length == 0) return;
        // If the item is absent from the list, or the view is not ready to scroll yet, the failure
        // is ignored and the page just opens at the top.
        try { Grid.ScrollTo(terpilik, null, ScrollToPosition.Center, false); }
        catch { }
    }

    private void OnBackButtonHandler(object? sender, EventArgs e) => Selesai(null);
    protected override bool OnBackButtonPressed()
    {
        Selesai(null);
        return true;   // handled — otherwise the hardware back would pop the modal twice
    }

    private async void Selesai(string? value)
    {
        // Both a tile tap and Cancel or the hardware back can call in here, and more than one can
        // arrive before the pop finishes. This flag keeps it to one pop and one result per page.
        if (selesai) return;
        selesai = true;
        // The pop is awaited before the result is set, so the caller resumes with the picker
        // already gone. Any failure is swallowed so the awaiting caller still gets a value.
        try { await Navigation.PopModalAsync(animated: false); } catch { }
        // The TrySet form cannot throw even if the task were already completed.
        choiceSource.TrySetResult(value);
    }
}
