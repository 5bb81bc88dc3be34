/*
 * Builds a help overlay for account sign-in problems: a centered card sits over a full-page
 * backdrop and holds a scrolling list of questions with collapsible answers, plus a close button.
 * Bangun lays out the overlay, Materi supplies the question/answer pairs, and Baris turns each
 * pair into a tappable row. The caller's close callback runs from either the button or a tap on
 * the backdrop. Some entries change wording depending on KontrakTiket.Aktif at the moment the
 * panel is built.
 */
using System.Collections.Generic;
using Valrorio.App.Konten;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Label = Microsoft.Maui.Controls.Label;

namespace Valrorio.Lite.App.Pages;

/// <summary>Panel bantuan singkat soal masuk akun. Dibuat sengaja pendek: yang dibaca
/// biasanya orang yang sedang tertahan dan tidak akan membaca manual panjang.</summary>
public static class BantuanAkun
{
    /// <summary>
    /// Because tutup is called with the null-conditional operator, passing null leaves both the
    /// close button and the backdrop tap doing nothing instead of throwing.
    /// </summary>
    public static View Bangun(System.Action tutup)
    {
        var label = new Label
        {
            Text = Bahasa.Translate("ADA MASALAH?"),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        var isi = new VerticalStackLayout { Spacing = 2 };
        isi.Add(label);
        foreach (var pasangan in Materi())
            isi.Add(Baris(pasangan));

        // The scroll view lets a long list stay reachable within the card's height cap while the
        // close button below it stays in view.
        var gulir = new ScrollView { Content = isi };

        var tutupTombol = new Microsoft.Maui.Controls.Button
        {
            Text = Bahasa.Translate("TUTUP"),
            FontSize = 12,
            HeightRequest = 36,
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
        };
        tutupTombol.Clicked += (_, _) => tutup?.Invoke();

        // The Star row takes whatever height the Auto button row leaves, so when the Border caps
        // the card at 368, only the scroll area shrinks and the button keeps its 36-unit height.
        var isiKartu = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 10,
            Padding = new Thickness(18, 16),
            BackgroundColor = Theme.Current.Surface,
            MaximumWidthRequest = 520,
            HorizontalOptions = LayoutOptions.Center
        };
        isiKartu.Add(gulir, 0, 0);
        isiKartu.Add(tutupTombol, 0, 1);

        var sisi = new Border
        {
            Stroke = Theme.Current.SurfaceStroke,
            StrokeThickness = 1,
            Padding = new Thickness(0),
            Content = isiKartu,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumHeightRequest = 368
        };

        // The backdrop and the card share the outer grid's single cell; listing halimun first
        // draws it underneath, so the card sits on top and taps outside the card land on the
        // backdrop and close the panel.
        var halimun = new BoxView { Color = Theme.Current.PageBg };
        var tapHalimun = new TapGestureRecognizer();
        tapHalimun.Tapped += (_, _) => tutup?.Invoke();
        halimun.GestureRecognizers.Add(tapHalimun);

        // The padding of 16 keeps a visible strip of backdrop around the card even on narrow
        // windows.
        var kanvas = new Grid
        {
            Padding = new Thickness(16),
            Children = { halimun, sisi }
        };
        return kanvas;
    }

    /// <summary>
    /// Each row starts collapsed, with a right-pointing arrow before the question and the answer
    /// hidden.
    /// </summary>
    static View Baris(HelpItem pasangan)
    {
        var tanya = new Label
        {
            Text = "▸  " + Bahasa.Translate(pasangan.Question),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextSecondary,
            LineBreakMode = LineBreakMode.WordWrap,
            Padding = new Thickness(0, 6)
        };
        var jawab = new Label
        {
            Text = Bahasa.Translate(pasangan.Answer),
            FontSize = 12,
            TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
            Padding = new Thickness(14, 0, 0, 8),
            IsVisible = false
        };
        var tapRib = new TapGestureRecognizer();
        // Toggling flips the answer's visibility first, then rebuilds the question text from the
        // new state, so a down arrow shows exactly when the answer is open; the question is
        // translated again on every tap.
        tapRib.Tapped += (_, _) =>
        {
            jawab.IsVisible = !jawab.IsVisible;
            tanya.Text = (jawab.IsVisible ? "▾  " : "▸  ") + Bahasa.Translate(pasangan.Question);
        };
        tanya.GestureRecognizers.Add(tapRib);

        var isi = new VerticalStackLayout { Spacing = 0 };
        isi.Add(tanya);
        isi.Add(jawab);
        return isi;
    }

