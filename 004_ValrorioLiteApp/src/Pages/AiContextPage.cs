using Valrorio.Lite.App.Controls;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Satu pertanyaan sebelum isi buffer disalin untuk AI.
///
/// Jawabannya adalah informasi yang tidak ada di buffer: buffer hanya memuat
/// apa yang alat ini baca dari papan. Gejala yang dilihat pengguna dan titik
/// tempat arus diukur tidak pernah masuk ke sana, jadi kotak ini menanyakannya.
/// </summary>
public sealed class AiContextPage : ContentPage
{
    /// <summary>
    /// Urutan menjadi urutan opsi di <see cref="Picker"/>. Indeks yang masuk
    /// <see cref="AiContext.GejalaIndex"/> mengikuti urutan ini.
    /// </summary>
    public static readonly string[] GejalaLabel =
    [
        Bahasa.Translate("Mati Total"),
        ("Stuck Logo"),
        ("Boot Loop"),
        "Boros",
        "Panas",
    ];

    /// <summary>
    /// Kalimat yang masuk buffer—bahasa mekanis, bukan bahasa antarmuka.
    /// Terpisah dari <see cref="GejalaLabel"/> supaya label tampilan tetap pendek.
    /// </summary>
    public static readonly string[] GejalaNilai =
    [
        Bahasa.Translate("mati total - tidak ada tanda hidup sama sekali"),
        Bahasa.Translate("stuck di logo - menyala sampai logo lalu berhenti di sana"),
        Bahasa.Translate("boot loop - berulang kali menyala lalu mati sendiri"),
        Bahasa.Translate("boros baterai - arus diam lebih tinggi daripada wajar"),
        Bahasa.Translate("panas berlebih - suhu naik cepat tanpa beban"),
    ];

    public static readonly string[] KondisiLabel =
    [
        "USB / VBUS 5V",
        ("Baterai / VBAT 4,2V"),
    ];

    /// <summary>
    /// Alasan pemilihan kanal masuk ke buffer, karena angka yang sama baru
    /// bermakna jika pembacanya tahu ia berdiri di mana dalam rangkaian. Arus
    /// yang lewat USB melalui rangkaian pengisian sehingga belum tentu sama
    /// dengan yang ditarik papan.
    /// </summary>
    public static readonly string[] KondisiNilai =
    [
        Bahasa.Translate("arus diukur pada jalur USB (VBUS 5 V) - angkanya arus MASUK, sudah lewat rangkaian pengisian, jadi belum tentu sama dengan arus yang ditarik papan"),
        Bahasa.Translate("arus diukur pada konektor baterai (VBAT 4,2 V) - angkanya arus yang benar-benar ditarik papan, dibaca sebelum rangkaian pengisian"),
    ];

    /// <summary>
    /// Completed once: a chosen context when copying, null when cancelled, on back, or when the
    /// parent window is destroyed. Later calls through TrySetResult are ignored, so only the first
    /// outcome counts.
    /// </summary>
    private readonly TaskCompletionSource<AiContext> completionSource;
    private readonly Picker gejalaPicker;
    private readonly SegmentBar kondisiBar;
    private Window? jendelaInduk;

    /// <summary>
    /// Jendela modal tempat halaman ini dibuka, disuplai oleh pemanggil. Bila
    /// ada, penutupan halaman menutup jendela ini alih-alih memanggil
    /// <c>PopModalAsync</c>.
    /// </summary>
    public Window? JendelaInduk
    {
        get => jendelaInduk;
        set
        {
            // Jika jendela halaman ini hilang tanpa melewati OnBackButtonPressed,
            // task tetap diselesaikan dengan null.
            if (value is not null && value != jendelaInduk) value.Destroying += OnParentWindowDestroying;
            jendelaInduk = value;
        }
    }

    /// <summary>
    /// Callers await this task; despite the non-nullable type it can hold null, which means the
    /// technician gave no answer rather than an empty one.
    /// </summary>
    public Task<AiContext> Completion => completionSource.Task;

