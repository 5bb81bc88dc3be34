/*
 * Builds a read-only view of a JurnalVonis: the constructor stacks a header, a census section, any
 * rejected lines and the active verdict cards into one scroll view, reading the journal once. Only
 * the census label changes afterwards; each switch toggle recomputes its text through
 * JurnalVonisIO.SensusTeks using the switch state. The back button and Tutup close the page either
 * by closing its own window, when JendelaInduk is set, or by popping the modal stack.
 */
using Valrorio.Lite.App.Analysis;
using FontAttributes = Microsoft.Maui.Controls.FontAttributes;
using MauiColumnDefinition = Microsoft.Maui.Controls.ColumnDefinition;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Jurnal vonis — buku yang mencatat siapa yang memutuskan, dan papan yang
/// hidup sesudahnya. Halaman ini membaca dan menampilkan jurnal di folder
/// rekaman yang dibuka; ia TIDAK menulis satu baris pun ke berkas itu.
/// Menambah vonis dilakukan lewat tombol "Vonis…"; melihat sensus sama
/// sekali tidak mengubah apa-apa.
/// </summary>
public sealed class JurnalPage : ContentPage
{
    /// <summary>
    /// Never null after the constructor; every section reads it only while being built, so the
    /// lists show the journal as it was when the page opened.
    /// </summary>
    private readonly JurnalVonis jurnal;

    /// <summary>
    /// Jendela induk kalau halaman ini dibuka di jendelanya sendiri; null
    /// kalau dimodalkan di atas jendela induk dan ditutup lewat Modal stack.
    /// </summary>
    public Microsoft.Maui.Controls.Window? JendelaInduk;

    /// <summary>
    /// Shared palette for every section; static readonly, so all instances use the same Color
    /// objects.
    /// </summary>
    private static readonly Microsoft.Maui.Graphics.Color WarnaLatar = Microsoft.Maui.Graphics.Color.FromArgb("#0B0F17");
    private static readonly Microsoft.Maui.Graphics.Color WarnaKartu = Microsoft.Maui.Graphics.Color.FromArgb("#0E131D");
    private static readonly Microsoft.Maui.Graphics.Color WarnaGaris = Microsoft.Maui.Graphics.Color.FromArgb("#1B2433");
    private static readonly Microsoft.Maui.Graphics.Color WarnaTeks = Microsoft.Maui.Graphics.Color.FromArgb("#C9D4E5");
    private static readonly Microsoft.Maui.Graphics.Color WarnaRedup = Microsoft.Maui.Graphics.Color.FromArgb("#7A8699");
    private static readonly Microsoft.Maui.Graphics.Color WarnaAksen = Microsoft.Maui.Graphics.Color.FromArgb("#00C8FF");
    private static readonly Microsoft.Maui.Graphics.Color WarnaPeringatan = Microsoft.Maui.Graphics.Color.FromArgb("#FFB020");
    private static readonly Microsoft.Maui.Graphics.Color WarnaBahaya = Microsoft.Maui.Graphics.Color.FromArgb("#FF5A5A");
    private static readonly Microsoft.Maui.Graphics.Color WarnaBaik = Microsoft.Maui.Graphics.Color.FromArgb("#4CD98A");

    /// <summary>
    /// Kept as fields because PerbaruiSensus needs both after construction, when the switch is
    /// toggled.
    /// </summary>
    private readonly Label sensusLabel = new Label();
    private readonly Switch sakelarSatuTindakan = new Switch();

    public JurnalPage(JurnalVonis j)
    {
        // A null argument falls back to a new JurnalVonis, so the page shows its empty-journal
        // state instead of failing on the first member access.
        jurnal = j ?? new JurnalVonis();
        Title = Bahasa.Translate("Jurnal vonis");
        BackgroundColor = WarnaLatar;
        Padding = new Microsoft.Maui.Thickness(0);
        var isi = new VerticalStackLayout { Spacing = 0, Padding = new Microsoft.Maui.Thickness(18, 16, 18, 18) };
        isi.Add(BuatKepala());
        isi.Add(BuatPemisah());
        isi.Add(BuatSensus());
        isi.Add(BuatPemisah());
        isi.Add(BuatDitolak());
        isi.Add(BuatDaftarBerlaku());
        var pusat = new ScrollView();
        pusat.Content = isi;
        Content = pusat;
        // Needed because Toggled fires only on a change; without this call the census label stays
        // blank until the switch is first moved.
        PerbaruiSensus();
    }

