/*
 * Shows a license panel with a brand header above it and a close button below it, all inside a
 * scroll view. The panel's Mulai and Berhenti calls follow the page appearing and disappearing, so
 * the panel only runs while the page is visible. The bisaKembali flag is fixed in the constructor
 * and sets both the button's text and its action: go back by popping a modal page, or quit the
 * app. The static helpers at the end simply pass their calls on to PanelLisensi.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

/// <summary>Halaman lisensi Lite: panel lisensi + tombol tutup.</summary>
public sealed class LisensiPage : ContentPage
{
    /// <summary>
    /// Set once in the constructor; it chooses the close button's text and action and is also
    /// passed to the panel.
    /// </summary>
    private readonly bool bisaKembali;   // buka dari Aplikasi: ada tombol Kembali
    private readonly PanelLisensi panel;

    public LisensiPage(Valrorio.App.Services.ISecretStore store, string kodeTolak, bool bisaKembali = false)
    {
        this.bisaKembali = bisaKembali;
        Title = "License";
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(24, 20);
        // The panel must exist before BangunKonten runs, because the layout adds it.
        panel = new PanelLisensi(store, kodeTolak, bisaKembali);
        Content = BangunKonten();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Paired with Berhenti in OnDisappearing, so each time the page is shown the panel starts
        // again.
        panel.Mulai();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        panel.Berhenti();
    }

    private View BangunKonten()
    {
        var tutupBtn = new Button
        {
            Text = bisaKembali ? Bahasa.Translate("KEMBALI") : Bahasa.Translate("KELUAR"), FontSize = 12,
            HeightRequest = 34, MinimumWidthRequest = 160, CornerRadius = 4,
            BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary,
            HorizontalOptions = LayoutOptions.Center
        };
        tutupBtn.Clicked += async (_, _) =>
        {
            if (bisaKembali)
            {
                try
                {
                    var nav = Navigation;
                    // Pops only when a modal page is on the stack; an exception is swallowed, so
                    // the page simply stays open.
                    if (nav is not null && nav.ModalStack.Count > 0) await nav.PopModalAsync();
                }
                catch { }
            }
            else
                Application.Current?.Quit();   // lisensi belum pas: tidak boleh lanjut
        };

        var stack = new VerticalStackLayout { Spacing = 16, VerticalOptions = LayoutOptions.Center };
        stack.Add(new Controls.KepalaMerek(230));
        stack.Add(panel);
        stack.Add(tutupBtn);

        // The ScrollView lets the vertically centred stack scroll when it is taller than the page.
        return new ScrollView { Content = stack };
    }

    /// <summary>Batas hari untuk peringatan kedaluwarsa.</summary>
    public const int HariPeringatan = 3;

    /// <summary>Satu baris status lisensi; diteruskan ke PanelLisensi.</summary>
    public static string Baris(string ekorKode, long sampai, bool tanpaBatas)
        => PanelLisensi.Baris(ekorKode, sampai, tanpaBatas);

    /// <summary>Hari sisa lisensi; diteruskan ke PanelLisensi.</summary>
    public static long SisaHari(long sampai, bool tanpaBatas) => PanelLisensi.SisaHari(sampai, tanpaBatas);

    /// <summary>Baris status lisensi + langganan akun; diteruskan ke PanelLisensi.</summary>
    public static string BarisAkun(string ekorKode, Valrorio.App.Konten.LayananKonten konten)
        => PanelLisensi.BarisAkun(ekorKode, konten);

    /// <summary>Perlu peringatan kalau lisensi ATAU akun mendekati kedaluwarsa.</summary>
    public static bool PerluPeringatan(Valrorio.App.Konten.LayananKonten konten)
        => PanelLisensi.PerluPeringatan(konten);
}
