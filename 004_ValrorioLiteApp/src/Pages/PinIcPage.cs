/*
 * Shows a three-column browser for IC pinout data: a left list of IC types from a loaded index
 * (or, on a second tab, the ICs of a chosen phone brand and type), a center canvas drawn by
 * PinIcDrawable, and a right panel with type details and a sortable, filterable pin table. Loading
 * starts on first appearance. Picking an entry loads its type asynchronously and then selects its
 * first package. The package in _gambar.Kemasan is the shared state that the pin table, category
 * picker, legend, dim and blink arrays are rebuilt from. Pan, pinch, wheel and mouse drag feed
 * Zoom and Geser.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Pages;

// IC Pin: database pin IC. Pad-pad kemasan diwarnai menurut kategori,
// nilai dioda (line test), atau statusnya; daftar pin di panel kanan bisa
// dicari dan diurutkan.
public sealed class PinIcPage : ContentPage, ITuanRumahJendela
{
	/// <summary>
	/// Order in which IC categories appear in the category picker; UrutanKategori returns a
	/// category's position here, and a category not listed gets 99 so it sorts after all listed
	/// ones.
	/// </summary>
	private static readonly string[] KategoriUrutan =
	{
		"CHIPSET", "BASEBAND", "POWER", "CHARGER", "PA", "PA POWER",
		"RF", "WIFI", "GPS", "NFC", "AUDIO", "DISPLAY", "LCD LIGHT",
		"LED / FLASH", "SENSOR", "HAPTIC", "USB / SWITCH",
		"INTERNAL STORAGE", "RAM", "OTHER",
	};

	// Kolom tiap baris pin: nomor pin, nama, kategori, dioda.
	private static readonly GridLength[] UkuranKolomPin =
	{
		new(52), GridLength.Star, new(118), new(52),
	};

	/// <summary>
	/// Sort keys of the four pin-table columns, in the same order as UkuranKolomPin and the header
	/// titles; a tapped header stores its key in _kolomUrut, and PembandingUntuk turns it into a
	/// comparison, with any unmatched key falling back to the category comparison.
	/// </summary>
	private static readonly string[] KolomPin = { "pin", "name", "category", "diode" };

	// ----- Katalog IC per HP (Pilih Brand & Type) -----

	// Urutan grup jenis IC.
	private static readonly (string Kelas, string Judul)[] JenisIcUrutan =
	{
		("soc", "SOC / CPU"), ("pmic", "PMIC / POWER"), ("charger", "CHARGER / USB"),
		("rf", "RF TRANSCEIVER"), ("pa_fem", "PA / FEM / RF FRONT-END"),
		("wifi_bt", "WIFI / BT"), ("audio", "AUDIO"),
		("memory", "MEMORY (EMMC / UFS / RAM)"), ("nfc", "NFC"),
		("display", "DISPLAY / LCD"), ("?", "BELUM TERKLASIFIKASI"),
	};

	// Brand yang namanya dua kata; tanpa daftar ini hanya kata pertama yang
	// dianggap brand.
	private static readonly string[] BrandApit = { "BLACK SHARK", "RED MAGIC" };

	/// <summary>
	/// Side column widths; each value sizes both a root grid column and the matching panel's
	/// WidthRequest.
	/// </summary>
	private const double LebarKiri = 260;
	private const double LebarKanan = 400;
	/// <summary>
	/// Height cap for the scrollable phone list in the right panel, so a long list scrolls instead
	/// of pushing the pin table down.
	/// </summary>
	private const double TinggiDaftarHp = 190;

	/// <summary>
	/// Drawable holding the selected package and the canvas view state (scale, offsets, rotation,
	/// mirror, selected pad, dim and blink arrays, colour and text modes); _kanvas only renders it,
	/// so changes here are followed by _kanvas.Invalidate().
	/// </summary>
	private readonly PinIcDrawable _gambar = new();
	private readonly GraphicsView _kanvas = new();
	private readonly Entry _cari = new();
	private readonly Label _ringkasan = new();
	private readonly Picker _pilihKategori = new();
	private readonly Label _jumlahTipe = new();
	private readonly CollectionView _daftarIc = new();
	private readonly Label _statusMuat = new();
	private readonly Label _pesanKanvas = new();
	private readonly Label _infoPin = new();
	private readonly Picker _pilihWarna = new();
	private readonly Picker _pilihTeks = new();
	private readonly Button _tombolCermin = new();
	private readonly Button _tombolPas = new();
	private readonly Button _tombolPutar = new();
	private readonly KotakCentang _autoZoom = new();
	/// <summary>
	/// Toggles _gambar.KedipNyala every 350 ms; MulaiKedip creates it on first use and reuses it
	/// afterwards.
	/// </summary>
	private IDispatcherTimer? _timerKedip;
	/// <summary>
	/// Legend key now blinking, in the forms CocokKunci understands ("kat:…", "st:…", "pad:…",
	/// "ol", "kosong"), or null when nothing blinks; tapping the same key again stops the blink.
	/// </summary>
	private string? _kunciKedip;
	/// <summary>
	/// Legend chip for each blink key, so the blinking chip can be outlined and the outline later
	/// cleared.
	/// </summary>
	private readonly Dictionary<string, Border> _legendaKotak = new(StringComparer.Ordinal);
	private readonly FlexLayout _legenda = new();
	private readonly Border _tooltip = new();
	private readonly Label _tooltipTeks = new();
	/// <summary>
	/// All IC types; null until loading succeeds, and TampilkanDaftarIc does nothing while it is
	/// null.
	/// </summary>
	private IReadOnlyList<EntriIc>? _indeks;
	/// <summary>
	/// Type whose packages are shown; TampilkanIcTanpaData clears it, after which PilihKemasan
	/// ignores chip taps.
	/// </summary>
	private TipeIc? _tipe;
	/// <summary>
	/// Category filter for the IC list; null means all categories.
	/// </summary>
	private string? _kategoriIc;
	/// <summary>
	/// Category keys in the same order as the items of _pilihKategori, with null at position 0 for
	/// the all-categories item, so a picker index maps straight to a key.
	/// </summary>
	private readonly List<string?> _kunciKategoriIc = new();
	/// <summary>
	/// Set while TampilkanDaftarIc replaces the picker items and selection, so OnKategoriIcBerubah
	/// ignores those changes instead of starting another rebuild.
	/// </summary>
	private bool _isiKategoriIc;
	/// <summary>
	/// Entry chosen last; a rebuilt list marks the row that wraps this same object as selected.
	/// </summary>
	private EntriIc? _entriAktif;
	/// <summary>
	/// Rows bound to _daftarIc, kept so a tap can clear the previous row's selection mark.
	/// </summary>
	private List<BarisIc> _barisIc = new();
	/// <summary>
	/// Lets each keystroke cancel the delay started by the previous one, so only the last edit of a
	/// quick burst rebuilds the list.
	/// </summary>
	private CancellationTokenSource? _ctsCari;
	private Grid _akar = null!;
	private readonly Label _judulTipe = new();
	private readonly Border _lencanaKategori = new();
	private readonly Label _teksKategori = new();
	private readonly Label _alias = new();
	private readonly FlexLayout _kemasanChips = new();
	private readonly Label _statistikPin = new();
	private readonly Label _judulHp = new();
	private readonly Label _daftarHp = new();
	private readonly ScrollView _gulirHp = new();
	private readonly Entry _saringPin = new();
	private readonly Picker _pilihKategoriPin = new();
	private readonly CollectionView _daftarPin = new();
	/// <summary>
	/// Pin category keys aligned with the items of _pilihKategoriPin: null at position 0 for all,
	/// and "-" standing for pins with an empty category.
	/// </summary>
	private readonly List<string?> _kunciKategoriPin = new();
	/// <summary>
	/// Set while the pin category picker is filled or reset, so OnKategoriPinBerubah skips
	/// TampilkanPin during those changes.
	/// </summary>
	private bool _isiKategoriPin;
	/// <summary>
	/// Index of the package chip drawn as active.
	/// </summary>
	private int _kemasanAktif;
	/// <summary>
	/// Sort column key and direction; tapping the active column flips the direction, tapping
	/// another column selects it ascending.
	/// </summary>
	private string _kolomUrut = "pin";
	private bool _urutNaik = true;
	/// <summary>
	/// Rows bound to _daftarPin; PilihPin walks them to move the selection mark.
	/// </summary>
	private List<BarisPin> _barisPin = new();
	/// <summary>
	/// Debounce source for the pin filter box, used the same way as _ctsCari.
	/// </summary>
	private CancellationTokenSource? _ctsSaring;
	/// <summary>
	/// Set when loading starts so later appearances don't load again; TerapkanIndeks clears it
	/// after a failed download so the next appearance retries.
	/// </summary>
	private bool _sudahMuat;
	/// <summary>
	/// Raised by each PilihEntriAsync call; a load whose captured number no longer matches has been
	/// overtaken by a later choice, and its progress ticks and result are dropped.
	/// </summary>
	private int _generasiMuat;
	/// <summary>
	/// Header labels of the pin table, filled by BangunKepalaKolom so PerbaruiKepalaKolom can add
	/// the sort arrow.
	/// </summary>
	private readonly Label?[] _kepalaKolom = new Label?[4];
	/// <summary>
	/// Totals of the last pan update; pan events report movement since the gesture began, so the
	/// difference to these values gives the step to apply.
	/// </summary>
	private double _panX;
	private double _panY;
	/// <summary>
	/// True between a pan's Started event and its first Running event, which only records the
	/// baseline.
	/// </summary>
	private bool _panMulai;
	/// <summary>
	/// True while a left-button mouse drag moves the canvas; OnPan ignores pan updates meanwhile so
	/// the same motion is not applied twice.
	/// </summary>
	private bool _sedangGeser;
	/// <summary>
	/// Ensure the native wheel and pointer handlers are attached once, even when HandlerChanged is
	/// raised more than once.
	/// </summary>
	private bool _rodaTerpasang;
	private bool _pointerTerpasang;
	private Grid _panelIc = null!;
	private View _panelHp = null!;
	private Button? _tabIc;
	private Button _tabHp = null!;
	private readonly Picker _pilihBrand = new();
	private readonly Picker _pilihType = new();
	private readonly Entry _cariIcHp = new();
	private readonly Label _hpTerpilih = new();
	private View _barisHp = null!;
	private readonly VerticalStackLayout _daftarIcHp = new() { Spacing = 0 };
	/// <summary>
	/// True while the Brand &amp; Type panel is shown instead of the IC list.
	/// </summary>
	private bool _modeHp;
	/// <summary>
	/// Guards that keep OnBrandBerubah and OnTypeBerubah from reacting while their pickers are
	/// refilled in code.
	/// </summary>
	private bool _isiBrand;
	private bool _isiType;
	/// <summary>
	/// Phone name to the ICs it uses, from DataPinIc.HpIcMap when the catalog is built.
	/// </summary>
	private IReadOnlyDictionary<string, PowerPinRef[]>? _hpIc;
	/// <summary>
	/// Normalized IC type name to its index entry, linking a phone's IC name to pin data; a later
	/// entry with the same normalized name replaces an earlier one.
	/// </summary>
	private readonly Dictionary<string, EntriIc> _entriPerNama = new(StringComparer.Ordinal);
	/// <summary>
	/// Normalized IC name to the ordinally sorted names of the phones using it, used when
	/// DataPinIc.HpPemakai has no phones for a type.
	/// </summary>
	private readonly Dictionary<string, string[]> _hpPerIc = new(StringComparer.Ordinal);
	/// <summary>
	/// Brand to its phones, each list sorted ordinally by model text.
	/// </summary>
	private readonly Dictionary<string, List<ModelEntry>> _modelPerBrand = new(StringComparer.Ordinal);
	/// <summary>
	/// Brand names in ordinal order; brand picker index i maps to entry i - 1, because item 0 is
	/// the prompt.
	/// </summary>
	private readonly List<string> _brand = new();
	/// <summary>
	/// Phones of the chosen brand, with the same one-item offset against the type picker.
	/// </summary>
	private List<ModelEntry> _modelBrand = new();
	/// <summary>
	/// Key of the chosen phone in _hpIc, or null when none is chosen.
	/// </summary>
	private string? _hpAktif;

	/// <summary>
	/// Root grid of the page, exposed for the host interface and passed to InfoNet.TawarkanDi as
	/// the place to show its offer.
	/// </summary>
	public Grid GridAkar => _akar;

	/// <summary>
	/// The layout is built first because the picker colouring and gesture wiring below act on
	/// controls configured there; data loading waits until OnAppearing.
	/// </summary>
	public PinIcPage()
	{
		Title = "IC Pin";
		BackgroundColor = Theme.Current.PageBg;
		Content = BangunTata();
		WarnaPemilih.Pasang(_pilihKategori);
		WarnaPemilih.Pasang(_pilihWarna);
		WarnaPemilih.Pasang(_pilihTeks);
		WarnaPemilih.Pasang(_pilihKategoriPin);
		WarnaPemilih.Pasang(_pilihBrand);
		WarnaPemilih.Pasang(_pilihType);
		PasangGestur();
		PasangRodaMouse();
		PasangGeserMouse();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// Only the first appearance starts loading; the task is not awaited, so the page shows at
		// once and the result arrives through TerapkanIndeks.
		if (_sudahMuat) return;
		_sudahMuat = true;
		_ = MuatIndeksAsync();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// Leaving the page closes InfoNet popups and stops the blink timer so it no longer redraws
		// a hidden canvas.
		InfoNet.TutupSemua();
		HentikanKedip();
	}

	// ============================= Tata letak =============================

	private View BangunTata()
	{
		// The 1-unit gaps show the stroke-coloured background, so they read as dividers: row 0
		// holds the header across all three columns, row 1 the left list, center canvas and right
		// details.
		_akar = new Grid { ColumnSpacing = 1, RowSpacing = 1, BackgroundColor = Theme.Current.SurfaceStroke };
		_akar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		_akar.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		_akar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(LebarKiri)));
		_akar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		_akar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(LebarKanan)));

		var header = BangunHeader();
		_akar.Add(header, 0, 0);
		Grid.SetColumnSpan(header, 3);
		_akar.Add(BangunPanelKiri(), 0, 1);
		_akar.Add(BangunTengah(), 1, 1);
		_akar.Add(BangunPanelKanan(), 2, 1);
		return _akar;
	}

	private View BangunHeader()
	{
		var judul = new Label
		{
			Text = "IC PIN DATABASE", FontSize = 14, FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.5,
			TextColor = Theme.Current.TextPrimary, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 12, 0),
		};

		_cari.Placeholder = Bahasa.Translate("Cari tipe IC atau nama pin (contoh: MT6357, BQ25890, SPMI_DATA)…");
		_cari.FontSize = 13;
		_cari.HeightRequest = 38;
		_cari.MaximumWidthRequest = 560;
		_cari.HorizontalOptions = LayoutOptions.Fill;
		_cari.TextColor = Theme.Current.TextPrimary;
		_cari.PlaceholderColor = Theme.Current.TextDim;
		_cari.BackgroundColor = Theme.Current.Control;
		// Searching stays off until TerapkanIndeks enables it, because there is nothing to search
		// before the index exists.
		_cari.IsEnabled = false;
		_cari.TextChanged += OnCariBerubah;

		_ringkasan.FontSize = 12;
		_ringkasan.TextColor = Theme.Current.TextDim;
		_ringkasan.VerticalOptions = LayoutOptions.Center;
		_ringkasan.Margin = new Thickness(12, 0, 0, 0);

		var bar = new Grid { BackgroundColor = Theme.Current.Surface, Padding = new Thickness(10, 5), ColumnSpacing = 0 };
		bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		bar.Add(judul, 1, 0);
		bar.Add(_cari, 2, 0);
		bar.Add(_ringkasan, 3, 0);
		return bar;
	}

	private View BangunPanelKiri()
	{
		_pilihKategori.FontSize = 13;
		_pilihKategori.HeightRequest = 40;
		_pilihKategori.TextColor = Theme.Current.TextPrimary;
		_pilihKategori.BackgroundColor = Theme.Current.Control;
		_pilihKategori.Margin = new Thickness(8, 6, 8, 2);
		_pilihKategori.SelectedIndexChanged += OnKategoriIcBerubah;

		_jumlahTipe.FontSize = 12;
		_jumlahTipe.TextColor = Theme.Current.TextDim;
		_jumlahTipe.Margin = new Thickness(12, 2, 12, 4);

		_statusMuat.Text = Bahasa.Translate("Membaca data…");
		_statusMuat.FontSize = 12;
		_statusMuat.TextColor = Theme.Current.TextDim;
		_statusMuat.Margin = new Thickness(12, 6, 12, 6);

		// Selection is tracked through BarisIc.Terpilih and the tap handler rather than the
		// CollectionView's own selection.
		_daftarIc.SelectionMode = SelectionMode.None;
		_daftarIc.ItemTemplate = new DataTemplate(BuatBarisIc);

		_panelIc = new Grid();
		_panelIc.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		_panelIc.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		_panelIc.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		_panelIc.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		_panelIc.Add(_pilihKategori, 0, 0);
		_panelIc.Add(_jumlahTipe, 0, 1);
		_panelIc.Add(_statusMuat, 0, 2);
		_panelIc.Add(_daftarIc, 0, 3);

		// The IC panel and the phone panel share one cell of tumpuk; AturModeHp switches their
		// visibility so only one shows.
		_panelHp = BangunPanelHp();
		_panelHp.IsVisible = false;

		var tumpuk = new Grid();
		tumpuk.Add(_panelIc);
		tumpuk.Add(_panelHp);

		var panel = new Grid { BackgroundColor = Theme.Current.Surface, WidthRequest = LebarKiri };
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.Add(BangunTab(), 0, 0);
		panel.Add(tumpuk, 0, 1);
		panel.Add(BangunBawahKiri(), 0, 2);
		return panel;
	}

	/// <summary>
	/// Row template bound to a BarisIc; each binding path below names a property of that row type.
	/// </summary>
	private View BuatBarisIc()
	{
		var nama = new Label
		{
			FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary,
			VerticalOptions = LayoutOptions.Center,
		};
		nama.SetBinding(Label.TextProperty, "Nama");

		var lencanaDioda = BuatLencana("DIODE IC", Color.FromArgb("#233b25"), Color.FromArgb("#95de64"));
		lencanaDioda.SetBinding(VisualElement.IsVisibleProperty, "AdaDiode");
		var lencanaBoardview = BuatLencana("boardview", Color.FromArgb("#1f3044"), Color.FromArgb("#69c0ff"));
		lencanaBoardview.SetBinding(VisualElement.IsVisibleProperty, "AdaBoardview");

		var baris1 = new HorizontalStackLayout { Spacing = 5 };
		baris1.Add(nama);
		baris1.Add(lencanaDioda);
		baris1.Add(lencanaBoardview);

		var titik = new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 2, VerticalOptions = LayoutOptions.Center };
		titik.SetBinding(BoxView.ColorProperty, "WarnaKategori");

		var ket = new Label { FontSize = 11, TextColor = Theme.Current.TextDim, LineBreakMode = LineBreakMode.TailTruncation };
		ket.SetBinding(Label.TextProperty, "Ket");

		var baris2 = new Grid { ColumnSpacing = 5 };
		baris2.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		baris2.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		baris2.Add(titik, 0, 0);
		baris2.Add(ket, 1, 0);

		var hit = new Label { FontSize = 11, TextColor = Theme.Current.WarnBody, LineBreakMode = LineBreakMode.TailTruncation };
		hit.SetBinding(Label.TextProperty, "PinHit");
		hit.SetBinding(VisualElement.IsVisibleProperty, "AdaHit");

		var isi = new VerticalStackLayout { Spacing = 1, Padding = new Thickness(9, 6, 8, 6) };
		isi.Add(baris1);
		isi.Add(baris2);
		isi.Add(hit);

		// Accent bar 3 units wide, visible only on the selected row.
		var penanda = new BoxView { WidthRequest = 3, Color = Theme.Current.Accent };
		penanda.SetBinding(VisualElement.IsVisibleProperty, "Terpilih");

		var garis = new BoxView { HeightRequest = 1, Color = Theme.Current.Divider, VerticalOptions = LayoutOptions.End };

		var sel = new Grid();
		sel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3)));
		sel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		sel.Add(penanda, 0, 0);
		sel.Add(isi, 1, 0);
		// The divider is placed in column 0 and spans both columns, anchored to the bottom of the
		// cell.
		sel.Add(garis, 0, 0);
		Grid.SetColumnSpan(garis, 2);
		sel.SetBinding(VisualElement.BackgroundColorProperty, "Latar");

		// The tap covers the whole cell; OnBarisIcDiketuk reads the BarisIc from the cell's
		// binding context.
		var tap = new TapGestureRecognizer();
		tap.Tapped += OnBarisIcDiketuk;
		sel.GestureRecognizers.Add(tap);
		return sel;
	}

	private static View BuatLencana(string teks, Color latar, Color warnaTeks)
	{
		return new Border
		{
			Content = new Label { Text = teks, FontSize = 10, TextColor = warnaTeks },
			BackgroundColor = latar,
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle { CornerRadius = 3 },
			Padding = new Thickness(5, 0),
			VerticalOptions = LayoutOptions.Center,
		};
	}

	private View BangunBawahKiri()
	{
		var tumpuk = new VerticalStackLayout { Spacing = 0, BackgroundColor = Theme.Current.Surface };
		tumpuk.Add(new BoxView { HeightRequest = 1, Color = Theme.Current.SurfaceStroke, Margin = new Thickness(4, 2, 4, 4) });

		var menu = new Button
		{
			Text = "◀  MENU", FontSize = 11, FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.5,
			HeightRequest = 30, Margin = new Thickness(6, 0, 6, 6), CornerRadius = 4,
			BackgroundColor = Theme.Current.ControlQuiet, TextColor = Theme.Current.TextSecondary,
		};
		menu.Clicked += (_, _) => AppShell.KembaliKePilihan();
		tumpuk.Add(menu);
		return tumpuk;
	}

	private View BangunTengah()
	{
		// OnModeWarnaBerubah and OnModeTeksBerubah cast the selected index straight to WarnaPinIc
		// and TeksPinIc, so these items must follow the enum order.
		AturPicker(_pilihWarna, new[]
		{
			Bahasa.Translate("Warna: kategori pin"), Bahasa.Translate("Warna: nilai dioda"),
			Bahasa.Translate("Warna: status (normal/OL/GND)"),
		});
		AturPicker(_pilihTeks, new[]
		{
			Bahasa.Translate("Teks: nama pin"), Bahasa.Translate("Teks: nomor pin"),
			Bahasa.Translate("Teks: nilai dioda"), Bahasa.Translate("Teks: tidak ada"),
		});
		_pilihWarna.SelectedIndexChanged += OnModeWarnaBerubah;
		_pilihTeks.SelectedIndexChanged += OnModeTeksBerubah;

		AturTombol(_tombolCermin, Bahasa.Translate("Tampak bawah (cermin)"));
		_tombolCermin.Clicked += OnCerminDiklik;
		AturTombol(_tombolPas, Bahasa.Translate("Pas layar"));
		_tombolPas.Clicked += OnPasDiklik;
		AturTombol(_tombolPutar, Bahasa.Translate("Putar"));
		_tombolPutar.Clicked += OnPutarDiklik;

		_autoZoom.Teks = "Auto Zoom";
		_autoZoom.UkuranTeks = 12;
		_autoZoom.WarnaTeks = Theme.Current.TextSecondary;
		_autoZoom.VerticalOptions = LayoutOptions.Center;
		_autoZoom.Margin = new Thickness(4, 0, 6, 4);

		var alat = new FlexLayout
		{
			Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start, Margin = new Thickness(8, 6, 8, 2),
		};
		alat.Add(_pilihWarna);
		alat.Add(_pilihTeks);
		alat.Add(_tombolCermin);
		alat.Add(_tombolPutar);
		alat.Add(_tombolPas);
		alat.Add(_autoZoom);

		// Resizing the canvas refits the package through OnKanvasUkuranBerubah.
		_kanvas.Drawable = _gambar;
		_kanvas.BackgroundColor = Colors.Transparent;
		_kanvas.SizeChanged += OnKanvasUkuranBerubah;

		_pesanKanvas.Text = Bahasa.Translate("Pilih tipe IC.");
		_pesanKanvas.FontSize = 13;
		_pesanKanvas.TextColor = Theme.Current.TextDim;
		_pesanKanvas.HorizontalOptions = LayoutOptions.Center;
		_pesanKanvas.VerticalOptions = LayoutOptions.Center;
		// Input-transparent so taps and gestures reach the canvas underneath; the tooltip below
		// does the same.
		_pesanKanvas.InputTransparent = true;

		_tooltipTeks.FontSize = 12;
		_tooltipTeks.TextColor = Color.FromArgb("#e6e9ef");
		_tooltip.Content = _tooltipTeks;
		_tooltip.BackgroundColor = Color.FromArgb("#cc000000");
		_tooltip.Stroke = Color.FromArgb("#2a313c");
		_tooltip.StrokeShape = new RoundRectangle { CornerRadius = 5 };
		_tooltip.Padding = new Thickness(8, 5);
		_tooltip.HorizontalOptions = LayoutOptions.Start;
		_tooltip.VerticalOptions = LayoutOptions.Start;
		_tooltip.InputTransparent = true;
		_tooltip.IsVisible = false;
		// The tooltip is anchored top-left and moved with TranslationX and TranslationY by
		// TampilkanTooltip.
		_tooltip.MaximumWidthRequest = 360;

		var area = new Grid();
		area.Add(_kanvas);
		area.Add(_pesanKanvas);
		area.Add(_tooltip);

		_legenda.Wrap = FlexWrap.Wrap;
		_legenda.Margin = new Thickness(10, 4, 10, 2);

		_infoPin.FontSize = 12;
		_infoPin.TextColor = Theme.Current.TextPrimary;
		_infoPin.Margin = new Thickness(10, 2, 10, 8);
		var tapInfo = new TapGestureRecognizer();
		// Tapping the info line blinks the selected pad on the canvas, or stops that blink on a
		// second tap.
		tapInfo.Tapped += OnInfoPinDiketuk;
		_infoPin.GestureRecognizers.Add(tapInfo);

		var tengah = new Grid { BackgroundColor = Theme.Current.PageBg };
		tengah.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		tengah.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		tengah.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		tengah.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		tengah.Add(alat, 0, 0);
		tengah.Add(area, 0, 1);
		tengah.Add(_legenda, 0, 2);
		tengah.Add(_infoPin, 0, 3);
		return tengah;
	}

	private static void AturPicker(Picker picker, IList<string> isi)
	{
		// The items are copied into a new list, and the first item is preselected when any exist,
		// otherwise no item.
		picker.ItemsSource = isi.ToList();
		picker.SelectedIndex = isi.Count > 0 ? 0 : -1;
		picker.FontSize = 12;
		picker.TextColor = Theme.Current.TextPrimary;
		picker.TitleColor = Theme.Current.TextDim;
		picker.BackgroundColor = Theme.Current.Control;
		picker.Margin = new Thickness(0, 0, 6, 4);
		picker.MinimumWidthRequest = 150;
	}

	private static void AturTombol(Button tombol, string teks)
	{
		tombol.Text = teks;
		tombol.FontSize = 12;
		tombol.HeightRequest = 32;
		tombol.Padding = new Thickness(10, 0);
		tombol.CornerRadius = 5;
		tombol.Margin = new Thickness(0, 0, 6, 4);
		tombol.BackgroundColor = Theme.Current.ControlQuiet;
		tombol.TextColor = Theme.Current.TextSecondary;
	}

	private void PerbaruiTombolCermin()
	{
		// While mirroring is on, the button gets an outline and coloured text; otherwise it
		// returns to the quiet style.
		_tombolCermin.BorderWidth = _gambar.Cermin ? 1 : 0;
		_tombolCermin.BorderColor = Color.FromArgb("#3aa0ff");
		_tombolCermin.TextColor = _gambar.Cermin ? Color.FromArgb("#3aa0ff") : Theme.Current.TextSecondary;
	}

	// ============================= Memuat data =============================

	private async Task MuatIndeksAsync()
	{
		IDispatcherTimer? timer = null;
		// Without local pin data, a 300 ms timer shows download progress in MB from the content
		// service while DataPinIc loads; ticks before any bytes are read leave the plain message.
		if (!SumberKonten.AdaPinIc)
		{
			_statusMuat.Text = Bahasa.Translate("Mengunduh database IC…");
			timer = Dispatcher.CreateTimer();
			timer.Interval = TimeSpan.FromMilliseconds(300);
			timer.Tick += (_, _) =>
			{
				LayananKonten? layanan = SumberKonten.Layanan;
				if (layanan == null || layanan.PinIcTerbaca <= 0) return;
				_statusMuat.Text = Bahasa.Translate("Mengunduh database IC…") + " " + Mb(layanan.PinIcTerbaca)
					+ (layanan.PinIcSeluruh > 0 ? " / " + Mb(layanan.PinIcSeluruh) : "") + " MB";
			};
			timer.Start();
		}

		var indeks = await DataPinIc.MuatIndeksAsync();
		// Stopping the timer and applying the index are both posted to the main thread, in that
		// order.
		if (timer != null) MainThread.BeginInvokeOnMainThread(timer.Stop);
		MainThread.BeginInvokeOnMainThread(() => TerapkanIndeks(indeks));
	}

	private void TerapkanIndeks(IReadOnlyList<EntriIc>? indeks)
	{
		// A null index means loading failed. Without local data the status asks to check the
		// connection, adds the service's reason when it has one, and clears _sudahMuat so the next
		// appearance retries; with local data it names the file DataPinIc reports as failed.
		if (indeks == null)
		{
			if (!SumberKonten.AdaPinIc) _sudahMuat = false;
			LayananKonten? layanan = SumberKonten.Layanan;
			string sebab = layanan == null ? "" : layanan.SebabGlobal;
			_statusMuat.Text = !SumberKonten.AdaPinIc
				? Bahasa.Translate("Database IC belum bisa diunduh. Periksa koneksi internet.") + (sebab.Length > 0 ? "\n(" + sebab + ")" : "")
				: Bahasa.Translate("Gagal membaca") + " " + DataPinIc.BerkasGagal;
			return;
		}

		// _indeks must be set before BangunKatalogHp, which reads it to link catalog IC names to
		// index entries.
		_indeks = indeks;
		BangunKatalogHp();
		_statusMuat.IsVisible = false;
		_cari.IsEnabled = true;
		// Summary counts types and the packages of all types, e.g. 3 types with 1, 2 and 2
		// packages give "3 tipe IC · 5 kemasan".
		_ringkasan.Text = indeks.Count + " " + Bahasa.Translate("tipe IC") + " · "
			+ indeks.Sum(e => e.Kemasan.Length) + " " + Bahasa.Translate("kemasan");
		TampilkanDaftarIc();
	}

	private static string Mb(long bita)
	{
		// Bytes to binary megabytes with one decimal, e.g. 5,242,880 bytes give "5.0".
		return (bita / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);
	}

	private static int UrutanKategori(string kategori)
	{
		// E.g. "POWER" returns 2; a category not in the list returns 99.
		int i = Array.IndexOf(KategoriUrutan, kategori);
		return i >= 0 ? i : 99;
	}

	// ============================= Daftar tipe IC =============================

	private async void OnCariBerubah(object? sender, TextChangedEventArgs e)
	{
		// Each keystroke cancels the previous wait and starts a new 150 ms one; only a wait that
		// finishes uncancelled rebuilds the list, so typing four characters quickly rebuilds once.
		_ctsCari?.Cancel();
		var cts = new CancellationTokenSource();
		_ctsCari = cts;
		try
		{
			await Task.Delay(150, cts.Token);
		}
		catch (TaskCanceledException)
		{
			return;
		}
		TampilkanDaftarIc();
	}

	private void OnKategoriIcBerubah(object? sender, EventArgs e)
	{
		if (_isiKategoriIc) return;
		int pilihan = _pilihKategori.SelectedIndex;
		// Index 0 is all categories; an index outside the key list is also treated as all.
		_kategoriIc = pilihan > 0 && pilihan < _kunciKategoriIc.Count ? _kunciKategoriIc[pilihan] : null;
		TampilkanDaftarIc();
	}

	private void TampilkanDaftarIc()
	{
		if (_indeks == null) return;

		// The query is normalized through DataPinIc and every entry is tested; category counts
		// come from the matches only, so the picker shows how many results each category has for
		// the current search.
		string kueri = DataPinIc.Normal(_cari.Text);
		var cocok = _indeks.Where(e => DataPinIc.Cocok(e, kueri)).ToList();

		var jumlah = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (var entri in cocok)
			jumlah[entri.Kategori] = jumlah.TryGetValue(entri.Kategori, out int n) ? n + 1 : 1;

		// Categories follow KategoriUrutan. A selected category with no matches is kept with count
		// 0, so the selection survives a narrower search.
		var kategori = jumlah.Keys.OrderBy(UrutanKategori).ToList();
		if (_kategoriIc != null && !jumlah.ContainsKey(_kategoriIc))
			kategori.Add(_kategoriIc);

		var teks = new List<string> { Bahasa.Translate("Semua kategori") + " (" + cocok.Count + ")" };
		_kunciKategoriIc.Clear();
		_kunciKategoriIc.Add(null);
		foreach (string k in kategori)
		{
			_kunciKategoriIc.Add(k);
			teks.Add(k + " (" + (jumlah.TryGetValue(k, out int n) ? n : 0) + ")");
		}

		// The guard keeps OnKategoriIcBerubah from reacting to the items and selection set here.
		_isiKategoriIc = true;
		_pilihKategori.ItemsSource = teks;
		// IndexOf always finds the selected category, because the step above keeps it in the key
		// list.
		_pilihKategori.SelectedIndex = _kategoriIc == null ? 0 : _kunciKategoriIc.IndexOf(_kategoriIc);
		_isiKategoriIc = false;

		var baris = new List<BarisIc>();
		foreach (var entri in cocok)
		{
			// Category filtering happens after counting; each row carries the pins matching the
			// query and is marked selected when it wraps the active entry.
			if (_kategoriIc == null || entri.Kategori == _kategoriIc)
				baris.Add(new BarisIc(entri, DataPinIc.PinCocok(entri, kueri), ReferenceEquals(entri, _entriAktif)));
		}
		_barisIc = baris;
		_daftarIc.ItemsSource = baris;
		_jumlahTipe.Text = baris.Count == 1 ? Bahasa.Translate("1 tipe") : baris.Count + " " + Bahasa.Translate("tipe");
	}

	private void OnBarisIcDiketuk(object? sender, TappedEventArgs e)
	{
		// Clears the mark on every other row, marks this one, stops any blink from the previous
		// package, and starts loading without awaiting.
		if ((sender as BindableObject)?.BindingContext is not BarisIc baris) return;
		foreach (var b in _barisIc)
		{
			if (b.Terpilih && !ReferenceEquals(b, baris)) b.Terpilih = false;
		}
		baris.Terpilih = true;
		HentikanKedip();
		_ = PilihEntriAsync(baris.Entri);
	}

	private async Task PilihEntriAsync(EntriIc entri)
	{
		_entriAktif = entri;
		// The captured generation lets the progress tick and the completion tell whether a newer
		// choice replaced this one.
		int generasi = ++_generasiMuat;
		IDispatcherTimer? timer = null;
		// The loading message and progress timer appear only when this type still has to be
		// loaded.
		if (!DataPinIc.SudahDimuat(entri))
		{
			string pesan = Bahasa.Translate("Memuat") + " " + entri.Kategori + "…";
			_pesanKanvas.Text = pesan;
			_pesanKanvas.IsVisible = true;
			timer = Dispatcher.CreateTimer();
			timer.Interval = TimeSpan.FromMilliseconds(300);
			timer.Tick += (_, _) =>
			{
				LayananKonten? layanan = SumberKonten.Layanan;
				if (generasi != _generasiMuat || layanan == null || layanan.PinIcTerbaca <= 0) return;
				_pesanKanvas.Text = pesan + " " + Mb(layanan.PinIcTerbaca)
					+ (layanan.PinIcSeluruh > 0 ? " / " + Mb(layanan.PinIcSeluruh) : "") + " MB";
			};
			timer.Start();
		}

		var tipe = await DataPinIc.MuatTipeAsync(entri);
		if (timer != null) MainThread.BeginInvokeOnMainThread(timer.Stop);
		MainThread.BeginInvokeOnMainThread(() =>
		{
			// A later PilihEntriAsync has started, so this result is discarded.
			if (generasi != _generasiMuat) return;
			if (tipe == null)
			{
				LayananKonten? layanan = SumberKonten.Layanan;
				string sebab = layanan == null ? "" : layanan.SebabGlobal;
				_pesanKanvas.Text = Bahasa.Translate("Gagal membaca") + " " + entri.Berkas + ".json"
					+ (sebab.Length > 0 ? "\n(" + sebab + ")" : "");
				_pesanKanvas.IsVisible = true;
				return;
			}
			TampilkanTipe(tipe);
		});
	}

	private void TampilkanTipe(TipeIc tipe)
	{
		_tipe = tipe;
		_pesanKanvas.IsVisible = false;
		// The pin filter and category picker are reset under the guard; clearing the text still
		// raises OnSaringPinBerubah, which refreshes the pin list after its delay.
		_isiKategoriPin = true;
		_saringPin.Text = "";
		_pilihKategoriPin.SelectedIndex = 0;
		_isiKategoriPin = false;
		TampilkanInfoTipe(tipe);
		// PilihKemasan returns early when this package object is already on the canvas, skipping
		// the category and pin refresh; sama catches that case so the refresh after the reset
		// still happens.
		bool sama = ReferenceEquals(_gambar.Kemasan, tipe.Kemasan[0]);
		PilihKemasan(0);
		if (sama)
		{
			IsiKategoriPin(_gambar.Kemasan!);
			TampilkanPin();
		}
	}

	private void PilihKemasan(int indeks)
	{
		// Out-of-range indices and a missing type are ignored. The chip highlight updates even for
		// the package already shown; the rest runs only on a real change, after _gambar.Kemasan is
		// set, since the legend and fit read the new package.
		if (_tipe == null || indeks < 0 || indeks >= _tipe.Kemasan.Length) return;
		var kemasan = _tipe.Kemasan[indeks];
		_kemasanAktif = indeks;
		PerbaruiChipKemasan();
		if (ReferenceEquals(_gambar.Kemasan, kemasan)) return;

		_gambar.Kemasan = kemasan;
		_infoPin.Text = "";
		_tooltip.IsVisible = false;
		TampilkanStatistik(kemasan);
		IsiKategoriPin(kemasan);
		TampilkanPin();
		BangunLegenda();
		PasLayar();
	}

	private static string KeteranganKemasan(KemasanIc kemasan)
	{
		// Round pads are labelled BGA. For a package not from boardview, Ref up to and including
		// the first "_IC_" is removed: Ref "A_IC_B" gives "DIODE IC B", a Ref without "_IC_" stays
		// whole, and a null Ref becomes empty.
		string bentuk = kemasan.Bulat ? "BGA" : "pad";
		string sumber = kemasan.DariBoardview
			? Bahasa.Translate("dari boardview")
			: "DIODE IC " + Regex.Replace(kemasan.Ref ?? "", "^.*?_IC_", "");
		return kemasan.JumlahPin + " " + Bahasa.Translate("pin") + " · " + bentuk + " · " + sumber;
	}

	// ============================= Panel kanan: info & daftar pin =============================

	private View BangunPanelKanan()
	{
		_judulTipe.FontSize = 17;
		_judulTipe.FontAttributes = FontAttributes.Bold;
		_judulTipe.TextColor = Theme.Current.TextPrimary;
		_judulTipe.Text = Bahasa.Translate("Belum ada IC yang dipilih.");

		_teksKategori.FontSize = 11;
		_teksKategori.TextColor = Colors.Black;
		_lencanaKategori.Content = _teksKategori;
		_lencanaKategori.StrokeThickness = 0;
		_lencanaKategori.StrokeShape = new RoundRectangle { CornerRadius = 3 };
		_lencanaKategori.Padding = new Thickness(5, 0);
		_lencanaKategori.VerticalOptions = LayoutOptions.Center;
		_lencanaKategori.IsVisible = false;

		_alias.FontSize = 12;
		_alias.TextColor = Theme.Current.TextDim;
		_alias.VerticalOptions = LayoutOptions.Center;
		_alias.LineBreakMode = LineBreakMode.TailTruncation;

		var barisKategori = new HorizontalStackLayout { Spacing = 6 };
		barisKategori.Add(_lencanaKategori);
		barisKategori.Add(_alias);

		_kemasanChips.Wrap = FlexWrap.Wrap;
		_kemasanChips.Margin = new Thickness(0, 6, 0, 0);

		_statistikPin.FontSize = 12;
		_statistikPin.TextColor = Theme.Current.TextDim;
		_statistikPin.Margin = new Thickness(0, 4, 0, 0);

		_judulHp.FontSize = 13;
		_judulHp.FontAttributes = FontAttributes.Bold;
		_judulHp.TextColor = Theme.Current.TextPrimary;
		_judulHp.Margin = new Thickness(0, 8, 0, 0);
		_judulHp.IsVisible = false;

		_daftarHp.FontSize = 15;
		_daftarHp.TextColor = Theme.Current.TextPrimary;
		_gulirHp.Content = _daftarHp;
		_gulirHp.Orientation = ScrollOrientation.Vertical;
		_gulirHp.MaximumHeightRequest = TinggiDaftarHp;
		_gulirHp.IsVisible = false;

		var info = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(12, 10, 12, 8) };
		info.Add(_judulTipe);
		info.Add(barisKategori);
		info.Add(_kemasanChips);
		info.Add(_statistikPin);
		info.Add(_judulHp);
		info.Add(_gulirHp);

		_saringPin.Placeholder = Bahasa.Translate("Saring pin / nama pin…");
		_saringPin.FontSize = 13;
		_saringPin.HeightRequest = 38;
		_saringPin.TextColor = Theme.Current.TextPrimary;
		_saringPin.PlaceholderColor = Theme.Current.TextDim;
		_saringPin.BackgroundColor = Theme.Current.Control;
		_saringPin.Margin = new Thickness(10, 0, 10, 2);
		_saringPin.TextChanged += OnSaringPinBerubah;

		_pilihKategoriPin.FontSize = 13;
		_pilihKategoriPin.HeightRequest = 40;
		_pilihKategoriPin.TextColor = Theme.Current.TextPrimary;
		_pilihKategoriPin.BackgroundColor = Theme.Current.Control;
		_pilihKategoriPin.Margin = new Thickness(10, 0, 10, 4);
		_pilihKategoriPin.SelectedIndexChanged += OnKategoriPinBerubah;

		_daftarPin.SelectionMode = SelectionMode.None;
		_daftarPin.ItemTemplate = new DataTemplate(BuatBarisPin);
		_daftarPin.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;

		var panel = new Grid { BackgroundColor = Theme.Current.Surface, WidthRequest = LebarKanan };
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		panel.Add(info, 0, 0);
		panel.Add(_saringPin, 0, 1);
		panel.Add(_pilihKategoriPin, 0, 2);
		panel.Add(BangunKepalaKolom(), 0, 3);
		panel.Add(_daftarPin, 0, 4);
		return panel;
	}

	private View BangunKepalaKolom()
	{
		string[] judul = { "Pin", Bahasa.Translate("Nama pin"), Bahasa.Translate("Kategori"), Bahasa.Translate("Dioda") };
		var kepala = new Grid { BackgroundColor = Theme.Current.ControlQuiet, Padding = new Thickness(4, 0), ColumnSpacing = 0 };
		for (int i = 0; i < 4; i++)
			kepala.ColumnDefinitions.Add(new ColumnDefinition(UkuranKolomPin[i]));

		for (int i = 0; i < 4; i++)
		{
			// kunci is a new variable per pass, so each header's tap handler sorts by its own
			// column.
			string kunci = KolomPin[i];
			var label = new Label
			{
				Text = judul[i], FontSize = 12, TextColor = Theme.Current.TextDim,
				Padding = new Thickness(3, 6), LineBreakMode = LineBreakMode.TailTruncation,
			};
			var tap = new TapGestureRecognizer();
			tap.Tapped += (_, _) =>
			{
				// Example: sorted by pin ascending, tapping Pin gives descending; tapping Dioda
				// then gives diode ascending.
				_urutNaik = _kolomUrut == kunci ? !_urutNaik : true;
				_kolomUrut = kunci;
				PerbaruiKepalaKolom();
				TampilkanPin();
			};
			label.GestureRecognizers.Add(tap);
			_kepalaKolom[i] = label;
			kepala.Add(label, i, 0);
		}
		PerbaruiKepalaKolom();
		return kepala;
	}

	private void PerbaruiKepalaKolom()
	{
		string[] judul = { "Pin", Bahasa.Translate("Nama pin"), Bahasa.Translate("Kategori"), Bahasa.Translate("Dioda") };
		for (int i = 0; i < 4; i++)
		{
			var label = _kepalaKolom[i];
			// Labels not created yet are skipped; the active column gets ▲ or ▼ and the primary
			// text colour.
			if (label == null) continue;
			bool aktif = KolomPin[i] == _kolomUrut;
			label.Text = judul[i] + (aktif ? (_urutNaik ? " ▲" : " ▼") : "");
			label.TextColor = aktif ? Theme.Current.TextPrimary : Theme.Current.TextDim;
		}
	}

	private View BuatBarisPin()
	{
		// Fixed 26-unit row height, since _daftarPin uses MeasureFirstItem and sizes every row
		// like the first.
		var baris = new Grid { Padding = new Thickness(4, 0), ColumnSpacing = 0, HeightRequest = 26 };
		for (int i = 0; i < 4; i++)
			baris.ColumnDefinitions.Add(new ColumnDefinition(UkuranKolomPin[i]));

		var pin = BuatSel(true);
		pin.SetBinding(Label.TextProperty, "Pin");
		var nama = BuatSel(true);
		nama.SetBinding(Label.TextProperty, "Nama");

		var titik = new BoxView { WidthRequest = 7, HeightRequest = 7, CornerRadius = 2, VerticalOptions = LayoutOptions.Center };
		titik.SetBinding(BoxView.ColorProperty, "WarnaKategori");
		titik.SetBinding(VisualElement.IsVisibleProperty, "AdaKategori");

		var kategori = BuatSel(false);
		kategori.FontSize = 11;
		kategori.TextColor = Theme.Current.TextDim;
		kategori.SetBinding(Label.TextProperty, "Kategori");

		var selKategori = new Grid { ColumnSpacing = 4, Padding = new Thickness(3, 0, 0, 0) };
		selKategori.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		selKategori.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		kategori.Padding = new Thickness(0);
		selKategori.Add(titik, 0, 0);
		selKategori.Add(kategori, 1, 0);

		var dioda = BuatSel(true);
		dioda.SetBinding(Label.TextProperty, "Dioda");

		baris.Add(pin, 0, 0);
		baris.Add(nama, 1, 0);
		baris.Add(selKategori, 2, 0);
		baris.Add(dioda, 3, 0);

		var garis = new BoxView { HeightRequest = 1, Color = Theme.Current.Divider, VerticalOptions = LayoutOptions.End };
		baris.Add(garis, 0, 0);
		Grid.SetColumnSpan(garis, 4);
		baris.SetBinding(VisualElement.BackgroundColorProperty, "Latar");

		var tap = new TapGestureRecognizer();
		tap.Tapped += OnBarisPinDiketuk;
		baris.GestureRecognizers.Add(tap);
		return baris;
	}

	private static Label BuatSel(bool monospace)
	{
		var label = new Label
		{
			FontSize = 12, TextColor = Theme.Current.TextPrimary, VerticalOptions = LayoutOptions.Center,
			LineBreakMode = LineBreakMode.TailTruncation, Padding = new Thickness(3, 0),
		};
		// Pin number, name and diode cells use a monospace font; the category cell does not.
		if (monospace) label.FontFamily = "Consolas";
		return label;
	}

	private void TampilkanInfoTipe(TipeIc tipe)
	{
		_judulTipe.Text = tipe.Tipe;
		// Badge colour comes from PinIcDrawable.WarnaIc, with a fixed fallback colour for
		// categories missing there.
		_lencanaKategori.BackgroundColor = PinIcDrawable.WarnaIc.TryGetValue(tipe.Kategori, out var warna)
			? warna
			: Color.FromArgb("#888888");
		_teksKategori.Text = tipe.Kategori;
		_teksKategori.TextColor = Colors.Black;
		_lencanaKategori.IsVisible = true;
		_alias.Text = tipe.Alias.Length != 0 ? "alias " + string.Join(", ", tipe.Alias) : "";

		// Phones come from DataPinIc.HpPemakai first; the catalog map from BangunKatalogHp fills
		// in only when that list is empty.
		string[] hp = DataPinIc.HpPemakai(tipe.Tipe);
		if (hp.Length == 0 && _hpPerIc.TryGetValue(DataPinIc.Normal(tipe.Tipe), out var dariKatalog))
			hp = dariKatalog;
		bool adaHp = hp.Length != 0;
		_judulHp.IsVisible = adaHp;
		_gulirHp.IsVisible = adaHp;
		if (adaHp)
		{
			_judulHp.Text = Bahasa.Translate("Dipakai di HP") + " (" + hp.Length + ")";
			_daftarHp.Text = string.Join("\n", hp);
		}

		// Chips are added in package order, so chip i belongs to package i; PerbaruiChipKemasan
		// relies on that.
		_kemasanChips.Children.Clear();
		for (int i = 0; i < tipe.Kemasan.Length; i++)
		{
			// The counter is copied because a for-loop variable is shared by all passes; without
			// the copy each chip's tap would read the final value, Kemasan.Length, and
			// PilihKemasan would ignore it.
			int indeks = i;
			var chip = new Border
			{
				Content = new Label { Text = KeteranganKemasan(tipe.Kemasan[i]), FontSize = 12, TextColor = Theme.Current.TextPrimary },
				StrokeShape = new RoundRectangle { CornerRadius = 5 },
				StrokeThickness = 1,
				Padding = new Thickness(8, 3),
				Margin = new Thickness(0, 0, 5, 5),
			};
			var tap = new TapGestureRecognizer();
			tap.Tapped += (_, _) => PilihKemasan(indeks);
			chip.GestureRecognizers.Add(tap);
			_kemasanChips.Add(chip);
		}
	}

	private void PerbaruiChipKemasan()
	{
		for (int i = 0; i < _kemasanChips.Children.Count; i++)
		{
			if (_kemasanChips.Children[i] is not Border chip) continue;
			bool aktif = i == _kemasanAktif;
			chip.Stroke = aktif ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
			chip.BackgroundColor = aktif ? Theme.Current.AccentSurface : Theme.Current.ControlQuiet;
		}
	}

	private void TampilkanStatistik(KemasanIc kemasan)
	{
		int bernama = kemasan.Pins.Count(p => p.Nama.Length > 0);
		int berdioda = kemasan.Pins.Count(p => p.Dioda.HasValue);
		// E.g. 48 pins, 40 named, 36 with a diode value: "Nama pin terisi 40/48 · dioda 36 pin",
		// plus a boardview note when the layout came from boardview.
		_statistikPin.Text = Bahasa.Translate("Nama pin terisi") + " " + bernama + "/" + kemasan.Pins.Length
			+ " · " + Bahasa.Translate("dioda") + " "
			+ (berdioda > 0 ? berdioda + " " + Bahasa.Translate("pin") : Bahasa.Translate("tidak ada"))
			+ (kemasan.DariBoardview ? " · " + Bahasa.Translate("susunan pad dari boardview (tampak atas)") : "");
	}

	private void IsiKategoriPin(KemasanIc kemasan)
	{
		// Remembers the selected key so the same category stays chosen on another package when it
		// exists there; otherwise Math.Max turns IndexOf's -1 into 0, all categories.
		string? dipilih = _pilihKategoriPin.SelectedIndex > 0 && _pilihKategoriPin.SelectedIndex < _kunciKategoriPin.Count
			? _kunciKategoriPin[_pilihKategoriPin.SelectedIndex]
			: null;

		var jumlah = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (var pin in kemasan.Pins)
			jumlah[pin.Kategori] = jumlah.TryGetValue(pin.Kategori, out int n) ? n + 1 : 1;

		var teks = new List<string> { Bahasa.Translate("Semua kategori") };
		_kunciKategoriPin.Clear();
		_kunciKategoriPin.Add(null);
		// Categories by descending pin count; the empty category gets key "-" and a readable
		// label, matching how TampilkanPin reads "-".
		foreach (var kv in jumlah.OrderByDescending(kv => kv.Value))
		{
			_kunciKategoriPin.Add(kv.Key.Length == 0 ? "-" : kv.Key);
			teks.Add((kv.Key.Length == 0 ? Bahasa.Translate("(tanpa kategori)") : kv.Key) + " (" + kv.Value + ")");
		}

		int indeks = dipilih == null ? 0 : Math.Max(0, _kunciKategoriPin.IndexOf(dipilih));
		_isiKategoriPin = true;
		_pilihKategoriPin.ItemsSource = teks;
		_pilihKategoriPin.SelectedIndex = indeks;
		_isiKategoriPin = false;
	}

	private async void OnSaringPinBerubah(object? sender, TextChangedEventArgs e)
	{
		_ctsSaring?.Cancel();
		var cts = new CancellationTokenSource();
		_ctsSaring = cts;
		try
		{
			await Task.Delay(150, cts.Token);
		}
		catch (TaskCanceledException)
		{
			return;
		}
		TampilkanPin();
	}

	private void TampilkanPin()
	{
		var kemasan = _gambar.Kemasan;
		if (kemasan == null)
		{
			_daftarPin.ItemsSource = null;
			return;
		}

		// A pin passes when its number, name and category, joined with spaces and normalized,
		// contain the query, and when it fits the category key; "-" keeps only pins with an empty
		// category.
		string kueri = DataPinIc.Normal(_saringPin.Text);
		int pilihan = _pilihKategoriPin.SelectedIndex;
		string? kategori = pilihan > 0 && pilihan < _kunciKategoriPin.Count ? _kunciKategoriPin[pilihan] : null;

		var lolos = new List<PinIc>();
		foreach (var pin in kemasan.Pins)
		{
			if (kueri.Length > 0
				&& !DataPinIc.Normal(pin.Pin + " " + pin.Nama + " " + pin.Kategori).Contains(kueri, StringComparison.Ordinal))
				continue;
			if (kategori != null && (kategori == "-" ? pin.Kategori.Length > 0 : pin.Kategori != kategori))
				continue;
			lolos.Add(pin);
		}

		// Descending order negates only the column comparison; ties fall back to ascending Indeks
		// in both directions, so equal rows keep a fixed order.
		var banding = PembandingUntuk(_kolomUrut);
		lolos.Sort((x, y) =>
		{
			int hasil = banding(x, y);
			if (!_urutNaik) hasil = -hasil;
			return hasil == 0 ? x.Indeks.CompareTo(y.Indeks) : hasil;
		});

		var baris = new List<BarisPin>(lolos.Count);
		foreach (var pin in lolos)
			baris.Add(new BarisPin(pin, pin.Indeks == _gambar.Terpilih));
		_barisPin = baris;
		_daftarPin.ItemsSource = baris;

		if (kueri.Length > 0 || kategori != null)
		{
			// With a filter active every pad starts dimmed and passing pins are undimmed by their
			// Indeks, which is used as the position in Pins; with no filter, null turns dimming
			// off.
			var redup = new bool[kemasan.Pins.Length];
			for (int i = 0; i < redup.Length; i++) redup[i] = true;
			foreach (var pin in lolos) redup[pin.Indeks] = false;
			_gambar.Redupkan = redup;
		}
		else
		{
			_gambar.Redupkan = null;
		}
		_kanvas.Invalidate();
	}

	private static Comparison<PinIc> PembandingUntuk(string kolom)
	{
		switch (kolom)
		{
			case "pin":
				return (x, y) => DataPinIc.UrutPin(x.Pin, y.Pin);
			case "diode":
				// A missing diode value compares as 9, so in ascending order such pins follow any
				// pin whose value is below 9.
				return (x, y) => x.Dioda.GetValueOrDefault(9).CompareTo(y.Dioda.GetValueOrDefault(9));
			case "name":
				return (x, y) => BandingkanTeks(x.Nama, y.Nama);
			default:
				return (x, y) => BandingkanTeks(x.Kategori, y.Kategori);
		}
	}

	// Teks kosong diurutkan paling belakang.
	private static int BandingkanTeks(string a, string b)
	{
		// Empty text becomes "~", which sorts after ASCII letters and digits in an ordinal
		// case-insensitive compare, so "VCC" < "vdd" < "".
		return string.Compare(a.Length == 0 ? "~" : a, b.Length == 0 ? "~" : b, StringComparison.OrdinalIgnoreCase);
	}

	// ============================= Legenda & kedip =============================

	private void BangunLegenda()
	{
		// The blink is stopped first because the chips and keys it used are removed here.
		HentikanKedip();
		_legenda.Children.Clear();
		_legendaKotak.Clear();
		if (_gambar.Kemasan == null) return;

		if (_gambar.ModeWarna == WarnaPinIc.Dioda)
		{
			// A NaN lower bound means the package has no diode values and gets a single note.
			// Otherwise a three-stop gradient from WarnaGradasi at 0, 0.5 and 1 is labelled with
			// DiodaBawah and DiodaAtas to three decimals, followed by the OL and no-value chips.
			if (double.IsNaN(_gambar.DiodaBawah))
			{
				_legenda.Add(LabelKecil(Bahasa.Translate("Kemasan ini tidak punya nilai dioda")));
				return;
			}

			var gradasi = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
			gradasi.GradientStops.Add(new GradientStop(PinIcDrawable.WarnaGradasi(0), 0f));
			gradasi.GradientStops.Add(new GradientStop(PinIcDrawable.WarnaGradasi(0.5), 0.5f));
			gradasi.GradientStops.Add(new GradientStop(PinIcDrawable.WarnaGradasi(1), 1f));

			var skala = new HorizontalStackLayout { Spacing = 4, Margin = new Thickness(0, 0, 12, 2) };
			skala.Add(LabelKecil(Bahasa.Translate("dioda") + " " + _gambar.DiodaBawah.ToString("0.000", CultureInfo.InvariantCulture)));
			skala.Add(new BoxView { Background = gradasi, WidthRequest = 120, HeightRequest = 10, VerticalOptions = LayoutOptions.Center });
			skala.Add(LabelKecil(_gambar.DiodaAtas.ToString("0.000", CultureInfo.InvariantCulture)));
			_legenda.Add(skala);
			_legenda.Add(BuatButirLegenda(PinIcDrawable.WarnaOl, "OL", "ol"));
			_legenda.Add(BuatButirLegenda(PinIcDrawable.TanpaWarna, Bahasa.Translate("tanpa nilai"), "kosong"));
			return;
		}

		// Category and status modes get one chip per PinIcDrawable.Legenda item, keyed "st:" or
		// "kat:" plus its text; the "(empty)" item maps to an empty value so it matches pins with
		// an empty category or status.
		string awalan = _gambar.ModeWarna == WarnaPinIc.Status ? "st:" : "kat:";
		foreach (var butir in _gambar.Legenda)
		{
			string nilai = butir.Teks == "(empty)" ? "" : butir.Teks;
			_legenda.Add(BuatButirLegenda(butir.Warna, butir.Teks + " " + butir.Jumlah, awalan + nilai));
		}
	}

	private View BuatButirLegenda(Color warna, string teks, string kunci)
	{
		var isi = new HorizontalStackLayout { Spacing = 4 };
		isi.Add(new BoxView { Color = warna, WidthRequest = 10, HeightRequest = 10, CornerRadius = 2, VerticalOptions = LayoutOptions.Center });
		isi.Add(LabelKecil(teks));

		var kotak = new Border
		{
			Content = isi,
			StrokeThickness = 1,
			Stroke = Colors.Transparent,
			StrokeShape = new RoundRectangle { CornerRadius = 4 },
			Padding = new Thickness(4, 1),
			Margin = new Thickness(0, 0, 4, 2),
		};
		var tap = new TapGestureRecognizer();
		tap.Tapped += (_, _) => AlihkanKedip(kunci);
		kotak.GestureRecognizers.Add(tap);
		// Registered by key so MulaiKedip and HentikanKedip can set and clear the outline; a
		// repeated key replaces the earlier chip.
		_legendaKotak[kunci] = kotak;
		return kotak;
	}

	private void AlihkanKedip(string kunci)
	{
		// Tapping the blinking key again stops it; any other key switches the blink to it.
		if (kunci == _kunciKedip)
		{
			HentikanKedip();
			return;
		}
		MulaiKedip(kunci);
	}

	private void MulaiKedip(string kunci)
	{
		var kemasan = _gambar.Kemasan;
		if (kemasan == null) return;
		// Any current blink stops first, then matching pads are marked; with no match, nothing
		// blinks and the previous blink stays stopped.
		HentikanKedip();

		var kedip = new bool[kemasan.Pins.Length];
		var cocok = new List<int>();
		for (int i = 0; i < kemasan.Pins.Length; i++)
		{
			if (CocokKunci(kemasan.Pins[i], i, kunci))
			{
				kedip[i] = true;
				cocok.Add(i);
			}
		}
		if (cocok.Count == 0) return;

		_kunciKedip = kunci;
		_gambar.Kedip = kedip;
		_gambar.KedipNyala = true;
		if (_legendaKotak.TryGetValue(kunci, out var kotak))
			kotak.Stroke = Theme.Current.Accent;
		// With Auto Zoom on, the view moves to the matching pads.
		if (_autoZoom.IsChecked)
			_gambar.Fokus(cocok, (float)_kanvas.Width, (float)_kanvas.Height);

		if (_timerKedip == null)
		{
			_timerKedip = Dispatcher.CreateTimer();
			_timerKedip.Interval = TimeSpan.FromMilliseconds(350);
			_timerKedip.Tick += OnKedipTick;
		}
		_timerKedip.Start();
		_kanvas.Invalidate();
	}

	private void HentikanKedip()
	{
		// Works with nothing blinking: the timer may still be null, and an outline is cleared only
		// when its key is still registered.
		_timerKedip?.Stop();
		if (_kunciKedip != null && _legendaKotak.TryGetValue(_kunciKedip, out var kotak))
			kotak.Stroke = Colors.Transparent;
		_kunciKedip = null;
		_gambar.Kedip = null;
		_kanvas.Invalidate();
	}

	private static bool CocokKunci(PinIc pin, int indeks, string kunci)
	{
		// Keys: "kat:" plus a category, "st:" plus a status, "pad:" plus a pad index ("pad:12"
		// matches only index 12), "ol" for pins without a diode value and with status OL, "kosong"
		// for pins with neither; any other key matches nothing.
		if (kunci.StartsWith("kat:", StringComparison.Ordinal))
			return pin.Kategori == kunci.Substring(4);
		if (kunci.StartsWith("st:", StringComparison.Ordinal))
			return pin.Status == kunci.Substring(3);
		if (kunci.StartsWith("pad:", StringComparison.Ordinal))
			return indeks.ToString() == kunci.Substring(4);
		if (kunci == "ol")
			return !pin.Dioda.HasValue && pin.Status == "OL";
		return kunci == "kosong" && !pin.Dioda.HasValue && pin.Status != "OL";
	}

	private static Label LabelKecil(string teks)
	{
		return new Label { Text = teks, FontSize = 11, TextColor = Theme.Current.TextSecondary, VerticalOptions = LayoutOptions.Center };
	}

	// ============================= Kanvas: zoom, geser, pilih pin =============================

	private void PasLayar()
	{
		// Does nothing without a package; otherwise the drawable computes the fitting scale and
		// offsets for the current canvas size.
		if (_gambar.Kemasan == null) return;
		_gambar.Paskan((float)_kanvas.Width, (float)_kanvas.Height);
		_kanvas.Invalidate();
	}

	private void Zoom(float x, float y, float skala)
	{
		float lama = _gambar.Scale;
		// Skipped before a scale exists or for a non-finite target. The scale is clamped to
		// 0.25–60 times the fit scale and the offset moved so the point under (x, y) stays put:
		// OffsetX 20, scale 2→4, x 100 keeps model point 40, since OffsetX becomes 100 − 80×2 =
		// −60 and (100+60)/4 = 40.
		if (lama <= 0f || !float.IsFinite(skala)) return;
		float pas = _gambar.SkalaPas((float)_kanvas.Width, (float)_kanvas.Height);
		skala = Math.Clamp(skala, pas * 0.25f, pas * 60f);
		float rasio = skala / lama;
		_gambar.OffsetX = x - (x - _gambar.OffsetX) * rasio;
		_gambar.OffsetY = y - (y - _gambar.OffsetY) * rasio;
		_gambar.Scale = skala;
		_kanvas.Invalidate();
	}

	private void Geser(float dx, float dy)
	{
		_gambar.OffsetX += dx;
		_gambar.OffsetY += dy;
		_kanvas.Invalidate();
	}

	private void PilihPin(int indeks, bool dariKanvas)
	{
		_gambar.Terpilih = indeks;
		_kanvas.Invalidate();

		// A canvas tap scrolls the list to the matching row; a list tap zooms the canvas to the
		// pad when Auto Zoom is on, so each source updates the other view.
		BarisPin? aktif = null;
		foreach (var baris in _barisPin)
		{
			baris.Terpilih = baris.Indeks == indeks;
			if (baris.Terpilih) aktif = baris;
		}
		if (dariKanvas && aktif != null)
			_daftarPin.ScrollTo(aktif, null, ScrollToPosition.Center, false);
		if (!dariKanvas && indeks >= 0 && _autoZoom.IsChecked)
			_gambar.Fokus(new[] { indeks }, (float)_kanvas.Width, (float)_kanvas.Height);

		// A negative index, meaning no pad was hit, clears the info line.
		if (indeks < 0 || _gambar.Kemasan == null)
		{
			_infoPin.Text = "";
			return;
		}
		_infoPin.Text = KeteranganPin(_gambar.Kemasan.Pins[indeks], "   ");
	}

	private static string KeteranganPin(PinIc pin, string pemisah)
	{
		// E.g. pin "A1", name "VBAT", category "POWER", diode 0.45 with separator "   " give "A1
		// VBAT   POWER · dioda 0.450"; an empty category shows "—", and OL is added only when
		// there is no value.
		string teks = (pin.Pin.Length > 0 ? pin.Pin + " " : "") + pin.Nama;
		teks = teks + pemisah + (pin.Kategori.Length > 0 ? pin.Kategori : "—");
		if (pin.Dioda.HasValue)
			teks = teks + " · " + Bahasa.Translate("dioda") + " " + pin.Dioda.Value.ToString("0.000", CultureInfo.InvariantCulture);
		else if (pin.Status == "OL")
			teks += " · OL";
		return teks;
	}

	private void TampilkanTooltip(int indeks, double x, double y)
	{
		if (indeks < 0 || _gambar.Kemasan == null)
		{
			_tooltip.IsVisible = false;
			return;
		}
		_tooltipTeks.Text = KeteranganPin(_gambar.Kemasan.Pins[indeks], "\n");
		// Placed 14 units right and below the pointer; when that would pass the canvas edge it
		// moves to the left, e.g. width 500 and x 400 give 414 + 200 > 500, so left becomes 186.
		double kiri = x + 14;
		if (kiri + 200 > _kanvas.Width)
			kiri = Math.Max(0, x - 214);
		_tooltip.TranslationX = kiri;
		_tooltip.TranslationY = y + 14;
		_tooltip.IsVisible = true;
	}

	private void PasangGestur()
	{
		// Tap selects a pad, pan moves the view and pinch zooms; the mouse wheel and drag are
		// added natively once the handler exists.
		var tap = new TapGestureRecognizer();
		tap.Tapped += OnKanvasDiketuk;
		var pan = new PanGestureRecognizer();
		pan.PanUpdated += OnPan;
		var pinch = new PinchGestureRecognizer();
		pinch.PinchUpdated += OnPinch;
		_kanvas.GestureRecognizers.Add(tap);
		_kanvas.GestureRecognizers.Add(pan);
		_kanvas.GestureRecognizers.Add(pinch);
	}

	private void PasangRodaMouse()
	{
		// The native element exists only after the handler is created, so wheel wiring waits for
		// HandlerChanged.
		_kanvas.HandlerChanged += OnHandlerRoda;
	}

	private void PasangGeserMouse()
	{
		_kanvas.HandlerChanged += OnHandlerGeser;
	}

	// ============================= Katalog IC per HP =============================

	private static void PisahBrand(string? nama, out string brand, out string model)
	{
		// A name starting with a BrandApit entry plus a space keeps that two-word brand; otherwise
		// the first word is the brand and the rest the model, e.g. "ABC X1 Pro" gives "ABC" and
		// "X1 Pro", and a one-word name gives an empty model.
		string teks = (nama ?? "").Trim();
		foreach (string apit in BrandApit)
		{
			if (teks.StartsWith(apit + " ", StringComparison.Ordinal))
			{
				brand = apit;
				model = teks.Substring(apit.Length + 1);
				return;
			}
		}
		int spasi = teks.IndexOf(' ');
		if (spasi < 0)
		{
			brand = teks;
			model = "";
			return;
		}
		brand = teks.Substring(0, spasi);
		model = teks.Substring(spasi + 1);
	}

	private void BangunKatalogHp()
	{
		var hpIc = DataPinIc.HpIcMap;
		_hpIc = hpIc;
		// Rebuilds all catalog maps from scratch, so a repeated load does not keep entries from an
		// earlier one.
		_entriPerNama.Clear();
		_modelPerBrand.Clear();
		_brand.Clear();
		_hpPerIc.Clear();

		if (_indeks != null)
		{
			foreach (var entri in _indeks)
				_entriPerNama[DataPinIc.Normal(entri.Tipe)] = entri;
		}

		// Collects, for each normalized IC name, every phone listing it, then sorts each list
		// ordinally into _hpPerIc.
		var pemakai = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		foreach (var hp in hpIc)
		{
			foreach (var ic in hp.Value)
			{
				string kunci = DataPinIc.Normal(ic.Nama);
				if (!pemakai.TryGetValue(kunci, out var daftar))
				{
					daftar = new List<string>();
					pemakai[kunci] = daftar;
				}
				daftar.Add(hp.Key);
			}
		}
		foreach (var kv in pemakai)
		{
			kv.Value.Sort(StringComparer.Ordinal);
			_hpPerIc[kv.Key] = kv.Value.ToArray();
		}

		// Groups phones by the brand from PisahBrand, then sorts brands and each brand's models
		// ordinally.
		foreach (string hp in hpIc.Keys)
		{
			PisahBrand(hp, out string brand, out string model);
			var entri = new ModelEntry { Key = hp, Brand = brand, Model = model };
			if (!_modelPerBrand.TryGetValue(brand, out var daftar))
			{
				daftar = new List<ModelEntry>();
				_modelPerBrand[brand] = daftar;
			}
			daftar.Add(entri);
		}
		_brand.AddRange(_modelPerBrand.Keys);
		_brand.Sort(StringComparer.Ordinal);
		foreach (var daftar in _modelPerBrand.Values)
			daftar.Sort((x, y) => string.Compare(x.Model, y.Model, StringComparison.Ordinal));

		// Resets both pickers to their prompts for the new catalog.
		IsiBrand();
	}

	private View BangunTab()
	{
		_tabIc = BuatTab(Bahasa.Translate("IC"));
		_tabHp = BuatTab(Bahasa.Translate("Brand & Type"));
		_tabIc.Clicked += OnTabIcDiklik;
		_tabHp.Clicked += OnTabHpDiklik;

		var tab = new Grid { ColumnSpacing = 0, BackgroundColor = Theme.Current.Surface };
		tab.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		tab.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		tab.Add(_tabIc, 0, 0);
		tab.Add(_tabHp, 1, 0);
		PerbaruiTab();
		return tab;
	}

	private static Button BuatTab(string teks)
	{
		return new Button
		{
			Text = teks, FontSize = 12, HeightRequest = 38, CornerRadius = 0, Padding = new Thickness(2, 0),
		};
	}

	private void PerbaruiTab()
	{
		// Nothing to style until BangunTab has created the buttons; the active tab gets the accent
		// background and white text.
		if (_tabIc == null) return;
		_tabIc.BackgroundColor = _modeHp ? Theme.Current.ControlQuiet : Theme.Current.Accent;
		_tabIc.TextColor = _modeHp ? Theme.Current.TextSecondary : Colors.White;
		_tabHp.BackgroundColor = _modeHp ? Theme.Current.Accent : Theme.Current.ControlQuiet;
		_tabHp.TextColor = _modeHp ? Colors.White : Theme.Current.TextSecondary;
	}

	private void AturModeHp(bool modeHp)
	{
		// Only one of the two left panels is visible at a time; the tab colours follow the mode.
		_modeHp = modeHp;
		_panelIc.IsVisible = !modeHp;
		_panelHp.IsVisible = modeHp;
		PerbaruiTab();
	}

	private View BangunPanelHp()
	{
		_pilihBrand.FontSize = 13;
		_pilihBrand.HeightRequest = 40;
		_pilihBrand.TextColor = Theme.Current.TextPrimary;
		_pilihBrand.BackgroundColor = Theme.Current.Control;
		_pilihBrand.SelectedIndexChanged += OnBrandBerubah;

		_pilihType.FontSize = 13;
		_pilihType.HeightRequest = 40;
		_pilihType.TextColor = Theme.Current.TextPrimary;
		_pilihType.BackgroundColor = Theme.Current.Control;
		_pilihType.SelectedIndexChanged += OnTypeBerubah;

		var pemilih = new Grid { ColumnSpacing = 6, RowSpacing = 2, Margin = new Thickness(8, 6, 8, 2) };
		pemilih.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		pemilih.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		pemilih.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		pemilih.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		pemilih.Add(LabelJudul(Bahasa.Translate("Pilih Brand")), 0, 0);
		pemilih.Add(LabelJudul(Bahasa.Translate("Pilih Type")), 1, 0);
		pemilih.Add(_pilihBrand, 0, 1);
		pemilih.Add(_pilihType, 1, 1);

		_cariIcHp.Placeholder = Bahasa.Translate("cari nama IC (mis. PM8, MT6358, WCN)…");
		_cariIcHp.FontSize = 13;
		_cariIcHp.HeightRequest = 38;
		_cariIcHp.TextColor = Theme.Current.TextPrimary;
		_cariIcHp.PlaceholderColor = Theme.Current.TextDim;
		_cariIcHp.BackgroundColor = Theme.Current.Control;
		_cariIcHp.Margin = new Thickness(8, 2, 8, 4);
		_cariIcHp.TextChanged += OnCariIcHpBerubah;

		var ganti = new Button
		{
			Text = "◀ " + Bahasa.Translate("ganti HP"), FontSize = 11, HeightRequest = 30, Padding = new Thickness(6, 0),
			BackgroundColor = Theme.Current.ControlQuiet, TextColor = Theme.Current.TextSecondary,
			VerticalOptions = LayoutOptions.Center,
		};
		ganti.Clicked += OnGantiHpDiklik;

		_hpTerpilih.FontSize = 13;
		_hpTerpilih.FontAttributes = FontAttributes.Bold;
		_hpTerpilih.TextColor = Theme.Current.Accent;
		_hpTerpilih.VerticalOptions = LayoutOptions.Center;
		_hpTerpilih.LineBreakMode = LineBreakMode.TailTruncation;

		var barisHp = new HorizontalStackLayout { Spacing = 8, Padding = new Thickness(8, 2, 8, 2) };
		barisHp.Add(ganti);
		barisHp.Add(_hpTerpilih);
		_barisHp = barisHp;
		_barisHp.IsVisible = false;

		var gulir = new ScrollView { Content = _daftarIcHp, Orientation = ScrollOrientation.Vertical };

		var panel = new Grid();
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		panel.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		panel.Add(pemilih, 0, 0);
		panel.Add(_cariIcHp, 0, 1);
		panel.Add(_barisHp, 0, 2);
		panel.Add(gulir, 0, 3);
		return panel;
	}

	private static Label LabelJudul(string teks)
	{
		return new Label { Text = teks, FontSize = 10, TextColor = Theme.Current.TextDim };
	}

	private void IsiBrand()
	{
		// Both pickers are reset under their guards; the type picker holds only its prompt until a
		// brand is chosen.
		var teks = new List<string> { Bahasa.Translate("Pilih brand") };
		teks.AddRange(_brand);
		_isiBrand = true;
		_pilihBrand.ItemsSource = teks;
		_pilihBrand.SelectedIndex = 0;
		_isiBrand = false;

		_isiType = true;
		_pilihType.ItemsSource = new List<string> { Bahasa.Translate("Pilih type") };
		_pilihType.SelectedIndex = 0;
		_isiType = false;
	}

	private void OnBrandBerubah(object? sender, EventArgs e)
	{
		if (_isiBrand) return;
		int pilihan = _pilihBrand.SelectedIndex;
		// Item 0 is the prompt, so brand i sits at _brand[i - 1]; the prompt or an out-of-range
		// index gives an empty model list.
		string? brand = pilihan > 0 && pilihan - 1 < _brand.Count ? _brand[pilihan - 1] : null;
		_modelBrand = brand != null && _modelPerBrand.ContainsKey(brand) ? _modelPerBrand[brand] : new List<ModelEntry>();

		var teks = new List<string> { Bahasa.Translate("Pilih type") };
		foreach (var model in _modelBrand)
			teks.Add(model.Model.Length > 0 ? model.Model : model.Key);

		_isiType = true;
		_pilihType.ItemsSource = teks;
		_pilihType.SelectedIndex = 0;
		_isiType = false;

		// Changing brand clears the chosen phone, so the IC list returns to its prompt.
		_hpAktif = null;
		_hpTerpilih.Text = "";
		_barisHp.IsVisible = false;
		TampilkanIcHp();
	}

	private void OnTypeBerubah(object? sender, EventArgs e)
	{
		if (_isiType) return;
		int pilihan = _pilihType.SelectedIndex;
		// Same one-item offset as the brand picker; the prompt clears the chosen phone and hides
		// the phone row.
		ModelEntry? model = pilihan > 0 && pilihan - 1 < _modelBrand.Count ? _modelBrand[pilihan - 1] : null;
		_hpAktif = model?.Key;
		_hpTerpilih.Text = model != null ? "📱 " + model.Key : "";
		_barisHp.IsVisible = model != null;
		TampilkanIcHp();
	}

	private void TampilkanIcHp()
	{
		_daftarIcHp.Clear();
		// Without a chosen phone known to the catalog, only the prompt is shown.
		if (_hpAktif == null || _hpIc == null || !_hpIc.TryGetValue(_hpAktif, out var daftarIc))
		{
			_daftarIcHp.Add(LabelPesan(Bahasa.Translate("Pilih brand dan type HP di atas.")));
			return;
		}

		string kueri = DataPinIc.Normal(_cariIcHp.Text);
		int jumlah = 0;
		// Groups follow JenisIcUrutan, so only ICs whose Kelas is listed there appear; names are
		// matched against the normalized query, and a heading is added only for a non-empty group.
		foreach (var (kelas, judul) in JenisIcUrutan)
		{
			var grup = daftarIc
				.Where(ic => ic.Kelas == kelas
					&& (kueri.Length == 0 || DataPinIc.Normal(ic.Nama).Contains(kueri, StringComparison.Ordinal)))
				.ToList();
			if (grup.Count == 0) continue;

			_daftarIcHp.Add(new Label
			{
				Text = judul, FontSize = 11, FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.5,
				TextColor = Theme.Current.TextDim, Margin = new Thickness(10, 10, 8, 2),
			});
			foreach (var ic in grup)
			{
				_daftarIcHp.Add(BuatBarisIcHp(ic));
				jumlah++;
			}
		}
		// Shown when the phone has ICs but none match the query in a listed group.
		if (jumlah == 0)
			_daftarIcHp.Add(LabelPesan(Bahasa.Translate("Tidak ada IC yang cocok.")));
	}

	private static Label LabelPesan(string teks)
	{
		return new Label { Text = teks, FontSize = 12, TextColor = Theme.Current.TextDim, Margin = new Thickness(10, 10, 8, 8) };
	}

	private View BuatBarisIcHp(PowerPinRef ic)
	{
		// Looks up by the Katalog name first and then by the IC name; the name is drawn in the
		// accent colour only when pin data was found.
		EntriIc? entri = null;
		if (ic.Katalog.Length > 0)
			_entriPerNama.TryGetValue(DataPinIc.Normal(ic.Katalog), out entri);
		if (entri == null)
			_entriPerNama.TryGetValue(DataPinIc.Normal(ic.Nama), out entri);
		bool ada = entri != null;

		var panah = new Label { Text = "▸", FontSize = 12, TextColor = Theme.Current.TextDim, VerticalOptions = LayoutOptions.Center };
		var nama = new Label
		{
			Text = ic.Nama, FontSize = 14, FontAttributes = FontAttributes.Bold,
			TextColor = ada ? Theme.Current.Accent : Theme.Current.TextDim, VerticalOptions = LayoutOptions.Center,
		};

		var isi = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(12, 5, 8, 5) };
		isi.Add(panah);
		isi.Add(nama);
		if (entri != null)
		{
			if (entri.AdaDiodeIc)
				isi.Add(BuatLencana("DIODE IC", Color.FromArgb("#233b25"), Color.FromArgb("#95de64")));
			if (entri.AdaBoardview)
				isi.Add(BuatLencana("boardview", Color.FromArgb("#1f3044"), Color.FromArgb("#69c0ff")));
		}

		var baris = new Grid();
		baris.Add(isi);
		var tap = new TapGestureRecognizer();
		tap.Tapped += (_, _) =>
		{
			// Linked ICs load their pin data like a list pick; others show the no-data view.
			if (entri != null)
			{
				_ = PilihEntriAsync(entri);
				return;
			}
			TampilkanIcTanpaData(ic);
		};
		baris.GestureRecognizers.Add(tap);
		return baris;
	}

	private static string JudulJenis(string kelas)
	{
		foreach (var (kunci, judul) in JenisIcUrutan)
		{
			if (kunci == kelas) return judul;
		}
		return kelas;
	}

	private void TampilkanIcTanpaData(PowerPinRef ic)
	{
		// Clears the type and canvas so chip taps and pin lists have nothing to act on, then fills
		// the header with the IC name and its group title.
		_tipe = null;
		HentikanKedip();
		_gambar.Kemasan = null;
		_kanvas.Invalidate();
		_pesanKanvas.Text = Bahasa.Translate("IC ini belum punya data pin.");
		_pesanKanvas.IsVisible = true;

		_judulTipe.Text = ic.Nama;
		_lencanaKategori.BackgroundColor = Color.FromArgb("#555b66");
		_teksKategori.Text = JudulJenis(ic.Kelas);
		_teksKategori.TextColor = Colors.White;
		_lencanaKategori.IsVisible = true;
		_alias.Text = "";
		_kemasanChips.Children.Clear();
		_statistikPin.Text = "";

		// Phones come only from the catalog map here, since there is no loaded type to ask
		// DataPinIc about.
		if (!_hpPerIc.TryGetValue(DataPinIc.Normal(ic.Nama), out var hp))
			hp = Array.Empty<string>();
		_judulHp.IsVisible = hp.Length != 0;
		_gulirHp.IsVisible = hp.Length != 0;
		if (hp.Length != 0)
		{
			_judulHp.Text = Bahasa.Translate("Dipakai di HP") + " (" + hp.Length + ")";
			_daftarHp.Text = string.Join("\n", hp);
		}

		// A new empty list also leaves PilihPin with no rows to mark.
		_barisPin = new List<BarisPin>();
		_daftarPin.ItemsSource = _barisPin;
	}

	// ============================= Event =============================

	private void OnModeWarnaBerubah(object? sender, EventArgs e)
	{
		// Math.Max turns a -1 selection into 0; the legend is rebuilt because its content depends
		// on the mode.
		_gambar.ModeWarna = (WarnaPinIc)Math.Max(0, _pilihWarna.SelectedIndex);
		BangunLegenda();
		_kanvas.Invalidate();
	}

	private void OnModeTeksBerubah(object? sender, EventArgs e)
	{
		_gambar.ModeTeks = (TeksPinIc)Math.Max(0, _pilihTeks.SelectedIndex);
		_kanvas.Invalidate();
	}

	private void OnCerminDiklik(object? sender, EventArgs e)
	{
		_gambar.Cermin = !_gambar.Cermin;
		// Mirroring changes the layout, so the view is refitted.
		PerbaruiTombolCermin();
		PasLayar();
	}

	private void OnPasDiklik(object? sender, EventArgs e) => PasLayar();

	private void OnPutarDiklik(object? sender, EventArgs e)
	{
		// Rotation cycles 0, 1, 2, 3 and back to 0; the tooltip is hidden because its pad may have
		// moved.
		_gambar.Putaran = (_gambar.Putaran + 1) % 4;
		_tooltip.IsVisible = false;
		PasLayar();
	}

	private void OnKanvasUkuranBerubah(object? sender, EventArgs e) => PasLayar();

	private void OnInfoPinDiketuk(object? sender, TappedEventArgs e)
	{
		// Only acts while a pad is selected.
		if (_gambar.Terpilih >= 0)
			AlihkanKedip("pad:" + _gambar.Terpilih);
	}

	private void OnKategoriPinBerubah(object? sender, EventArgs e)
	{
		// Ignored while the picker is filled in code.
		if (!_isiKategoriPin) TampilkanPin();
	}

	private void OnBarisPinDiketuk(object? sender, TappedEventArgs e)
	{
		if ((sender as BindableObject)?.BindingContext is not BarisPin baris) return;
		// Stops any blink, selects the pad from the list side, then passes the pin name to
		// InfoNet.
		HentikanKedip();
		PilihPin(baris.Indeks, false);
		InfoNet.TawarkanDi(_akar, e, sender as View, baris.Nama, null, null);
	}

	private void OnKedipTick(object? sender, EventArgs e)
	{
		_gambar.KedipNyala = !_gambar.KedipNyala;
		_kanvas.Invalidate();
	}

	private void OnKanvasDiketuk(object? sender, TappedEventArgs e)
	{
		Point? posisi = e.GetPosition(_kanvas);
		// Taps without a position are ignored. A hit pad is selected and its name offered through
		// InfoNet; a miss clears the selection and closes the offer.
		if (!posisi.HasValue) return;
		HentikanKedip();
		int pad = _gambar.PadDi((float)posisi.Value.X, (float)posisi.Value.Y);
		PilihPin(pad, true);
		if (pad >= 0 && _gambar.Kemasan != null && pad < _gambar.Kemasan.Pins.Length)
		{
			InfoNet.TawarkanDi(_akar, e, null, _gambar.Kemasan.Pins[pad].Nama, null, null);
			return;
		}
		InfoNet.TutupTawaran();
	}

	private void OnPan(object? sender, PanUpdatedEventArgs e)
	{
		// Skipped while a mouse drag moves the canvas. The first Running update only records the
		// totals, and later updates apply the change since the previous one, e.g. totals 10 then
		// 25 move the view by 15.
		if (_sedangGeser) return;
		switch (e.StatusType)
		{
			case GestureStatus.Started:
				_panMulai = true;
				return;
			case GestureStatus.Running:
				if (_panMulai)
				{
					_panMulai = false;
					_panX = e.TotalX;
					_panY = e.TotalY;
					return;
				}
				Geser((float)(e.TotalX - _panX), (float)(e.TotalY - _panY));
				_panX = e.TotalX;
				_panY = e.TotalY;
				return;
		}
	}

	private void OnPinch(object? sender, PinchGestureUpdatedEventArgs e)
	{
		if (e.Status != GestureStatus.Running) return;
		// ScaleOrigin is relative to the canvas, so it is multiplied by its size to get the zoom
		// point; e.Scale is a step factor applied to the current scale.
		Zoom((float)(e.ScaleOrigin.X * _kanvas.Width), (float)(e.ScaleOrigin.Y * _kanvas.Height), _gambar.Scale * (float)e.Scale);
	}

	private void OnHandlerRoda(object? sender, EventArgs e)
	{
		// Attached only when the platform view is a WinUI element.
		if (_kanvas.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement elemen) return;
		if (_rodaTerpasang) return;
		_rodaTerpasang = true;

		elemen.PointerWheelChanged += (_, a) =>
		{
			var titik = a.GetCurrentPoint(elemen);
			int delta = titik.Properties.MouseWheelDelta;
			if (delta == 0 || _gambar.Kemasan == null) return;
			// Each 120-unit wheel step multiplies the scale by 1.15: delta 120 gives 1.15, delta
			// −240 gives 1/1.3225.
			float faktor = (float)Math.Pow(1.15, delta / 120d);
			Zoom((float)titik.Position.X, (float)titik.Position.Y, _gambar.Scale * faktor);
			a.Handled = true;
		};
	}

	// Geser dengan tombol kiri mouse; tanpa tombol, gerakan mouse menampilkan tooltip pin.
	private void OnHandlerGeser(object? sender, EventArgs e)
	{
		// Only on a WinUI element and only once. Touch presses are left to the gesture
		// recognizers, and only a left-button press arms a drag.
		if (_kanvas.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement elemen) return;
		if (_pointerTerpasang) return;
		_pointerTerpasang = true;

		bool ditekan = false;
		double terakhirX = 0, terakhirY = 0, awalX = 0, awalY = 0;

		elemen.PointerPressed += (_, a) =>
		{
			if (a.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch) return;
			var titik = a.GetCurrentPoint(elemen);
			if (!titik.Properties.IsLeftButtonPressed) return;
			ditekan = true;
			_sedangGeser = false;
			awalX = terakhirX = titik.Position.X;
			awalY = terakhirY = titik.Position.Y;
		};
		elemen.PointerMoved += (_, a) =>
		{
			var titik = a.GetCurrentPoint(elemen);
			double x = titik.Position.X;
			double y = titik.Position.Y;
			// Without a held left button, any drag state is reset and, for non-touch pointers, the
			// tooltip follows the pad under the pointer.
			if (!ditekan || !titik.Properties.IsLeftButtonPressed)
			{
				ditekan = false;
				_sedangGeser = false;
				if (a.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Touch)
					TampilkanTooltip(_gambar.PadDi((float)x, (float)y), x, y);
				return;
			}
			if (!_sedangGeser)
			{
				// A drag starts only after 3 units of combined horizontal and vertical movement,
				// so a plain click still reaches the tap handler; the pointer is then captured and
				// the tooltip hidden.
				if (Math.Abs(x - awalX) + Math.Abs(y - awalY) < 3) return;
				_sedangGeser = true;
				_tooltip.IsVisible = false;
				elemen.CapturePointer(a.Pointer);
				terakhirX = x;
				terakhirY = y;
			}
			Geser((float)(x - terakhirX), (float)(y - terakhirY));
			terakhirX = x;
			terakhirY = y;
			a.Handled = true;
		};
		elemen.PointerReleased += (_, a) =>
		{
			// Capture is released only when a drag actually happened; the drag state is reset in
			// every case.
			if (_sedangGeser)
			{
				elemen.ReleasePointerCaptures();
				a.Handled = true;
			}
			ditekan = false;
			_sedangGeser = false;
		};
		elemen.PointerExited += OnPointerKeluar;
		// Losing capture or a cancelled pointer ends the drag, so a missed release can't leave it
		// stuck.
		elemen.PointerCaptureLost += (_, _) =>
		{
			ditekan = false;
			_sedangGeser = false;
		};
		elemen.PointerCanceled += (_, _) =>
		{
			ditekan = false;
			_sedangGeser = false;
		};
	}

	private void OnPointerKeluar(object? sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
	{
		// The tooltip is hidden whenever the pointer leaves the canvas.
		_tooltip.IsVisible = false;
	}

	private void OnTabIcDiklik(object? sender, EventArgs e) => AturModeHp(false);

	private void OnTabHpDiklik(object? sender, EventArgs e) => AturModeHp(true);

	private void OnCariIcHpBerubah(object? sender, TextChangedEventArgs e) => TampilkanIcHp();

	private void OnGantiHpDiklik(object? sender, EventArgs e)
	{
		// Setting the prompt raises OnTypeBerubah, which clears the chosen phone and shows the
		// prompt again.
		_pilihType.SelectedIndex = 0;
	}

	/// <summary>
	/// One phone of a brand: Key is its full name in _hpIc, Brand and Model the parts from
	/// PisahBrand.
	/// </summary>
	private sealed class ModelEntry
	{
		public string Key = "";
		public string Brand = "";
		public string Model = "";
	}
}