    private View BuatKepala()
    {
        var kepala = new VerticalStackLayout { Spacing = 4 };
        kepala.Add(new Label
        {
            Text = Bahasa.Translate("JURNAL VONIS"),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = WarnaAksen,
        });
        kepala.Add(new Label
        {
            Text = string.IsNullOrEmpty(jurnal.Path) ? Bahasa.Translate("(belum ada berkas)") : jurnal.Path,
            FontSize = 12,
            TextColor = WarnaRedup,
        });
        // The hint appears only when BarisDibaca is exactly zero; any other count leaves the
        // header as title plus path.
        if (jurnal.BarisDibaca == 0)
        {
            kepala.Add(new Label
            {
                Text = Bahasa.Translate("Belum ada satu vonis pun di folder ini. Baris pertama ditulis lewat tombol \"Vonis…\" sesudah sebuah rekaman dibuka."),
                FontSize = 13,
                TextColor = WarnaPeringatan,
                Margin = new Microsoft.Maui.Thickness(0, 8, 0, 0),
            });
        }
        return kepala;
    }

    private View BuatSensus()
    {
        var bagian = new VerticalStackLayout { Spacing = 6 };
        bagian.Add(new Label
        {
            Text = Bahasa.Translate("SENSUS"),
            FontSize = 12,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = WarnaTeks,
        });
        sensusLabel.FontSize = 13;
        sensusLabel.TextColor = WarnaTeks;
        bagian.Add(sensusLabel);
        // Set before the Toggled handler is attached, so this assignment cannot trigger
        // PerbaruiSensus while the layout is still half built; off is the stated default.
        sakelarSatuTindakan.IsToggled = false;
        sakelarSatuTindakan.OnColor = WarnaAksen;
        sakelarSatuTindakan.ThumbColor = WarnaTeks;
        // The handler ignores its arguments and reads IsToggled again, so the label always matches
        // the switch's current state.
        sakelarSatuTindakan.Toggled += (s, e) => PerbaruiSensus();
        var baris = new Grid();
        // Auto sizes the first column to the switch; Star gives the description label all the
        // remaining width so long translations wrap there.
        baris.ColumnDefinitions.Add(new MauiColumnDefinition { Width = Microsoft.Maui.GridLength.Auto });
        baris.ColumnDefinitions.Add(new MauiColumnDefinition { Width = Microsoft.Maui.GridLength.Star });
        baris.ColumnSpacing = 10;
        baris.Margin = new Microsoft.Maui.Thickness(0, 8, 0, 0);
        Grid.SetColumn(sakelarSatuTindakan, 0); Grid.SetRow(sakelarSatuTindakan, 0);
        baris.Add(sakelarSatuTindakan);
        var keterangan = new Label
        {
            Text = Bahasa.Translate("Ikutkan vonis \"satu tindakan\" dalam peneraan"),
            FontSize = 13,
            TextColor = WarnaTeks,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        Grid.SetColumn(keterangan, 1); Grid.SetRow(keterangan, 0);
        baris.Add(keterangan);
        bagian.Add(baris);
        bagian.Add(new Label
        {
            Text = Bahasa.Translate("Bawaannya MATI: hanya vonis TERBUKTI yang menggerakkan bobot, sebab hanya ia yang membawa rekaman sesudah perbaikan. Menyalakannya menambah vonis \"satu tindakan\" — papan hidup sesudah satu hal dikerjakan, tetapi tanpa rekaman yang membuktikannya. Itu pilihan yang sah dan HARUS dinyatakan setiap kali peneraan berjalan; angkanya berubah di atas begitu sakelar ini digeser."),
            FontSize = 12,
            TextColor = WarnaRedup,
            Margin = new Microsoft.Maui.Thickness(2, 4, 0, 0),
        });
        return bagian;
    }

    private void PerbaruiSensus()
    {
        sensusLabel.Text = JurnalVonisIO.SensusTeks(jurnal, sakelarSatuTindakan.IsToggled);
    }

    /// <summary>
    /// Baris yang TIDAK sah ditampilkan, tidak ditebak: sebuah jurnal yang
    /// rusak sebagian masih membawa vonis-vonis yang sah di barisnya, dan
    /// hilangnya vonis itu tidak boleh diam-diam.
    /// </summary>
    private View BuatDitolak()
    {
        var bagian = new VerticalStackLayout { Spacing = 4 };
        // With no rejected lines an empty layout is still returned and added, taking no visible
        // space; the separator below is added only in the non-empty case, so no double separator
        // appears.
        if (jurnal.Ditolak.Count == 0) return bagian;
        bagian.Add(new Label
        {
            Text = "⚠  " + jurnal.Ditolak.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + Bahasa.Translate(" BARIS DITOLAK — tidak ikut dihitung"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = WarnaBahaya,
        });
        // Each rejected line gets its own label with its text shown exactly as stored, in list
        // order.
        for (int i = 0; i < jurnal.Ditolak.Count; i++)
        {
            bagian.Add(new Label
            {
                Text = jurnal.Ditolak[i],
                FontSize = 12,
                TextColor = WarnaBahaya,
            });
        }
        bagian.Add(new Label
        {
            Text = Bahasa.Translate("Barisnya masih ada di berkas dan tidak dihapus apa pun. Betulkan dengan penyunting teks, lalu buka jurnal ini lagi."),
            FontSize = 12,
            TextColor = WarnaRedup,
            Margin = new Microsoft.Maui.Thickness(2, 2, 0, 0),
        });
        bagian.Add(BuatPemisah());
        return bagian;
    }

    private View BuatDaftarBerlaku()
    {
        var daftar = new VerticalStackLayout { Spacing = 0 };
        // The header always shows the count, including "(0)", even when no cards follow.
        daftar.Add(new Label
        {
            Text = Bahasa.Translate("VONIS BERLAKU  (") + jurnal.Berlaku.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
            FontSize = 12,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = WarnaTeks,
            Margin = new Microsoft.Maui.Thickness(0, 0, 0, 6),
        });
        // Shown only when at least one line was superseded; the number comes from the journal, not
        // from counting cards here.
        if (jurnal.BarisDigantikan > 0)
        {
            daftar.Add(new Label
            {
                Text = jurnal.BarisDigantikan.ToString(System.Globalization.CultureInfo.InvariantCulture)
                     + Bahasa.Translate(" baris digantikan koreksi dan tidak ditampilkan. Riwayatnya tetap ada di berkas — yang digantikan tidak pernah dihapus."),
                FontSize = 12,
                TextColor = WarnaRedup,
                Margin = new Microsoft.Maui.Thickness(0, 0, 0, 8),
            });
        }
        // Stops after the header and the optional note when nothing is active; otherwise the loop
        // walks indices downward, so with three entries cards are added for 2, 1, then 0.
        if (jurnal.Berlaku.Count == 0) return daftar;
        // Yang terbaru di atas supaya yang hidup sekarang tampak dulu.
        for (int i = jurnal.Berlaku.Count - 1; i >= 0; i--) daftar.Add(BuatKartuVonis(jurnal.Berlaku[i]));
        return daftar;
    }

    private View BuatKartuVonis(Vonis e)
    {
        var kartu = new Border
        {
            BackgroundColor = WarnaKartu,
            Stroke = WarnaGaris,
            StrokeThickness = 1,
            Padding = new Microsoft.Maui.Thickness(10, 8),
            Margin = new Microsoft.Maui.Thickness(0, 0, 0, 6),
        };
        var isi = new VerticalStackLayout { Spacing = 2 };
        var judul = new Label();
        judul.FormattedText = new FormattedString();
        // The title is four spans: the cut date in dim text, the shape label in bold, a dim arrow,
        // then the system label in bold.
        judul.FormattedText.Spans.Add(BuatSpan(PotongTanggal(e.Waktu) + "   ", WarnaRedup, 12));
        judul.FormattedText.Spans.Add(BuatSpan(Kosakata.BentukLabel(e.Bentuk), WarnaTeks, 13, true));
        judul.FormattedText.Spans.Add(BuatSpan("   →   ", WarnaRedup, 12));
        judul.FormattedText.Spans.Add(BuatSpan(Kosakata.SistemLabel(e.Sistem), WarnaTeks, 13, true));
        isi.Add(judul);
        var status = new Label();
        // One comparison drives both the status wording and its color, so a proven verdict is
        // always green and labeled TERBUKTI, every other level dim.
        bool terbukti = e.Tingkat == Atribusi.Terbukti;
        // Example: a non-proven verdict with two linked captures and Menggantikan "x" reads
        // "<level text>   ·   2 rekaman tertaut   ·   koreksi atas x"; with no Menggantikan the
        // last part is dropped.
        status.Text = (terbukti ? Bahasa.Translate("TERBUKTI") : Kosakata.AtribusiKeTeks(e.Tingkat))
            + "   ·   " + e.CaptureId.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + Bahasa.Translate(" rekaman tertaut")
            + (string.IsNullOrEmpty(e.Menggantikan) ? "" : Bahasa.Translate("   ·   koreksi atas ") + e.Menggantikan);
        status.FontSize = 12;
        status.TextColor = terbukti ? WarnaBaik : WarnaRedup;
        isi.Add(status);
        // Action and note lines are optional; an empty or null value adds no label, so the card
        // does not get blank rows.
        if (!string.IsNullOrEmpty(e.Tindakan))
        {
            isi.Add(new Label
            {
                Text = e.Tindakan,
                FontSize = 12,
                TextColor = WarnaTeks,
                Margin = new Microsoft.Maui.Thickness(0, 2, 0, 0),
            });
        }
        if (!string.IsNullOrEmpty(e.Catatan))
        {
            isi.Add(new Label
            {
                Text = e.Catatan,
                FontSize = 12,
                TextColor = WarnaRedup,
            });
        }
        kartu.Content = isi;
        return kartu;
    }

    private static Microsoft.Maui.Controls.Span BuatSpan(string teks, Microsoft.Maui.Graphics.Color warna, double ukuran, bool tebal = false)
    {
        var s = new Microsoft.Maui.Controls.Span { Text = teks, TextColor = warna, FontSize = ukuran };
        // Bold is applied only when requested; otherwise the span keeps its default attributes.
        if (tebal) s.FontAttributes = FontAttributes.Bold;
        return s;
    }

    /// <summary>Potong waktu ISO ke tanggalnya saja; sisanya detik yang tidak perlu dibaca.</summary>
    private static string PotongTanggal(string? waktu)
    {
        // Null or empty time yields "", so the title then begins with just the spacing.
        if (string.IsNullOrEmpty(waktu)) return "";
        // Keeps the first ten characters, which for "YYYY-MM-DDThh:mm:ss" is "YYYY-MM-DD"; a
        // shorter string passes through unchanged.
        return waktu.Length >= 10 ? waktu.Substring(0, 10) : waktu;
    }

    private View BuatPemisah()
    {
        // A new BoxView on every call, since one view can have only one parent and the page places
        // separators in several spots.
        return new BoxView
        {
            HeightRequest = 1,
            Color = WarnaGaris,
            Margin = new Microsoft.Maui.Thickness(0, 12, 0, 8),
        };
    }

    protected override bool OnBackButtonPressed()
    {
        Tutup();
        // Returning true marks the back press as handled, so the default navigation does not also
        // pop the page after Tutup.
        return true;
    }

    private void Tutup()
    {
        // Any exception while closing is caught and dropped, so a back press never surfaces an
        // error; the page may simply stay open.
        try
        {
            // The window path wins: when JendelaInduk is set the modal stack is not touched.
            if (JendelaInduk is not null)
            {
                Microsoft.Maui.Controls.Application.Current!.CloseWindow(JendelaInduk);
                JendelaInduk = null;
            }
            else if (Navigation is not null && Navigation.ModalStack.Count > 0)
            {
                // Not awaited, so Tutup returns at once; false turns off the pop animation, and
                // nothing happens when the modal stack is empty.
                _ = Navigation.PopModalAsync(false);
            }
        }
        catch (System.Exception)
        {
        }
    }
}
