/*
 * Builds a MAUI page that sends commands to an IPicoTool and shows its connection state, current
 * mode and a rolling log. The tool's Log and Berubah events are dispatched onto the page's
 * dispatcher. They then append a log line or refresh the status labels, the mode highlight and the
 * button locks. Clicks on mode and action buttons all go through JalankanSibukAsync, which locks
 * every button made by BuatTombol while the command runs and logs any exception. The profile
 * picker is built only when the tool is a PicoToolPalsu.
 */
using Valrorio.Hal;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Pages;

/// Halaman utama PicoTool — tombol sinyal + pemilih profil + log output.
public sealed partial class PicoToolPage : ContentPage
{
    private readonly IPicoTool _picoTool;
    /// <summary>
    /// Upper bound on kept log lines; TambahLog drops the oldest lines once the list grows past it.
    /// </summary>
    private const int MaksLogBaris = 500;

    private ScrollView _scrollLog;
    private Label _labelStatus;
    private Label _labelModeKini;
    /// <summary>
    /// Read by PerbaruiKunciTombol together with Tersambung, so buttons stay disabled while a
    /// command is running even if the tool is connected.
    /// </summary>
    private bool _sibuk;   // menonaktifkan tombol saat perintah berjalan

    /// <summary>
    /// Backing store for the log; _labelLog.Text is rebuilt from this list on every append.
    /// </summary>
    private readonly List<string> _daftarLog = new List<string>();
    private readonly Label _labelLog = new Label
    {
        FontSize = 11,
        LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>
    /// The parameterless constructor supplies a PicoToolPalsu, which is the only case where
    /// BangunPemilihProfil shows the profile picker.
    /// </summary>
    public PicoToolPage() : this(new PicoToolPalsu())
    {
    }

    public PicoToolPage(IPicoTool alat)
    {
        _picoTool = alat;
        Title = "iPhone Service Tool";
        BackgroundColor = Theme.Current.PageBg;

        // Both handlers only queue work on the dispatcher, so the label and button updates run
        // there whatever thread raised the event.
        alat.Log += TambahLog;
        alat.Berubah += PerbaruiStatus;

        Content = BangunUI();
        // PerbaruiStatus writes to _labelStatus and _labelModeKini, which are null until
        // BangunBilah assigns them, so this refresh has to come after Content is built.
        PerbaruiStatus();
        // Called directly rather than through the dispatching overload, because the constructor is
        // already on the page's thread.
        TambahLog(Bahasa.Translate("siap. Pico belum tersambung ke firmware — perintah masih tiruan."));
    }

    // ------------------------------------------------------------------ UI

    private View BangunBilah()
    {
        // The star column takes the status labels and the auto column sizes to the profile picker,
        // or to the empty Grid when no picker is built.
        Grid bilah = new Grid
        {
            Padding = new Thickness(12, 8),
            BackgroundColor = Theme.Current.Surface,
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        HorizontalStackLayout kiri = new HorizontalStackLayout
        {
            Spacing = 16,
            VerticalOptions = LayoutOptions.Center
        };
        _labelStatus = new Label
        {
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        _labelModeKini = new Label
        {
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.AccentText,
            VerticalOptions = LayoutOptions.Center
        };
        kiri.Add(_labelStatus);
        kiri.Add(_labelModeKini);

        bilah.Add(kiri, 0, 0);
        bilah.Add(BangunPemilihProfil(), 1, 0);

        return bilah;
    }

    private View BangunPemilihProfil()
    {
        // Pemilih profil hanya untuk mode tiruan.
        if (_picoTool is not PicoToolPalsu palsu)
        {
            // An empty Grid keeps column 1 filled for real tools, so BangunBilah can place the
            // result without a null check.
            return new Grid();
        }

        Label lbl = new Label
        {
            Text = Bahasa.Translate("TIPE:"),
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextDim,
            VerticalOptions = LayoutOptions.Center
        };

        Picker pilihan = new Picker
        {
            FontSize = 11,
            WidthRequest = 150,
            TextColor = Theme.Current.TextPrimary,
            BackgroundColor = Theme.Current.ControlQuiet,
            TitleColor = Theme.Current.TextDim
        };

        // Items are matched to the current profile by reference. If no catalog entry is the same
        // object, SelectedIndex stays -1 and nothing is preselected.
        PicoProfil[] daftar = PicoProfilKatalog.Semua;
        for (int i = 0; i < daftar.Length; i++)
        {
            pilihan.Items.Add(daftar[i].Nama);
            if (ReferenceEquals(daftar[i], palsu.Profil))
            {
                // Set before the SelectedIndexChanged handler is attached, so building the picker
                // does not call PakaiProfil.
                pilihan.SelectedIndex = i;
            }
        }

        pilihan.SelectedIndexChanged += (d, e) =>
        {
            int idx = pilihan.SelectedIndex;
            // The bounds check skips the -1 index that Picker reports when the selection is
            // cleared.
            if (idx >= 0 && idx < daftar.Length)
            {
                palsu.PakaiProfil(daftar[idx]);
            }
        };

        HorizontalStackLayout grup = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };
        grup.Add(lbl);
        grup.Add(pilihan);
        return grup;
    }

    // ------------------------------------------------------------------ Tombol

    private readonly Dictionary<PicoMode, Button> _tombolMode = new Dictionary<PicoMode, Button>();
    /// <summary>
    /// _semuaTombol holds every button from BuatTombol so PerbaruiKunciTombol can lock them all.
    /// _tombolMode keeps one button per mode for PerbaruiLampuMode.
    /// </summary>
    private readonly List<Button> _semuaTombol = new List<Button>();

    /// Tombol satu mode — berpasangan dengan teks bantuan di baris bawahnya.
    /// Tombol mode menyala (warna terpilih) selama mode itu masih aktif.
    private View TombolMode(PicoMode mode, string judul, string keterangan)
    {
        Button tombol = BuatTombol(judul, keterangan);
        // Each closure captures its own mode value, so every button sends only the mode it was
        // built for.
        tombol.Clicked += async (d, e) => await JalankanSibukAsync(
            () => _picoTool.SetMode(mode));
        // A second button for the same mode replaces the first in _tombolMode for highlighting,
        // but both stay in _semuaTombol and are still locked.
        _tombolMode[mode] = tombol;
        return BungkusTombol(tombol, keterangan);
    }

    /// Tombol aksi biasa (non-mode) yang juga berkunci selama perintah berjalan.
    private View Tombol(string teks, string keterangan, Func<Task> aksi)
    {
        Button tombol = BuatTombol(teks, keterangan);
        tombol.Clicked += async (d, e) => await JalankanSibukAsync(aksi);
        return BungkusTombol(tombol, keterangan);
    }

    private Button BuatTombol(string teks, string tooltip)
    {
        Button tombol = new Button
        {
            Text = teks,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            HeightRequest = 34,
            WidthRequest = 160,
            CornerRadius = 4,
            Padding = new Thickness(6, 0),
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextPrimary
        };
        // Registering here puts every mode and action button under the busy lock. The CLEAR button
        // in BangunLog is not made here, so it stays usable.
        _semuaTombol.Add(tombol);
        return tombol;
    }

    private View BungkusTombol(Button tombol, string keterangan)
    {
        VerticalStackLayout blok = new VerticalStackLayout
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 8, 6)
        };
        blok.Add(tombol);

        Label lblKet = new Label
        {
            Text = keterangan,
            FontSize = 9,
            TextColor = Theme.Current.TextDim,
            WidthRequest = 160,
            LineBreakMode = LineBreakMode.WordWrap
        };
        blok.Add(lblKet);
        return blok;
    }