    /// <summary>
    /// Either branch yields eight items: three shared ones, one computer-change item, two more
    /// shared ones, then two closing items. Their order is the order shown.
    /// </summary>
    static HelpItem[] Materi()
    {
        var daftar = new List<HelpItem>
        {
            Butir("Email verifikasi tidak masuk",
                "Periksa folder Spam dan tab Promosi dulu. Kalau sudah lewat 5 menit dan tetap tidak ada, tekan \"Kirim ulang email\" di layar VERIFIKASI EMAIL. Kalau email kantor memblokir surat dari luar, coba pakai email pribadi."),
            Butir("Sudah buka tautannya, tapi masih diminta verifikasi",
                "Tekan \"Sudah saya buka\". Aplikasi menanyakan ulang ke server, bukan menebak dari tautannya. Kalau masih sama, tunggu satu menit lalu ulangi."),
            Butir("Lupa sandi",
                "Tekan \"Lupa sandi\", isi email yang dipakai waktu mendaftar, lalu buka tautan yang datang. Kalau emailnya juga lupa, hubungi admin."),
        };
        // Aktif is read once here and again further down, so both branch choices reflect its value
        // while the panel is built; a later change only appears on the next call to Bangun.
        if (KontrakTiket.Aktif)
        {
            daftar.Add(Butir("Ganti komputer, atau komputer diinstal ulang",
                "Lisensinya TIDAK hangus, dan JANGAN mendaftar akun baru. Kalau cuma aplikasinya yang dipasang ulang di Windows yang sama, masuk dengan akun lama — lisensinya kembali sendiri. Kalau Windows-nya diformat atau komputernya diganti, minta admin melepas ikatannya dulu: sebutkan nomor lisensi dan email akun Anda. Tunggu di depan komputer baru waktu admin melakukannya, lalu masuk dengan akun lama."));
        }
        else
        {
            daftar.Add(Butir("Ganti komputer, atau komputer diinstal ulang",
                "Lisensinya TIDAK hangus, dan JANGAN mendaftar akun baru. Minta reset ke admin, sebutkan email akun Anda — kalau kode lisensinya masih tersimpan, sebutkan lengkap. Tunggu di depan komputer baru waktu admin melakukannya: sesudah ikatannya dilepas, yang aktivasi duluan yang dapat, dan komputer lama bisa merebutnya balik. Sesudah itu masuk dengan akun lama seperti biasa."));
        }
        // This answer points to "the item above", which holds only while it is added straight
        // after the computer-change entry.
        daftar.Add(Butir("Mau dipakai di dua komputer sekaligus",
            "Tidak bisa. Satu akun untuk satu unit, dan satu lisensi terikat ke satu komputer. Untuk komputer kedua perlu lisensi kedua. Kalau yang dimaksud pindah komputer, bukan menambah, baca butir di atas."));
        daftar.Add(Butir("Unit tidak bisa didaftarkan",
            "Pastikan internet jalan, lalu tekan \"Daftarkan\" lagi — kalau sebelumnya sudah pernah gagal, tombolnya berubah jadi \"Coba lagi\". Layar menyebut sebabnya di bawah judul; kirim kalimat itu apa adanya ke admin, jangan diringkas atau ditulis ulang."));
        if (KontrakTiket.Aktif)
        {
            daftar.Add(Butir("Sudah bayar, tapi masa lisensinya belum bertambah",
                "Buka AKUN → LISENSI, lalu tekan PERIKSA LAGI. Tanggal barunya muncul begitu pembayaran tercatat di server. Kalau sesudah beberapa menit masih sama, hubungi seller tempat Anda membayar. Email yang disebut ke seller harus persis sama dengan email akun di aplikasi."));
            daftar.Add(Butir("Masih buntu",
                "Hubungi admin. Sebutkan nomor lisensi (ada di AKUN → LISENSI) dan email akun Anda, lalu kalimat galat yang muncul di layar apa adanya, jangan diringkas atau ditulis ulang."));
        }
        else
        {
            daftar.Add(Butir("Aplikasi minta lisensi padahal baru beli",
                "Kode lisensi dipakai sekali, di layar aktivasi waktu aplikasi pertama dibuka. Kalau layar itu sudah lewat dan lisensinya bermasalah, tutup aplikasi lalu buka lagi — layar lisensi muncul sendiri, lengkap dengan tombol memasukkan kode."));
            daftar.Add(Butir("Masih buntu",
                "Hubungi admin. Sebutkan email akun Anda dan kalimat galat yang muncul di layar apa adanya, jangan diringkas atau ditulis ulang. Kalau kode lisensinya masih tersimpan, sebutkan lengkap."));
        }
        // A new array is built on every call, so each panel gets its own items.
        return daftar.ToArray();
    }

    /// <summary>
    /// The text stored here is untranslated; translation happens in Baris when the labels are
    /// created.
    /// </summary>
    static HelpItem Butir(string tanya, string jawab) => new() { Question = tanya, Answer = jawab };

    /// <summary>
    /// Plain mutable fields with no null checks; a null Question or Answer goes straight to
    /// Bahasa.Translate.
    /// </summary>
    private sealed class HelpItem { public string Question; public string Answer; }
}
