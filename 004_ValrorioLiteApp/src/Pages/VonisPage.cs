/*
 * Builds a MAUI form where a technician records or corrects one Vonis for a single capture: shape
 * and system picked from Kosakata ids, an Atribusi level, free-text action and notes, and
 * optionally a link to an earlier Vonis on the same board. The constructor builds the layout, then
 * IsiAwal prefills the pickers before attaching the change handlers. Choosing a link in
 * TautanBerubah refills untouched fields and rebuilds the level list through PerbaruiTingkat,
 * which offers Terbukti only when the linked Vonis is SatuTindakan. SimpanDiklik assembles the new
 * Vonis and hands it to Tutup, which completes the Completion task and closes the hosting window
 * or modal; cancel, back and window destruction complete it with null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// VonisPage — lembar vonis teknisi: SATU catatan bentuk dan sistemnya,
/// beserta tingkat atribusi, tindakan, dan catatan untuk satu rekaman.
/// </summary>
public sealed class VonisPage : ContentPage
{
    static readonly Color Latar   = Color.FromArgb("#0B0F17");
    static readonly Color Kartu   = Color.FromArgb("#0E131D");
    static readonly Color Garis   = Color.FromArgb("#1B2433");
    static readonly Color TeksUtama = Color.FromArgb("#C9D4E5");
    static readonly Color TeksRedup = Color.FromArgb("#7A8699");
    static readonly Color Aquamarine = Color.FromArgb("#00C8FF");
    static readonly Color Amber      = Color.FromArgb("#FFB020");
    static readonly Color Merah      = Color.FromArgb("#FF5A5A");

    /// <summary>
    /// Picker item lists are kept parallel to backing lists: pilihBentuk to idBentuk, pilihSistem
    /// to idSistem, pilihTingkat to daftarTingkat, and pilihTaut to calonTautan shifted by one
    /// sentinel entry.
    /// </summary>
    readonly Picker pilihTaut, pilihBentuk, pilihSistem, pilihTingkat;
    readonly Entry isianTindakan, isianCatatan;
    readonly Microsoft.Maui.Controls.Label labelGalat, labelTingkat;
    readonly List<Vonis> calonTautan;
    /// <summary>
    /// Rebuilt by PerbaruiTingkat each time the link changes, so a level index is only meaningful
    /// against the current contents of this list.
    /// </summary>
    readonly List<Atribusi> daftarTingkat = new();
    /// <summary>
    /// Set once the user moves the shape or system picker by hand; after that, choosing a link no
    /// longer overwrites that picker.
    /// </summary>
    bool bentukDiubah = false;
    /// <summary>
    /// While sedangMengisi is true, selection changes are made by code, so BentukBerubah and
    /// SistemBerubah must not count them as user edits.
    /// </summary>
    bool sistemDiubah = false, sedangMengisi = false;
    readonly List<string> idBentuk = Kosakata.BentukIds();
    readonly List<string> idSistem = Kosakata.SistemIds();
    /// <summary>
    /// PilihanTingkat and LabelTingkat are index-aligned, with label i describing level i; Terbukti
    /// is left out here and added only by PerbaruiTingkat.
    /// </summary>
    static readonly Atribusi[] PilihanTingkat = new[] { Atribusi.BelumSelesai, Atribusi.BanyakTindakan, Atribusi.SatuTindakan };
    static readonly string[] LabelTingkat = new[] {
        Bahasa.Translate("Belum selesai — papan belum diperbaiki"),
        Bahasa.Translate("Banyak tindakan — beberapa hal dikerjakan sekaligus"),
        Bahasa.Translate("Satu tindakan — papan hidup sesudah SATU hal dikerjakan") };
    readonly string idRekaman, namaBerkas, idPapan;
    /// <summary>
    /// When set, the page is a correction: the constructor drops both the initial link and every
    /// link candidate.
    /// </summary>
    readonly Vonis? vonisLama;   // dikoreksi
    readonly Vonis? tautAwal;             // disuguhkan rekaman ini untuk ditautkan
    Window? jendelaInduk;
    /// <summary>
    /// Holds the page's single result; Tutup and JendelaDihancurkan both write to it, but only the
    /// first result sticks.
    /// </summary>
    readonly TaskCompletionSource<Vonis?> penyelesaian = new();

    /// <summary>Jendela yang memuat halaman ini; ditutup saat vonis selesai
    /// atau dibatalkan.</summary>
    public Window? JendelaInduk
    {
        get => jendelaInduk;
        set
        {
            // A Destroying handler is attached once for each new window, so closing the window
            // from outside still ends Completion with null through JendelaDihancurkan.
            if (value != null && !ReferenceEquals(value, jendelaInduk))
            {
                value.Destroying += JendelaDihancurkan;
            }
            jendelaInduk = value;
        }
    }

    /// <summary>Selesai dengan vonis yang disimpan, atau null bila
    /// dibatalkan.</summary>
    public Task<Vonis?> Completion => penyelesaian.Task;

    public VonisPage(string captureId, string berkas, string boardId,
        string bentukAlat, string sistemAlat, Vonis? lama,
        List<Vonis> calonTaut, Vonis? tautAwal = null)
    {
        // Null strings become empty here, which lets later code test Length instead of checking
        // for null.
        idRekaman = captureId ?? "";
        namaBerkas = berkas ?? "";
        idPapan = boardId ?? "";
        vonisLama = lama;
        // A correction never links, so the link section is hidden and the link picker keeps only
        // its "none" entry.
        this.tautAwal = lama != null ? null : tautAwal;
        calonTautan = lama != null ? new List<Vonis>() : calonTaut ?? new List<Vonis>();

        Title = lama == null ? Bahasa.Translate("Vonis") : Bahasa.Translate("Koreksi vonis");
        BackgroundColor = Latar;
        Padding = new Thickness(0);

        pilihTaut = new Picker();   // rekaman yang divonis ini "sesudah" apa
        pilihBentuk = new Picker();
        pilihSistem = new Picker();
        pilihTingkat = new Picker();             // TINGKAT ATRIBUSI
        isianTindakan = new Entry();
        labelGalat = new Microsoft.Maui.Controls.Label();
        isianCatatan = new Entry();
        labelTingkat = new Microsoft.Maui.Controls.Label();

        var panel = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(18, 16, 18, 18)
        };

        panel.Add(BuatKepala());
        panel.Add(BuatPemisah());
        panel.Add(BuatInfoRekaman());

        panel.Add(BuatPemisah());
        panel.Add(BuatJudul(Bahasa.Translate("BENTUK — apa yang DILIHAT alat"), wajib: true));
        panel.Add(BungkusKartu(pilihBentuk));
        panel.Add(BuatPetunjuk(Bahasa.Translate("Sudah terisi jawaban alat. Kalau menurut Anda salah, GANTI — selisih itulah yang dicari korpus ini. Membiarkannya benar juga berharga: korpus butuh tahu kapan alat benar, bukan hanya kapan ia salah.")));

        panel.Add(BuatJudul(Bahasa.Translate("SISTEM — apa yang GAGAL di papan"), wajib: true));
        panel.Add(BungkusKartu(pilihSistem));
        panel.Add(BuatPetunjuk(Bahasa.Translate("Dua sumbu, bukan satu, dan pembedaannya yang membuat korpus ini berguna: bentuk benar dengan sistem salah berarti tabel polanya benar dan PEMETAANNYA yang salah — dua perbaikan yang sama sekali berbeda. Kalau memang tidak tahu, pilih \"tidak tahu\"; itu jawaban yang sah dan jauh lebih berguna daripada tebakan.")));

        // The link section appears only when candidates exist, so for corrections or boards
        // without earlier Vonis entries pilihTaut is never shown.
        if (calonTautan.Count > 0)
        {
            panel.Add(BuatPemisah());
            panel.Add(BuatJudul(Bahasa.Translate("REKAMAN INI ADALAH \"SESUDAH\" DARI"), wajib: false));
            panel.Add(BungkusKartu(pilihTaut));
            panel.Add(BuatPetunjuk(Bahasa.Translate("Papan ini sudah pernah divonis, lalu diperbaiki, lalu direkam ulang — dan rekaman ULANG itulah yang sedang terbuka sekarang. Menautkannya adalah satu-satunya jalan sebuah vonis mencapai \"terbukti\", yaitu satu-satunya tingkat yang menggerakkan bobot alat. Biarkan kosong kalau rekaman ini bukan itu.")));
        }

        panel.Add(BuatJudul(Bahasa.Translate("TINGKAT ATRIBUSI"), wajib: true));
        panel.Add(BungkusKartu(pilihTingkat));
        panel.Add(labelTingkat);

        panel.Add(BuatPemisah());
        panel.Add(BuatJudul(Bahasa.Translate("TINDAKAN"), wajib: false));
        panel.Add(BungkusKartu(isianTindakan));
        panel.Add(BuatPetunjuk(Bahasa.Translate("Apa yang Anda kerjakan pada papan ini. Teks bebas, dan sengaja tidak dibaca mesin mana pun — menutup kosakatanya berarti memilih daftar komponen, dan alat ini berhenti di arahan pengukuran.")));
        panel.Add(BuatJudul(Bahasa.Translate("CATATAN"), wajib: false));
        panel.Add(BungkusKartu(isianCatatan));

        panel.Add(labelGalat);

        panel.Add(BuatTombol());

        Content = new ScrollView { Content = panel };

        // Styling comes before IsiAwal so the pickers and entries are styled before items and
        // selections are set.
        AturGaya();
        IsiAwal(bentukAlat, sistemAlat, lama);
    }

    View BuatKepala()
    {
        var kepala = new VerticalStackLayout { Spacing = 4 };
        kepala.Add(new Microsoft.Maui.Controls.Label
        {
            Text = vonisLama == null ? Bahasa.Translate("VONIS TEKNISI") : Bahasa.Translate("KOREKSI VONIS"),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Aquamarine
        });
        kepala.Add(new Microsoft.Maui.Controls.Label
        {
            Text = vonisLama == null
                ? Bahasa.Translate("Apa yang SEBENARNYA rusak, menurut Anda. Ini satu-satunya jalan alat ini belajar; tanpanya ia hanya mengulang tebakan yang sama selamanya.")
                : Bahasa.Translate("Rekaman ini sudah pernah divonis. Baris baru akan MENGGANTIKAN yang lama — yang lama tetap tersimpan di jurnal, dan riwayatnya tidak hilang."),
            FontSize = 13,
            TextColor = vonisLama == null ? TeksRedup : Amber
        });
        return kepala;
    }

    View BuatInfoRekaman()
    {
        var info = new VerticalStackLayout { Spacing = 2 };
        info.Add(BuatBarisInfo(Bahasa.Translate("REKAMAN"), namaBerkas.Length > 0 ? namaBerkas : Bahasa.Translate("(tidak diketahui)")));
        info.Add(BuatBarisInfo("CAPTURE ID", idRekaman.Length > 0 ? idRekaman : Bahasa.Translate("(tidak ada)")));
        info.Add(BuatBarisInfo("BOARD ID", idPapan.Length > 0 ? idPapan : Bahasa.Translate("(tidak ada)")));

        // Without a capture id the warning shows here and the save button starts disabled;
        // SimpanDiklik checks the same condition again.
        if (idRekaman.Length == 0)
        {
            info.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "⚠  " + Bahasa.Translate("Berkas ini tidak membawa capture id, jadi vonisnya tidak dapat disimpan: jurnal tidak bisa menautkannya ke rekaman. Simpan rekamannya dulu lewat SAVE, buka berkasnya, lalu beri vonis dari situ."),
                FontSize = 12,
                TextColor = Amber,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }
        return info;
    }

    View BuatBarisInfo(string? label, string value)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var l = new Microsoft.Maui.Controls.Label
        {
            Text = label,
            FontSize = 11,
            CharacterSpacing = 1,
            TextColor = TeksRedup
        };
        Grid.SetColumn(l, 0);
        Grid.SetRow(l, 0);
        g.Add(l);

        var v = new Microsoft.Maui.Controls.Label
        {
            Text = value,
            FontSize = 12,
            TextColor = TeksUtama,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        Grid.SetColumn(v, 1);
        Grid.SetRow(v, 0);
        g.Add(v);

        return g;
    }

    Vonis? TautanTerpilih()
    {
        int i = pilihTaut.SelectedIndex;
        // Index 0 is the "none" sentinel and -1 means nothing is selected, so both return null;
        // for example, SelectedIndex 2 maps to calonTautan[1].
        if (i <= 0 || i - 1 >= calonTautan.Count) return null;   // 0 = "bukan sesudah-nya siapa pun"
        return calonTautan[i - 1];
    }

    void PerbaruiTingkat(Vonis? dikoreksi)
    {
        // The current level is read before the list is cleared, so it can be reselected once the
        // list has been rebuilt; if the list is empty, default(Atribusi) is used.
        Atribusi pilihanLama = daftarTingkat.Count > 0 && pilihTingkat.SelectedIndex >= 0 && pilihTingkat.SelectedIndex < daftarTingkat.Count
            ? daftarTingkat[pilihTingkat.SelectedIndex] : default;
        // Terbukti is unlocked only by a linked Vonis whose level is exactly SatuTindakan;
        // BanyakTindakan, BelumSelesai or an already Terbukti link does not unlock it.
        bool sebelumnyaTerbukti = dikoreksi != null && dikoreksi.Tingkat == Atribusi.SatuTindakan;

        daftarTingkat.Clear();
        pilihTingkat.Items.Clear();
        for (int i = 0; i < PilihanTingkat.Length; i++) { daftarTingkat.Add(PilihanTingkat[i]); pilihTingkat.Items.Add(LabelTingkat[i]); }
        if (sebelumnyaTerbukti)
        {
            daftarTingkat.Add(Atribusi.Terbukti);
            pilihTingkat.Items.Add(Bahasa.Translate("TERBUKTI — satu tindakan, dan rekaman ini membuktikannya"));
        }

        // When Terbukti is unlocked it is preselected; otherwise the earlier level is kept if it
        // is still in the list, else index 0 (BelumSelesai) is used.
        int pilih = daftarTingkat.IndexOf(sebelumnyaTerbukti ? Atribusi.Terbukti : pilihanLama);
        pilihTingkat.SelectedIndex = pilih >= 0 ? pilih : 0;

        // The explanation label has three states: green when Terbukti is available, amber naming
        // the linked level when a link cannot unlock it, and amber with instructions when there is
        // no link.
        if (sebelumnyaTerbukti)
        {
            labelTingkat.TextColor = Aquamarine;
            labelTingkat.Text = Bahasa.Translate("Kedua syarat \"terbukti\" terpenuhi: vonis yang Anda taut bertingkat SATU TINDAKAN, dan rekaman ini adalah rekaman sesudahnya. Inilah satu-satunya tingkat yang menggerakkan bobot alat.\n⚠ TURUNKAN KEMBALI kalau rekaman ini memperlihatkan papan yang MASIH rusak. \"Terbukti\" berarti perbaikannya berhasil — bukan sekadar bahwa Anda merekam dua kali.");
        }
        else
        {
            labelTingkat.TextColor = Amber;
            if (dikoreksi != null)
            {
                labelTingkat.Text =
                    string.Format(
                        Bahasa.Translate("Vonis yang Anda taut bertingkat \"{0}\", jadi \"terbukti\" tetap tertutup. Beberapa hal yang dikerjakan sekaligus tidak dapat diatribusikan kepada salah satunya, berapa pun rekaman sesudahnya. Tautannya tetap berguna — ia mencatat bahwa rekaman sesudah perbaikan ini ada."),
                        NamaTingkat(dikoreksi.Tingkat));
            }
            else
            {
                // The last hint depends on whether candidates exist: link here through the picker
                // above, or re-record the board and link from that capture.
                labelTingkat.Text = Bahasa.Translate("\"Terbukti\" belum ada di daftar ini, dan itu disengaja. Ia satu-satunya tingkat yang boleh menggerakkan bobot alat, dan syaratnya BUKTI: satu tindakan, DAN rekaman SESUDAH perbaikan yang tertaut ke vonis yang sama. ") +
                    (calonTautan.Count > 0
                        ? Bahasa.Translate("Tautkan rekaman ini lewat pilihan di atas, dan tingkatnya terbuka sendiri.")
                        : Bahasa.Translate("Rekam ulang papan ini setelah diperbaiki, buka rekaman itu, lalu tautkan di sana."))
                    + Bahasa.Translate(" \"Terbukti\" yang hanya berarti \"teknisi mengetik terbukti\" bukan bukti.");
            }
        }
    }

    static string NamaTingkat(Atribusi t)
    {
        if (t == Atribusi.Terbukti) return Bahasa.Translate("terbukti");
        if (t == Atribusi.SatuTindakan) return Bahasa.Translate("satu tindakan");
        if (t == Atribusi.BanyakTindakan) return Bahasa.Translate("banyak tindakan");
        // Any value other than the three named levels, including BelumSelesai, gets the "belum
        // selesai" label.
        return Bahasa.Translate("belum selesai");
    }

    View BuatPemisah()
    {
        return new BoxView { HeightRequest = 1, Color = Garis, Margin = new Thickness(0, 12, 0, 8) };
    }

    View BuatJudul(string t, bool wajib)
    {
        return new Microsoft.Maui.Controls.Label
        {
            Text = wajib ? t + "  *" : t,
            FontSize = 12,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = wajib ? TeksUtama : TeksRedup,
            Margin = new Thickness(0, 8, 0, 2)
        };
    }

    View BuatPetunjuk(string t)
    {
        return new Microsoft.Maui.Controls.Label
        {
            Text = t,
            FontSize = 12,
            TextColor = TeksRedup,
            Margin = new Thickness(2, 2, 0, 0)
        };
    }

    View BungkusKartu(View v)
    {
        var wadah = new Border
        {
            BackgroundColor = Kartu,
            Stroke = Garis,
            StrokeThickness = 1,
            Padding = new Thickness(8, 0),
            Content = v
        };
        return wadah;
    }

    View BuatTombol()
    {
        var g = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var batal = new Microsoft.Maui.Controls.Button
        {
            Text = Bahasa.Translate("Batal"),
            HeightRequest = 38,
            CornerRadius = 0,
            FontSize = 14,
            BackgroundColor = Kartu,
            TextColor = TeksRedup
        };
        batal.Clicked += BatalDiklik;
        Grid.SetColumn(batal, 0);
        g.Add(batal);

        var simpan = new Microsoft.Maui.Controls.Button
        {
            Text = vonisLama == null ? Bahasa.Translate("Simpan vonis") : Bahasa.Translate("Simpan koreksi"),
            HeightRequest = 38,
            CornerRadius = 0,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            BackgroundColor = Aquamarine,
            TextColor = Latar,
            IsEnabled = idRekaman.Length > 0
        };
        simpan.Clicked += SimpanDiklik;
        Grid.SetColumn(simpan, 1);
        g.Add(simpan);

        return g;
    }

    void AturGaya()
    {
        AturPicker(pilihTaut);
        AturPicker(pilihBentuk);
        AturPicker(pilihSistem);
        AturPicker(pilihTingkat);
        AturIsian(isianTindakan, Bahasa.Translate("mis. cetak ulang IC pengisi daya"));
        AturIsian(isianCatatan, Bahasa.Translate("apa pun yang perlu diingat tentang kasus ini"));

        labelTingkat.FontSize = 12;
        labelTingkat.TextColor = Amber;
        labelTingkat.Margin = new Thickness(2, 2, 0, 0);

        labelGalat.FontSize = 13;
        labelGalat.TextColor = Merah;
        labelGalat.IsVisible = false;
        labelGalat.Margin = new Thickness(0, 12, 0, 0);
    }

    void AturIsian(Entry e, string ph)
    {
        e.Placeholder = ph;
        e.PlaceholderColor = Color.FromArgb("#4A5566");
        e.TextColor = TeksUtama;
        e.BackgroundColor = Colors.Transparent;
        e.FontSize = 15;
        e.HeightRequest = 38;
    }

    void AturPicker(Picker p)
    {
        p.TextColor       = TeksUtama;
        p.TitleColor      = TeksRedup;
        p.BackgroundColor = Colors.Transparent;
        p.FontSize        = 15;
        p.HeightRequest   = 38;
    }

    void IsiAwal(string bentukAlat, string sistemAlat, Vonis? lama)
    {
        sedangMengisi = true;
        for (int i = 0; i < idBentuk.Count; i++) pilihBentuk.Items.Add(Kosakata.BentukLabel(idBentuk[i]));
        for (int i = 0; i < idSistem.Count; i++) pilihSistem.Items.Add(Kosakata.SistemLabel(idSistem[i]));

        pilihTaut.Items.Add(Bahasa.Translate("— bukan rekaman sesudah —"));
        for (int i = 0; i < calonTautan.Count; i++) pilihTaut.Items.Add(LabelVonis(calonTautan[i]));
        pilihTaut.SelectedIndex = 0;

        // For a correction, the old Vonis's non-empty shape and system take priority; otherwise
        // the tool's own answers are used.
        string jumpaBentuk = lama != null && lama.Bentuk.Length > 0 ? lama.Bentuk : bentukAlat;
        string jumpaSistem = lama != null && lama.Sistem.Length > 0 ? lama.Sistem : sistemAlat;

        pilihBentuk.SelectedIndex = IndeksId(idBentuk, jumpaBentuk);
        pilihSistem.SelectedIndex = IndeksId(idSistem, jumpaSistem);
        // Builds the base three-level list with no link, since no link has been applied at this
        // point.
        PerbaruiTingkat(null);

        if (lama != null)
        {
            // A correction whose old level is Terbukti finds no match in the three-level list and
            // shows index 0, but SimpanDiklik later restores Terbukti from vonisLama.
            pilihTingkat.SelectedIndex = IndeksTingkat(lama.Tingkat);
            isianTindakan.Text = lama.Tindakan;
            isianCatatan.Text = lama.Catatan;
        }
        sedangMengisi = false;

        // Handlers are attached only after the prefill, so the selections set above do not mark
        // fields as changed or trigger a link refill.
        pilihTaut.SelectedIndexChanged += TautanBerubah;
        pilihBentuk.SelectedIndexChanged += BentukBerubah;
        pilihSistem.SelectedIndexChanged += SistemBerubah;

        // The initial link is applied after the handlers are attached, so TautanBerubah runs and
        // fills the fields and the level list just as a manual pick would. The link is found by its
        // id, as the candidates come from another read of the journal; one not among them is ignored.
        if (tautAwal != null)
        {
            int i = calonTautan.FindIndex(v => v.VonisId == tautAwal.VonisId);
            if (i >= 0) pilihTaut.SelectedIndex = i + 1;   // 0 = "bukan sesudah-nya siapa pun"
        }
    }

    static string LabelVonis(Vonis v)
    {
        string w = v.Waktu ?? "";
        // Waktu is cut to at most its first 10 characters; a shorter or null value is used as it
        // is or as empty.
        if (w.Length >= 10) w = w.Substring(0, 10);
        return w + "  ·  " + Kosakata.BentukLabel(v.Bentuk)
             + "  ·  " + Kosakata.SistemLabel(v.Sistem)
             + "  ·  " + NamaTingkat(v.Tingkat);
    }

    void TautanBerubah(object? s, EventArgs e)
    {
        // Isi dari vonis tertaut hanya bagian yang belum diubah pengisi.
        Vonis? bertaut = TautanTerpilih();
        // The flag wraps the programmatic picker changes below, so a link refill does not lock the
        // shape or system against later links.
        sedangMengisi = true;
        if (bertaut != null)
        {
            if (!bentukDiubah) pilihBentuk.SelectedIndex = IndeksId(idBentuk, bertaut.Bentuk);
            if (!sistemDiubah) pilihSistem.SelectedIndex = IndeksId(idSistem, bertaut.Sistem);
            // The action is copied from the link only when the field is empty or whitespace, and
            // the notes field is never copied, so typed text is not overwritten.
            if (string.IsNullOrEmpty((isianTindakan.Text ?? "").Trim())) isianTindakan.Text = bertaut.Tindakan;
        }
        // Runs even when the link is cleared (null), which removes Terbukti again and moves the
        // selection to the previous level or to index 0.
        PerbaruiTingkat(bertaut);
        sedangMengisi = false;
    }

    static int IndeksId(List<string> ids, string val)
    {
        // Empty or unknown ids fall back to the "tidak_tahu" entry; if that id is also missing the
        // result is -1, which leaves the picker empty and makes SimpanDiklik report an error.
        if (string.IsNullOrEmpty(val)) return ids.IndexOf("tidak_tahu");
        int i = ids.IndexOf(val);
        return i >= 0 ? i : ids.IndexOf("tidak_tahu");
    }

    int IndeksTingkat(Atribusi t)
    {
        int i = daftarTingkat.IndexOf(t);
        // Levels not in the current list fall back to index 0, the first entry of PilihanTingkat.
        return i >= 0 ? i : 0;
    }

    void SimpanDiklik(object? s, EventArgs e)
    {
        // An index of -1 on any of the three pickers would fail when the lists are indexed below,
        // so saving stops here with a visible error.
        if (pilihBentuk.SelectedIndex < 0 || pilihSistem.SelectedIndex < 0 || pilihTingkat.SelectedIndex < 0)
        { TampilkanGalat(Bahasa.Translate("Bentuk, sistem, dan tingkat atribusi harus terisi. Kalau memang tidak tahu, pilih \"tidak tahu\" — itu jawaban, dan jawaban yang jujur.")); return; }

        if (idRekaman.Length == 0)
        {
            TampilkanGalat(Bahasa.Translate("Berkas ini tidak membawa capture id, jadi vonisnya tidak dapat disimpan: jurnal tidak bisa menautkannya ke rekaman. Simpan rekamannya dulu lewat SAVE, buka berkasnya, lalu beri vonis dari situ."));
            return;
        }
        Vonis? dikoreksi = TautanTerpilih();

        var v = new Vonis();
        v.Bentuk   = idBentuk[pilihBentuk.SelectedIndex];
        v.Sistem   = idSistem[pilihSistem.SelectedIndex];
        v.Tingkat  = daftarTingkat[pilihTingkat.SelectedIndex];
        // Null entry text becomes an empty string, and surrounding whitespace is trimmed before
        // storing.
        v.Tindakan = (isianTindakan.Text ?? "").Trim();
        v.Catatan  = (isianCatatan.Text ?? "").Trim();
        v.BoardId  = idPapan;
        if (idRekaman.Length > 0) v.CaptureId.Add(idRekaman);
        if (namaBerkas.Length > 0) v.Berkas.Add(namaBerkas);

        if (dikoreksi != null)
        {
            // A linked save replaces the linked Vonis and takes over its capture ids and file
            // names without duplicates; for example, current capture B linked to [A] gives
            // CaptureId [B, A].
            v.Menggantikan = dikoreksi.VonisId;

            for (int i = 0; i < dikoreksi.CaptureId.Count; i++)
                if (!v.CaptureId.Contains(dikoreksi.CaptureId[i])) v.CaptureId.Add(dikoreksi.CaptureId[i]);
            for (int i = 0; i < dikoreksi.Berkas.Count; i++)
                if (!v.Berkas.Contains(dikoreksi.Berkas[i])) v.Berkas.Add(dikoreksi.Berkas[i]);

            // The linked Vonis's board id is used only when this capture has none.
            if (string.IsNullOrEmpty(v.BoardId)) v.BoardId = dikoreksi.BoardId;

            // Terbukti survives only when the linked Vonis is SatuTindakan, and is otherwise
            // lowered to SatuTindakan; the same rule applies again in the unlinked branch below.
            if (v.Tingkat == Atribusi.Terbukti && dikoreksi.Tingkat != Atribusi.SatuTindakan)
                v.Tingkat = Atribusi.SatuTindakan;
        }
        else
        {
            if (v.Tingkat == Atribusi.Terbukti) v.Tingkat = Atribusi.SatuTindakan;
        }

        // This runs after the link branch, so for a correction vonisLama decides Menggantikan; the
        // constructor already leaves corrections without link candidates.
        if (vonisLama != null)
        {
            v.Menggantikan = vonisLama.VonisId;

            // A correction never lowers an existing Terbukti, even though the level picker could
            // not show it; only capture ids, not file names, are merged from the old Vonis.
            if (vonisLama.Tingkat == Atribusi.Terbukti) v.Tingkat = Atribusi.Terbukti;
            for (int i = 0; i < vonisLama.CaptureId.Count; i++)
                if (!v.CaptureId.Contains(vonisLama.CaptureId[i])) v.CaptureId.Add(vonisLama.CaptureId[i]);
        }

        Tutup(v);
    }

    void TampilkanGalat(string t)
    {
        labelGalat.Text = t;
        labelGalat.IsVisible = true;
    }

    void BatalDiklik(object? s, EventArgs e)
    {
        Tutup(null);
    }

    /// <summary>
    /// Returning true consumes the back press, so the page is closed only through Tutup and
    /// Completion gets null.
    /// </summary>
    protected override bool OnBackButtonPressed() { Tutup(null); return true; }

    void Tutup(Vonis? v)
    {
        // Only the first call sets the result, so a save followed by a cancel or a window
        // Destroying event keeps the saved Vonis.
        if (!penyelesaian.Task.IsCompleted) penyelesaian.SetResult(v);
        try
        {
            // A hosting window is closed and forgotten; without one, the top modal page is popped
            // without waiting. Any exception while closing is swallowed, and the result has
            // already been set by then.
            if (JendelaInduk != null) { Application.Current!.CloseWindow(JendelaInduk); JendelaInduk = null; }
            else if (Navigation != null && Navigation.ModalStack.Count > 0) _ = Navigation.PopModalAsync(false);
        }
        catch (Exception) { }
    }

    void JendelaDihancurkan(object? s, EventArgs e)
    {
        // TrySetResult does nothing if the page was already completed, so closing a window after
        // saving keeps the saved Vonis.
        penyelesaian.TrySetResult(null);
    }

    void BentukBerubah(object? s, EventArgs e)
    {
        // Changes made by code while sedangMengisi is true are ignored; only user picks lock the
        // shape against later link refills.
        if (!sedangMengisi) bentukDiubah = true;
    }

    void SistemBerubah(object? s, EventArgs e)
    {
        if (!sedangMengisi) sistemDiubah = true;
    }
}