    public AiContextPage(int gejalaAwal, int kondisiAwal)
    {
        completionSource = new TaskCompletionSource<AiContext>();
        gejalaPicker = new Picker { Title = Bahasa.Translate("GEJALA"), FontSize = 13, HorizontalOptions = LayoutOptions.Fill };
        kondisiBar = new SegmentBar();
        Title = Bahasa.Translate("Konteks untuk AI");
        // Warna diambil dari sumber daya dinamis supaya ikut berganti saat mode tema berganti.
        SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBg");
        gejalaPicker.SetDynamicResource(Picker.TitleColorProperty, "TextFaint");
        gejalaPicker.SetDynamicResource(Picker.TextColorProperty, "TextPrimary");
        gejalaPicker.SetDynamicResource(VisualElement.BackgroundColorProperty, "Control");
        foreach (string label in GejalaLabel) gejalaPicker.Items.Add(label);
        kondisiBar.SetOptions(Bahasa.Translate("KONDISI SAAT MENGUKUR"), KondisiLabel, KondisiNilai);
        // Starting indices outside the option range are ignored and the control stays unselected,
        // so callers can pass -1 for "no earlier choice".
        if (gejalaAwal >= 0 && gejalaAwal < GejalaLabel.Length) gejalaPicker.SelectedIndex = gejalaAwal;
        if (kondisiAwal >= 0 && kondisiAwal < KondisiLabel.Length) kondisiBar.Select(kondisiAwal);

        Label intro = new Label { Text = Bahasa.Translate("APA YANG SEDANG DIUKUR"), FontSize = 13, FontAttributes = FontAttributes.Bold };
        intro.SetDynamicResource(Label.TextColorProperty, "TextPrimary");
        Label hint = new Label
        {
            Text = Bahasa.Translate("Keduanya boleh dikosongkan. Yang tidak dipilih akan dinyatakan \"tidak dinyatakan\" di dalam prompt — bukan ditebak. Pada KONDISI, tekan sekali lagi pilihan yang sama untuk membatalkannya."),
            FontSize = 10,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        hint.SetDynamicResource(Label.TextColorProperty, "TextMuted");

        // Tombol utama di BAWAH.
        Button go = new Button
        {
            Text = "COPY PROMPT",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 38,
            CornerRadius = 0,
        };
        go.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentDeep");
        go.SetDynamicResource(Button.TextColorProperty, "AccentText");
        go.Clicked += OnCopyClicked;

        Button cancel = new Button
        {
            Text = "Cancel",
            FontSize = 12,
            HeightRequest = 38,
            CornerRadius = 0,
        };
        cancel.SetDynamicResource(VisualElement.BackgroundColorProperty, "Control");
        cancel.SetDynamicResource(Button.TextColorProperty, "TextSecondary");
        cancel.Clicked += OnCancelClicked;

        Grid actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        actions.Add(cancel, 0, 0);
        actions.Add(go, 1, 0);

        VerticalStackLayout page = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(14) };
        page.Add(intro);
        page.Add(gejalaPicker);
        page.Add(kondisiBar);
        page.Add(hint);
        page.Add(actions);

        Content = new ScrollView { Content = page };
    }

    private void OnCopyClicked(object? sender, EventArgs e)
    {
        AiContext context = new AiContext();

        int index = gejalaPicker.SelectedIndex;
        context.GejalaIndex = index;
        // An unselected picker reports -1, which becomes an empty symptom string while GejalaIndex
        // keeps -1; the index always matches GejalaLabel and GejalaNilai because both arrays share
        // one order.
        context.Gejala = index >= 0 && index < GejalaNilai.Length ? GejalaNilai[index] : string.Empty;

        context.KondisiIndex = kondisiBar.SelectedIndex;
        context.Kondisi = kondisiBar.SelectedValue;

        CloseModal(context);
    }

    private void OnCancelClicked(object? sender, EventArgs e) => CloseModal(null);

    protected override bool OnBackButtonPressed()
    {
        CloseModal(null);
        return true;
    }

    private async void CloseModal(AiContext? result)
    {
        // The result is set before any window is closed, so an awaiting caller gets its answer
        // even if the closing below throws.
        completionSource.TrySetResult(result!);

        try
        {
            if (JendelaInduk is not null)
            {
                // When shown in its own window the page closes that window instead of popping the
                // modal stack. Clearing the reference prevents a second CloseWindow on a repeated
                // close.
                Application.Current!.CloseWindow(JendelaInduk);
                JendelaInduk = null;
                return;
            }

            await Navigation.PopModalAsync(false);
        }
        catch (Exception)
        {
            // Penutupan yang gagal diabaikan; Completion sudah terisi di atas.
        }
    }

    private void OnParentWindowDestroying(object? sender, EventArgs e)
    {
        // With TrySetResult, a window being destroyed after a normal close leaves the earlier
        // result untouched.
        completionSource.TrySetResult(null!);
    }
}
