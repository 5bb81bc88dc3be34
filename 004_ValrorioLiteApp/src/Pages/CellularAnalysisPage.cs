/*
 * Builds a two-column page once, in the constructor: a fixed-width left sidebar and a right panel
 * with two centered message labels. The sidebar stacks a title, a subtitle, an empty stretching
 * row and a footer whose button calls AppShell.KembaliKePilihan. The thin divider between the
 * columns is not a separate view; it is the shell grid's background showing through its column
 * spacing.
 */
namespace Valrorio.Lite.App.Pages;

public sealed class CellularAnalysisPage : ContentPage
{
    /// <summary>
    /// Used both as the sidebar's WidthRequest and as the shell's first column width, so the two
    /// always agree.
    /// </summary>
    private const double SidebarWidth = 260;

    public CellularAnalysisPage()
    {
        Title = "Cellular Analysis";
        BackgroundColor = Theme.Current.PageBg;
        // Theme colors are read once here, as the views are built.
        Content = BuildLayout();
    }

    // ===== Layout =====
    private View BuildLayout()
    {
        Grid bar = new() { WidthRequest = SidebarWidth };
        bar.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // judul
        bar.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // subjudul
        // The star row takes all leftover height, which pushes the footer row to the bottom of the
        // sidebar.
        bar.RowDefinitions.Add(new RowDefinition(GridLength.Star)); // pengisi
        bar.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // footer: tombol MENU
        bar.BackgroundColor = Theme.Current.Surface;

        Label judul = new()
        {
            Text = "CELLULAR ANALYSIS",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            TextColor = Theme.Current.TextPrimary,
            Margin = new Thickness(10, 8, 10, 2),
        };
        Label subjudul = new()
        {
            Text = Bahasa.Translate("Daftar analisa akan tampil di sini."),
            FontSize = 11,
            TextColor = Theme.Current.TextDim,
            Margin = new Thickness(10, 0, 10, 8),
        };

        // Arguments are (view, column, row); row 2 is left empty so it acts only as the stretching
        // spacer.
        bar.Add(judul, 0, 0);
        bar.Add(subjudul, 0, 1);
        bar.Add(BuildMenuFooter(), 0, 3);

        Label kosong = new()
        {
            Text = Bahasa.Translate("Cellular Analysis sedang disiapkan."),
            FontSize = 13,
            TextColor = Theme.Current.TextSecondary,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        Label catatan = new()
        {
            Text = Bahasa.Translate("Halaman ini sudah punya tempatnya; isinya menyusul."),
            FontSize = 11,
            TextColor = Theme.Current.TextDim,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Centering this stack, rather than each label, keeps both lines together in the middle of
        // the right panel.
        VerticalStackLayout isi = new()
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        isi.Add(kosong);
        isi.Add(catatan);
        Grid kanan = new() { BackgroundColor = Theme.Current.PageBg };
        kanan.Add(isi);

        // Bilah daftar kiri + panel kanan, dipisahkan garis tipis.
        Grid shell = new() { ColumnSpacing = 1 };
        // With ColumnSpacing 1, this color shows in the 1-unit gap between the columns and forms
        // the divider line.
        shell.BackgroundColor = Theme.Current.SurfaceStroke;
        shell.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(SidebarWidth)));
        shell.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        shell.Add(bar, 0);
        shell.Add(kanan, 1);
        return shell;
    }

    // ===== Footer: tombol kembali ke pilihan fitur (AppShell.KembaliKePilihan) =====
    // Garis tipis di atas tombol "◀ MENU".
    private View BuildMenuFooter()
    {
        VerticalStackLayout menu = new() { Spacing = 0, BackgroundColor = Theme.Current.Surface };
        // A 1-high BoxView draws the separator line above the button.
        menu.Add(new BoxView()
        {
            HeightRequest = 1,
            Color = Theme.Current.SurfaceStroke,
            Margin = new Thickness(4, 2, 4, 4),
        });
        Button tombol = new()
        {
            Text = "◀  MENU",
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            HeightRequest = 30,
            Margin = new Thickness(6, 0, 6, 6),
            CornerRadius = 4,
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextSecondary,
        };
        // The sender and event arguments are ignored; the click depends only on the static
        // AppShell call.
        tombol.Clicked += (_, _) => AppShell.KembaliKePilihan();
        menu.Add(tombol);
        return menu;
    }
}
