/*
 * Builds a form in which the user enters a phone's identity (brand, type, chipset, platform,
 * block-system layout) and the inspection conditions for one recording, and hands the result to
 * the caller through a task. Brand and type look up a chipset, and the chipset drives a platform
 * hint and a block-system pick. Each of these auto-fills stops once the user sets that field by
 * hand, which is tracked by the chipsetDiketik and polaDipilih flags. The sedangMengisi flag marks
 * changes made by code, so event handlers do not mistake them for user input. Save (after
 * validation), Cancel, the back button and destruction of the host window each resolve Completion,
 * and only the first of these counts.
 */
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Mengisi identitas handphone (brand, tipe, chipset, platform,
/// arsitektur block system) dan kondisi pemeriksaan untuk sebuah rekaman.
/// </summary>
public sealed class CaptureFingerprintPage : ContentPage
{
    // Palet Valrorio App
    private static Color Backdrop => Theme.Current.PageBg;
    private static Color Panel => Theme.Current.Surface;
    private static Color Stroke => Theme.Current.SurfaceStroke;
    private static Color TextMain => Theme.Current.TextSecondary;
    private static Color TextDim => Theme.Current.TextGhost;
    private static Color Accent => Theme.Current.Accent;
    private static Color Warn => Theme.Current.WarnAccent;
    private static Color Bad => Theme.Current.Danger;

    private readonly bool dariScope;
    /// <summary>
    /// Set when the user types a chipset, or when the prefill already carries one. While it is
    /// true, a brand or type edit no longer overwrites the chipset from the database.
    /// </summary>
    private bool chipsetDiketik;
    /// <summary>
    /// Set when the user picks a block-system layout, or when the prefill holds a real one
    /// (non-empty and not "unknown"). While it is true, TebakanBorderTerisi leaves the picker
    /// alone.
    /// </summary>
    private bool polaDipilih;
    /// <summary>
    /// True while code is writing the chipset entry or the layout picker, so the change handlers do
    /// not set chipsetDiketik or polaDipilih. Callers save the old value and restore it in finally,
    /// so nested writes keep the outer state.
    /// </summary>
    private bool sedangMengisi;
    private readonly Entry isianBrand = new Entry();
    private readonly Entry isianTipe = new Entry();
    private readonly Entry isianChipset = new Entry();
    private readonly Picker pilihanPlatform = new Picker();
    private readonly Picker pilihanKondisi = new Picker(); // kondisi pemeriksaan
    private readonly Picker pilihanRail = new Picker(); // jalur masuk daya
    private readonly Picker pilihanPola = new Picker(); // arsitektur block system
    private readonly Picker pilihanLcd = new Picker(); // lcd
    private readonly Picker pilihanUsbPc = new Picker(); // usb to pc
    private readonly Picker pilihanBootloader = new Picker(); // bootloader
    private readonly Label keteranganChipset = new Label(); // keterangan chipset dari brand + tipe
    private readonly Label keteranganPlatform = new Label(); // platform yang dibaca dari chipset
    private readonly Label keteranganPola = new Label(); // keterangan arsitektur block system dari chipset
    private readonly Label pesanKurang = new Label();
    private readonly string prosedurRekaman;

    /// <summary>
    /// Jendela yang memuat halaman ini, bila dibuka di jendela sendiri.
    /// Bila ada, jendela itu yang ditutup saat selesai; bila tidak,
    /// halaman ini di-pop dari tumpukan modal.
    /// </summary>
    public Window? JendelaInduk
    {
        get { return jendelaInduk; }
        set
        {
            // A handler is added only for a new, different window, so assigning the same window
            // twice does not subscribe to Destroying twice.
            if (value is not null && !ReferenceEquals(value, jendelaInduk))
            {
                value.Destroying += SaatJendelaDihancurkan;
            }
            jendelaInduk = value;
        }
    }
    private Window? jendelaInduk;

    /// <summary>
    /// TrySetResult is used on it everywhere, so the first outcome (save, cancel, back button or
    /// window destroyed) wins and later attempts are ignored.
    /// </summary>
    private readonly TaskCompletionSource<CaptureFingerprint?> hasil = new TaskCompletionSource<CaptureFingerprint?>();

    /// <summary>Selesai ketika windownya ditutup. null = dibatalkan.</summary>
    public Task<CaptureFingerprint?> Completion
    {
      get { return hasil.Task; }
    }

    public CaptureFingerprintPage(CaptureFingerprint prefill) :
        this(prefill, "power_on")
    {
    }

    /// <param name="prosedur">
    /// Prosedur rekaman; kosong berarti power_on.
    /// </param>
    public CaptureFingerprintPage(CaptureFingerprint? prefill, string prosedur) :
        this(prefill, prosedur, false)
    {
    }

    public CaptureFingerprintPage(CaptureFingerprint? prefill, string prosedur, bool dariScope)
    {
        // Null and "" both fall back to "power_on". Any other value is stored as given and written
        // to Procedure on save.
        prosedurRekaman = string.IsNullOrEmpty(prosedur) ? "power_on" : prosedur;
        this.dariScope = dariScope;
        Title = Bahasa.Translate("Identitas Handphone");
        BackgroundColor = Backdrop;
        Padding = new Thickness(0);

        // Fields are added top to bottom in display order. The labels and notes sit directly under
        // the control they describe.
        VerticalStackLayout deret = new VerticalStackLayout { Spacing = 0, Padding = new Thickness(18, 16, 18, 18) };
        deret.Add(INILabelMuduk());
        deret.Add(BatasTipis());
        deret.Add(NamaKolom("BRAND", true));
        deret.Add(BingkaiAtas(isianBrand));
        deret.Add(NamaKolom("TYPE", true));
        deret.Add(BingkaiAtas(isianTipe));
        deret.Add(CatatanTipis(Bahasa.Translate("Xiaomi · Redmi 9A — tulis apa adanya, EJAAN YANG SAMA setiap kali. Ejaan yang berbeda menghasilkan dua papan berbeda bagi program yang membandingkannya, tanpa satu pun Pesan Error.")));

        deret.Add(NamaKolom("CHIPSET", false));
        deret.Add(BingkaiAtas(isianChipset));
        deret.Add(keteranganChipset);
        deret.Add(keteranganPlatform);

        deret.Add(NamaKolom("PLATFORM", false));
        deret.Add(BingkaiAtas(pilihanPlatform));
        deret.Add(NamaKolom(Bahasa.Translate("ARSITEKTUR BLOCK SYSTEM"), false));
        deret.Add(BingkaiAtas(pilihanPola));
        deret.Add(keteranganPola);
        deret.Add(CatatanTipis(Bahasa.Translate("Susunan block system papan ini. Ratusan tipe handphone, tapi selama chipsetnya sama, susunannya sama — dan sejauh riset 2021 hanya ada EMPAT. Yang membedakan bukan cara kerjanya, melainkan di IC mana kerjanya disimpan. Terisi sendiri dari CHIPSET di atas bila chipsetnya sudah ada di basis data; kalau belum, biarkan \"Belum diketahui\" — jangan ditebak.")));

        deret.Add(BatasTipis());
        deret.Add(NamaKolom(Bahasa.Translate("KELUHAN"), true));
        deret.Add(BingkaiAtas(pilihanKondisi));
        // This note is shown only when the page is opened with dariScope true. The other
        // constructors pass false.
        if (this.dariScope) {
            deret.Add(CatatanTipis(Bahasa.Translate("Terisi DEAD mengikuti panjang rekaman yang dipakai alat. Kalau yang Anda rekam bukan papan mati total, betulkan di sini — yang tersimpan di berkas ini yang dipakai nanti.")));
        }
        deret.Add(CatatanTipis(Bahasa.Translate("Apa yang ANDA LIHAT sebelum mengukur — bukan kesimpulan alat.")));
        deret.Add(NamaKolom("RAIL INPUT", false));
        deret.Add(BingkaiAtas(pilihanRail));
        deret.Add(CatatanTipis(Bahasa.Translate("Lewat mana daya masuk ke Board Handphonenya, lewat USB atau Konektor Battery.")));
        deret.Add(NamaKolom("LCD", false));
        deret.Add(BingkaiAtas(pilihanLcd));
        deret.Add(CatatanTipis(Bahasa.Translate("Penanda #4 adalah layar menyala. Tanpa LCD terpasang, kenaikan arus tinggi itu tidak mungkin ada — dan ketiadaannya BUKAN temuan.")));
        deret.Add(NamaKolom(Bahasa.Translate("USB KE PC"), false));
        deret.Add(BingkaiAtas(pilihanUsbPc));
        deret.Add(CatatanTipis(Bahasa.Translate("Kalau kabel data tersambung ke PC, preloader MediaTek bisa menunggu PC sampai sekitar 10 detik. Masa tunggu itu bukan macet.")));
        deret.Add(NamaKolom("BOOTLOADER", false));
        deret.Add(BingkaiAtas(pilihanBootloader));
        deret.Add(CatatanTipis(Bahasa.Translate("Bootloader terbuka menampilkan layar peringatan sebelum kernel: orange state sekitar 5 detik di MediaTek, ORANGE 10 detik di Snapdragon. Dataran sepanjang itu sesudah logo itu normal.")));

        deret.Add(pesanKurang);
        deret.Add(Tombol());

        Content = new ScrollView { Content = deret };

        // This order matters. Styling and items go first so that Muatlah can set SelectedIndex on
        // filled pickers. Handlers are attached only after Muatlah, so loading the prefill does
        // not mark anything as typed by the user.
        IsiPangkat();
        IsiPilihan();
        Muatlah(prefill);
        Sambungkan();
        // When a board is already chosen app-wide, its brand and type replace the prefill and are
        // locked. This runs after Sambungkan, so the TextChanged events run the chipset, platform
        // and layout auto-fill for that board.
        if (Analysis.PilihanPapan.Kini.AdaPapan)
        {
            isianBrand.Text = Analysis.PilihanPapan.Kini.Merek;
            isianTipe.Text = Analysis.PilihanPapan.Kini.Tipe;
            isianBrand.IsReadOnly = true;
            isianTipe.IsReadOnly = true;
        }
    }

    // --- susunan ---

    private View INILabelMuduk()
    {
        VerticalStackLayout tepi = new VerticalStackLayout { Spacing = 4 };
        tepi.Add(new Label
        {
            Text = Bahasa.Translate("IDENTITAS HANDPHONE"), FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Accent
        });
        tepi.Add(new Label
        {
            Text = Bahasa.Translate("File ini dapat dilihat kembali dan dapat di Analisa melalui \"CURRENT ANALYSIS\"."), FontSize = 13, TextColor = TextDim
        });
        return tepi;
    }

    private View BatasTipis()
    {
        return new BoxView { HeightRequest = 1, Color = Stroke, Margin = new Thickness(0, 12, 0, 8) };
    }

    /// <summary>
    /// isi marks a required field: it adds "  *" to the label and uses the brighter text colour.
    /// </summary>
    private View NamaKolom(string label, bool isi)
    {
        return new Label
        {
            Text = isi ? label + "  *" : label,
            FontSize = 12,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = isi ? TextMain : TextDim,
            Margin = new Thickness(0, 8, 0, 2)
        };
    }

    private View CatatanTipis(string patah)
    {
        return new Label { Text = patah, FontSize = 12, TextColor = TextDim, Margin = new Thickness(2, 2, 0, 0) };
    }

    private View BingkaiAtas(View isi)
    {
        return new Border
        {
            BackgroundColor = Panel,
            Stroke = Stroke,
            StrokeThickness = 1,
            Padding = new Thickness(8, 0),
            Content = isi
        };
    }

    /// <summary>
    /// Save sits in the right column and Cancel in the left. Both route to Selesaikan.
    /// </summary>
    private View Tombol()
    {
        Grid barisi = new Grid();
        barisi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        barisi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        barisi.ColumnSpacing = 8;
        barisi.Margin = new Thickness(0, 16, 0, 0);
        Button batal = new Button
        {
            Text = "Cancel", HeightRequest = 38, CornerRadius = 0, FontSize = 14, BackgroundColor = Panel, TextColor = TextDim
        };
        batal.Clicked += Batal;
        barisi.Add(batal, 0, 0);
        Button simpan = new Button
        {
            Text = "Save", HeightRequest = 38, CornerRadius = 0, FontSize = 14, FontAttributes = FontAttributes.Bold, BackgroundColor = Accent, TextColor = Backdrop
        };
        simpan.Clicked += Simpan;
        barisi.Add(simpan, 1, 0);
        return barisi;
    }

    private void IsiPangkat()
    {
        Entry[] isian = { isianBrand, isianTipe };
        // The loop styles only brand and type (i = 0 and 1). The third example string is the
        // chipset placeholder, which is set separately below.
        string[] contoh = { "Xiaomi", "Redmi 9A", "MT6762 · SM6115 · Exynos 850" };
        for (int i = 0; i < isian.Length; i++)
        {
            Entry ada = isian[i];
            ada.Placeholder = contoh[i];
            ada.PlaceholderColor = Theme.Current.TextFaint;
            ada.TextColor = TextMain;
            ada.BackgroundColor = Colors.Transparent;
            ada.FontSize = 15;
            ada.HeightRequest = 38;
        }
        isianChipset.Placeholder = contoh[2];
        isianChipset.PlaceholderColor = Theme.Current.TextFaint;
        isianChipset.TextColor = TextMain;
        isianChipset.BackgroundColor = Colors.Transparent;
        isianChipset.FontSize = 15;
        isianChipset.HeightRequest = 38;

        Picker[] semuaPilihan = { pilihanPlatform, pilihanKondisi, pilihanRail, pilihanPola, pilihanLcd, pilihanUsbPc, pilihanBootloader };
        foreach (Picker pilihan in semuaPilihan)
        {
            pilihan.TextColor = TextMain;
            pilihan.TitleColor = TextDim;
            pilihan.BackgroundColor = Colors.Transparent;
            pilihan.FontSize = 15;
            pilihan.HeightRequest = 38;
        }

        keteranganPlatform.FontSize = 12; keteranganPlatform.TextColor = Accent; keteranganPlatform.Margin = new Thickness(2, 2, 0, 0);
        // The chipset and layout hints start hidden. The platform hint is hidden or filled by
        // TebakanTerisi.
        keteranganPola.FontSize = 12; keteranganPola.TextColor = Accent; keteranganPola.Margin = new Thickness(2, 2, 0, 0); keteranganPola.IsVisible = false;
        keteranganChipset.FontSize = 12; keteranganChipset.TextColor = Accent; keteranganChipset.Margin = new Thickness(2, 2, 0, 0); keteranganChipset.IsVisible = false;
        pesanKurang.FontSize = 13; pesanKurang.TextColor = Bad; pesanKurang.IsVisible = false; pesanKurang.Margin = new Thickness(0, 12, 0, 0);
    }

    /// <summary>
    /// Items are added in the order of each label array. Cari and Isi map SelectedIndex straight to
    /// the same index in the matching key array, so every label array must line up with its key
    /// array.
    /// </summary>
    private void IsiPilihan()
    {
        foreach (string label in CaptureFingerprint.PlatformLabels)
        {
            pilihanPlatform.Items.Add(label);
        }
        foreach (string label in CaptureFingerprint.ConditionLabels)
        {
            pilihanKondisi.Items.Add(label);
        }
        foreach (string label in CaptureFingerprint.RailInputLabels)
        {
            pilihanRail.Items.Add(label);
        }
        foreach (string label in CaptureFingerprint.PolaLabels)
        {
            pilihanPola.Items.Add(label);
        }
        foreach (string label in CaptureFingerprint.LcdLabels)
        {
            pilihanLcd.Items.Add(label);
        }
        foreach (string label in CaptureFingerprint.UsbPcLabels)
        {
            pilihanUsbPc.Items.Add(label);
        }
        foreach (string label in CaptureFingerprint.BootloaderLabels)
        {
            pilihanBootloader.Items.Add(label);
        }
    }

    private void Muatlah(CaptureFingerprint? awal)
    {
        // A new recording gets defaults: rail "battery", every other picker "unknown". Platform is
        // left at -1, meaning nothing is chosen. The hint refreshes are not run here.
        if (awal == null)
        {
            pilihanKondisi.SelectedIndex = Cari(CaptureFingerprint.ConditionKeys, "unknown");
            pilihanRail.SelectedIndex = Cari(CaptureFingerprint.RailInputKeys, "battery");
            pilihanPola.SelectedIndex = Cari(CaptureFingerprint.PolaKeys, "unknown");
            pilihanLcd.SelectedIndex = Cari(CaptureFingerprint.LcdKeys, "unknown");
            pilihanUsbPc.SelectedIndex = Cari(CaptureFingerprint.UsbPcKeys, "unknown");
            pilihanBootloader.SelectedIndex = Cari(CaptureFingerprint.BootloaderKeys, "unknown");
            return;
        }
        isianBrand.Text = awal.Brand;
        isianTipe.Text = awal.Model;
        isianChipset.Text = awal.Chipset;
        pilihanPlatform.SelectedIndex = Cari(CaptureFingerprint.PlatformKeys, awal.Platform);
        pilihanKondisi.SelectedIndex = Cari(CaptureFingerprint.ConditionKeys, awal.Condition);
        pilihanRail.SelectedIndex = Cari(CaptureFingerprint.RailInputKeys, awal.RailInput);
        pilihanPola.SelectedIndex = Cari(CaptureFingerprint.PolaKeys, awal.Pola);
        pilihanLcd.SelectedIndex = Cari(CaptureFingerprint.LcdKeys, awal.Lcd);
        // A stored value that is not among the current keys gives -1. LCD, USB and bootloader fall
        // back to "unknown", rail falls back to "battery", and layout and condition fall back to
        // "unknown". Platform has no fallback.
        if (pilihanLcd.SelectedIndex < 0)
        {
            pilihanLcd.SelectedIndex = Cari(CaptureFingerprint.LcdKeys, "unknown");
        }
        pilihanUsbPc.SelectedIndex = Cari(CaptureFingerprint.UsbPcKeys, awal.UsbPc);
        if (pilihanUsbPc.SelectedIndex < 0)
        {
            pilihanUsbPc.SelectedIndex = Cari(CaptureFingerprint.UsbPcKeys, "unknown");
        }
        pilihanBootloader.SelectedIndex = Cari(CaptureFingerprint.BootloaderKeys, awal.Bootloader);
        if (pilihanBootloader.SelectedIndex < 0)
        {
            pilihanBootloader.SelectedIndex = Cari(CaptureFingerprint.BootloaderKeys, "unknown");
        }
        if (pilihanRail.SelectedIndex < 0)
        {
            pilihanRail.SelectedIndex = Cari(CaptureFingerprint.RailInputKeys, "battery");
        }
        if (pilihanPola.SelectedIndex < 0)
        {
            pilihanPola.SelectedIndex = Cari(CaptureFingerprint.PolaKeys, "unknown");
        }
        if (pilihanKondisi.SelectedIndex < 0)
        {
            pilihanKondisi.SelectedIndex = Cari(CaptureFingerprint.ConditionKeys, "unknown");
        }
        if (!string.IsNullOrEmpty(awal.Pola) && !string.Equals(awal.Pola, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            polaDipilih = true;
        }
        // A chipset that is only whitespace is not treated as typed, so the database may still
        // fill it.
        if (!string.IsNullOrEmpty((awal.Chipset ?? "").Trim()))
        {
            chipsetDiketik = true;
        }
        // Handlers are not attached yet, so the three hints are computed once by hand to match the
        // loaded values.
        TebakanTerisi();
        SudahPasangSendiriJika();
        TebakanBorderTerisi();
    }

    /// <summary>Letak kunci dalam daftar (tanpa beda huruf besar/kecil); -1 bila tidak ada.</summary>
    private static int Cari(string[] kunci, string? nilai)
    {
        if (nilai == null)
        {
            nilai = "";
        }
        for (int i = 0; i < kunci.Length; i++)
        {
            if (string.Equals(kunci[i], nilai, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    private void Sambungkan()
    {
        isianBrand.TextChanged += TeksSaatBerubah;
        isianTipe.TextChanged += TipeSaatBerubah;
        isianChipset.TextChanged += ChipsetSaatBerubah;
        pilihanPlatform.SelectedIndexChanged += PlatformSaatBerubah;
        pilihanPola.SelectedIndexChanged += PolaSaatBerubah;
    }

    private void PlatformSaatBerubah(object? pengirim, System.EventArgs t)
    {
        TebakanTerisi();
    }

    private void TeksSaatBerubah(object? pengirim, TextChangedEventArgs t)
    {
        SudahPasangSendiriJika();
    }

    private void TipeSaatBerubah(object? pengirim, TextChangedEventArgs t)
    {
        SudahPasangSendiriJika();
    }

    private void ChipsetSaatBerubah(object? pengirim, TextChangedEventArgs t)
    {
        // A user edit marks the chipset as typed. A write from SudahPasangSendiriJika does not.
        // Either way the platform hint and the layout pick are refreshed for the new chipset.
        if (!sedangMengisi)
        {
            chipsetDiketik = true;
        }
        TebakanTerisi();
        TebakanBorderTerisi();
    }

    private void PolaSaatBerubah(object? pengirim, System.EventArgs t)
    {
        // A layout set by TebakanBorderTerisi must not count as a user choice. That method
        // refreshes the layout note itself afterward.
        if (sedangMengisi)
        {
            return;
        }
        polaDipilih = true;
        KetaunganPolaTerisi();
    }

    /// <summary>
    /// Memberi tahu platform yang dibaca dari chipset — tanpa memaksa.
    /// Bila platform sudah dipilih sendiri, tidak perlu memberi tahu.
    /// </summary>
    private void TebakanTerisi()
    {
        // An index above 0 counts as a platform the user chose, so the hint is cleared. Index 0
        // and -1 both still show the reading taken from the chipset.
        if (pilihanPlatform.SelectedIndex > 0)
        {
            keteranganPlatform.Text = "";
            keteranganPlatform.IsVisible = false;
            return;
        }
        string platform = CaptureFingerprint.PlatformFromChipset(isianChipset.Text);
        if (string.IsNullOrEmpty(platform))
        {
            keteranganPlatform.Text = "";
            keteranganPlatform.IsVisible = false;
            return;
        }
        int letak = Cari(CaptureFingerprint.PlatformKeys, platform);
        // If the derived key has no entry in PlatformKeys, the raw key is shown instead of a
        // label.
        string nama = letak >= 0 ? CaptureFingerprint.PlatformLabels[letak] : platform;
        keteranganPlatform.Text = Bahasa.Translate("→ dibaca sebagai ") + nama + Bahasa.Translate(" (masih dapat diubah di bawah)");
        keteranganPlatform.IsVisible = true;
    }

    /// <summary>
    /// Chipset diisi SENDIRI dari BRAND + TYPE bila chipsetnya sudah
    /// ada di basis data (lihat <see cref="TipeChipset"/>), selama
    /// chipset belum diketik sendiri.
    /// </summary>
    private void SudahPasangSendiriJika()
    {
        // The chipset is filled only while the user has not typed one and the database returns a
        // non-empty value. It is written only if it differs from the current text, ignoring case
        // and outer spaces, which avoids a pointless TextChanged cycle.
        if (!chipsetDiketik)
        {
            string chipset = TipeChipset.ChipsetUntuk(isianBrand.Text, isianTipe.Text);
            if (chipset.Length > 0)
            {
                string sekarang = (isianChipset.Text ?? "").Trim();
                if (!string.Equals(chipset, sekarang, StringComparison.OrdinalIgnoreCase))
                {
                    bool sebelumnya = sedangMengisi;
                    sedangMengisi = true;
                    try
                    {
                        // This assignment raises ChipsetSaatBerubah at once. With sedangMengisi
                        // true, that handler refreshes the platform hint and layout pick but does
                        // not set chipsetDiketik.
                        isianChipset.Text = chipset;
                    }
                    finally
                    {
                        sedangMengisi = sebelumnya;
                    }
                }
            }
        }
        // The chipset note is refreshed even when nothing was filled, so it follows every brand
        // and type edit.
        KetaunganChipsetTerisi();
    }

    private void KetaunganChipsetTerisi()
    {
        string keterangan = TipeChipset.Keterangan(isianBrand.Text, isianTipe.Text);
        // Once the chipset has been typed, the database note gets a line saying the typed value is
        // the one used.
        if (chipsetDiketik && keterangan.Length > 0)
        {
            keterangan += Bahasa.Translate("   — ketikan Anda dipakai, basis data hanya memberi tahu.");
        }
        keteranganChipset.Text = keterangan;
        keteranganChipset.IsVisible = keterangan.Length > 0;
    }

    // --- pola ---

    /// <summary>
    /// Chipset itu masuk block system mana — diisi dari basis data
    /// selama pilihannya belum diubah sendiri.
    /// </summary>
    private void TebakanBorderTerisi()
    {
        if (!polaDipilih)
        {
            string pola = ChipsetPola.PolaUntuk(isianChipset.Text);
            // If the database has no layout for this chipset, the picker goes back to "unknown".
            // Example: a chipset that is not listed gives "", then "unknown", and that index is
            // selected if it is not already.
            int letak = Cari(CaptureFingerprint.PolaKeys, pola.Length > 0 ? pola : "unknown");
            if (letak >= 0 && letak != pilihanPola.SelectedIndex)
            {
                bool sebelumnya = sedangMengisi;
                sedangMengisi = true;
                try
                {
                    pilihanPola.SelectedIndex = letak;
                }
                finally
                {
                    sedangMengisi = sebelumnya;
                }
            }
        }
        KetaunganPolaTerisi();
    }

    private void KetaunganPolaTerisi()
    {
        string keterangan = ChipsetPola.Keterangan(isianChipset.Text);
        // When the layout was picked by hand, the database note gets a line saying the hand pick
        // is used.
        if (polaDipilih && keterangan.Length > 0)
        {
            keterangan += Bahasa.Translate("   — pilihan tangan Anda dipakai, basis data hanya memberi tahu.");
        }
        keteranganPola.Text = keterangan;
        keteranganPola.IsVisible = keterangan.Length > 0;
    }

    private void Simpan(object? pengirim, System.EventArgs t)
    {
        // Every picker is stored as its key, not its label. An unselected picker becomes "".
        CaptureFingerprint hala = new CaptureFingerprint();
        hala.Brand = isianBrand.Text;
        hala.Model = isianTipe.Text;
        hala.Chipset = isianChipset.Text;
        // Always "typed" on this page, whatever was prefilled.
        hala.IdentitySource = "typed"; // diketik di sini; USB tidak terlibat
        hala.Procedure = prosedurRekaman;
        hala.Platform = Isi(CaptureFingerprint.PlatformKeys, pilihanPlatform.SelectedIndex);
        hala.Condition = Isi(CaptureFingerprint.ConditionKeys, pilihanKondisi.SelectedIndex);
        hala.RailInput = Isi(CaptureFingerprint.RailInputKeys, pilihanRail.SelectedIndex);
        hala.Pola = Isi(CaptureFingerprint.PolaKeys, pilihanPola.SelectedIndex);
        hala.Lcd = Isi(CaptureFingerprint.LcdKeys, pilihanLcd.SelectedIndex);
        hala.UsbPc = Isi(CaptureFingerprint.UsbPcKeys, pilihanUsbPc.SelectedIndex);
        hala.Bootloader = Isi(CaptureFingerprint.BootloaderKeys, pilihanBootloader.SelectedIndex);
        // Normalize runs before IsComplete, so the completeness check sees the normalized values.
        hala.Normalize();

        string? kurang;
        // On failure the missing fields are listed and the page stays open. Completion is left
        // pending.
        if (!hala.IsComplete(out kurang))
        {
            pesanKurang.Text = Bahasa.Translate("Belum diisi: ") + kurang;
            pesanKurang.IsVisible = true;
            return;
        }

        // The saved brand and type become the app-wide board before the page closes.
        AppShell.PasangPapan(hala.Brand, hala.Model);

        Selesaikan(hala);
    }

    /// <summary>Kunci dari pilihan; kosong bila tidak ada yang dipilih.</summary>
    private static string Isi(string[] kunci, int letak)
    {
        // Guards against -1 (nothing chosen) and any index beyond the key array.
        if (letak < 0 || letak >= kunci.Length)
        {
            return "";
        }
        return kunci[letak];
    }

    private void Batal(object? pengirim, System.EventArgs t)
    {
        Selesaikan(null);
    }

    /// <summary>
    /// Tombol kembali masuk sini. Tanpa ini layar tetap hilang, tetapi
    /// <see cref="Completion"/> tidak pernah selesai.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Selesaikan(null);
        return true;
    }

    private async void Selesaikan(CaptureFingerprint? isian)
    {
        // The result is set before any closing is attempted, so an awaiting caller gets it even if
        // the close throws. When the window's Destroying event later fires, its TrySetResult(null)
        // has no effect.
        hasil.TrySetResult(isian);
        try
        {
            // A page hosted in its own window closes that window. Otherwise it is popped from the
            // modal stack without animation.
            if (jendelaInduk is not null)
            {
                Microsoft.Maui.Controls.Application.Current?.CloseWindow(jendelaInduk);
                jendelaInduk = null;
            }
            else
            {
                await Navigation.PopModalAsync(animated: false);
            }
        }
        catch (System.Exception)
        {
            // sudah ditutup oleh yang lain
        }
    }

    private void SaatJendelaDihancurkan(object? pengirim, System.EventArgs t)
    {
        // Closing the window by any other route resolves Completion with null (cancelled). After a
        // save or cancel, this call changes nothing.
        hasil.TrySetResult(null);
    }
}
