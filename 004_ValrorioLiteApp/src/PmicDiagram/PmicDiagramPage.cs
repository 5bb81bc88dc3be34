/*
 * Builds a MAUI view of one board's interface modules from a BerkasPmic.BoardDocument. It shows a
 * wrapping map of module cards grouped by kind, a detail card for the selected module, a search
 * box, and a sectioned list of that module's nets. LoadDiagram turns each non-rf BlockUi into a
 * ModuleEntry with a unique Key and a set of nets. Choosing a module by tap, SelectModule or
 * SelectNet rebuilds the map, the card and the full row list, and TerapkanSaring then copies the
 * visible rows into the collection the list is bound to. Row, heading and chip taps report back
 * through SelectionChanged and GroupSelected, and BuildPage creates the layout the other methods
 * fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Valrorio.Lite.App;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using BerkasPmic = Valrorio.Lite.App.Analysis.BerkasPmic;
using KamusNet = Valrorio.Lite.App.Analysis.KamusNet;
using ThemeColors = Valrorio.Lite.App.Theme.ThemeColors;
using Diagram = Valrorio.Lite.App.Theme.Diagram;

namespace PmicDiagram;

/// <summary>
/// Cara papannya tersambung: modul-modul dengan konektor dan IC-nya, serta daya,
/// sinyal kendali, data dan jalur per netnya.
/// </summary>
internal sealed class PmicDiagramPage
{
    /// <summary>
    /// Upper bound on the module map panel's height; a map taller than this scrolls inside its own
    /// ScrollView instead of pushing the detail card and search box down.
    /// </summary>
    private const double TinggiPetaMaks = 250;

    /// <summary>
    /// Modules in document order. BangunPeta, UsesConnector, ContainsNet and the net fallback in
    /// AmbilRuang scan this list, so its order decides which module wins when several match.
    /// </summary>
    private readonly List<ModuleEntry> _ruang = new List<ModuleEntry>();
    /// <summary>
    /// Key-to-module index, compared case-insensitively, so "camera" and "Camera" are the same key;
    /// NamaTampil relies on it to keep keys unique.
    /// </summary>
    private readonly Dictionary<string, ModuleEntry> _ruangMenurutNama = new Dictionary<string, ModuleEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key of the selected module, or empty when none; it decides the highlighted card, the detail
    /// card and which rows SiapkanBaris builds.
    /// </summary>
    private string _terpilih = "";
    /// <summary>
    /// Net of the highlighted row, or empty; it outlives row rebuilds so SiapkanBaris can mark the
    /// same net again.
    /// </summary>
    private string _netTerpilih = "";
    /// <summary>
    /// Kepala keys of collapsed headings, compared ordinally; cleared whenever SiapkanBaris
    /// rebuilds the rows.
    /// </summary>
    private readonly HashSet<string> _jenisDitutup = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Every divider, heading and row for the selected module in display order, whatever the search
    /// text or collapse state.
    /// </summary>
    private readonly List<DiagramRow> _butirAsal = new List<DiagramRow>();
    /// <summary>
    /// The subset actually shown; the CollectionView is bound to it, and TerapkanSaring clears and
    /// refills it from _butirAsal.
    /// </summary>
    private readonly ObservableCollection<DiagramRow> _butir = new ObservableCollection<DiagramRow>();
    private readonly Grid _peta = new Grid();
    private readonly ContentView _kartu = new ContentView();
    private readonly Label _ringkas = new Label();
    private readonly Entry _cari = new Entry();
    /// <summary>
    /// Sticky label above the list showing the name of the heading or divider that sits at or above
    /// the first visible row.
    /// </summary>
    private readonly Label _gulir = new Label();
    private readonly Border _penyaring = new Border();
    private readonly CollectionView _daftar = new CollectionView();
    /// <summary>
    /// Message overlaid on the list when it has nothing to show; its text depends on whether the
    /// board, the selection or the search came up empty.
    /// </summary>
    private readonly Label _kosong = new Label();
    /// <summary>
    /// True when the loaded document produced at least one module; BangunPeta and TerapkanSaring
    /// use it to tell an empty board from one with nothing selected.
    /// </summary>
    private bool _adaIsi;

    /// <summary>Keterangan netnya dimintakan tab Net, dengan papannya agar daftarnya difilter.</summary>
    public Action<string, string> SelectionChanged;

    /// <summary>Net-net di bawah sebuah judul kelompok, bersama nama judulnya.</summary>
    public Action<string, IList<string>> GroupSelected;

    public Func<KamusNet.Konteks> ContextProvider;

    public Action<string> ItemRequested;

    public Func<Grid> ContentFactory;

    /// <summary>
    /// Heading for modules whose Jenis matches no Kelompok entry, that is, whose GroupIndex equals
    /// Kelompok.Length.
    /// </summary>
    private const string KelLain = "OTHER";

    private static Color Permukaan { get { return ThemeColors.Surface; } }
    private static Color Kontrol { get { return ThemeColors.Control; } }
    private static Color KontrolSunyi { get { return ThemeColors.ControlQuiet; } }
    /// <summary>
    /// WarnaMasuk colours connector chips and incoming badges, WarnaKeluar colours outgoing and
    /// series badges, and WarnaVolt colours IC chips and voltage values.
    /// </summary>
    private static Color WarnaMasuk { get { return Diagram.RuasData; } }
    private static Color WarnaKeluar { get { return Diagram.RuasCatu; } }
    private static Color WarnaVolt { get { return Diagram.BacaVolt; } }

    public string ModulTerpilih { get { return _terpilih; } }

    /// <summary>
    /// Lays the page out in three rows: a scrolling top area (summary, map, detail card, search),
    /// the sticky heading bar, and the net list. The first and last rows share the remaining height
    /// equally.
    /// </summary>
    public View BuildPage()
    {
        Grid halaman = new Grid();
        _ringkas.FontSize = 10;
        _ringkas.TextColor = ThemeColors.TextDim;
        _ringkas.LineBreakMode = LineBreakMode.WordWrap;
        _ringkas.IsVisible = false;

        VerticalStackLayout atas = new VerticalStackLayout { Spacing = 8 };
        atas.Add(_ringkas);
        atas.Add(BangunPanelPeta());
        atas.Add(_kartu);
        atas.Add(BangunCari());

        // The top area scrolls as a whole, since the summary, map, detail card and search box
        // together can exceed their star-sized row.
        ScrollView gulirAtas = new ScrollView { Orientation = ScrollOrientation.Vertical, Content = atas };

        halaman.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        halaman.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        halaman.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        halaman.RowSpacing = 8;
        halaman.Padding = new Thickness(10, 10, 10, 0);
        halaman.BackgroundColor = ThemeColors.PageBg;
        halaman.Add(gulirAtas, 0, 0);
        halaman.Add(BangunPenyaring(), 0, 1);
        halaman.Add(BangunDaftar(), 0, 2);
        return halaman;
    }

    private View BangunPanelPeta()
    {
        _peta.Padding = new Thickness(11, 9);
        _peta.RowSpacing = 11;
        // The map gets its own scroller so that it stays within TinggiPetaMaks.
        ScrollView gulir = new ScrollView { Orientation = ScrollOrientation.Vertical, Content = _peta };

        return new Border
        {
            BackgroundColor = Permukaan,
            Stroke = new SolidColorBrush(ThemeColors.SurfaceStroke),
            StrokeThickness = 1,
            MaximumHeightRequest = TinggiPetaMaks,
            Content = gulir,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }
        };
    }

    private View BangunCari()
    {
        _cari.Placeholder = Bahasa.Translate("cari netname, IC, atau komponen seri…");
        _cari.FontSize = 12;
        _cari.ReturnType = ReturnType.Search;
        _cari.TextColor = ThemeColors.TextPrimary;
        _cari.PlaceholderColor = ThemeColors.TextDim;
        _cari.BackgroundColor = KontrolSunyi;
        _cari.HeightRequest = 34;
        // Each text change re-runs TerapkanSaring over the full row list.
        _cari.TextChanged += CariBerubah;

        return new Border
        {
            BackgroundColor = KontrolSunyi,
            Stroke = new SolidColorBrush(ThemeColors.SurfaceStroke),
            StrokeThickness = 1,
            Padding = new Thickness(6, 0),
            Content = _cari,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 }
        };
    }

    /// <summary>
    /// Builds the sticky heading bar; it stays hidden until TerapkanSaring produces visible rows.
    /// </summary>
    private View BangunPenyaring()
    {
        _gulir.FontSize = 10.5;
        _gulir.FontAttributes = FontAttributes.Bold;
        _gulir.CharacterSpacing = 1;
        _gulir.TextColor = ThemeColors.Accent;
        _gulir.LineBreakMode = LineBreakMode.TailTruncation;
        _gulir.VerticalTextAlignment = TextAlignment.Center;

        _penyaring.BackgroundColor = Kontrol;
        _penyaring.Stroke = new SolidColorBrush(ThemeColors.SurfaceStroke);
        _penyaring.StrokeThickness = 1;
        _penyaring.Padding = new Thickness(9, 5);
        _penyaring.Content = _gulir;
        _penyaring.IsVisible = false;
        _penyaring.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 };
        return _penyaring;
    }

    /// <summary>
    /// Puts the list and the empty-state label in the same grid cell; the two are switched by
    /// IsVisible rather than swapped.
    /// </summary>
    private View BangunDaftar()
    {
        _daftar.ItemsSource = _butir;
        _daftar.ItemTemplate = new RowTemplateSelector(this);
        // Built-in selection is off; row and heading taps are handled by gesture recognizers in
        // the templates from RowTemplateSelector.
        _daftar.SelectionMode = SelectionMode.None;
        _daftar.VerticalScrollBarVisibility = ScrollBarVisibility.Default;
        // Scrolling updates the sticky heading from the first visible index.
        _daftar.Scrolled += DaftarDigulir;

        _kosong.FontSize = 12;
        _kosong.TextColor = ThemeColors.TextDim;
        _kosong.HorizontalTextAlignment = TextAlignment.Center;
        _kosong.VerticalTextAlignment = TextAlignment.Center;
        _kosong.Margin = new Thickness(20, 34);
        _kosong.IsVisible = false;

        Grid wadah = new Grid();
        wadah.Add(_daftar);
        wadah.Add(_kosong);
        return wadah;
    }

    /// <summary>
    /// Replaces all state with the modules of a new document: selection, rows, search text and
    /// detail card are reset, then each BlockUi becomes a ModuleEntry. A null document or Ui list
    /// leaves the page in its empty-board state.
    /// </summary>
    public void LoadDiagram(BerkasPmic.BoardDocument isi)
    {
        _terpilih = "";
        _netTerpilih = "";
        _ruang.Clear();
        _ruangMenurutNama.Clear();
        _butirAsal.Clear();
        _butir.Clear();
        // If the box held text, this raises TextChanged and so runs TerapkanSaring against the row
        // lists already emptied above.
        _cari.Text = "";
        _kartu.Content = null;
        _penyaring.IsVisible = false;
        _gulir.Text = "";

        if (isi?.Ui != null)
        {
            foreach (BerkasPmic.BlockUi u in isi.Ui)
            {
                // Null entries and those whose Tab is "rf" in any case are skipped and never
                // become modules.
                if (u == null) continue;
                if (string.Equals(u.Tab, "rf", StringComparison.OrdinalIgnoreCase)) continue;

                // Key is computed before this entry is indexed, so NamaTampil sees only earlier
                // modules; e.g. two Camera blocks with no Slot become "Camera" and "Camera 2".
                ModuleEntry ruang = new ModuleEntry
                {
                    Source = u,
                    GroupIndex = Kelompokkan(u.Jenis),
                    Key = NamaTampil(NamaModul(u))
                };
                IsiNet(ruang);

                _ruang.Add(ruang);
                _ruangMenurutNama[ruang.Key] = ruang;
            }
        }

        // With no modules the map stays empty and the list shows the no-interface message.
        bool ada = _ruang.Count > 0;
        _adaIsi = ada;
        if (!ada)
        {
            _ringkas.IsVisible = false;
            BangunPeta();
            _kosong.Text = Bahasa.Translate("Papan ini belum punya uraian antarmuka.");
            _kosong.IsVisible = true;
            return;
        }

        // Distinct connector names over all modules, compared case-insensitively, so a connector
        // shared by two modules counts once in the summary.
        HashSet<string> konektor = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ModuleEntry r in _ruang)
            foreach (string n in Konektornya(r.Source)) konektor.Add(n);

        // E.g. 6 modules on 4 distinct connectors give "UI · 6 modul · 4 konektor", with the unit
        // words passed through Bahasa.Translate.
        _ringkas.Text = "UI   ·   " + _ruang.Count + Bahasa.Translate(" modul") + "   ·   " + konektor.Count + Bahasa.Translate(" konektor");
        _ringkas.IsVisible = true;

        BangunPeta();
        // Nothing is selected yet, so the list stays empty and the label asks for a module tap.
        _kosong.Text = Bahasa.Translate("Ketuk salah satu modul di peta UI untuk membuka rinciannya.");
        _kosong.IsVisible = true;
    }

    /// <summary>
    /// Base name from Jenis ("Modul" when empty), plus the Slot when present; e.g. Jenis "Camera"
    /// and Slot "Rear" give "Camera Rear".
    /// </summary>
    private static string NamaModul(BerkasPmic.BlockUi u)
    {
        string dasar = string.IsNullOrEmpty(u.Jenis) ? "Modul" : u.Jenis;
        return string.IsNullOrEmpty(u.Slot) ? dasar : dasar + " " + u.Slot;
    }

    /// <summary>
    /// Makes a name unique against modules already indexed by appending the first free number from
    /// 2 upward; matching is case-insensitive because the index is. E.g. with "Keys" and "Keys 2"
    /// taken, "Keys" becomes "Keys 3".
    /// </summary>
    private string NamaTampil(string nama)
    {
        if (!_ruangMenurutNama.ContainsKey(nama)) return nama;
        int n = 2;
        while (_ruangMenurutNama.ContainsKey(nama + " " + n)) n++;
        return nama + " " + n;
    }

    /// <summary>
    /// Strips a leading "K:" in any case from a connector reference so references and plain names
    /// compare equal; null or empty gives "", which callers treat as no name.
    /// </summary>
    private static string JalurKeNama(string jalur)
    {
        if (string.IsNullOrEmpty(jalur)) return "";
        return jalur.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ? jalur.Substring(2) : jalur;
    }

    /// <summary>
    /// Connector names of a module in declaration order, skipping null entries and empty Ref
    /// values; duplicates are kept. Callers run it afresh each time, since nothing caches the
    /// result.
    /// </summary>
    private static List<string> Konektornya(BerkasPmic.BlockUi u)
    {
        List<string> hasil = new List<string>();
        if (u.Konektor != null)
            foreach (BerkasPmic.UiKonektor k in u.Konektor)
                if (k != null && !string.IsNullOrEmpty(k.Ref)) hasil.Add(JalurKeNama(k.Ref));
        return hasil;
    }

    /// <summary>
    /// Collects every net the module touches from power, control, data buses and traces into its
    /// case-insensitive Nets set, which ContainsNet and AmbilRuang search. Empty names are skipped.
    /// </summary>
    private static void IsiNet(ModuleEntry ruang)
    {
        BerkasPmic.BlockUi u = ruang.Source;
        if (u.Daya != null)
            foreach (BerkasPmic.UiDaya d in u.Daya)
                if (d != null && !string.IsNullOrEmpty(d.Net)) ruang.Nets.Add(d.Net);

        if (u.Kendali != null)
            foreach (BerkasPmic.UiSinyal s in u.Kendali)
                if (s != null && !string.IsNullOrEmpty(s.Net)) ruang.Nets.Add(s.Net);

        if (u.Data != null)
            foreach (BerkasPmic.UiBus bus in u.Data)
            {
                if (bus == null || bus.Net == null) continue;
                foreach (string n in bus.Net)
                    if (!string.IsNullOrEmpty(n)) ruang.Nets.Add(n);
            }

        if (u.Jalur != null)
            foreach (BerkasPmic.UiJalur j in u.Jalur)
            {
                if (j == null || string.IsNullOrEmpty(j.Net)) continue;
                ruang.Nets.Add(j.Net);
                // A trace's Asal is indexed as a net as well, so looking a module up by that name
                // also finds it.
                if (!string.IsNullOrEmpty(j.Asal)) ruang.Nets.Add(j.Asal);
                // Only the first trace per net (any case) is kept for KeteranganBawah; later
                // traces with the same net still become rows of their own.
                if (!ruang.TraceByNet.ContainsKey(j.Net)) ruang.TraceByNet[j.Net] = j;
            }
    }

    // ---------------------------------------------------------------- daftar

    /// <summary>Pemisah kategori modulnya ada di sini. `OTHER` tampil
    /// terakhir, sebagai keranjang modul yang tak dikenal.</summary>
    private static readonly (string Label, string[] Jenis)[] Kelompok =
    {
        ("DISPLAY & TOUCH", new[] { "Display", "Touch" }),
        ("CAMERA & FLASH", new[] { "Camera", "Flash" }),
        ("AUDIO & HAPTIC", new[] { "Speaker", "Receiver", "Microphone", "Headset", "Vibrator" }),
        ("KEYS · SENSOR · FP · SD", new[] { "Keys", "Sensor", "Fingerprint", "SD" })
    };

    /// <summary>
    /// Returns the index of the Kelompok entry whose Jenis list holds the kind, matched exactly and
    /// case-sensitively, or Kelompok.Length for OTHER; a null kind also lands in OTHER.
    /// </summary>
    private static int Kelompokkan(string jenis)
    {
        for (int i = 0; i < Kelompok.Length; i++)
            if (Array.IndexOf(Kelompok[i].Jenis, jenis) >= 0) return i;
        return Kelompok.Length;
    }

    /// <summary>
    /// Fixed order of row categories in the list; Urutan places any unlisted category after these.
    /// </summary>
    private static readonly string[] UrutanJenis = { "POWER", "CONTROL", "DATA", "JALUR" };

    /// <summary>
    /// Order of CONTROL group titles; Fungsi values not listed follow these, sorted by name.
    /// </summary>
    private static readonly string[] UrutanControl =
    {
        "Reset & power sequence", "Interrupt & status",
        "Reference clock", "Signal"
    };

    /// <summary>
    /// Modul bisa sangat banyak; ia dikelompokkan per jenisnya.
    /// </summary>
    private void BangunPeta()
    {
        // The map is rebuilt from scratch on every call, row definitions included, so the
        // highlighted card always follows _terpilih.
        _peta.Children.Clear();
        _peta.RowDefinitions.Clear();
        if (!_adaIsi) return;

        int baris = 0;
        // k runs one past the last Kelompok entry so the final pass collects OTHER.
        for (int k = 0; k <= Kelompok.Length; k++)
        {
            // Inside a known group, modules follow the group's Jenis order. OTHER uses a constant
            // key, and because OrderBy is stable its modules keep document order.
            List<ModuleEntry> anggota = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(_ruang, ruang => ruang.GroupIndex == k),
                    ruang => k >= Kelompok.Length ? 0 : Array.IndexOf(Kelompok[k].Jenis, ruang.Source.Jenis)));
            if (anggota.Count == 0) continue;

            _peta.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Each non-empty group takes one Auto row, numbered consecutively so skipped groups
            // leave no gaps.
            _peta.Add(AmbilKelompok(k < Kelompok.Length ? Kelompok[k].Label : KelLain, anggota), 0, baris++);
        }
    }

    private static Label AmbilJudul(string teks)
    {
        return new Label
        {
            Text = teks.ToUpperInvariant(),
            FontSize = 9.5,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.8,
            TextColor = ThemeColors.TextDim,
            Margin = new Thickness(0, 0, 0, 6)
        };
    }

    /// <summary>
    /// Wrapping flex layout shared by the map groups and the detail card's chips; items stack
    /// vertically and wrap into further columns when height runs out.
    /// </summary>
    private static FlexLayout AmbilBaris()
    {
        return new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Column, AlignItems = FlexAlignItems.Start, JustifyContent = FlexJustify.Start };
    }

    /// <summary>
    /// One titled block of the map: a heading label above a flex layout of module cards, each given
    /// right and bottom margins for spacing.
    /// </summary>
    private VerticalStackLayout AmbilKelompok(string judul, List<ModuleEntry> anggota)
    {
        FlexLayout baris = AmbilBaris();
        foreach (ModuleEntry ruang in anggota)
        {
            View kartu = AmbilRuang(ruang);
            kartu.Margin = new Thickness(0, 0, 8, 7);
            baris.Add(kartu);
        }

        VerticalStackLayout bungkus = new VerticalStackLayout();
        bungkus.Add(AmbilJudul(judul));
        bungkus.Add(baris);
        return bungkus;
    }

    /// <summary>
    /// Card for one module: its Key plus a connector summary, drawn inverted in the accent colour
    /// when it is the selected module. Tapping calls SelectModule with the Key.
    /// </summary>
    private View AmbilRuang(ModuleEntry ruang)
    {
        bool buka = string.Equals(ruang.Key, _terpilih, StringComparison.OrdinalIgnoreCase);

        HorizontalStackLayout dalam = new HorizontalStackLayout { Spacing = 5 };
        dalam.Add(new Label
        {
            Text = ruang.Key,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = buka ? ThemeColors.PageBg : ThemeColors.TextPrimary
        });

        // The summary shows the first connector and a count of the rest; e.g. J2, J5 and J7 give
        // "J2 +2", J2 alone gives "J2", and no connectors gives no label.
        List<string> dihubungkan = Konektornya(ruang.Source);
        string sisa = dihubungkan.Count == 0
            ? ""
            : dihubungkan[0] + (dihubungkan.Count > 1 ? " +" + (dihubungkan.Count - 1) : "");
        if (sisa.Length > 0)
            dalam.Add(new Label
            {
                Text = sisa,
                FontSize = 9.5,
                FontFamily = "Consolas",
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = buka ? ThemeColors.PageBg : ThemeColors.TextDim
            });

        Border kartu = new Border
        {
            BackgroundColor = buka ? ThemeColors.Accent : Kontrol,
            Stroke = new SolidColorBrush(buka ? ThemeColors.Accent : ThemeColors.SurfaceStroke),
            StrokeThickness = 1,
            Padding = new Thickness(8, 4),
            Content = dalam,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
        };

        // Key copied to a local so the tap handler captures this card's name.
        string nama = ruang.Key;
        TapGestureRecognizer ketuk = new TapGestureRecognizer();
        ketuk.Tapped += delegate { SelectModule(nama); };
        kartu.GestureRecognizers.Add(ketuk);
        return kartu;
    }

    /// <summary>
    /// True when the name resolves as a module Key, or as a connector or IC name of any module,
    /// through AmbilRuang(string, string).
    /// </summary>
    public bool HasModule(string nama)
    {
        return AmbilRuang(nama, null) != null;
    }

    /// <summary>
    /// True when any module lists the connector, with "K:" stripped on both sides and compared
    /// case-insensitively; empty input gives false.
    /// </summary>
    public bool UsesConnector(string jalur)
    {
        string nama = JalurKeNama(jalur);
        if (nama.Length == 0) return false;
        foreach (ModuleEntry r in _ruang)
            if (Konektornya(r.Source).Exists(x => string.Equals(x, nama, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    /// <summary>
    /// True when any module's Nets set holds the net, compared case-insensitively; trace Asal names
    /// count too.
    /// </summary>
    public bool ContainsNet(string net)
    {
        if (string.IsNullOrEmpty(net)) return false;
        foreach (ModuleEntry r in _ruang)
            if (r.Nets.Contains(net)) return true;
        return false;
    }

    /// <summary>
    /// Resolves a module from a name and an optional net. Candidates are the module whose Key
    /// equals the name, then others listing it as connector or IC, in document order. With a net,
    /// the first candidate holding it wins, else the first candidate, else the first module
    /// anywhere holding the net, else null. E.g. "K:J3" with net N, where A and B both use J3 and
    /// only B has N, returns B.
    /// </summary>
    private ModuleEntry AmbilRuang(string modul, string net)
    {
        string nama = JalurKeNama(modul);
        List<ModuleEntry> kandidat = new List<ModuleEntry>();

        if (nama.Length > 0)
        {
            ModuleEntry r;
            if (_ruangMenurutNama.TryGetValue(nama, out r)) kandidat.Add(r);
            // The Contains check keeps the module found by Key from being added twice.
            foreach (ModuleEntry x in _ruang)
                if (!kandidat.Contains(x) && (Konektornya(x.Source).Exists(n => string.Equals(n, nama, StringComparison.OrdinalIgnoreCase))
                    || (x.Source.Ic != null && x.Source.Ic.Exists(i => string.Equals(i, nama, StringComparison.OrdinalIgnoreCase)))))
                    kandidat.Add(x);
        }

        bool adaNet = !string.IsNullOrEmpty(net);
        if (adaNet)
            foreach (ModuleEntry r in kandidat)
                if (r.Nets.Contains(net)) return r;

        if (kandidat.Count > 0) return kandidat[0];

        if (adaNet)
            foreach (ModuleEntry r in _ruang)
                if (r.Nets.Contains(net)) return r;

        return null;
    }

    /// <summary>Netnya disorot bila modul atau IC-nya yang jadi nama ruangnya.</summary>
    public void SelectNet(string modul, string net)
    {
        // Returns without any change or notification when nothing resolves.
        ModuleEntry asal = AmbilRuang(modul, net);
        if (asal == null) return;

        // The map, card and rows are rebuilt only when the module changes, so picking another net
        // of the same module keeps the collapse state; a rebuild resets it through SiapkanBaris.
        if (!string.Equals(asal.Key, _terpilih, StringComparison.OrdinalIgnoreCase))
        {
            _terpilih = asal.Key;
            BangunPeta();
            TampilkanRincian();
            SiapkanBaris();
        }

        // Yang dicari dahulu baris dengan net yang sama; bila tak ada, baris dengan asal yang sama.
        DiagramRow sasaran = _butirAsal.Find(x => !x.Judul && !x.Pembagi && !string.IsNullOrEmpty(x.Net)
            && string.Equals(x.Net, net, StringComparison.OrdinalIgnoreCase))
            ?? _butirAsal.Find(x => !x.Judul && !x.Pembagi && !string.IsNullOrEmpty(x.Asal)
                && string.Equals(x.Asal, net, StringComparison.OrdinalIgnoreCase));
        // The target's heading is reopened so its row can show; the current search text still
        // applies, so a row that fails the filter stays hidden.
        if (sasaran != null) _jenisDitutup.Remove(sasaran.Kepala);
        TerapkanSaring();

        if (sasaran != null)
        {
            // Highlights by the target row's own Net, which differs from the requested net when
            // the match came through Asal.
            SorotNet(sasaran.Net);
            // Scrolls only if the filter left the target in _butir, found by reference; any
            // exception from ScrollTo is ignored.
            for (int i = 0; i < _butir.Count; i++)
            {
                if (object.ReferenceEquals(_butir[i], sasaran))
                {
                    try { _daftar.ScrollTo(i, -1, ScrollToPosition.Center, false); } catch (Exception) { }
                    break;
                }
            }
        }

        // Listeners get the net alone when one was given, otherwise the stripped module name in
        // the second argument; with neither, nothing is raised.
        if (SelectionChanged == null) return;
        if (!string.IsNullOrEmpty(net))
            SelectionChanged.Invoke(net, "");
        else if (JalurKeNama(modul).Length > 0)
            SelectionChanged.Invoke("", JalurKeNama(modul));
    }

    /// <summary>
    /// Selects a module by Key, compared case-insensitively; empty or unknown names do nothing.
    /// Unlike SelectNet it always rebuilds the map, card and rows, which resets collapse state, and
    /// then reapplies the current search text.
    /// </summary>
    public void SelectModule(string nama)
    {
        ModuleEntry ruang;
        if (string.IsNullOrEmpty(nama) || !_ruangMenurutNama.TryGetValue(nama, out ruang)) return;

        _terpilih = ruang.Key;
        BangunPeta(); TampilkanRincian(); SiapkanBaris(); TerapkanSaring();

        List<string> konektor = Konektornya(ruang.Source);
        // Listeners get the module's first connector, or failing that its first IC, as the second
        // argument; a module with neither raises nothing.
        string modul = konektor.Count > 0 ? konektor[0] : (ruang.Source.Ic != null && ruang.Source.Ic.Count > 0 ? ruang.Source.Ic[0] : "");
        if (SelectionChanged != null && modul.Length > 0) SelectionChanged.Invoke("", modul);
    }

    // ---------------------------------------------------------------- rincian

    private void TampilkanRincian()
    {
        // Builds the detail card for _terpilih; when no module is selected the card is removed.
        ModuleEntry ruang;
        if (!_ruangMenurutNama.TryGetValue(_terpilih, out ruang) || ruang == null)
        {
            _kartu.Content = null;
            return;
        }

        BerkasPmic.BlockUi u = ruang.Source;
        VerticalStackLayout isi = new VerticalStackLayout { Spacing = 2 };
        // Group label above the Key, using OTHER for unmatched kinds.
        isi.Add(new Label
        {
            Text = ruang.GroupIndex < Kelompok.Length ? Kelompok[ruang.GroupIndex].Label : KelLain,
            FontSize = 9.5,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.9,
            TextColor = ThemeColors.Accent
        });
        isi.Add(new Label
        {
            Text = ruang.Key,
            FontSize = 19,
            FontAttributes = FontAttributes.Bold,
            TextColor = ThemeColors.TextPrimary,
            Margin = new Thickness(0, 1, 0, 3)
        });

        FlexLayout chip = AmbilBaris();
        if (u.Konektor != null)
            foreach (BerkasPmic.UiKonektor k in u.Konektor)
            {
                if (k == null || string.IsNullOrEmpty(k.Ref)) continue;
                // Connector chips show a pin count only when Kaki is positive; e.g. Kaki 40 adds
                // "40 kaki" after translation.
                chip.Add(AmbilChip(JalurKeNama(k.Ref), k.Kaki > 0 ? k.Kaki.ToString() + Bahasa.Translate(" kaki") : "", WarnaMasuk));
            }
        if (u.Ic != null)
            foreach (string ic in u.Ic)
                if (!string.IsNullOrEmpty(ic)) chip.Add(AmbilChip(ic, "IC", WarnaVolt));
        // The chip row is added only when it holds at least one chip, so a module with neither
        // connectors nor ICs shows no empty gap.
        if (chip.Children.Count > 0)
        {
            chip.Margin = new Thickness(0, 4, 0, 0);
            isi.Add(chip);
        }

        HorizontalStackLayout angka = new HorizontalStackLayout { Spacing = 20, Margin = new Thickness(0, 7, 0, 0) };
        // Counts come from raw list lengths, so null or empty entries that SiapkanBaris skips are
        // still counted; Data adds up the net lists of all non-null buses.
        int daya = Banyaknya(u.Daya);
        int kendali = Banyaknya(u.Kendali);
        int jalur = Banyaknya(u.Jalur);
        int data = 0;
        if (u.Data != null)
            foreach (BerkasPmic.UiBus bus in u.Data)
                if (bus != null) data += Banyaknya(bus.Net);

        angka.Add(AmbilStat("Power", daya.ToString(), false));
        angka.Add(AmbilStat("Control", kendali.ToString(), false));
        angka.Add(AmbilStat("Data", data.ToString(), false));
        angka.Add(AmbilStat("Jalur", jalur.ToString(), false));
        // Bukti appears as a fifth stat only when present.
        if (!string.IsNullOrEmpty(u.Bukti))
            angka.Add(AmbilStat("Bukti", u.Bukti, false));
        isi.Add(angka);

        _kartu.Content = new Border
        {
            BackgroundColor = Permukaan,
            Stroke = new SolidColorBrush(ThemeColors.SurfaceStroke),
            StrokeThickness = 1,
            Padding = new Thickness(12, 10),
            Content = isi,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }
        };
    }

    /// <summary>
    /// Chip with a monospace name and an optional dim caption. Tapping reports the name as a module
    /// through SelectionChanged, for IC chips as well as connector chips.
    /// </summary>
    private View AmbilChip(string teks, string keterangan, Color warna)
    {
        HorizontalStackLayout dalam = new HorizontalStackLayout { Spacing = 4 };
        dalam.Add(new Label
        {
            Text = teks,
            FontSize = 10.5,
            FontFamily = "Consolas",
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = warna
        });
        if (!string.IsNullOrEmpty(keterangan))
            dalam.Add(new Label
            {
                Text = keterangan,
                FontSize = 9.5,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ThemeColors.TextDim
            });

        Border chip = new Border
        {
            BackgroundColor = KontrolSunyi,
            Stroke = new SolidColorBrush(ThemeColors.SurfaceStroke),
            StrokeThickness = 1,
            Padding = new Thickness(7, 2),
            Margin = new Thickness(0, 0, 5, 5),
            Content = dalam,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 }
        };

        TapGestureRecognizer ketuk = new TapGestureRecognizer();
        ketuk.Tapped += delegate { if (SelectionChanged != null) SelectionChanged.Invoke("", teks); };
        chip.GestureRecognizers.Add(ketuk);
        return chip;
    }

    /// <summary>
    /// List length, with null counted as zero.
    /// </summary>
    private static int Banyaknya<T>(List<T> daftar)
    {
        return daftar != null ? daftar.Count : 0;
    }

    /// <summary>
    /// Caption stacked over a value; redup switches the value to dim italic in the default font
    /// instead of monospace.
    /// </summary>
    private static View AmbilStat(string judul, string nilai, bool redup)
    {
        VerticalStackLayout stat = new VerticalStackLayout { Spacing = 1 };
        stat.Add(new Label
        {
            Text = judul.ToUpperInvariant(),
            FontSize = 9,
            CharacterSpacing = 0.6,
            TextColor = ThemeColors.TextDim
        });
        stat.Add(new Label
        {
            Text = nilai,
            FontSize = 11.5,
            FontFamily = redup ? null : "Consolas",
            FontAttributes = redup ? FontAttributes.Italic : FontAttributes.None,
            TextColor = redup ? ThemeColors.TextDim : ThemeColors.TextPrimary
        });
        return stat;
    }

    // ---------------------------------------------------------------- butir

    private void SiapkanBaris()
    {
        // Rebuilds _butirAsal for the selected module. Rows are gathered into RowGroups by
        // category and title, the groups are sorted, and each category gets one divider followed
        // by its headings and rows. Collapse state is reset here, and the highlighted net is
        // marked again.
        _butirAsal.Clear();
        _jenisDitutup.Clear();
        ModuleEntry ruang;
        // With no selected module the list stays empty, which TerapkanSaring then reports.
        if (!_ruangMenurutNama.TryGetValue(_terpilih, out ruang) || ruang == null) return;

        BerkasPmic.BlockUi u = ruang.Source;
        List<RowGroup> grup = new List<RowGroup>();

        if (u.Daya != null)
            foreach (BerkasPmic.UiDaya d in u.Daya)
            {
                if (d == null || string.IsNullOrEmpty(d.Net)) continue;
                // All power rows share the single POWER group titled Supply.
                DiagramRow baris = new DiagramRow { Net = d.Net, Nilai = FormatVolt(d.Nilai), Bawah = KeteranganBawah(ruang, d.Net, d.Dari) };
                AmbilGrup(grup, "POWER", "Supply").Rows.Add(baris);
            }

        if (u.Kendali != null)
            foreach (BerkasPmic.UiSinyal s in u.Kendali)
            {
                if (s == null || string.IsNullOrEmpty(s.Net)) continue;
                DiagramRow baris = new DiagramRow { Net = s.Net };
                AturArah(baris, s.Arah);
                baris.Bawah = KeteranganBawah(ruang, s.Net, s.Dari);
                // Control rows are grouped by Fungsi, falling back to "Control".
                AmbilGrup(grup, "CONTROL", string.IsNullOrEmpty(s.Fungsi) ? "Control" : s.Fungsi).Rows.Add(baris);
            }

        if (u.Data != null)
            foreach (BerkasPmic.UiBus bus in u.Data)
            {
                if (bus == null || bus.Net == null) continue;
                // Each bus forms a DATA group named after it ("Bus" when unnamed); buses with the
                // same name merge into one group.
                string namaBus = string.IsNullOrEmpty(bus.Nama) ? "Bus" : bus.Nama;
                foreach (string n in bus.Net)
                    if (!string.IsNullOrEmpty(n))
                        AmbilGrup(grup, "DATA", namaBus).Rows.Add(new DiagramRow { Net = n, Bawah = KeteranganBawah(ruang, n, bus.Dari) });
            }

        if (u.Jalur != null)
            foreach (BerkasPmic.UiJalur j in u.Jalur)
            {
                if (j == null || string.IsNullOrEmpty(j.Net)) continue;
                DiagramRow baris = new DiagramRow { Net = j.Net, Asal = j.Asal ?? "", Bawah = RuteJalur(j) };
                // Traces with series parts get a count badge and Jenis 1, so the badge takes the
                // outgoing colour; e.g. two series parts give "2 SERI".
                if (j.Seri != null && j.Seri.Count > 0)
                {
                    baris.Lencana = j.Seri.Count + " SERI";
                    baris.Jenis = 1;
                }
                // Traces are grouped per target IC, titled with an arrow before the IC name, or
                // "?" when the IC is empty.
                AmbilGrup(grup, "JALUR", string.IsNullOrEmpty(j.Ic) ? "?" : "→ " + j.Ic).Rows.Add(baris);
            }

        // Sorting puts categories in UrutanJenis order, so each category's groups sit together and
        // one divider per category is enough.
        grup.Sort(BandingkanGrup);
        string kategori = null;
        foreach (RowGroup g in grup)
        {
            if (g.Category != kategori)
            {
                kategori = g.Category;
                int jumlah = 0;
                // The divider counts rows across all groups of its category; e.g. CONTROL groups
                // of 3 and 4 rows give "7 baris" after translation.
                foreach (RowGroup lain in grup)
                    if (lain.Category == g.Category) jumlah += lain.Rows.Count;
                _butirAsal.Add(new DiagramRow { Pembagi = true, Nama = g.Category, Hitung = jumlah + Bahasa.Translate(" baris") });
            }

            g.Rows.Sort(BandingkanBaris);
            // Kepala joins category and title with a separator character, so equal titles under
            // different categories stay distinct keys for collapsing and group lookup.
            string kepala = g.Category + "\u001F" + g.Title;
            _butirAsal.Add(new DiagramRow { Judul = true, Kepala = kepala, Nama = g.Title, Hitung = g.Rows.Count + Bahasa.Translate(" baris") });
            foreach (DiagramRow b in g.Rows)
            {
                b.Kepala = kepala;
                // Marks the previously highlighted net again; this comparison is exact and
                // case-sensitive.
                b.Terpilih = _netTerpilih.Length > 0 && b.Net == _netTerpilih;
                _butirAsal.Add(b);
            }
        }
    }

    /// <summary>
    /// Caption under a row: "dari" plus the stripped source and, when the module's first trace for
    /// this net starts at a differently named pin, "di IC:" plus that name, joined with a dot. E.g.
    /// Dari "K:J1" and a trace with Asal "VDD_IN" give "dari J1  ·  di IC: VDD_IN".
    /// </summary>
    private static string KeteranganBawah(ModuleEntry ruang, string net, string dari)
    {
        List<string> bagian = new List<string>();
        if (!string.IsNullOrEmpty(dari)) bagian.Add("dari " + JalurKeNama(dari));

        BerkasPmic.UiJalur jalur;
        if (ruang.TraceByNet.TryGetValue(net, out jalur) && !string.IsNullOrEmpty(jalur.Asal)
            && !string.Equals(jalur.Asal, net, StringComparison.OrdinalIgnoreCase))
            bagian.Add("di IC: " + jalur.Asal);
        return string.Join("  ·  ", bagian);
    }

    /// <summary>
    /// Route text for a trace: series parts in reverse list order, then the IC, with Asal appended
    /// when it differs from the net. E.g. Seri [R1, C1] with Ic U2 gives "→ C1 → R1 → U2"; with no
    /// series parts it gives "langsung → U2".
    /// </summary>
    private static string RuteJalur(BerkasPmic.UiJalur jalur)
    {
        List<string> langkah = new List<string>();
        if (jalur.Seri != null)
            for (int i = jalur.Seri.Count - 1; i >= 0; i--)
                if (!string.IsNullOrEmpty(jalur.Seri[i])) langkah.Add(jalur.Seri[i]);

        string ujung = string.IsNullOrEmpty(jalur.Ic) ? "?" : jalur.Ic;
        if (!string.IsNullOrEmpty(jalur.Asal) && !string.Equals(jalur.Asal, jalur.Net, StringComparison.OrdinalIgnoreCase))
            ujung = ujung + " · " + jalur.Asal;
        langkah.Add(ujung);
        return (langkah.Count == 1 ? "langsung → " : "→ ") + string.Join(" → ", langkah);
    }

    /// <summary>
    /// Finds or creates the group with this exact category and title (ordinal); new groups are
    /// appended, so they keep first-seen order until the sort.
    /// </summary>
    private static RowGroup AmbilGrup(List<RowGroup> grup, string kategori, string judul)
    {
        foreach (RowGroup g in grup)
            if (g.Category == kategori && g.Title == judul) return g;
        RowGroup baru = new RowGroup { Category = kategori, Title = judul };
        grup.Add(baru);
        return baru;
    }

    /// <summary>
    /// Position in the order list, or 999 so unlisted values sort after every listed one.
    /// </summary>
    private static int Urutan(string[] urutan, string nilai)
    {
        int i = Array.IndexOf(urutan, nilai);
        return i >= 0 ? i : 999;
    }

    /// <summary>
    /// Orders by category, then within CONTROL by UrutanControl, and otherwise by title ordinally.
    /// For other categories a and b are already equal here, so they go straight to the title
    /// comparison. E.g. "Interrupt &amp; status" (1) comes before "Signal" (3), and two unlisted
    /// titles (999, 999) compare by name.
    /// </summary>
    private static int BandingkanGrup(RowGroup x, RowGroup y)
    {
        int a = Urutan(UrutanJenis, x.Category);
        int b = Urutan(UrutanJenis, y.Category);
        if (a != b) return a.CompareTo(b);

        if (x.Category == "CONTROL")
        {
            a = Urutan(UrutanControl, x.Title);
            b = Urutan(UrutanControl, y.Title);
        }
        if (a == b) return string.CompareOrdinal(x.Title, y.Title);
        return a.CompareTo(b);
    }

    /// <summary>
    /// Rows in a group sort by net name under the current culture, so their order can change with
    /// the locale.
    /// </summary>
    private static int BandingkanBaris(DiagramRow x, DiagramRow y)
    {
        return string.Compare(x.Net, y.Net, StringComparison.CurrentCulture);
    }

    /// <summary>
    /// Maps a direction string to a badge and colour kind. After trimming, "in" gives 0 and MASUK
    /// and "out" gives 1 and KELUAR, both case-insensitive. Any other non-empty value gives 2, with
    /// "DUA ARAH" for exactly "bi" or "bidirectional" (case-sensitive) and otherwise the value
    /// upper-cased. Empty input leaves the defaults and no badge.
    /// </summary>
    private static void AturArah(DiagramRow baris, string arah)
    {
        string a = (arah ?? "").Trim();
        if (string.Equals(a, "in", StringComparison.OrdinalIgnoreCase))
        {
            baris.Jenis = 0;
            baris.Lencana = "MASUK";
            return;
        }
        if (string.Equals(a, "out", StringComparison.OrdinalIgnoreCase))
        {
            baris.Jenis = 1;
            baris.Lencana = "KELUAR";
            return;
        }
        if (a.Length > 0)
        {
            baris.Jenis = 2;
            baris.Lencana = a == "bi" || a == "bidirectional" ? "DUA ARAH" : a.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Appends a volt unit except to the literal "var"; e.g. "1.8" becomes "1.8 V", and empty stays
    /// empty.
    /// </summary>
    private static string FormatVolt(string nilai)
    {
        if (string.IsNullOrEmpty(nilai)) return "";
        return nilai == "var" ? "var" : nilai + " V";
    }

    /// <summary>
    /// Fills _butir from _butirAsal. Without search text, dividers and headings always show and
    /// rows under collapsed headings are hidden. With search text, dividers are dropped, collapse
    /// is ignored, and each heading with matches is replaced by a new heading that counts matches
    /// against its rows. Afterwards it updates the empty label, the sticky bar and its text.
    /// </summary>
    private void TerapkanSaring()
    {
        string cari = (_cari.Text ?? "").Trim();
        _butir.Clear();

        if (_butirAsal.Count == 0)
        {
            // Messages are checked in order: no modules, then no selection, then a selected module
            // that yielded no rows.
            _kosong.Text = !_adaIsi
                ? Bahasa.Translate("Papan ini belum punya uraian antarmuka.")
                : string.IsNullOrEmpty(_terpilih)
                    ? Bahasa.Translate("Ketuk salah satu modul di peta UI untuk membuka rinciannya.")
                    : Bahasa.Translate("Modul ini tidak punya baris yang diurai.");
            _kosong.IsVisible = true;
            _penyaring.IsVisible = false;
            return;
        }

        if (cari.Length == 0)
        {
            foreach (DiagramRow b in _butirAsal)
            {
                if (b.Pembagi)
                {
                    _butir.Add(b);
                }
                else if (b.Judul)
                {
                    // Tutup is refreshed on the shared heading object before it is re-added, so
                    // its marker follows the current collapse set.
                    b.Tutup = _jenisDitutup.Contains(b.Kepala);
                    _butir.Add(b);
                }
                else if (!_jenisDitutup.Contains(b.Kepala))
                {
                    _butir.Add(b);
                }
            }
        }
        else
        {
            // Walks from heading to heading; anything before a heading, dividers included, is
            // skipped.
            int i = 0;
            while (i < _butirAsal.Count)
            {
                if (!_butirAsal[i].Judul)
                {
                    i++;
                    continue;
                }

                DiagramRow judul = _butirAsal[i];
                List<DiagramRow> cocok = new List<DiagramRow>();
                int j = i + 1;
                // A heading's rows run until the next heading or divider.
                for (; j < _butirAsal.Count && !_butirAsal[j].Judul && !_butirAsal[j].Pembagi; j++)
                    if (Cocok(_butirAsal[j], cari)) cocok.Add(_butirAsal[j]);

                if (cocok.Count > 0)
                {
                    // A fresh heading object leaves the original's count text intact for the
                    // unfiltered view; e.g. 2 of 5 rows matching gives "2 dari 5". It shares
                    // Kepala, so tapping it targets the same group.
                    _butir.Add(new DiagramRow
                    {
                        Judul = true,
                        Kepala = judul.Kepala,
                        Nama = judul.Nama,
                        Hitung = cocok.Count + Bahasa.Translate(" dari ") + (j - i - 1)
                    });
                    foreach (DiagramRow b in cocok) _butir.Add(b);
                }
                i = j;
            }
        }

        bool kosong = _butir.Count == 0;
        // The text is set every time but shown only when nothing matched.
        _kosong.Text = Bahasa.Translate("Tidak ada yang cocok dengan “") + cari + "”.";
        _kosong.IsVisible = kosong;
        _penyaring.IsVisible = !kosong;
        // The sticky label starts again from the top of the new list.
        PerbaruiJudulGulir(0);
    }

    /// <summary>
    /// A row matches when its net, caption or badge contains the text, ignoring case; Asal and the
    /// voltage value are not searched.
    /// </summary>
    private static bool Cocok(DiagramRow baris, string cari)
    {
        return Memuat(baris.Net, cari) || Memuat(baris.Bawah, cari) || Memuat(baris.Lencana, cari);
    }

    private static bool Memuat(string teks, string cari)
    {
        return !string.IsNullOrEmpty(teks) && teks.IndexOf(cari, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void DaftarDigulir(object sender, ItemsViewScrolledEventArgs e)
    {
        if (e == null) return;
        PerbaruiJudulGulir(e.FirstVisibleItemIndex);
    }

    /// <summary>
    /// Clamps the index into range, walks back to the nearest heading or divider and shows its
    /// name; if none comes before it, the label keeps its old text. E.g. first visible index 7 with
    /// a heading at 4 shows that heading.
    /// </summary>
    private void PerbaruiJudulGulir(int indeks)
    {
        if (_butir.Count == 0) return;
        int i = indeks;
        if (i < 0) i = 0;
        if (i >= _butir.Count) i = _butir.Count - 1;
        while (i >= 0 && !_butir[i].Judul && !_butir[i].Pembagi) i--;
        if (i >= 0) _gulir.Text = _butir[i].Nama;
    }

    /// <summary>
    /// Only real rows react: the net is highlighted and reported together with the selected
    /// module's Key.
    /// </summary>
    private void BarisDiketuk(DiagramRow baris)
    {
        if (baris == null || baris.Judul || baris.Pembagi) return;
        SorotNet(baris.Net);
        if (SelectionChanged != null && !string.IsNullOrEmpty(baris.Net))
            SelectionChanged.Invoke(baris.Net, _terpilih);
    }

    /// <summary>
    /// Sets the highlight on the full list and on the shown list; the shown rows are the same
    /// objects, and headings and dividers are always set false. The net comparison is exact, and
    /// the setter notifies only on an actual change.
    /// </summary>
    private void SorotNet(string net)
    {
        _netTerpilih = net ?? "";
        foreach (DiagramRow b in _butirAsal)
            b.Terpilih = !b.Judul && !b.Pembagi && b.Net == _netTerpilih;
        foreach (DiagramRow b in _butir)
            b.Terpilih = !b.Judul && !b.Pembagi && b.Net == _netTerpilih;
    }

    /// <summary>
    /// A heading tap first reports the distinct nets under that heading, taken from the full list
    /// so that collapse and search do not shrink it. It then toggles collapse, except while search
    /// text is present, since search mode ignores collapse.
    /// </summary>
    private void JudulDiketuk(DiagramRow judul)
    {
        if (judul == null || !judul.Judul) return;

        if (GroupSelected != null)
        {
            List<string> net = new List<string>();
            foreach (DiagramRow b in _butirAsal)
                if (!b.Judul && !b.Pembagi && string.Equals(b.Kepala, judul.Kepala, StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(b.Net) && !net.Contains(b.Net))
                    net.Add(b.Net);
            if (net.Count > 0) GroupSelected.Invoke(judul.Nama, net);
        }

        if ((_cari.Text ?? "").Trim().Length > 0) return;
        // Remove returns false for an open heading, which is then added, so each tap toggles the
        // state.
        if (!_jenisDitutup.Remove(judul.Kepala)) _jenisDitutup.Add(judul.Kepala);
        TerapkanSaring();
    }

    /// <summary>
    /// Copies the row's net to the clipboard; non-rows and empty nets are ignored, and exceptions
    /// from the call are discarded.
    /// </summary>
    private static void SalinNet(DiagramRow baris)
    {
        if (baris == null || baris.Judul || baris.Pembagi || string.IsNullOrEmpty(baris.Net)) return;
        try
        {
            Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(baris.Net);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Template for category dividers, bound to Nama and Hitung.
    /// </summary>
    private View BangunPembagi()
    {
        Label nama = new Label
        {
            FontSize = 10.5,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1.4,
            TextColor = ThemeColors.TextPrimary,
            VerticalTextAlignment = TextAlignment.Center
        };
        nama.SetBinding(Label.TextProperty, "Nama");

        Label hitung = new Label
        {
            FontSize = 10,
            FontFamily = "Consolas",
            TextColor = ThemeColors.TextDim,
            VerticalTextAlignment = TextAlignment.Center
        };
        hitung.SetBinding(Label.TextProperty, "Hitung");

        Grid isi = new Grid { ColumnSpacing = 8 };
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        isi.Add(nama, 0, 0);
        isi.Add(hitung, 1, 0);

        return new Border
        {
            BackgroundColor = Kontrol,
            StrokeThickness = 0,
            Padding = new Thickness(9, 5),
            Margin = new Thickness(0, 14, 12, 2),
            Content = isi,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 }
        };
    }

    /// <summary>
    /// Template for headings: collapse marker, title and count bound to Penanda, Nama and Hitung,
    /// over a bottom rule; a tap goes to JudulDisentuh.
    /// </summary>
    private View BangunJudul()
    {
        Label penanda = new Label
        {
            FontSize = 9,
            TextColor = ThemeColors.Accent,
            VerticalTextAlignment = TextAlignment.Center,
            WidthRequest = 12
        };
        penanda.SetBinding(Label.TextProperty, "Penanda");

        Label nama = new Label
        {
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = ThemeColors.Accent,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        nama.SetBinding(Label.TextProperty, "Nama");

        Label hitung = new Label
        {
            FontSize = 10,
            FontFamily = "Consolas",
            TextColor = ThemeColors.TextDim,
            VerticalTextAlignment = TextAlignment.Center
        };
        hitung.SetBinding(Label.TextProperty, "Hitung");

        Grid isi = new Grid { ColumnSpacing = 6, Padding = new Thickness(2, 13, 14, 5) };
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        isi.Add(penanda, 0, 0);
        isi.Add(nama, 1, 0);
        isi.Add(hitung, 2, 0);

        BoxView garis = new BoxView
        {
            HeightRequest = 1,
            Color = ThemeColors.SurfaceStroke,
            VerticalOptions = LayoutOptions.End
        };

        Grid judul = new Grid();
        judul.Add(isi);
        judul.Add(garis);

        TapGestureRecognizer ketuk = new TapGestureRecognizer();
        ketuk.Tapped += JudulDisentuh;
        judul.GestureRecognizers.Add(ketuk);
        return judul;
    }

    /// <summary>
    /// Template for net rows. Net colour follows WarnaNet and background follows Terpilih, the only
    /// properties that notify changes; the voltage, badge and caption hide when empty. A primary
    /// tap highlights the net, and a secondary-button tap copies it.
    /// </summary>
    private View BangunBaris()
    {
        Label net = new Label { FontSize = 11.5, FontFamily = "Consolas", LineBreakMode = LineBreakMode.CharacterWrap };
        net.SetBinding(Label.TextProperty, "Net");
        net.SetBinding(Label.TextColorProperty, "WarnaNet");

        Label nilai = new Label
        {
            FontSize = 10.5,
            FontFamily = "Consolas",
            TextColor = WarnaVolt,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 1, 0, 0)
        };
        nilai.SetBinding(Label.TextProperty, "Nilai");
        nilai.SetBinding(VisualElement.IsVisibleProperty, new Binding("Nilai", converter: new NonEmptyConverter()));

        Label lencana = new Label
        {
            FontSize = 9,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.4,
            HorizontalTextAlignment = TextAlignment.Center
        };
        lencana.SetBinding(Label.TextProperty, "Lencana");
        // Badge colour comes from Jenis through DirectionColorConverter.
        lencana.SetBinding(Label.TextColorProperty, new Binding("Jenis", converter: new DirectionColorConverter()));

        Border kotakLencana = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = KontrolSunyi,
            Padding = new Thickness(5, 1),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            Content = lencana,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 }
        };
        kotakLencana.SetBinding(VisualElement.IsVisibleProperty, new Binding("Lencana", converter: new NonEmptyConverter()));

        Label bawah = new Label
        {
            FontSize = 10,
            FontFamily = "Consolas",
            TextColor = ThemeColors.TextDim,
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalTextAlignment = TextAlignment.Center
        };
        bawah.SetBinding(Label.TextProperty, "Bawah");
        bawah.SetBinding(VisualElement.IsVisibleProperty, new Binding("Bawah", converter: new NonEmptyConverter()));

        Grid keterangan = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 3, 0, 0) };
        keterangan.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        keterangan.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        keterangan.Add(kotakLencana, 0, 0);
        keterangan.Add(bawah, 1, 0);

        VerticalStackLayout kiri = new VerticalStackLayout { Spacing = 0 };
        kiri.Add(net);
        kiri.Add(keterangan);

        Grid isi = new Grid { ColumnSpacing = 8, Padding = new Thickness(2, 6, 14, 6) };
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        isi.Add(kiri, 0, 0);
        isi.Add(nilai, 1, 0);

        BoxView garis = new BoxView
        {
            HeightRequest = 1,
            Color = ThemeColors.SurfaceStroke,
            VerticalOptions = LayoutOptions.Start
        };

        Grid baris = new Grid();
        baris.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Terpilih", converter: new SelectedColorConverter()));
        baris.Add(garis);
        baris.Add(isi);

        TapGestureRecognizer ketuk = new TapGestureRecognizer();
        ketuk.Tapped += BarisDisentuh;
        baris.GestureRecognizers.Add(ketuk);

        // Limited to the secondary button, leaving primary taps to BarisDisentuh.
        TapGestureRecognizer salin = new TapGestureRecognizer { Buttons = ButtonsMask.Secondary };
        salin.Tapped += (sender, e) =>
        {
            Grid grid = sender as Grid;
            SalinNet(grid == null ? null : grid.BindingContext as DiagramRow);
        };
        baris.GestureRecognizers.Add(salin);
        return baris;
    }

    private void CariBerubah(object sender, TextChangedEventArgs e)
    {
        TerapkanSaring();
    }

    /// <summary>
    /// Tap handlers recover the item from the tapped grid's BindingContext; a missing or foreign
    /// context passes null, which the handlers ignore.
    /// </summary>
    private void JudulDisentuh(object sender, TappedEventArgs e)
    {
        Grid grid = sender as Grid;
        JudulDiketuk(grid == null ? null : grid.BindingContext as DiagramRow);
    }

    private void BarisDisentuh(object sender, TappedEventArgs e)
    {
        Grid grid = sender as Grid;
        DiagramRow baris = grid == null ? null : grid.BindingContext as DiagramRow;
        BarisDiketuk(baris);
    }

    /// <summary>
    /// One module: its unique Key, its source block, its Kelompok index (Kelompok.Length for
    /// OTHER), its net set, and the first trace for each net, both keyed case-insensitively.
    /// </summary>
    private sealed class ModuleEntry
    {
        public string Key;
        public BerkasPmic.BlockUi Source;
        public int GroupIndex;
        public readonly HashSet<string> Nets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, BerkasPmic.UiJalur> TraceByNet = new Dictionary<string, BerkasPmic.UiJalur>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rows gathered under one category and title while SiapkanBaris builds the list.
    /// </summary>
    private sealed class RowGroup
    {
        public string Category;
        public string Title;
        public readonly List<DiagramRow> Rows = new List<DiagramRow>();
    }

    /// <summary>
    /// A list item that acts as a divider (Pembagi), a heading (Judul) or a net row. Only Terpilih
    /// raises PropertyChanged, together with WarnaNet; other properties raise nothing, so bound
    /// views show them as they were when bound.
    /// </summary>
    private sealed class DiagramRow : INotifyPropertyChanged
    {
        private bool _terpilih;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Terpilih
        {
            get { return _terpilih; }
            set
            {
                if (_terpilih == value) return;
                _terpilih = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Terpilih"));
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("WarnaNet"));
                }
            }
        }

        public bool Pembagi { get; set; }
        public bool Judul { get; set; }
        /// <summary>
        /// Ties a heading to its rows: category and title joined by a separator.
        /// </summary>
        public string Kepala { get; set; } = "";
        public string Nama { get; set; } = "";
        public string Hitung { get; set; } = "";
        public bool Tutup { get; set; }
        /// <summary>
        /// ▸ when collapsed, ▾ when open.
        /// </summary>
        public string Penanda { get { return Tutup ? "▸" : "▾"; } }
        public string Lencana { get; set; } = "";
        /// <summary>
        /// Badge colour kind: 0 incoming, 1 outgoing or series, 2 (the default) anything else.
        /// </summary>
        public int Jenis { get; set; } = 2;
        public string Net { get; set; } = "";
        public string Asal { get; set; } = "";
        public string Nilai { get; set; } = "";
        public string Bawah { get; set; } = "";

        public Color WarnaNet
        {
            get { return _terpilih ? ThemeColors.Accent : ThemeColors.TextPrimary; }
        }
    }

    /// <summary>
    /// Chooses the divider, heading or row template. Each template calls back into the owning page
    /// to build its view, and any item that is not a DiagramRow gets the row template.
    /// </summary>
    private sealed class RowTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate _pembagi;
        private readonly DataTemplate _judul;
        private readonly DataTemplate _baris;

        public RowTemplateSelector(PmicDiagramPage owner)
        {
            _pembagi = new DataTemplate(() => owner.BangunPembagi());
            _judul = new DataTemplate(() => owner.BangunJudul());
            _baris = new DataTemplate(() => owner.BangunBaris());
        }

        protected override DataTemplate OnSelectTemplate(object butir, BindableObject wadah)
        {
            DiagramRow x = butir as DiagramRow;
            if (x == null) return _baris;
            if (x.Pembagi) return _pembagi;
            return x.Judul ? _judul : _baris;
        }
    }

    /// <summary>
    /// True for a non-empty string and false for anything else, non-strings included; conversion
    /// runs one way only.
    /// </summary>
    private sealed class NonEmptyConverter : IValueConverter
    {
        public object Convert(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            return !string.IsNullOrEmpty(nilai as string);
        }

        public object ConvertBack(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Selected background for true, transparent for false or a non-bool value.
    /// </summary>
    private sealed class SelectedColorConverter : IValueConverter
    {
        public object Convert(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            if (!(nilai is bool) || !(bool)nilai) return Colors.Transparent;
            return ThemeColors.Selected;
        }

        public object ConvertBack(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 1 gives the outgoing colour and 0 the incoming one; other values and non-ints give dim text.
    /// </summary>
    private sealed class DirectionColorConverter : IValueConverter
    {
        public object Convert(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            switch (nilai is int ? (int)nilai : 2)
            {
                case 1: return WarnaKeluar;
                case 0: return WarnaMasuk;
                default: return ThemeColors.TextDim;
            }
        }

        public object ConvertBack(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            throw new NotSupportedException();
        }
    }
}
