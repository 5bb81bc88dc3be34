using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Controls
{
    // Alat informasi: kartu yang menumpang di atas, tanpa tirai penggelap dan
    // tanpa keluar ke jendela terpisah. Tiap tab (bila lebih dari satu) adalah
    // isi terpisah; hanya yang terpilih yang tampil.
    public sealed class JendelaInspeksi : Border
    {
        public event EventHandler? Ditutup;

        // Ukuran bawaan kartu.
        public const double LebarBawaan = 780.0;
        public const double TinggiBawaan = 460.0;

        private const double TinggiStrip = 26.0;
        private const float PagarUmbografi = 0.80f;

        private readonly Grid gridAkar;     // Grid akar tempat kartu ini dipasang lewat Pasang()
        private readonly Grid area;         // isi semua tab ditumpuk di satu Grid; hanya satu yang tampil
        /// <summary>
        /// tab and tombol are parallel by index, both sized from isi.Length. Content added later
        /// through Ganti goes only into area and never into tab.
        /// </summary>
        private readonly View[] tab;
        private readonly Button[] tombol;
        private readonly Label judul;
        private int terpilih;

        public JendelaInspeksi(Grid gridAkar, string namaJendela, params (string judul, View isi)[] isi)
            : this(gridAkar, namaJendela, LebarBawaan, TinggiBawaan, isi) { }

        public JendelaInspeksi(Grid gridAkar, string namaJendela, double lebar, double tinggi,
            params (string judul, View isi)[] isi)
        {
            this.gridAkar = gridAkar;
            tab = new View[isi.Length];
            tombol = new Button[isi.Length];

            judul = new Label
            {
                Text = namaJendela, FontSize = 12, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1,
                TextColor = Theme.Current.Accent, VerticalOptions = LayoutOptions.Center
            };
            var btnTutup = new Button
            {
                Text = "✕", FontSize = 12, Padding = new Thickness(8, 2), MinimumWidthRequest = 32,
                BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary
            };
            btnTutup.Clicked += this.Tutup;

            var header = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 4), BackgroundColor = Theme.Current.Surface.WithAlpha(0.8f) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Add(judul, 0, 0);
            header.Add(btnTutup, 1, 0);

            // The tab strip is only shown for two or more entries. With one entry its button
            // exists but stays off-screen.
            bool banyakTab = isi.Length > 1;

            var baris = new Grid { ColumnSpacing = 1, HeightRequest = TinggiStrip, BackgroundColor = Theme.Current.PageBg };
            area = new Grid { };
            for (int i = 0; i < isi.Length; i++)
            {
                // Copy of the loop index, so each button's handler captures its own value.
                int indeks = i;
                baris.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                var tb = new Button
                {
                    Text = isi[i].judul, FontSize = 10, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1,
                    Padding = new Thickness(0), CornerRadius = 0, BorderWidth = 0
                };
                tb.Clicked += (s, e) => PilihTab(indeks);
                tombol[i] = tb;
                baris.Add(tb, i, 0);
                tab[i] = isi[i].isi;
                // Only the first entry starts visible, matching terpilih's default of 0.
                tab[i].IsVisible = i == 0;
                area.Add(tab[i]);
            }

            // The header and strip rows size to content, and area takes the remaining star height.
            var susunGulir = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } } };
            susunGulir.Add(header, 0, 0);
            if (banyakTab) susunGulir.Add(baris, 0, 1);
            susunGulir.Add(area, 0, 2);

            // Kartu berlatar gelap semi-transparan, tepi aksen tipis, sudut 8.
            Stroke = new SolidColorBrush(Theme.Current.Accent);
            StrokeThickness = 1;
            BackgroundColor = Theme.Current.PageBg.WithAlpha(PagarUmbografi);
            StrokeShape = new RoundRectangle { CornerRadius = 8 };
            Content = susunGulir;
            IsVisible = false;
            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Fill;
            PerbaruiTombolTab();
        }

        // Masukkan kartu ini ke Grid akar pada kolom dan baris yang diberikan.
        public void Pasang(int kolom, int baris) => gridAkar.Add(this, kolom, baris);

        // Ganti judul dan tampilkan hanya isi yang diberikan; isi baru ditambahkan bila belum ada.
        public void Ganti(string judulBaru, View isiBaru)
        {
            judul.Text = judulBaru;
            if (!area.Contains(isiBaru)) area.Add(isiBaru);
            // Visibility is set over everything in area, including the constructor's tabs. The tab
            // buttons and terpilih are left untouched, so the strip can highlight a tab that is no
            // longer shown.
            for (int i = 0; i < area.Count; i++) if (area[i] is View v) v.IsVisible = v == isiBaru;
            IsVisible = true;
        }

        public void Tampilkan() => IsVisible = true;

        // Lepaskan isi dari area kartu bila ada di sana.
        public void Keluarkan(View? isi)
        {
            if (isi == null) return;
            // Only area is changed; the tab array still holds the view, so picking its tab then
            // shows nothing.
            if (area.Contains(isi)) area.Remove(isi);
        }

        public void Tutup()
        {
            // Raises Ditutup on every call, whether or not the card was visible.
            IsVisible = false;
            Ditutup?.Invoke(this, EventArgs.Empty);
        }

        public void PilihTab(int nomor)
        {
            // Out-of-range numbers are ignored, and so is any call when there are no tabs.
            if (nomor < 0 || nomor >= tab.Length) return;
            terpilih = nomor;
            // Everything in area is toggled here, including extra content added by Ganti; only the
            // selected tab stays visible.
            for (int i = 0; i < area.Count; i++) if (area[i] is View v) v.IsVisible = v == tab[nomor];
            PerbaruiTombolTab();
        }

        // Tombol tab yang terpilih diberi warna aksen, yang lain diredupkan.
        private void PerbaruiTombolTab()
        {
            for (int i = 0; i < tombol.Length; i++)
            {
                bool aktif = i == terpilih;
                tombol[i].BackgroundColor = aktif ? Theme.Current.AccentSurface : Theme.Current.ControlQuiet;
                tombol[i].TextColor = aktif ? Theme.Current.Accent : Theme.Current.TextGhost;
            }
        }

        private void Tutup(object? s, EventArgs e) => Tutup();
    }
}
