/*
 * Shows a board map of the ICs for one tab, with the ICs grouped by class, and a list of pins for
 * whichever IC the user taps. LoadBoard indexes the board's chips and regulators by ref and builds
 * the map. A chip tap, RequestIcSelection or SelectNet runs SelectIc, which rebuilds the map
 * highlight, the summary card and the pin rows, in that order, and then applies the filter. Pin
 * rows live flat in allRows as block separators, function headers and pin entries. visibleRows is
 * the bound subset, shaped by collapsedGroups when the search is empty and by substring matches
 * otherwise. Choices go out through SelectionChanged as (net, ic) pairs and through GroupSelected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace PmicDiagram;

/// <summary>Panel peta papan dan uraian pin per IC untuk satu tipe.</summary>
/// <remarks>Panel ini hanya melaporkan IC dan net yang dipilih lewat <see cref="SelectionChanged"/>;
/// yang membentuknya memutuskan apa yang dilakukan dengan pilihan itu.</remarks>
internal sealed class PmicPanel
{
    /// <summary>
    /// Caps the map card's height. A long map scrolls inside its own ScrollView instead of pushing
    /// the card and the pin list down.
    /// </summary>
    private const double MapMaxHeight = 250;
    /// <summary>
    /// Canonical title shown for every charger alias that IsSourcePowerClass accepts.
    /// </summary>
    private const string SourcePowerClass = "Source Power / IF PM";
    private const string MemoryClass = "Memory";

    /// <summary>
    /// Called with (net, ic). SelectIc sends ("", ic), SelectNet sends (net, "") and a pin tap
    /// sends (net, selectedIc), so a receiver can tell which kind of choice arrived by which
    /// argument is empty.
    /// </summary>
    public Action<string, string> SelectionChanged;
    /// <summary>
    /// Receives a header's function name and the nets of its pin rows whenever a header is tapped,
    /// even while a search is active.
    /// </summary>
    public Action<string, IList<string>> GroupSelected;
    public Func<KamusNet.Konteks> ContextProvider;
    public Action<string> MessageRaised;
    public Func<Grid> GridFactory;
    /// <summary>
    /// Read by BuildLayout and RebuildMap, so set it before BuildLayout. In compact mode only the
    /// map and the card are placed; the search box, badge and row list are never added.
    /// </summary>
    public bool IsCompact;
    /// <summary>
    /// Board currently loaded; null after LoadBoard(null). Every builder checks it before reading.
    /// </summary>
    private BerkasPmic.BoardDocument board;
    private Grid root;
    /// <summary>
    /// Stays null until BuildMapCard runs; RebuildMap checks for that before hiding the card in
    /// compact mode.
    /// </summary>
    private Border mapCard;

    public string IcTerpilih => selectedIc;
    /// <summary>
    /// Write-only switch for the summary card. It hides the host and leaves its content in place,
    /// so BuildIcCard keeps filling it.
    /// </summary>
    public bool KartuTampak { set => cardHost.IsVisible = value; }
    /// <summary>
    /// Builds the panel's outer grid, creating all child views and wiring their handlers once. Call
    /// it once; a second call would try to place the same child views into a new parent grid.
    /// </summary>
    public View BuildLayout()
    {
        root = new Grid();
        if (IsCompact)
        {
            // Compact layout: two auto-sized rows holding only the map and the card.
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            root.RowSpacing = 8;
            root.Padding = new Thickness(10, 10, 10, 0);
            root.BackgroundColor = Theme.Current.PageBg;
            root.Add(BuildMapCard(), 0, 0);
            root.Add(cardHost, 0, 1);
            return root;
        }

        // Full layout: four auto rows for map, card, search and badge; the star fifth row gives
        // the pin list all remaining height.
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowSpacing = 8;
        root.Padding = new Thickness(10, 10, 10, 0);
        root.BackgroundColor = Theme.Current.PageBg;
        root.Add(BuildMapCard(), 0, 0);
        root.Add(cardHost, 0, 1);
        root.Add(BuildSearchBox(), 0, 2);
        root.Add(BuildSubArchBadge(), 0, 3);
        root.Add(BuildRowList(), 0, 4);
        return root;
    }

    private View BuildMapCard()
    {
        // mapGrid is filled later by RebuildMap; here it only gets spacing and is wrapped in a
        // vertical scroller.
        mapGrid.Padding = new Thickness(11, 9);
        mapGrid.RowSpacing = 11;
        ScrollView baris = new()
        {
            Orientation = ScrollOrientation.Vertical,
            Content = mapGrid
        };
        mapCard = new Border
        {
            BackgroundColor = Theme.Current.Surface,
            Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            MaximumHeightRequest = MapMaxHeight,
            Content = baris
        };
        mapCard.StrokeShape = new RoundRectangle { CornerRadius = 8 };
        return mapCard;
    }

    /// <summary>
    /// Builds the rounded search field that feeds ApplyFilter.
    /// </summary>
    private View BuildSearchBox()
    {
        searchEntry.Placeholder = Bahasa.Translate("cari netname, pin, atau kaki…");
        searchEntry.FontSize = 12;
        searchEntry.ReturnType = ReturnType.Search;
        searchEntry.TextColor = Theme.Current.TextPrimary;
        searchEntry.PlaceholderColor = Theme.Current.TextDim;
        searchEntry.BackgroundColor = Theme.Current.ControlQuiet;
        searchEntry.HeightRequest = 34;
        // Each text change re-runs ApplyFilter over every row. In compact mode this method is
        // never called, so typing cannot filter there.
        searchEntry.TextChanged += OnSearchChanged;
        Border kapsul = new()
        {
            BackgroundColor = Theme.Current.ControlQuiet,
            Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            Padding = new Thickness(6, 0),
            Content = searchEntry
        };
        kapsul.StrokeShape = new RoundRectangle { CornerRadius = 7 };
        return kapsul;
    }

    private View BuildSubArchBadge()
    {
        subArchLabel.Text = "Sub Architecture";
        subArchLabel.FontSize = 10.5;
        subArchLabel.FontAttributes = FontAttributes.Bold;
        subArchLabel.CharacterSpacing = 1;
        subArchLabel.TextColor = Theme.Current.Accent;
        subArchLabel.LineBreakMode = LineBreakMode.TailTruncation;
        subArchLabel.VerticalTextAlignment = TextAlignment.Center;
        subArchBadge.BackgroundColor = Theme.Current.Control;
        subArchBadge.Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke);
        subArchBadge.StrokeThickness = 1;
        subArchBadge.Padding = new Thickness(9, 5);
        subArchBadge.Content = subArchLabel;
        // Starts hidden; ApplyFilter shows the badge only when at least one row is visible.
        subArchBadge.IsVisible = false;
        subArchBadge.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        return subArchBadge;
    }

    private View BuildRowList()
    {
        // The list binds to the ObservableCollection itself, so ApplyFilter and SyncVisibleRows
        // update it by editing visibleRows in place.
        rowList.ItemsSource = visibleRows;
        rowList.ItemTemplate = new RowTemplateSelector(this);
        // CollectionView selection is off; taps are handled by gesture recognizers on each row
        // view instead.
        rowList.SelectionMode = SelectionMode.None;
        rowList.VerticalScrollBarVisibility = ScrollBarVisibility.Default;
        emptyLabel.FontSize = 12;
        emptyLabel.TextColor = Theme.Current.TextDim;
        emptyLabel.HorizontalTextAlignment = TextAlignment.Center;
        emptyLabel.VerticalTextAlignment = TextAlignment.Center;
        emptyLabel.Margin = new Thickness(20, 34);
        emptyLabel.IsVisible = false;
        // rowList and emptyLabel share one grid cell, so the label overlays the list when it is
        // shown.
        Grid tumpukan = new();
        tumpukan.Add(rowList);
        tumpukan.Add(emptyLabel);
        return tumpukan;
    }

    /// <summary>Ganti uraian pin yang ditampilkan tanpa memilih IC apa pun.</summary>
    public void LoadBoard(BerkasPmic.BoardDocument isi)
    {
        board = isi;
        selectedIc = "";
        chipsByRef.Clear();
        regulatorsByRef.Clear();
        allRows.Clear();
        visibleRows.Clear();
        // If the search box has been built and held text, clearing it fires OnSearchChanged.
        // allRows is already empty at that point, so ApplyFilter only sets the empty label, which
        // the lines below set again.
        searchEntry.Text = "";
        // A null board still runs RebuildMap, which clears the old map and returns early, leaving
        // the panel empty with an explanatory message.
        if (board == null)
        {
            RebuildMap();
            cardHost.Content = null;
            subArchBadge.IsVisible = false;
            emptyLabel.Text = Bahasa.Translate("Tipe ini belum punya berkas uraian pin.");
            emptyLabel.IsVisible = true;
            return;
        }

        // Entries with a null or empty Ref are skipped. Refs are keyed case-insensitively and a
        // later duplicate replaces an earlier one, so "U1" and "u1" end up as one entry.
        if (board.Ic != null)
            for (int a = 0; a < board.Ic.Count; a++)
            {
                BerkasPmic.ChipEntry ic = board.Ic[a];
                if (ic != null && !string.IsNullOrEmpty(ic.Ref))
                    chipsByRef[ic.Ref] = ic;
            }

        if (board.Regulator != null)
            for (int a = 0; a < board.Regulator.Count; a++)
            {
                BerkasPmic.Regulator regulator = board.Regulator[a];
                if (regulator != null && !string.IsNullOrEmpty(regulator.Ref))
                    regulatorsByRef[regulator.Ref] = regulator;
            }

        // The map is built, but no IC is opened and SelectionChanged is not raised; the user or a
        // caller must pick one.
        RebuildMap();
        emptyLabel.Text = Bahasa.Translate("Ketuk salah satu IC di peta papan untuk membuka uraian pinnya.");
        emptyLabel.IsVisible = true;
        subArchBadge.IsVisible = false;
    }


    // ====================== Peta papan: klik IC untuk membuka berkasnya ======================
    /// <summary>Isi peta dari daftar IC pada tab ini, dikelompokkan per kelas.</summary>
    private void RebuildMap()
    {
        mapGrid.Clear();
        mapGrid.RowDefinitions.Clear();
        if (board == null || board.Ic == null)
            return;

        Dictionary<string, List<string>> grup = new(StringComparer.Ordinal);
        List<string> urutKelas = new();
        for (int a = 0; a < board.Ic.Count; a++)
        {
            BerkasPmic.ChipEntry ic = board.Ic[a];
            // A chip with no Tab counts as "soc". The comparison with Category ignores case.
            if (ic == null || string.IsNullOrEmpty(ic.Ref))
                continue;
            string tab = (ic.Tab ?? "").Trim();
            if (tab.Length == 0)
                tab = "soc";
            if (!tab.Equals(Category, StringComparison.OrdinalIgnoreCase))
                continue;
            string kelas = (ic.Kelas ?? "").Trim();
            if (kelas.Length == 0)
                kelas = Bahasa.Translate("Tanpa kelas");
            // Merges the memory-type classes into one "Memory" group before grouping. A RAM chip
            // and a Flash chip therefore share a row on the map.
            kelas = NormalizeClass(kelas);
            if (!grup.TryGetValue(kelas, out List<string> daftar))
            {
                daftar = new List<string>();
                grup[kelas] = daftar;
                urutKelas.Add(kelas);
            }

            // The same ref listed twice in a class shows as one chip. The check is ordinal, unlike
            // the case-insensitive dictionaries.
            if (!daftar.Contains(ic.Ref))
                daftar.Add(ic.Ref);
        }

        // Kelas yang dikenal disusun menurut urutan peta; sisanya menyusul urut abjad.
        string[] dari = HtmlPmic.KelasUntuk(board.Bentuk);
        List<string> urutan = new();
        List<string> dipetakan = new();
        // The known list is normalized too, so if the known classes include both RAM and Flash
        // they collapse to one "Memory" entry. dipetakan records every known name, even one with
        // no chips, so it never reappears among the alphabetical leftovers.
        for (int a = 0; a < dari.Length; a++)
        {
            string mapping = NormalizeClass(dari[a]);
            if (!dipetakan.Contains(mapping))
                dipetakan.Add(mapping);
            if (!urutan.Contains(mapping) && grup.TryGetValue(mapping, out List<string> daftar) && daftar.Count > 0)
                urutan.Add(mapping);
        }

        List<string> sisa = new();
        for (int a = 0; a < urutKelas.Count; a++)
            if (!dipetakan.Contains(urutKelas[a]))
                sisa.Add(urutKelas[a]);
        // Example: unknown classes seen as "Camera", "Audio" are appended as "Audio", "Camera",
        // after every known class that has chips.
        sisa.Sort(StringComparer.Ordinal);
        urutan.AddRange(sisa);

        // Komponen di luar papan (baterai, USB) ditampilkan di tab soc.
        if (Category.Equals("soc", StringComparison.OrdinalIgnoreCase))
            foreach ((string Nama, List<BerkasPmic.Luar> Daftar) luar in new[]
            {
                ("Battery", board.Luar?.Baterai),
                ("USB In", board.Luar?.Usb)
            })
            {
                if (luar.Daftar == null)
                    continue;
                List<string> refs = new();
                foreach (BerkasPmic.Luar komponen in luar.Daftar)
                    if (komponen != null && !string.IsNullOrEmpty(komponen.Ref) && !refs.Contains(komponen.Ref))
                        refs.Add(komponen.Ref);
                if (refs.Count == 0)
                    continue;
                // An off-board group replaces any existing group entry with the same name. Its
                // refs are deduplicated exactly as written.
                grup[luar.Nama] = refs;
                // Battery always goes to the front. USB In goes to index min(1, count): right
                // after Battery when both exist; after the first class when only USB exists, e.g.
                // [Main PMIC, USB In, Memory]; and at index 0 when the list is empty.
                urutan.Insert(luar.Nama == "Battery" ? 0 : Math.Min(1, urutan.Count), luar.Nama);
            }

        for (int a = 0; a < urutan.Count; a++)
        {
            // One auto row per class, in final order; the group for urutan[a] is placed in row a.
            mapGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            mapGrid.Add(BuildClassGroup(urutan[a], grup[urutan[a]]), 0, a);
        }

        // Only compact mode hides the whole map card when this tab has no groups; the full layout
        // keeps the empty card.
        if (IsCompact && mapCard != null)
            mapCard.IsVisible = urutan.Count > 0;
    }

    /// <summary>Satu kelompok kelas di peta: judul lalu kotak-kotak IC-nya.</summary>
    private View BuildClassGroup(string bagian, List<string> refs)
    {
        Label judul = new()
        {
            Text = GroupTitle(bagian).ToUpperInvariant(),
            FontSize = 12.5,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.8,
            TextColor = Theme.Current.TextDim,
            Margin = new Thickness(0, 0, 0, 7)
        };
        FlexLayout lajur = new()
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            Direction = Microsoft.Maui.Layouts.FlexDirection.Row,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
            JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start
        };
        for (int a = 0; a < refs.Count; a++)
        {
            View kotak = BuildIcChip(refs[a]);
            // Right and bottom margins on each chip give the gaps between chips as the FlexLayout
            // wraps them onto new lines.
            kotak.Margin = new Thickness(0, 0, 9, 8);
            lajur.Add(kotak);
        }

        VerticalStackLayout isi = new();
        isi.Add(judul);
        isi.Add(lajur);
        return isi;
    }

    /// <summary>
    /// Title for a raw class name. IC charger aliases become SourcePowerClass and other names are
    /// translated. For "RAM", the combined Flash / RAM title is used when the board's RAM entry has
    /// a non-empty Sepaket.
    /// </summary>
    private string ClassTitle(string nama)
    {
        // Callers such as BuildIcCard and TryDescribe pass the chip's raw Kelas, not a normalized
        // one. That is why "RAM" can reach this method at all, since RebuildMap turns it into
        // "Memory" first.
        if (IsSourcePowerClass(nama))
            return SourcePowerClass;
        if (nama != "RAM")
            return Bahasa.Translate(nama);
        // RAM yang satu paket dengan flash diberi judul gabungan.
        if (board == null || board.Memori == null || board.Memori.Ram == null)
            return Bahasa.Translate(nama);
        return string.IsNullOrEmpty(board.Memori.Ram.Sepaket) ? Bahasa.Translate(nama) : Bahasa.Translate("Flash / RAM");
    }

    /// <summary>Nama-nama lama untuk kelas charger.</summary>
    private static bool IsSourcePowerClass(string bagian)
    {
        return string.Equals(bagian, "Charger", StringComparison.OrdinalIgnoreCase)
               || string.Equals(bagian, "Main charger", StringComparison.OrdinalIgnoreCase)
               || string.Equals(bagian, SourcePowerClass, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Flash, RAM, dan penyimpanan digabung menjadi satu kelas memori.</summary>
    private static string NormalizeClass(string bagian)
    {
        // Exact, case-sensitive match, so "ram" or "flash" keep their own class.
        return bagian is "Flash" or "RAM" or "Internal storage" or "SDRAM / LPDDR" ? MemoryClass : bagian;
    }
    /// <summary>
    /// Display title for a map group. Charger aliases come first, then fixed renames (SOC and SoC
    /// become the same label), then ClassTitle for everything else, including the Battery and USB
    /// In groups.
    /// </summary>
    private string GroupTitle(string bagian)
    {
        if (IsSourcePowerClass(bagian))
            return SourcePowerClass;
        return bagian switch
        {
            "Main PMIC" => "Main PMIC",
            "Companion PMIC" => "Sub PMIC",
            "SOC" => "SoC (System on Chip)",
            "SoC" => "SoC (System on Chip)",
            "External Regulator" => "External LDO / SMPS",
            "Memory" => "Memory (RAM & Flash)",
            "External regulator" => "External LDO / SMPS",
            _ => ClassTitle(bagian)
        };
    }

    /// <summary>
    /// Builds one tappable chip for a ref. Refs from the off-board groups have no ChipEntry, so
    /// they show only the ref text, with no part label.
    /// </summary>
    private View BuildIcChip(string icRef)
    {
        BerkasPmic.ChipEntry komponen;
        chipsByRef.TryGetValue(icRef, out komponen);
        // The highlight compare ignores case, matching how selectedIc is compared elsewhere.
        bool dipilih = string.Equals(icRef, selectedIc, StringComparison.OrdinalIgnoreCase);
        Label refLabel = new()
        {
            Text = icRef,
            FontSize = 15,
            FontFamily = "Consolas",
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = dipilih ? Theme.Current.PageBg : Theme.Current.TextSecondary
        };
        HorizontalStackLayout baris = new()
        {
            Spacing = 6
        };
        baris.Add(refLabel);
        if (komponen != null && !string.IsNullOrEmpty(komponen.Part))
            baris.Add(new Label
            {
                Text = komponen.Part,
                FontSize = 15,
                FontFamily = "Consolas",
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = dipilih ? Theme.Current.PageBg : Theme.Current.Accent
            });
        Border kotak = new()
        {
            BackgroundColor = dipilih ? Theme.Current.Accent : Theme.Current.Control,
            Stroke = new SolidColorBrush(dipilih ? Theme.Current.Accent : Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            Padding = new Thickness(11, 7),
            Content = baris
        };
        kotak.StrokeShape = new RoundRectangle { CornerRadius = 7 };
        TapGestureRecognizer ketuk = new();
        // The lambda captures this chip's ref. Chips are recreated on every RebuildMap, so no
        // handler outlives its chip.
        ketuk.Tapped += (_, _) => OpenIc(icRef);
        kotak.GestureRecognizers.Add(ketuk);

        // Memori yang dipasang pada IC ini diringkas di bawah kotaknya.
        string ringkas = MemorySummary(icRef);
        if (string.IsNullOrEmpty(ringkas))
        {
            return kotak;
        }

        VerticalStackLayout kartu = new();
        kartu.Spacing = 3;
        kartu.Add(kotak);
        kartu.Add(new Label
        {
            Text = ringkas,
            FontSize = 11,
            TextColor = Theme.Current.TextDim
        });
        return kartu;
    }

    /// <summary>
    /// Lists the names of the flash and RAM parts attached to the IC, matched case-insensitively,
    /// with "?" for an empty name. It returns an empty string when neither is attached.
    /// </summary>
    private string MemorySummary(string icRef)
    {
        if (board == null || board.Memori == null)
            return "";
        List<string> nama = new();
        if (board.Memori.Flash != null && string.Equals(board.Memori.Flash.Ic, icRef, StringComparison.OrdinalIgnoreCase))
            nama.Add(string.IsNullOrEmpty(board.Memori.Flash.Nama) ? "?" : board.Memori.Flash.Nama);
        if (board.Memori.Ram != null && string.Equals(board.Memori.Ram.Ic, icRef, StringComparison.OrdinalIgnoreCase))
            nama.Add(string.IsNullOrEmpty(board.Memori.Ram.Nama) ? "?" : board.Memori.Ram.Nama);
        if (nama.Count == 0)
            return "";
        string keterangan = string.Join(" + ", nama);
        // Both parts on one IC get a translated same-die note. Example: flash named "F" and RAM
        // named "R" both on U3 gives "F + R" plus that suffix.
        return nama.Count > 1 ? keterangan + Bahasa.Translate("  ·  satu die") : keterangan;
    }

    /// <summary>Pengguna mengetuk kotak IC: buka uraian pinnya.</summary>
    private void OpenIc(string icRef)
    {
        SelectIc(icRef, false);
    }

    /// <summary>
    /// Opens an IC. pilihkanNet is true only when SelectNet calls it; SelectNet then reports the
    /// net itself, so no separate IC report is sent here.
    /// </summary>
    private void SelectIc(string icRef, bool pilihkanNet)
    {
        if (string.IsNullOrEmpty(icRef))
            return;
        // selectedIc must be set first. RebuildMap uses it for the highlight, BuildIcCard for the
        // card lookup and BuildRows to choose the rows.
        selectedIc = icRef;
        RebuildMap();
        BuildIcCard();
        // BuildRows resets collapsedGroups and collapses every group, so a freshly opened IC shows
        // only separators and headers.
        BuildRows();
        // ApplyFilter keeps any current search text, so the new IC's rows are filtered straight
        // away.
        ApplyFilter();
        if (!pilihkanNet && SelectionChanged != null)
            SelectionChanged("", icRef);
    }

    /// <summary>Permintaan dari luar untuk membuka satu IC.</summary>
    /// <remarks>IC yang sudah terbuka tidak dibangun ulang; pilihannya hanya dilaporkan lagi.</remarks>
    public void RequestIcSelection(string icRef)
    {
        if (string.IsNullOrEmpty(icRef))
            return;
        // Reopening the current IC only repeats the report. Expanded groups, search results and
        // highlight are left as they are.
        if (string.Equals(icRef, selectedIc, StringComparison.OrdinalIgnoreCase))
        {
            if (SelectionChanged != null)
                SelectionChanged("", icRef);
            return;
        }
        OpenIc(icRef);
    }

    /// <summary>Tandai satu net, bila perlu sesudah membuka IC-nya.</summary>
    /// <remarks>Kelompok yang memuat net itu dibuka dan yang lain ditutup, kecuali sedang ada pencarian.</remarks>
    public void SelectNet(string icRef, string net)
    {
        if (string.IsNullOrEmpty(net))
            return;
        if (!string.IsNullOrEmpty(icRef) && !string.Equals(icRef, selectedIc, StringComparison.OrdinalIgnoreCase))
            SelectIc(icRef, true);

        PinRow barisnya = null;
        for (int a = 0; a < allRows.Count; a++)
        {
            PinRow kandidat = allRows[a];
            if (!kandidat.Judul && !kandidat.Pembagi && string.Equals(kandidat.Net, net, StringComparison.OrdinalIgnoreCase))
            {
                barisnya = kandidat;
                break;
            }
        }

        if (barisnya != null)
        {
            // Only without search text is the accordion changed: every other group is collapsed
            // and the target's group opened. With a search active, the filtered view is left
            // alone.
            if ((searchEntry.Text ?? "").Trim().Length == 0)
            {
                collapsedGroups.Clear();
                for (int a = 0; a < allRows.Count; a++)
                {
                    PinRow judul = allRows[a];
                    if (judul.Judul && !string.Equals(judul.Kepala, barisnya.Kepala, StringComparison.Ordinal))
                        collapsedGroups.Add(judul.Kepala);
                }

                // An incremental update, so only the rows that change are inserted or removed from
                // the bound list.
                SyncVisibleRows();
            }

            HighlightNet(barisnya.Net);
            ScrollToRow(barisnya);
        }

        // Reported even when no row carried the net, so callers learn of the request regardless.
        if (SelectionChanged != null)
            SelectionChanged(net, "");
    }
    /// <summary>
    /// Appends rows for an IC described only through UI blocks that list it as a connector. Power
    /// nets become POWER rows, control nets ENABLE &amp; CONTROL rows and each bus net a DATA row.
    /// </summary>
    private void CollectUiRows(string icRef, List<BerkasPmic.Baris> hasil)
    {
        if (board?.Ui == null)
            return;

        // The set is shared across all blocks, so a net seen once, in any category, is never added
        // again.
        HashSet<string> sudah = new(StringComparer.OrdinalIgnoreCase);
        foreach (BerkasPmic.BlockUi blok in board.Ui)
        {
            if (blok?.Konektor == null)
                continue;
            if (!blok.Konektor.Exists(k => k != null && string.Equals(k.Ref, icRef, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Example: Jenis "Camera", Slot "rear" and a power net with Nilai "2.8" give Fungsi
            // "Camera rear · 2.8 V".
            string fungsi = string.IsNullOrEmpty(blok.Slot) ? blok.Jenis ?? "" : blok.Jenis + " " + blok.Slot;
            if (blok.Daya != null)
                foreach (BerkasPmic.UiDaya jalur in blok.Daya)
                {
                    if (jalur?.Net == null || !sudah.Add(jalur.Net))
                        continue;
                    hasil.Add(new BerkasPmic.Baris
                    {
                        Ic = icRef,
                        Netname = jalur.Net,
                        Bagian = "POWER",
                        Kelompok = "POWER",
                        Fungsi = fungsi + (string.IsNullOrEmpty(jalur.Nilai) ? "" : " · " + jalur.Nilai + " V"),
                        Arah = "in"
                    });
                }

            if (blok.Kendali != null)
                foreach (BerkasPmic.UiSinyal kendali in blok.Kendali)
                {
                    if (kendali?.Net == null || !sudah.Add(kendali.Net))
                        continue;
                    hasil.Add(new BerkasPmic.Baris
                    {
                        Ic = icRef,
                        Netname = kendali.Net,
                        Bagian = "ENABLE & CONTROL",
                        Kelompok = "ENABLE & CONTROL",
                        Fungsi = fungsi + " · " + (kendali.Fungsi ?? "Signal"),
                        Arah = kendali.Dari == icRef ? "out" : "in"
                    });
                }

            if (blok.Data != null)
                foreach (BerkasPmic.UiBus bus in blok.Data)
                {
                    if (bus?.Net == null)
                        continue;
                    foreach (string jalur in bus.Net)
                    {
                        if (string.IsNullOrEmpty(jalur) || !sudah.Add(jalur))
                            continue;
                        hasil.Add(new BerkasPmic.Baris
                        {
                            Ic = icRef,
                            Netname = jalur,
                            Bagian = "DATA",
                            Kelompok = "DATA",
                            Fungsi = fungsi + " · " + (bus.Nama ?? "Bus"),
                            Arah = bus.Dari == icRef ? "out" : "in"
                        });
                    }
                }
        }
    }

    /// <summary>
    /// Looks the net up in visibleRows, not allRows, because ScrollTo takes an index into the bound
    /// collection. A row hidden by a collapsed group or by the search cannot be reached.
    /// </summary>
    private void ScrollToRow(PinRow barisnya)
    {
        for (int a = 0; a < visibleRows.Count; a++)
        {
            if (visibleRows[a].Judul || visibleRows[a].Pembagi || !string.Equals(visibleRows[a].Net, barisnya.Net, StringComparison.OrdinalIgnoreCase))
                continue;
            // Scrolling is best-effort: any exception from ScrollTo is caught and the list stays
            // where it is, with the highlight already applied.
            try
            {
                rowList.ScrollTo(a, position: ScrollToPosition.Center, animate: false);
            }
            catch (Exception)
            {
            }
            break;
        }
    }

    /// <summary>Apakah panel ini bisa menampilkan uraian untuk IC yang diminta.</summary>
    public bool HasDetails(string icRef)
    {
        if (string.IsNullOrEmpty(icRef) || board == null)
            return false;
        if (chipsByRef.ContainsKey(icRef))
            return true;
        return SynthesizeRows(icRef).Count > 0;
    }

    /// <summary>Baris pengganti untuk IC tanpa uraian pin: diambil dari blok yang menyambungkannya,
    /// atau dari pad komponen di luar papan.</summary>
    private List<BerkasPmic.Baris> SynthesizeRows(string icRef)
    {
        List<BerkasPmic.Baris> hasil = new();
        if (board == null)
            return hasil;
        CollectUiRows(icRef, hasil);
        if (hasil.Count > 0 || board.Luar == null)
            return hasil;

        List<BerkasPmic.Luar> luar = new();
        if (board.Luar.Baterai != null)
            luar.AddRange(board.Luar.Baterai);
        if (board.Luar.Usb != null)
            luar.AddRange(board.Luar.Usb);
        BerkasPmic.Luar berkas = luar.Find(l => l != null && string.Equals(l.Ref, icRef, StringComparison.OrdinalIgnoreCase));
        if (berkas == null)
            return hasil;

        HashSet<string> sudah = new(StringComparer.OrdinalIgnoreCase);
        // Only the last entry of JalurVbus becomes the VBUS row.
        if (berkas.JalurVbus != null && berkas.JalurVbus.Count > 0 && sudah.Add(berkas.JalurVbus[^1]))
            hasil.Add(new BerkasPmic.Baris
            {
                Ic = berkas.Ref,
                Netname = berkas.JalurVbus[^1],
                Bagian = "POWER",
                Kelompok = "POWER",
                Fungsi = "VBUS",
                Arah = "out"
            });
        if (berkas.Pad != null)
            foreach (BerkasPmic.PadLuar pad in berkas.Pad)
            {
                // Pads with a null net, an empty role, a role starting "Ground" or an
                // already-listed net are skipped.
                if (pad?.Net == null || string.IsNullOrEmpty(pad.Peran) || pad.Peran.StartsWith("Ground", StringComparison.OrdinalIgnoreCase) || !sudah.Add(pad.Net))
                    continue;
                // Power is tested first. A role such as "USB VBUS" counts as POWER with direction
                // out, while "USB D+" contains USB but no VBUS and becomes DATA, keeping the pad's
                // own direction.
                bool daya = pad.Peran.StartsWith("Battery", StringComparison.OrdinalIgnoreCase) || pad.Peran.IndexOf("VBUS", StringComparison.OrdinalIgnoreCase) >= 0;
                string bagian = daya ? "POWER" : pad.Peran.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 || pad.Peran.IndexOf("lane", StringComparison.OrdinalIgnoreCase) >= 0 ? "DATA" : "ENABLE & CONTROL";
                hasil.Add(new BerkasPmic.Baris
                {
                    Ic = berkas.Ref,
                    Netname = pad.Net,
                    Kaki = pad.Kaki,
                    Bagian = bagian,
                    Kelompok = bagian,
                    Fungsi = pad.Peran,
                    Arah = daya ? "out" : pad.Arah
                });
            }

        return hasil;
    }
    /// <summary>
    /// Builds the summary card for selectedIc. Only refs in chipsByRef get one, so an IC shown
    /// through synthesized rows leaves the card empty.
    /// </summary>
    private void BuildIcCard()
    {
        BerkasPmic.ChipEntry ic;
        if (!chipsByRef.TryGetValue(selectedIc, out ic) || ic == null)
        {
            cardHost.Content = null;
            return;
        }

        VerticalStackLayout kartu = new();
        kartu.Spacing = 2;

        // The raw class is passed here, not a normalized one, so a RAM chip keeps its own title.
        string bagian = ClassTitle((ic.Kelas ?? "").Trim());
        string netname = MemorySummary(selectedIc);
        kartu.Add(new Label
        {
            Text = (string.IsNullOrEmpty(netname) ? bagian : bagian + "  ·  " + netname).ToUpperInvariant(),
            FontSize = 9.5,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.9,
            TextColor = Theme.Current.Accent
        });

        FormattedString judul = new();
        judul.Spans.Add(new Span
        {
            Text = selectedIc,
            FontSize = 19,
            FontFamily = "Consolas",
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextPrimary
        });
        if (!string.IsNullOrEmpty(ic.Part))
            judul.Spans.Add(new Span
            {
                Text = " = " + ic.Part,
                FontSize = 19,
                FontFamily = "Consolas",
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.Accent
            });
        kartu.Add(new Label
        {
            FormattedText = judul,
            Margin = new Thickness(0, 1, 0, 3)
        });

        if (!string.IsNullOrEmpty(ic.Peran))
            kartu.Add(new Label
            {
                Text = DecodeEntities(ic.Peran),
                FontSize = 11.5,
                LineHeight = 1.35,
                TextColor = Theme.Current.TextSecondary
            });

        HorizontalStackLayout fakta = new();
        fakta.Spacing = 20;
        fakta.Margin = new Thickness(0, 9, 0, 0);
        // CountRows counts only rows in board.Baris, so rows made by SynthesizeRows are not
        // included in this figure.
        fakta.Add(BuildFact(Bahasa.Translate("Diurai"), Convert.ToString(CountRows(selectedIc)) + Bahasa.Translate(" baris"), false));
        // Without a part number, an italic "not written in board.json" note replaces the
        // identified type.
        fakta.Add(string.IsNullOrEmpty(ic.Part)
            ? BuildFact("Type", Bahasa.Translate("tidak tertulis di board.json"), true)
            : BuildFact(Bahasa.Translate("Dikenali sebagai"), ic.Part, false));
        kartu.Add(fakta);

        Border isi = new();
        isi.BackgroundColor = Theme.Current.Surface;
        isi.Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke);
        isi.StrokeThickness = 1;
        isi.Padding = new Thickness(12, 10);
        isi.Content = kartu;
        isi.StrokeShape = new RoundRectangle { CornerRadius = 8 };
        cardHost.Content = isi;
    }

    /// <summary>
    /// One labelled fact: small uppercase caption over a value. dimiringkan switches the value from
    /// a monospace font to an italic dim note.
    /// </summary>
    private View BuildFact(string label, string isi, bool dimiringkan)
    {
        VerticalStackLayout blok = new();
        blok.Spacing = 1;
        blok.Add(new Label
        {
            Text = label.ToUpperInvariant(),
            FontSize = 9,
            CharacterSpacing = 0.6,
            TextColor = Theme.Current.TextDim
        });
        blok.Add(new Label
        {
            Text = isi,
            FontSize = 11.5,
            FontFamily = dimiringkan ? null : "Consolas",
            FontAttributes = dimiringkan ? FontAttributes.Italic : FontAttributes.None,
            TextColor = dimiringkan ? Theme.Current.TextDim : Theme.Current.TextPrimary
        });
        return blok;
    }

    /// <summary>Semua referensi yang dikenal: IC dulu, lalu regulator yang bukan IC.</summary>
    public IEnumerable<string> EnumerateRefs()
    {
        foreach (string icRef in chipsByRef.Keys)
            yield return icRef;
        foreach (string regulatorRef in regulatorsByRef.Keys)
        {
            if (chipsByRef.ContainsKey(regulatorRef))
                continue;
            yield return regulatorRef;
        }
    }

    /// <summary>Ringkasan satu referensi (IC atau regulator) untuk ditampilkan di tempat lain.</summary>
    public bool TryDescribe(string icRef, out string bagian, out string tipe, out string keterangan, out int jumlahBaris)
    {
        bagian = "";
        tipe = "";
        keterangan = "";
        jumlahBaris = 0;
        BerkasPmic.ChipEntry ic;
        BerkasPmic.Regulator regulator;
        // A chip entry takes precedence over a regulator with the same ref.
        if (chipsByRef.TryGetValue(icRef, out ic) && ic != null)
        {
            string kelas = ClassTitle((ic.Kelas ?? "").Trim());
            string memori = MemorySummary(icRef);
            bagian = (string.IsNullOrEmpty(memori) ? kelas : kelas + "  ·  " + memori).ToUpperInvariant();
            tipe = ic.Part ?? "";
            keterangan = DecodeEntities(ic.Peran);
            jumlahBaris = CountRows(icRef);
            return true;
        }

        if (regulatorsByRef.TryGetValue(icRef, out regulator) && regulator != null)
        {
            string masuk = JoinList(regulator.Masuk);
            string keluar = JoinList(regulator.Keluar);
            string enable = JoinList(regulator.Enable);
            bagian = Bahasa.Translate("REGULATOR");
            tipe = regulator.Tipe ?? "";
            // Example: Untuk empty, Masuk ["VBAT"], Keluar ["V1"], Enable ["E1","E2"] gives "VBAT
            // → V1  ·  enable E1 / E2". Missing inputs or outputs show "?".
            keterangan = (string.IsNullOrEmpty(regulator.Untuk) ? "" : regulator.Untuk + "  ·  ")
                         + (masuk.Length == 0 ? "?" : masuk) + " → " + (keluar.Length == 0 ? "?" : keluar)
                         + (enable.Length == 0 ? "" : "  ·  enable " + enable);
            jumlahBaris = CountRows(icRef);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive count of file rows for the ref; zero when the board or its row list is
    /// missing.
    /// </summary>
    private int CountRows(string icRef)
    {
        if (board == null || board.Baris == null)
            return 0;
        int jumlah = 0;
        for (int a = 0; a < board.Baris.Count; a++)
        {
            BerkasPmic.Baris baris = board.Baris[a];
            if (baris != null && string.Equals(baris.Ic, icRef, StringComparison.OrdinalIgnoreCase))
                jumlah++;
        }

        return jumlah;
    }


    // ====================== Uraian pin: daftar datar per blok ======================
    private void BuildRows()
    {
        allRows.Clear();
        collapsedGroups.Clear();
        if (board == null || string.IsNullOrEmpty(selectedIc))
            return;

        // IC tanpa baris sendiri memakai baris yang disusun dari blok atau pad luarnya.
        List<BerkasPmic.Baris> barisnya = new();
        // The loop condition tolerates a null Baris list, which then yields no rows and falls
        // through to synthesized rows.
        for (int a = 0; board.Baris != null && a < board.Baris.Count; a++)
        {
            BerkasPmic.Baris baris = board.Baris[a];
            if (baris != null && string.Equals(baris.Ic, selectedIc, StringComparison.OrdinalIgnoreCase))
                barisnya.Add(baris);
        }

        if (barisnya.Count == 0)
            barisnya.AddRange(SynthesizeRows(selectedIc));

        List<string> urutBagian = new();
        Dictionary<string, List<string>> fungsiPerBagian = new(StringComparer.Ordinal);
        Dictionary<string, List<BerkasPmic.Baris>> barisPerFungsi = new(StringComparer.Ordinal);

        for (int a = 0; a < barisnya.Count; a++)
        {
            BerkasPmic.Baris baris = barisnya[a];
            // Blok, when present, overrides Bagian as the block name.
            string bagian = string.IsNullOrEmpty(baris.Blok) ? baris.Bagian ?? "" : baris.Blok;
            string fungsi = baris.Fungsi ?? "";

            // From format 3 on, rows with no block are dropped rather than gathered under a
            // placeholder block.
            if (board.Bentuk >= 3 && bagian.Length == 0)
                continue;

            // Mulai bentuk 3, Input dan Output dipisah lagi menurut jenisnya.
            if (board.Bentuk >= 3 && !string.IsNullOrEmpty(baris.Jenis) && (string.Equals(fungsi, "Input", StringComparison.OrdinalIgnoreCase) || string.Equals(fungsi, "Output", StringComparison.OrdinalIgnoreCase)))
                fungsi = fungsi + " · " + baris.Jenis;

            if (bagian.Length == 0)
                bagian = Bahasa.Translate("Tanpa bagian");
            if (fungsi.Length == 0)
                fungsi = Bahasa.Translate("Tanpa fungsi");

            if (!fungsiPerBagian.ContainsKey(bagian))
            {
                fungsiPerBagian[bagian] = new List<string>();
                urutBagian.Add(bagian);
            }

            // The group key joins block and function with the U+001F control character, which
            // cannot appear in ordinary names. This keeps keys from different block/function
            // splits apart.
            string kunciFungsi = bagian + "\u001F" + fungsi;
            if (!barisPerFungsi.ContainsKey(kunciFungsi))
            {
                barisPerFungsi[kunciFungsi] = new List<BerkasPmic.Baris>();
                fungsiPerBagian[bagian].Add(fungsi);
            }

            barisPerFungsi[kunciFungsi].Add(baris);
        }

        // Blocks are ordered by GroupRank, so known blocks come first, then known sections, then
        // everything else.
        urutBagian.Sort((x, y) => GroupRank(x).CompareTo(GroupRank(y)));
        for (int b = 0; b < urutBagian.Count; b++)
        {
            string bagian = urutBagian[b];
            List<string> fungsiBagian = fungsiPerBagian[bagian];
            int total = 0;
            for (int f = 0; f < fungsiBagian.Count; f++)
                total += barisPerFungsi[bagian + "\u001F" + fungsiBagian[f]].Count;

            allRows.Add(new PinRow
            {
                Pembagi = true,
                Nama = bagian.ToUpperInvariant(),
                Hitung = Convert.ToString(total) + Bahasa.Translate(" baris")
            });

            // Functions sort by the rank of their base name in UrutFungsi, then by kind in
            // UrutJenis, then ordinally. Plain "Input" has an empty kind, so it ranks by where ""
            // sits in UrutJenis.
            fungsiBagian.Sort((x, y) =>
            {
                int urutA = RankIn(BerkasPmic.UrutFungsi, FunctionPart(x));
                int urutB = RankIn(BerkasPmic.UrutFungsi, FunctionPart(y));
                if (urutA != urutB)
                    return urutA.CompareTo(urutB);
                int jenisA = RankIn(BerkasPmic.UrutJenis, KindPart(x));
                int jenisB = RankIn(BerkasPmic.UrutJenis, KindPart(y));
                return jenisA == jenisB ? string.CompareOrdinal(x, y) : jenisA.CompareTo(jenisB);
            });
            for (int i = 0; i < fungsiBagian.Count; i++)
            {
                string fungsi = fungsiBagian[i];
                List<BerkasPmic.Baris> barisGrup = barisPerFungsi[bagian + "\u001F" + fungsi];
                // Pins inside a group are ordered by net name using the current culture; a null
                // net sorts as empty.
                barisGrup.Sort((x, y) => string.Compare(x.Netname ?? "", y.Netname ?? "", StringComparison.CurrentCulture));

                string kunci = bagian + "\u001F" + fungsi;
                // Every group starts collapsed. SelectNet and ToggleGroup later open exactly one.
                collapsedGroups.Add(kunci);
                allRows.Add(new PinRow
                {
                    Judul = true,
                    Kepala = kunci,
                    Nama = fungsi,
                    Hitung = Convert.ToString(barisGrup.Count) + Bahasa.Translate(" baris")
                });

                for (int r = 0; r < barisGrup.Count; r++)
                    allRows.Add(ToRow(barisGrup[r], kunci));
            }
        }
    }
    /// <summary>
    /// Base function name before the " · " separator; the whole name when there is none.
    /// </summary>
    private static string FunctionPart(string nama)
    {
        int batas = (nama ?? "").IndexOf(" · ", StringComparison.Ordinal);
        return batas < 0 ? nama : nama.Substring(0, batas);
    }

    /// <summary>Jenis sesudah pemisah pada nama fungsi. Kosong bila tidak ada.</summary>
    private static string KindPart(string nama)
    {
        int batas = (nama ?? "").IndexOf(" · ", StringComparison.Ordinal);
        // Skips the three characters of " · ". Example: "Output · Buck" gives "Buck".
        return batas < 0 ? "" : nama.Substring(batas + 3);
    }

    /// <summary>Urutan satu nilai dalam daftarnya. Yang tak dikenal jatuh di belakang.</summary>
    private static int RankIn(string[] urut, string nilai)
    {
        int indeks = Array.IndexOf(urut, nilai);
        // Unknown values get 999, which sorts them after every listed value.
        return indeks >= 0 ? indeks : 999;
    }

    /// <summary>
    /// Sort key for a block. A name found in UrutBlok keeps its index; otherwise it gets 1000 plus
    /// its rank in UrutBagian. Example: index 2 in UrutBlok gives 2, index 3 only in UrutBagian
    /// gives 1003, and a name in neither gives 1999.
    /// </summary>
    private static int GroupRank(string bagian)
    {
        int posisi = RankIn(BerkasPmic.UrutBlok, bagian);
        return posisi < 999 ? posisi : 1000 + RankIn(BerkasPmic.UrutBagian, bagian);
    }
    /// <summary>
    /// Turns one file row into a pin row tied to its group key.
    /// </summary>
    private PinRow ToRow(BerkasPmic.Baris baris, string kunciFungsi)
    {
        string kaki = JoinList(baris.Kaki);
        bool berpin = !string.IsNullOrEmpty(baris.Pin);
        string arah = BerkasPmic.Baru((baris.Arah ?? "").Trim()) ?? "";
        // Jenis codes the direction for the colour converters: 0 in, 1 out, 2 anything else,
        // including no direction.
        int jenis = 2;
        if (string.Equals(arah, "in", StringComparison.OrdinalIgnoreCase))
            jenis = 0;
        else if (string.Equals(arah, "out", StringComparison.OrdinalIgnoreCase))
            jenis = 1;

        string lencana = "";
        // An empty direction leaves the badge text empty, and the bindings then hide both the
        // badge and its capsule.
        if (arah.Length > 0)
        {
            bool inggris = Bahasa.Kini == BahasaKind.Inggris;
            if (jenis == 0)
                lencana = inggris ? "IN" : "MASUK";
            else if (jenis == 1)
                lencana = inggris ? "OUT" : "KELUAR";
            else
                lencana = string.Equals(arah, "bidirectional", StringComparison.OrdinalIgnoreCase) ? Bahasa.Translate("DUA ARAH") : arah;
        }

        return new PinRow
        {
            Judul = false,
            Kepala = kunciFungsi,
            Kiri = berpin ? baris.Pin : kaki.Length > 0 ? kaki : "-",
            KiriPudar = !berpin,
            Lencana = lencana,
            Jenis = jenis,
            Net = baris.Netname ?? "",
            Terpilih = baris.Netname == selectedNet && selectedNet.Length > 0,
            Volt = ValueText(baris),
            Dioda = JoinList(baris.Dioda),
            PinNumber = kaki
        };
    }

    /// <summary>Nilai tertulis dan hasil ukur tegangan digabung dalam satu teks.</summary>
    private static string ValueText(BerkasPmic.Baris baris)
    {
        string volt = JoinList(baris.Volt);
        if (string.IsNullOrEmpty(baris.Nilai))
            return volt;
        string arus = baris.Nilai == "var" ? "var" : baris.Nilai + " V";
        return volt.Length == 0 ? arus : arus + " (" + volt + ")";
    }

    /// <summary>
    /// Rebuilds visibleRows from scratch each time. Clear resets the bound list, unlike the
    /// incremental SyncVisibleRows.
    /// </summary>
    private void ApplyFilter()
    {
        string cari = (searchEntry.Text ?? "").Trim();
        visibleRows.Clear();
        if (allRows.Count == 0)
        {
            // The message distinguishes "no IC chosen yet" from "this IC has nothing to show".
            emptyLabel.Text = string.IsNullOrEmpty(selectedIc)
                ? Bahasa.Translate("Ketuk salah satu IC di peta papan untuk membuka uraian pinnya.")
                : Bahasa.Translate("IC ini tidak punya baris yang diurai.");
            emptyLabel.IsVisible = true;
            subArchBadge.IsVisible = false;
            return;
        }

        if (cari.Length == 0)
        {
            // Without a search, separators and headers are always listed and each header's arrow
            // is refreshed. Pin rows appear only under groups that are not collapsed.
            for (int a = 0; a < allRows.Count; a++)
            {
                PinRow butir = allRows[a];
                if (butir.Pembagi)
                    visibleRows.Add(butir);
                else if (butir.Judul)
                {
                    butir.Tutup = collapsedGroups.Contains(butir.Kepala);
                    visibleRows.Add(butir);
                }
                else if (!collapsedGroups.Contains(butir.Kepala))
                    visibleRows.Add(butir);
            }
        }
        else
            for (int a = 0; a < allRows.Count;)
            {
                // In search mode separators and stray rows are skipped by this branch. Only the
                // runs under each header are examined.
                if (!allRows[a].Judul)
                {
                    a++;
                    continue;
                }

                PinRow judul = allRows[a];
                List<PinRow> cocok = new();
                int b = a + 1;
                // A group's run ends at the next header or separator, so b - a - 1 is the group's
                // total pin count.
                while (b < allRows.Count && !allRows[b].Judul && !allRows[b].Pembagi)
                {
                    if (RowMatches(allRows[b], cari))
                        cocok.Add(allRows[b]);
                    b++;
                }

                if (cocok.Count > 0)
                {
                    // A fresh header object is listed, so the original's collapsed state is
                    // untouched by the search. The count reads matches over total, e.g. 2 of 5
                    // rows gives "2" + " dari " + "5".
                    visibleRows.Add(new PinRow
                    {
                        Judul = true,
                        Kepala = judul.Kepala,
                        Nama = judul.Nama,
                        Hitung = Convert.ToString(cocok.Count) + Bahasa.Translate(" dari ") + Convert.ToString(b - a - 1)
                    });
                    for (int c = 0; c < cocok.Count; c++)
                        visibleRows.Add(cocok[c]);
                }

                // Continue at the next header or separator; groups with no match are left out.
                a = b;
            }

        bool kosong = visibleRows.Count == 0;
        // The text is always the no-match message, but it is only shown when nothing is visible.
        // Without a search that cannot happen, because separators are always listed.
        emptyLabel.Text = Bahasa.Translate("Tidak ada yang cocok dengan “") + cari + "”.";
        emptyLabel.IsVisible = kosong;
        subArchBadge.IsVisible = !kosong;
    }

    /// <summary>
    /// Case-insensitive substring match on the net, the left cell, or the leg numbers.
    /// </summary>
    private static bool RowMatches(PinRow butir, string cari)
    {
        return ContainsText(butir.Net, cari) || ContainsText(butir.Kiri, cari) || ContainsText(butir.PinNumber, cari);
    }

    private static bool ContainsText(string isi, string cari)
    {
        return !string.IsNullOrEmpty(isi) && isi.IndexOf(cari, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Pin taps only. The highlight moves even when the net is empty, but the report is sent only
    /// for a named net.
    /// </summary>
    private void SelectRow(PinRow baris)
    {
        if (baris == null || baris.Judul || baris.Pembagi)
            return;
        HighlightNet(baris.Net);
        if (SelectionChanged != null && !string.IsNullOrEmpty(baris.Net))
            SelectionChanged(baris.Net, selectedIc);
    }

    /// <summary>
    /// Updates both lists. In search mode visibleRows holds copied headers but the same pin-row
    /// objects, and the setter ignores unchanged values, so only rows that actually change notify
    /// their views.
    /// </summary>
    private void HighlightNet(string net)
    {
        selectedNet = net ?? "";
        for (int a = 0; a < allRows.Count; a++)
            allRows[a].Terpilih = !allRows[a].Judul && !allRows[a].Pembagi && allRows[a].Net == selectedNet;
        for (int a = 0; a < visibleRows.Count; a++)
            visibleRows[a].Terpilih = !visibleRows[a].Judul && !visibleRows[a].Pembagi && visibleRows[a].Net == selectedNet;
    }

    /// <summary>
    /// Right-click action that copies the net name. Separators carry an empty Net, so the empty
    /// check also excludes them.
    /// </summary>
    private void CopyNet(PinRow baris)
    {
        if (baris == null || baris.Judul || string.IsNullOrEmpty(baris.Net))
            return;
        // Any exception from starting the clipboard write is caught, so a failed copy leaves no
        // trace.
        try
        {
            Clipboard.Default.SetTextAsync(baris.Net);
        }
        catch (Exception)
        {
        }
    }

    private static string JoinList(List<string> daftar)
    {
        // Null or empty gives an empty string; otherwise the entries are joined with " / ".
        return daftar == null || daftar.Count == 0 ? "" : string.Join(" / ", daftar);
    }

    /// <summary>
    /// Decodes only these four entities; any other entity text is shown as it stands.
    /// </summary>
    private static string DecodeEntities(string bebas)
    {
        if (string.IsNullOrEmpty(bebas))
            return "";
        // &amp; is replaced last, so "&amp;rarr;" comes out as the text "&rarr;" rather than an
        // arrow.
        return bebas.Replace("&rarr;", "→").Replace("&mdash;", "—").Replace("&nbsp;", " ").Replace("&amp;", "&");
    }

    /// <summary>Pembagi blok di daftar: nama blok dan jumlah barisnya.</summary>
    private View BuildSeparatorView()
    {
        Label judul = new()
        {
            FontSize = 10.5,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1.4,
            TextColor = Theme.Current.TextPrimary,
            VerticalTextAlignment = TextAlignment.Center
        };
        // The text comes from the bound item's Nama, which BuildRows fills with the uppercase
        // block name.
        judul.SetBinding(Label.TextProperty, nameof(PinRow.Nama));

        Label hitung = new()
        {
            FontSize = 10,
            FontFamily = "Consolas",
            TextColor = Theme.Current.TextMuted,
            VerticalTextAlignment = TextAlignment.Center
        };
        hitung.SetBinding(Label.TextProperty, nameof(PinRow.Hitung));

        // Star column for the name and auto column for the count keep the count right-aligned.
        Grid isi = new()
        {
            ColumnSpacing = 8
        };
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        isi.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        isi.Add(judul, 0, 0);
        isi.Add(hitung, 1, 0);

        Border kartu = new()
        {
            BackgroundColor = Theme.Current.Control,
            StrokeThickness = 0,
            Padding = new Thickness(9, 5),
            Margin = new Thickness(0, 14, 0, 2),
            Content = isi
        };
        kartu.StrokeShape = new RoundRectangle { CornerRadius = 5 };
        return kartu;
    }

    /// <summary>Judul fungsi: penanda buka/tutup, nama fungsi, dan jumlah baris. Bisa diketuk.</summary>
    private View BuildHeaderView()
    {
        Label penanda = new()
        {
            FontSize = 11,
            TextColor = Theme.Current.Accent,
            VerticalTextAlignment = TextAlignment.Center,
            WidthRequest = 12
        };
        // Bound to Penanda, which Tutup's setter also announces, so the arrow flips as soon as a
        // group opens or closes.
        penanda.SetBinding(Label.TextProperty, nameof(PinRow.Penanda));

        Label judul = new()
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = Theme.Current.Accent,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        judul.SetBinding(Label.TextProperty, nameof(PinRow.Nama));

        Label hitung = new()
        {
            FontSize = 10,
            FontFamily = "Consolas",
            TextColor = Theme.Current.TextDim,
            VerticalTextAlignment = TextAlignment.Center
        };
        hitung.SetBinding(Label.TextProperty, nameof(PinRow.Hitung));

        Grid kepala = new()
        {
            ColumnSpacing = 6,
            Padding = new Thickness(2, 13, 2, 5)
        };
        kepala.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        kepala.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        kepala.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        kepala.Add(penanda, 0, 0);
        kepala.Add(judul, 1, 0);
        kepala.Add(hitung, 2, 0);
        BoxView garis = new()
        {
            HeightRequest = 1,
            Color = Theme.Current.SurfaceStroke,
            VerticalOptions = LayoutOptions.End
        };
        // The tap is attached to this root Grid, whose binding context is the header item.
        // OnHeaderTapped depends on both.
        Grid isi = new();
        isi.Add(kepala);
        isi.Add(garis);

        TapGestureRecognizer ketuk = new();
        ketuk.Tapped += OnHeaderTapped;
        isi.GestureRecognizers.Add(ketuk);
        return isi;
    }

    /// <summary>
    /// Any text change, including clearing, rebuilds the visible list in full.
    /// </summary>
    private void OnSearchChanged(object pengirim, TextChangedEventArgs pa)
    {
        ApplyFilter();
    }

    private void OnHeaderTapped(object pengirim, TappedEventArgs pa)
    {
        // The sender is the template's root Grid; its BindingContext is the tapped header row.
        Grid kepala = pengirim as Grid;
        ToggleGroup(kepala?.BindingContext as PinRow);
    }

    /// <summary>
    /// Reports the group's nets first, then, only without a search, behaves as an accordion: every
    /// other group closes, and the tapped one toggles.
    /// </summary>
    private void ToggleGroup(PinRow baris)
    {
        if (baris == null || !baris.Judul)
            return;
        if (GroupSelected != null)
        {
            List<string> net = new();
            for (int a = 0; a < allRows.Count; a++)
            {
                PinRow kandidat = allRows[a];
                // Only rows of this group key that have a net are reported; an empty list sends
                // nothing.
                if (!kandidat.Judul && !kandidat.Pembagi && string.Equals(kandidat.Kepala, baris.Kepala, StringComparison.Ordinal) && !string.IsNullOrEmpty(kandidat.Net))
                    net.Add(kandidat.Net);
            }

            if (net.Count > 0)
                GroupSelected(baris.Nama, net);
        }

        if ((searchEntry.Text ?? "").Trim().Length > 0)
            return;
        bool sudahTertutup = collapsedGroups.Contains(baris.Kepala);
        // Example: A open, B and C closed, tap B: collapsed becomes {A, C} and B, having been
        // closed, stays open. Tap B again: collapsed becomes {A, C, B}, so every group is closed.
        collapsedGroups.Clear();
        for (int a = 0; a < allRows.Count; a++)
        {
            PinRow judul = allRows[a];
            if (judul.Judul && !string.Equals(judul.Kepala, baris.Kepala, StringComparison.Ordinal))
                collapsedGroups.Add(judul.Kepala);
        }

        if (!sudahTertutup)
            collapsedGroups.Add(baris.Kepala);
        SyncVisibleRows();
    }

    /// <summary>
    /// Makes visibleRows equal the rows of allRows that are not hidden, using single Insert and
    /// RemoveAt calls. It assumes visibleRows is already an ordered subset of allRows, which holds
    /// after a search-free ApplyFilter; callers only use it when the search is empty.
    /// </summary>
    private void SyncVisibleRows()
    {
        int indeks = 0;
        for (int a = 0; a < allRows.Count; a++)
        {
            PinRow kandidat = allRows[a];
            if (kandidat.Judul)
                kandidat.Tutup = collapsedGroups.Contains(kandidat.Kepala);
            bool tampak = kandidat.Judul || kandidat.Pembagi || !collapsedGroups.Contains(kandidat.Kepala);
            // indeks is the position in visibleRows where kandidat would sit, so comparing
            // references tells whether it is already there.
            bool sudahAda = indeks < visibleRows.Count && ReferenceEquals(visibleRows[indeks], kandidat);
            if (tampak)
            {
                if (!sudahAda)
                    visibleRows.Insert(indeks, kandidat);
                indeks++;
            }
            else if (sudahAda)
                visibleRows.RemoveAt(indeks);
        }
        // Removes whatever remains past the last visible row.
        while (visibleRows.Count > indeks)
            visibleRows.RemoveAt(visibleRows.Count - 1);
    }

    /// <summary>Baris pin: pin atau kaki dengan lencana arah di kiri, net beserta tegangan dan dioda di kanan.</summary>
    private View BuildPinRowView()
    {
        Label arah = new()
        {
            FontSize = 11,
            FontFamily = "Consolas",
            LineBreakMode = LineBreakMode.WordWrap
        };
        arah.SetBinding(Label.TextProperty, nameof(PinRow.Kiri));
        arah.SetBinding(Label.TextColorProperty, new Binding(nameof(PinRow.KiriPudar), converter: new FadedColorConverter()));

        Label lencana = new()
        {
            FontSize = 9,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.4,
            HorizontalTextAlignment = TextAlignment.Center
        };
        lencana.SetBinding(Label.TextProperty, nameof(PinRow.Lencana));
        lencana.SetBinding(Label.TextColorProperty, new Binding(nameof(PinRow.Jenis), converter: new JenisColorConverter(false)));
        // The label and its capsule are both hidden when Lencana is empty, so no empty coloured
        // pill remains.
        lencana.SetBinding(Label.IsVisibleProperty, new Binding(nameof(PinRow.Lencana), converter: new NonEmptyToBool()));

        Border lencanaKapsul = new()
        {
            StrokeThickness = 0,
            Padding = new Thickness(5, 1),
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalOptions = LayoutOptions.Start,
            Content = lencana
        };
        lencanaKapsul.StrokeShape = new RoundRectangle { CornerRadius = 4 };
        lencanaKapsul.SetBinding(Border.BackgroundColorProperty, new Binding(nameof(PinRow.Jenis), converter: new JenisColorConverter(true)));
        lencanaKapsul.SetBinding(Border.IsVisibleProperty, new Binding(nameof(PinRow.Lencana), converter: new NonEmptyToBool()));

        VerticalStackLayout kiriSel = new()
        {
            Spacing = 0
        };
        kiriSel.Add(arah);
        kiriSel.Add(lencanaKapsul);

        Label net = new()
        {
            FontSize = 11.5,
            FontFamily = "Consolas",
            LineBreakMode = LineBreakMode.CharacterWrap
        };
        net.SetBinding(Label.TextProperty, nameof(PinRow.Net));
        net.SetBinding(Label.TextColorProperty, new Binding(nameof(PinRow.Terpilih), converter: new SelectionColorConverter(false)));

        Label volt = new()
        {
            FontSize = 10.5,
            FontFamily = "Consolas",
            TextColor = Theme.Diagram.BacaVolt,
            VerticalTextAlignment = TextAlignment.Center
        };
        volt.SetBinding(Label.TextProperty, nameof(PinRow.Volt));
        // Voltage and diode readings each appear only when their text is non-empty. The diode text
        // is prefixed "D ".
        volt.SetBinding(Label.IsVisibleProperty, new Binding(nameof(PinRow.Volt), converter: new NonEmptyToBool()));

        Label dioda = new()
        {
            FontSize = 10.5,
            FontFamily = "Consolas",
            TextColor = Theme.Diagram.BacaDioda,
            VerticalTextAlignment = TextAlignment.Center
        };
        dioda.SetBinding(Label.TextProperty, new Binding(nameof(PinRow.Dioda), stringFormat: "D {0}"));
        dioda.SetBinding(Label.IsVisibleProperty, new Binding(nameof(PinRow.Dioda), converter: new NonEmptyToBool()));

        HorizontalStackLayout arusDioda = new()
        {
            Spacing = 8,
            Margin = new Thickness(0, 2, 0, 0)
        };
        arusDioda.Add(volt);
        arusDioda.Add(dioda);

        VerticalStackLayout pusat = new()
        {
            Spacing = 0
        };
        pusat.Add(net);
        pusat.Add(arusDioda);

        Grid baris = new()
        {
            ColumnSpacing = 10,
            Padding = new Thickness(2, 6)
        };
        baris.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(86)));
        baris.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        baris.Add(kiriSel, 0, 0);
        baris.Add(pusat, 1, 0);
        BoxView garis = new()
        {
            HeightRequest = 1,
            Color = Theme.Current.Divider,
            VerticalOptions = LayoutOptions.Start
        };
        Grid isi = new();
        // The whole row's background follows Terpilih, transparent when the row is not selected.
        isi.SetBinding(Grid.BackgroundColorProperty, new Binding(nameof(PinRow.Terpilih), converter: new SelectionColorConverter(true)));
        isi.Add(garis);
        isi.Add(baris);

        TapGestureRecognizer ketuk = new();
        ketuk.Tapped += OnRowTapped;
        isi.GestureRecognizers.Add(ketuk);

        // ButtonsMask.Secondary makes this recognizer fire on a right click, separate from the
        // primary tap above.
        TapGestureRecognizer klikKanan = new()
        {
            Buttons = ButtonsMask.Secondary
        };
        klikKanan.Tapped += OnRowRightTapped;
        isi.GestureRecognizers.Add(klikKanan);
        return isi;
    }

    private void OnRowTapped(object pengirim, TappedEventArgs pa)
    {
        // Despite its name, the local variable is the pin row's root Grid, whose BindingContext is
        // the tapped PinRow.
        Grid kepala = pengirim as Grid;
        SelectRow(kepala?.BindingContext as PinRow);
    }

    private void OnRowRightTapped(object pengirim, TappedEventArgs pa)
    {
        Grid kepala = pengirim as Grid;
        CopyNet(kepala?.BindingContext as PinRow);
    }

    /// <summary>
    /// Only Terpilih and Tutup (with Penanda) notify bound views. Every other property is read when an item view is bound.
    /// </summary>
    private sealed class PinRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool terpilih;
        public bool Terpilih
        {
            get => terpilih;
            set
            {
                if (terpilih == value)
                    return;
                terpilih = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Terpilih)));
            }
        }

        /// <summary>
        /// Pembagi marks a block separator and Judul a function header; a row with neither set is a
        /// pin entry.
        /// </summary>
        private bool pembagi = false;
        public bool Pembagi
        {
            get => pembagi;
            set => pembagi = value;
        }

        private bool judul = false;
        public bool Judul
        {
            get => judul;
            set => judul = value;
        }

        /// <summary>
        /// Group key shared by a header and its pin rows. Separators leave it empty.
        /// </summary>
        private string kepala = "";
        public string Kepala
        {
            get => kepala;
            set => kepala = value;
        }

        private string nama = "";
        public string Nama
        {
            get => nama;
            set => nama = value;
        }

        private string hitung = "";
        public string Hitung
        {
            get => hitung;
            set => hitung = value;
        }

        private bool tutup = false;
        public bool Tutup
        {
            get => tutup;
            set
            {
                if (tutup == value)
                    return;
                tutup = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Tutup)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Penanda)));
                }
            }
        }

        /// <summary>
        /// Computed arrow: ▸ when collapsed, ▾ when open.
        /// </summary>
        public string Penanda => Tutup ? "▸" : "▾";
        private string kiri = "";
        public string Kiri
        {
            get => kiri;
            set => kiri = value;
        }

        private bool kiriPudar = false;
        public bool KiriPudar
        {
            get => kiriPudar;
            set => kiriPudar = value;
        }

        private string lencana = "";
        public string Lencana
        {
            get => lencana;
            set => lencana = value;
        }

        private int jenis;
        public int Jenis
        {
            get => jenis;
            set => jenis = value;
        }

        private string net = "";
        public string Net
        {
            get => net;
            set => net = value;
        }

        private string volt = "";
        public string Volt
        {
            get => volt;
            set => volt = value;
        }

        private string dioda = "";
        public string Dioda
        {
            get => dioda;
            set => dioda = value;
        }

        private string pinNumber = "";
        public string PinNumber
        {
            get => pinNumber;
            set => pinNumber = value;
        }

        /// <summary>
        /// Copies every property into a new, independent row object.
        /// </summary>
        public PinRow Clone()
        {
            return new PinRow
            {
                Pembagi = Pembagi,
                Judul = Judul,
                Kepala = Kepala,
                Nama = Nama,
                Hitung = Hitung,
                Tutup = Tutup,
                Kiri = Kiri,
                KiriPudar = KiriPudar,
                Lencana = Lencana,
                Jenis = Jenis,
                Net = Net,
                Terpilih = Terpilih,
                Volt = Volt,
                Dioda = Dioda,
                PinNumber = PinNumber
            };
        }
    }

    /// <summary>Template dipilih per butir: pembagi blok, judul fungsi, atau baris biasa.</summary>
    private sealed class RowTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate separatorTemplate;
        private readonly DataTemplate headerTemplate;
        private readonly DataTemplate rowTemplate;

        public RowTemplateSelector(PmicPanel panel)
        {
            separatorTemplate = new DataTemplate(() => panel.BuildSeparatorView());
            headerTemplate = new DataTemplate(() => panel.BuildHeaderView());
            rowTemplate = new DataTemplate(() => panel.BuildPinRowView());
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            PinRow butir = item as PinRow;
            if (butir == null)
                return rowTemplate;
            if (butir.Pembagi)
                return separatorTemplate;
            if (butir.Judul)
                return headerTemplate;
            return rowTemplate;
        }
    }

    private sealed class NonEmptyToBool : IValueConverter
    {
        /// <summary>
        /// Only a non-empty string gives true; null or any other type gives false.
        /// </summary>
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
    /// With latar true it gives a background (Selected, or transparent); with latar false it gives
    /// text colour (Accent, or TextPrimary). The colours are read from Theme.Current once, when
    /// BuildPinRowView creates the converter.
    /// </summary>
    private sealed class SelectionColorConverter : IValueConverter
    {
        private readonly bool latar;
        private readonly Color dipilihColor;
        private readonly Color biasaColor;
        public SelectionColorConverter(bool latar)
        {
            this.latar = latar;
            dipilihColor = this.latar ? Theme.Current.Selected : Theme.Current.Accent;
            biasaColor = this.latar ? Colors.Transparent : Theme.Current.TextPrimary;
        }

        public object Convert(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            // Anything that is not a true bool maps to the unselected colour.
            return !(nilai is bool dipilih) || !dipilih ? biasaColor : dipilihColor;
        }
        public object ConvertBack(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            throw new NotSupportedException();
        }
    }

    private sealed class FadedColorConverter : IValueConverter
    {
        private readonly Color biasaColor = Theme.Current.TextSecondary;
        private readonly Color pudarColor = Theme.Current.TextDim;
        public object Convert(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            // A true KiriPudar, meaning no pin name, gives the dim colour; anything else gives the
            // secondary text colour.
            return !(nilai is bool pudar) || !pudar ? biasaColor : pudarColor;
        }
        public object ConvertBack(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            throw new NotSupportedException();
        }
    }

    private sealed class JenisColorConverter : IValueConverter
    {
        private readonly bool latar;
        private readonly Color masukColor = Theme.Diagram.RuasData;
        private readonly Color keluarColor = Theme.Diagram.RuasCatu;
        private readonly Color lainColor = Theme.Current.TextDim;
        private readonly Color masukLatar = Theme.Current.ControlQuiet;
        private readonly Color keluarLatar = Theme.Current.ControlQuiet;
        private readonly Color lainLatar = Theme.Current.ControlQuiet;
        public JenisColorConverter(bool latar)
        {
            this.latar = latar;
        }

        /// <summary>
        /// Maps the Jenis direction code to a colour: 0 in, 1 out, anything else or a non-int
        /// counts as 2. In background mode all three codes currently resolve to ControlQuiet.
        /// </summary>
        public object Convert(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            int arah = nilai is int angka ? angka : 2;
            if (latar)
                switch (arah)
                {
                    case 1:
                        return keluarLatar;
                    case 0:
                        return masukLatar;
                    default:
                        return lainLatar;
                }

            switch (arah)
            {
                case 1:
                    return keluarColor;
                case 0:
                    return masukColor;
                default:
                    return lainColor;
            }
        }
        public object ConvertBack(object nilai, Type jenis, object arg, CultureInfo budaya)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The tab name matched case-insensitively against each chip's Tab. RebuildMap reads it on
    /// every call, and only "soc" adds the battery and USB groups.
    /// </summary>
    public string Category = "soc";
    /// <summary>
    /// Empty means no IC is open. Compared case-insensitively with refs throughout.
    /// </summary>
    private string selectedIc = "";
    /// <summary>
    /// Group keys of collapsed function groups, matched ordinally. BuildRows fills it with every
    /// key, and ToggleGroup and SelectNet leave exactly one group open.
    /// </summary>
    private readonly HashSet<string> collapsedGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Every row of the open IC in display order. visibleRows is always drawn from these objects,
    /// except for the copied headers made during a search.
    /// </summary>
    private readonly List<PinRow> allRows = new();
    /// <summary>
    /// Net of the last highlighted row, matched exactly. ToRow uses it so that rebuilt rows keep
    /// their highlight.
    /// </summary>
    private string selectedNet = "";
    private readonly ObservableCollection<PinRow> visibleRows = new();
    /// <summary>
    /// Case-insensitive, so lookups by map chip, request or description match refs regardless of
    /// case.
    /// </summary>
    private readonly Dictionary<string, BerkasPmic.ChipEntry> chipsByRef = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BerkasPmic.Regulator> regulatorsByRef = new(StringComparer.OrdinalIgnoreCase);
    private readonly Grid mapGrid = new();
    private readonly ContentView cardHost = new();
    private readonly Entry searchEntry = new();
    private readonly Label subArchLabel = new();
    private readonly Border subArchBadge = new();
    private readonly CollectionView rowList = new();
    private readonly Label emptyLabel = new();
}
