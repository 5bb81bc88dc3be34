/*
 * Shows a modal page of beta notes over the shell once per app version string. TampilkanJikaBaru
 * compares the stored version with the current one and records the new version before pushing the
 * page, so a failed display is not retried for that version. The page's close button pops the
 * modal.
 */
using System;
using Microsoft.Maui.Controls.Shapes;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Catatan versi beta: tampil sekali per versi aplikasi, di atas cangkang, sampai ditutup.
/// </summary>
public sealed class BetaNotesPage : ContentPage
{
    /// <summary>
    /// Preferences key holding the last version for which the notes were shown.
    /// </summary>
    private const string KunciVersi = "catatan.beta.versi";

    public BetaNotesPage(string versi)
    {
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(24, 20);
        var tutup = new Button
        {
            Text = Bahasa.Translate("TUTUP"), FontSize = 12, HeightRequest = 34, MinimumWidthRequest = 140, CornerRadius = 4,
            BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary, HorizontalOptions = LayoutOptions.Center,
        };
        // Any exception from popping the modal is swallowed, so closing never throws.
        tutup.Clicked += async (_, _) => { try { await Navigation.PopModalAsync(); } catch (Exception) { } };
        var isi = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 14) };
        isi.Add(new Label { Text = "ONION FIXIT " + versi + " — BETA", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary });
        isi.Add(new Label
        {
            Text = Bahasa.Translate("Ini versi beta. Sebagian layar masih disiapkan, dan hasil ukur perlu dicek ulang dengan alat lain sebelum papan dibongkar. Kalau menemukan masalah, laporkan ke admin beserta tipe papan dan langkahnya."),
            FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.Current.TextSecondary,
        });
        isi.Add(tutup);
        // A bordered card at most 560 wide, centered vertically on the page.
        Content = new Border
        {
            Content = isi, StrokeThickness = 1, Stroke = Theme.Current.SurfaceStroke, BackgroundColor = Theme.Current.Surface,
            StrokeShape = new RoundRectangle { CornerRadius = 8 }, MaximumWidthRequest = 560, VerticalOptions = LayoutOptions.Center,
        };
    }

    /// <summary>Tampilkan catatan bila versi ini belum pernah menampilkannya; versinya dicatat dulu,
    /// jadi catatan yang gagal tampil tidak diulang terus.</summary>
    public static async void TampilkanJikaBaru()
    {
        try
        {
            string versi = AppInfo.Current.VersionString;
            // If the stored version equals the current one, the method returns without showing
            // anything.
            if (Preferences.Default.Get(KunciVersi, "") == versi) return;
            Preferences.Default.Set(KunciVersi, versi);
            var shell = Shell.Current;
            // With no current shell, the version has already been recorded, so the notes are
            // skipped for this version.
            if (shell == null) return;
            await shell.Navigation.PushModalAsync(new BetaNotesPage(versi));
        }
        catch (Exception) { }
    }
}