    private View Grup(string judul, string catatan, params View[] tombol)
    {
        VerticalStackLayout blok = new VerticalStackLayout
        {
            Spacing = 6,
            Padding = new Thickness(10, 8, 10, 10),
            BackgroundColor = Theme.Current.Surface
        };

        blok.Add(new Label
        {
            Text = judul,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.6,
            TextColor = Theme.Current.TextSecondary
        });

        // The note label is left out for a null or empty note, so the title sits directly above
        // the buttons.
        if (!string.IsNullOrEmpty(catatan))
        {
            blok.Add(new Label
            {
                Text = catatan,
                FontSize = 10,
                TextColor = Theme.Current.TextDim
            });
        }

        // With wrapping on, buttons that do not fit the width (each is 160 wide plus an 8 right
        // margin) flow onto further rows.
        FlexLayout baris = new FlexLayout { Direction = FlexDirection.Row, Wrap = FlexWrap.Wrap };
        for (int i = 0; i < tombol.Length; i++)
        {
            baris.Add(tombol[i]);
        }
        blok.Add(baris);
        return blok;
    }

    private View BangunLog()
    {
        _labelLog.TextColor = Theme.Current.TextSecondary;
        _labelLog.FontFamily = "Consolas";
        _scrollLog = new ScrollView
        {
            Content = _labelLog,
            Padding = new Thickness(8),
            BackgroundColor = Theme.Current.PlotBg,
            VerticalOptions = LayoutOptions.Fill
        };

        Grid kotak = new Grid
        {
            Padding = new Thickness(10, 8, 10, 10),
            RowSpacing = 6,
            BackgroundColor = Theme.Current.Surface,
            VerticalOptions = LayoutOptions.Fill,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        Label judul = new Label
        {
            Text = "LOG",
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.6,
            TextColor = Theme.Current.TextSecondary,
            VerticalOptions = LayoutOptions.Center
        };

        Button bersih = new Button
        {
            Text = "CLEAR",
            FontSize = 10,
            HeightRequest = 26,
            WidthRequest = 70,
            CornerRadius = 4,
            Padding = new Thickness(4, 0),
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextSecondary,
            HorizontalOptions = LayoutOptions.End
        };
        // Clears both the list and the label so the next TambahLog does not bring back the old
        // lines.
        bersih.Clicked += (d, e) =>
        {
            _daftarLog.Clear();
            _labelLog.Text = string.Empty;
        };

        Grid header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        header.Add(judul, 0, 0);
        header.Add(bersih, 1, 0);

        kotak.Add(header, 0, 0);
        kotak.Add(_scrollLog, 0, 1);

        return kotak;
    }

    // ------------------------------------------------------------------ Logika UI

    /// Jalankan aksi dengan seluruh tombol dikunci sampai selesai.
    private async Task JalankanSibukAsync(Func<Task> aksi)
    {
        // The flag is set and the buttons are locked before the await, so a second click cannot
        // start another command while this one runs.
        _sibuk = true;
        PerbaruiKunciTombol();
        try
        {
            await aksi();
        }
        catch (Exception galat)
        {
            // The exception is logged and not rethrown. The finally block then unlocks the buttons
            // whether the command succeeded or failed.
            TambahLog(Bahasa.Translate("galat: ") + galat.Message);
        }
        finally
        {
            _sibuk = false;
            PerbaruiKunciTombol();
        }
    }

    private void PerbaruiKunciTombol()
    {
        // For example, with Tersambung false every button is disabled even when _sibuk is false.
        bool aktif = _picoTool.Tersambung && !_sibuk;
        for (int i = 0; i < _semuaTombol.Count; i++)
        {
            _semuaTombol[i].IsEnabled = aktif;
        }
    }

    private void TambahLog(object? pengirim, string pesan)
    {
        // Runs the string overload on the dispatcher, so the list and label are only touched
        // there.
        Dispatcher.Dispatch(() => TambahLog(pesan));
    }

    private void PerbaruiStatus(object? pengirim, EventArgs e)
    {
        Dispatcher.Dispatch(PerbaruiStatus);
    }

    private void PerbaruiStatus()
    {
        _labelStatus.Text = _picoTool.Tersambung
            ? Bahasa.Translate("PICO: TERSAMBUNG")
            : Bahasa.Translate("PICO: TIDAK ADA");
        _labelStatus.TextColor = _picoTool.Tersambung
            ? Theme.Current.GoodBody
            : Theme.Current.DangerBody;

        PerbaruiLampuMode();
        PerbaruiKunciTombol();
    }

    /// Tandai tombol mode yang sedang aktif.
    private void PerbaruiLampuMode()
    {
        foreach (KeyValuePair<PicoMode, Button> pasangan in _tombolMode)
        {
            // Only the button whose key equals ModeKini gets the Selected colours, and all others
            // are reset to Control, so the previous highlight is cleared.
            bool aktif = pasangan.Key == _picoTool.ModeKini;
            pasangan.Value.BackgroundColor = aktif ? Theme.Current.Selected : Theme.Current.Control;
            pasangan.Value.TextColor = aktif ? Theme.Current.AccentText : Theme.Current.TextPrimary;
        }

        // Tidak_Diketahui shows as "MODE: —". Any other value shows its enum name upper-cased.
        _labelModeKini.Text = _picoTool.ModeKini == PicoMode.Tidak_Diketahui
            ? "MODE: —"
            : "MODE: " + _picoTool.ModeKini.ToString().ToUpperInvariant();
    }

    private void TambahLog(string baris)
    {
        _daftarLog.Add(baris);
        if (_daftarLog.Count > MaksLogBaris)
        {
            // For example, with 501 lines and a cap of 500, RemoveRange(0, 1) drops the single
            // oldest line.
            _daftarLog.RemoveRange(0, _daftarLog.Count - MaksLogBaris);
        }

        // The whole text is rebuilt from the list on each append, so its cost grows with the line
        // count, up to 500 lines.
        _labelLog.Text = string.Join("\n", _daftarLog);

        // Turun otomatis ke baris terbaru
        if (_scrollLog is not null)
        {
            // The null check covers appends made before BangunLog creates the ScrollView. The
            // scroll task is not awaited, so TambahLog stays synchronous.
            _scrollLog.ScrollToAsync(0, _labelLog.Height, false);
        }
    }
}
