namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Warna daftar pilihan Picker di Windows: sumber daya ComboBox bawaan diganti dengan
/// warna tema aplikasi, agar teks dan latar pilihan tetap terbaca.
/// </summary>
public static class WarnaPemilih
{
    /// <summary>
    /// Pasang pewarnaan pada <paramref name="p"/>; diulang setiap kali handler Picker berganti.
    /// </summary>
    public static void Pasang(Microsoft.Maui.Controls.Picker? p)
    {
        // Detaching first makes repeated Pasang calls on the same Picker leave exactly one
        // subscription.
        if (p is null)
            return;
        // Lepas dulu agar handler tidak terpasang ganda.
        p.HandlerChanged -= Bidangkan;
        p.HandlerChanged += Bidangkan;
        // Apply now in case the handler already exists; the event covers later handler changes.
        Bidangkan(p);
    }

    private static void Bidangkan(object? pengirim, EventArgs? argumen)
    {
        Bidangkan(pengirim as Microsoft.Maui.Controls.Picker);
    }

    private static void Bidangkan(Microsoft.Maui.Controls.Picker? p)
    {
        // Only the WinUI ComboBox is restyled; on other platforms or before a handler exists this
        // does nothing.
        if (p?.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.ComboBox kombo)
            return;
        // Any failure leaves the default ComboBox colors in place rather than stopping the page.
        try
        {
            // Overriding on the control's own resources affects only this ComboBox, not other ones
            // in the app.
            var kamus = kombo.Resources;
            Ganti(kamus, "ComboBoxDropDownBackground", Valrorio.Lite.App.Theme.Current.Surface);
            Ganti(kamus, "ComboBoxDropDownBorderBrush", Valrorio.Lite.App.Theme.Current.SurfaceStroke);
            Ganti(kamus, "ComboBoxItemForeground", Valrorio.Lite.App.Theme.Current.TextPrimary);
            Ganti(kamus, "ComboBoxItemForegroundPointerOver", Valrorio.Lite.App.Theme.Current.TextPrimary);
            Ganti(kamus, "ComboBoxItemForegroundPressed", Valrorio.Lite.App.Theme.Current.TextPrimary);
            Ganti(kamus, "ComboBoxItemForegroundSelected", Valrorio.Lite.App.Theme.Current.AccentText);
            Ganti(kamus, "ComboBoxItemForegroundSelectedPointerOver", Valrorio.Lite.App.Theme.Current.AccentText);
            Ganti(kamus, "ComboBoxItemForegroundSelectedPressed", Valrorio.Lite.App.Theme.Current.AccentText);
            Ganti(kamus, "ComboBoxItemForegroundSelectedUnfocused", Valrorio.Lite.App.Theme.Current.AccentText);
            Ganti(kamus, "ComboBoxItemBackground", Valrorio.Lite.App.Theme.Current.Surface);
            Ganti(kamus, "ComboBoxItemBackgroundPointerOver", Valrorio.Lite.App.Theme.Current.Control);
            Ganti(kamus, "ComboBoxItemBackgroundPressed", Valrorio.Lite.App.Theme.Current.ControlQuiet);
            Ganti(kamus, "ComboBoxItemBackgroundSelected", Valrorio.Lite.App.Theme.Current.AccentSurface);
            Ganti(kamus, "ComboBoxItemBackgroundSelectedPointerOver", Valrorio.Lite.App.Theme.Current.AccentSurface);
            Ganti(kamus, "ComboBoxItemBackgroundSelectedPressed", Valrorio.Lite.App.Theme.Current.AccentSurface);
            Ganti(kamus, "ComboBoxItemBackgroundSelectedUnfocused", Valrorio.Lite.App.Theme.Current.AccentSurface);
            Ganti(kamus, "ComboBoxItemPillFillBrush", Valrorio.Lite.App.Theme.Current.Accent);
            // Tema kombo mengikuti bidang aplikasi: terang atau gelap.
            kombo.RequestedTheme = Valrorio.Lite.App.Theme.BidangTerang
                ? Microsoft.UI.Xaml.ElementTheme.Light
                : Microsoft.UI.Xaml.ElementTheme.Dark;
        }
        catch (Exception)
        {
            // pewarnaan gagal: warna bawaan dibiarkan.
        }
    }

    /// <summary>Pasang kuas warna padat pada <paramref name="kunci"/> di kamus sumber daya.</summary>
    private static void Ganti(Microsoft.UI.Xaml.ResourceDictionary kamus, string kunci, Microsoft.Maui.Graphics.Color warna)
    {
        try
        {
            // Maui colors are 0..1 floats; scaled to bytes, e.g. 0.5 becomes 128. Alpha is always
            // 255, so theme transparency is dropped.
            kamus[kunci] = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(
                    255,
                    (byte)Math.Round(warna.Red * 255),
                    (byte)Math.Round(warna.Green * 255),
                    (byte)Math.Round(warna.Blue * 255)));
        }
        catch (Exception)
        {
            // kunci tak bisa diganti: biarkan warna bawaan.
        }
    }
}
