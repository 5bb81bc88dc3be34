using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Full-screen overlay: a dimmed backdrop with a centred card on top. It starts hidden, and
/// Tampilkan shows it again without rebuilding.
/// </summary>
public sealed class JendelaAlat : Grid
{
    // Batas tinggi kartu. Isi yang lebih panjang digulir di dalam oleh ScrollView.
    private const double TinggiMaksKartu = 368.0;

    private Grid? akarTerpasang; // Grid akar yang menumpanginya, ditetapkan lewat Pasang().

    public event EventHandler? Ditutup;

    // Susunan kartu: header (judul + tombol tutup) di atas, isi digulir di bawahnya.
    // Karena isi digulir sendiri, header tetap terlihat walau isinya sangat panjang.
    public JendelaAlat(string nama, View isi, double lebar)
    {
        var pHeader = new Label
        {
            Text = nama, FontSize = 12, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1,
            TextColor = Theme.Current.Accent, VerticalOptions = LayoutOptions.Center
        };
        var btnTutup = new Button { Text = "✕", FontSize = 12, Padding = new Thickness(8, 2), MinimumWidthRequest = 32, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary };
        btnTutup.Clicked += this.Tutup;

        var header = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 4), BackgroundColor = Theme.Current.Surface.WithAlpha(0.8f) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Add(pHeader, 0, 0);
        header.Add(btnTutup, 1, 0);

        var isiDigulir = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } } };
        isiDigulir.Add(header, 0, 0);
        // Isi digulir; wadah luarnya bertinggi-maksimum (kartu tak keluar layar), dan
        // isi yang pendek tetap pas dengan tingginya sendiri.
        var gulir = new ScrollView { Content = isi, VerticalOptions = LayoutOptions.Start };
        isiDigulir.Add(gulir, 0, 1);

        var kartu = new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.Accent),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.PageBg.WithAlpha(0.95f),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            WidthRequest = lebar,
            MaximumHeightRequest = TinggiMaksKartu,
            Margin = new Thickness(0, 12),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = isiDigulir
        };

        // The backdrop is added first so the card draws above it. A tap on the backdrop closes the
        // overlay just like the close button does.
        var tirai = new BoxView { Color = Color.FromArgb("#99000000") };
        var ketukTirai = new TapGestureRecognizer();
        ketukTirai.Tapped += this.Tutup;
        tirai.GestureRecognizers.Add(ketukTirai);

        Add(tirai);
        Add(kartu);
        IsVisible = false;
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
    }

    // Pasang overlay ini di Grid akar sehingga menutupi seluruh baris dan kolomnya.
    // Memanggil ulang dengan Grid yang sama tidak berbuat apa-apa; Grid lain memindahkannya.
    public void Pasang(Grid akar)
    {
        // Re-attaching to the same Grid is a no-op. A different Grid first removes this overlay
        // from the old one, so it never sits in two parents.
        if (akar == null || akarTerpasang == akar) return;
        if (akarTerpasang != null) akarTerpasang.Remove(this);
        akarTerpasang = akar;
        akar.Add(this, 0, 0);
        // The span covers every row and column so the backdrop fills the whole root. Max(1, …)
        // keeps the span valid when the Grid defines no rows or columns.
        SetRowSpan((BindableObject)this, Math.Max(1, akar.RowDefinitions.Count));
        SetColumnSpan((BindableObject)this, Math.Max(1, akar.ColumnDefinitions.Count));
    }

    public void Tampilkan() => IsVisible = true;

    /// <summary>
    /// Hides the overlay and raises Ditutup on every call, even when it is already hidden.
    /// </summary>
    public void Tutup()
    {
        IsVisible = false;
        Ditutup?.Invoke(this, EventArgs.Empty);
    }

    private void Tutup(object? s, EventArgs e) => Tutup();
    /// <summary>
    /// The backdrop tap passes TappedEventArgs, so it needs its own overload next to the button's
    /// EventArgs one.
    /// </summary>
    private void Tutup(object? s, TappedEventArgs e) => Tutup();
}
