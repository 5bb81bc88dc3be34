/*
 * Builds the page's side rail: board tab rows, a troubleshooting tree of stages, brand and type
 * pickers, and a draggable split between tree and table. Picking a type runs SelectModel, which
 * updates PilihanPapan.Kini and rebuilds the tree. BuildTreeRows reads each model's Hasil through
 * analysisCache and gives leaf rows a tagged key "@T<stage>" or "@T<stage>|<net>". GetNetRows
 * later parses that key back to choose the stations for the net table. Shared state ties the calls
 * together: isOptionsLoaded stops picker events during programmatic changes, and dimmedNets must
 * be filled by GetNetRows before UpdateNetDimming reads it.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Valrorio.App.Konten;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using static Valrorio.Lite.App.Analysis.PetaBoot;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{

    /// <summary>
    /// Builds one rounded tab for a board. The close glyph and the whole border carry separate tap
    /// recognizers that call handler.OnTapped and handler.OnReselected.
    /// </summary>
    private View BuildRowView(BoardInfo board)
    {
        var handler = new RouteTapHandler { Owner = this, Route = board };
        // Selection is by reference, so a distinct BoardInfo with equal fields is not drawn as
        // selected.
        bool isSelected = ReferenceEquals(handler.Route, selectedBoard);
        bool isGuide = handler.Route.Version == 2;

        var grid = new Grid { ColumnSpacing = 7, Padding = new Thickness(13, 0, 10, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var icon = new Label
        {
            Text = isGuide ? "\uE179" : handler.Route.Version == 3 ? "\uDB81\uDCCA" : "\uE639",
            FontFamily = "FluentUI", FontSize = 16,
            TextColor = isSelected ? Theme.Current.AccentText : Theme.Current.TextDim,
            VerticalTextAlignment = TextAlignment.Center,
        };
        var name = new Label
        {
            Text = handler.Route.Title.Length > 0 ? handler.Route.Title : handler.Route.Series,
            FontSize = 14,
            FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None,
            TextColor = isSelected ? Theme.Current.AccentText : Theme.Current.TextSecondary,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaximumWidthRequest = allowBasicTs ? 340 : 200,
            VerticalTextAlignment = TextAlignment.Center,
        };
        // For example, with allowBasicTs false the tip reads "Brand · Series · Title". With it
        // true and Version 2, a non-empty Connector is appended as " · Connector".
        string tip = !allowBasicTs
            ? handler.Route.Brand + " · " + handler.Route.Series + " · " + name.Text
            : handler.Route.Brand + " · " + name.Text + (isGuide && handler.Route.Connector.Length > 0 ? " · " + handler.Route.Connector : "");
        ToolTipProperties.SetText(grid, tip);

        var close = new Label
        {
            Text = "\uF367", FontFamily = "FluentUI", FontSize = 12,
            TextColor = isSelected ? Theme.Current.AccentText : Theme.Current.TextGhost,
            VerticalTextAlignment = TextAlignment.Center,
        };
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += handler.OnTapped;
        close.GestureRecognizers.Add(closeTap);

        grid.Add(icon, 0, 0);
        grid.Add(name, 1, 0);
        grid.Add(close, 2, 0);

        var border = new Border
        {
            HeightRequest = 34, Padding = new Thickness(0), StrokeThickness = 1,
            Stroke = isSelected ? Theme.Current.Accent : Theme.Current.SurfaceStroke,
            BackgroundColor = isSelected ? Theme.Current.Selected : Theme.Current.ControlQuiet,
            VerticalOptions = LayoutOptions.Center,
            Content = grid,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(6) },
        };
        var openTap = new TapGestureRecognizer();
        openTap.Tapped += handler.OnReselected;
        border.GestureRecognizers.Add(openTap);
        return border;
    }

    /// <summary>
    /// Row indent offset: the tree's levels 3 and 4 become 1 and 2 when allowBasicTs is set.
    /// </summary>
    private int GeserTingkat => allowBasicTs ? 2 : 0;

    private static string Localize(string id, string en) => Bahasa.Inggris ? en : id;

    private static bool IsTaggedKey(string? key) => key != null && key.StartsWith("@T", StringComparison.Ordinal);

    private static string MakeTaggedKey(int stage, string? source)
        => "@T" + stage.ToString(CultureInfo.InvariantCulture) + (source == null ? "" : "|" + source);

    /// <summary>
    /// Outputs default to stage 0 and a null source, so untagged keys and unparsable digits both
    /// yield stage 0. Only the first '|' splits, so any later bars stay part of the source.
    /// </summary>
    private static void ParseTaggedKey(string key, out int stage, out string? source)
    {
        stage = 0;
        source = null;
        if (!IsTaggedKey(key)) return;
        string rest = key.Substring("@T".Length);
        int bar = rest.IndexOf('|');
        if (bar >= 0)
        {
            source = rest.Substring(bar + 1);
            rest = rest.Substring(0, bar);
        }
        int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out stage);
    }

    private static bool IsPowerRelated(string? name)
    {
        // Null becomes empty and the text is lowercased, so the checks are case-insensitive
        // substring matches; "Battery Charger" matches.
        string s = (name ?? "").ToLowerInvariant();
        return s.Contains("battery") || s.Contains("charger") || s.Contains("reset") || s.Contains("soc");
    }

    private static bool IsPeripheralName(string? name)
    {
        string s = (name ?? "").Trim().ToLowerInvariant();
        // "rf" must be the whole trimmed name or be followed by a space, so "RF Front" matches but
        // "RFIC" does not. "modul" also catches "module".
        return s.Contains("display") || s.Contains("audio") || s.Contains("camera") || s.Contains("modul") || s == "rf" || s.StartsWith("rf ", StringComparison.Ordinal);
    }

    private static bool HasKnownIssue(string brand, string type)
    {
        // A guide bundle found for the pair is enough. Otherwise the pair counts only if
        // GuideCache lacks it and KatalogGuide.Ada reports it.
        if (global::App.Analysis.Pmic.GuideCache.FindBundle(brand, type) != null) return true;
        return !global::App.Analysis.Pmic.GuideCache.Contains(brand, type) && KatalogGuide.Ada(brand, type);
    }

    private string DescribeKey(string key)
    {
        // Untagged keys go straight to KatalogSolusi.TanpaNomor. Tagged keys become "4 · <stage
        // name>" plus " › <entity label>" when a source net is present.
        if (!IsTaggedKey(key)) return KatalogSolusi.TanpaNomor(key);
        ParseTaggedKey(key, out int stage, out string? source);
        Hasil? result = GetCurrentResult();
        // Without a current result the stage name is looked up with an empty set.
        string text = stage.ToString() + " · " + global::PmicDiagram.BoardviewPage.StageNameIn(result == null ? "" : result.Set, stage);
        if (source != null) return text + " › " + GetEntityLabel(GetCurrentResult(), source);
        return text;
    }

    private static string GetEntityLabel(Hasil? result, string key)
    {
        // "-" is the placeholder net that GetSourceNet assigns to stations without a source.
        if (key == "-") return Localize("BELUM TERGOLONG", "NOT CLASSIFIED");
        if (result == null || !result.Entitas.TryGetValue(key, out var entity)) return key;
        string testPoint = global::PmicDiagram.BoardviewPage.TestPointOf(key, entity);
        // When a test point exists it is appended after the entity's name, separated by a space.
        return testPoint.Length > 0 ? entity.Nama + " " + testPoint : entity.Nama;
    }

    /// <summary>
    /// The stage is first mapped to a category by TahapKategori.AsalPonsel, and the category picks
    /// the glyph.
    /// </summary>
    private static string GetStageGlyph(string set, int stage) => GlyphForCategory(TahapKategori.AsalPonsel(set, stage));

    private static string GlyphForCategory(int category)
    {
        // Categories 1 to 6 have their own glyphs; any other value, including 0, gets the default.
        switch (category)
        {
            case 1: return "\uF1D0";
            case 2: return "\uF35C";
            case 3: return "\uF60F";
            case 4: return "\uE619";
            case 5: return "\uF2DE";
            case 6: return "\uF1A0";
            default: return "\uE9F3";
        }
    }

    private void RefreshTree(string brand, string type)
    {
        titleLabel.Text = "BASIC TROUBLESHOOTING";
        ReloadBrands();
        // An empty catalog shows the catalog's own problem text when it has one, else a translated
        // fallback.
        if (brands.Count == 0)
        {
            messageLabel.Text = KatalogPapan.Masalah.Length > 0 ? KatalogPapan.Masalah : Bahasa.Translate("Katalog papan belum ada.");
            messageLabel.IsVisible = true;
            // Even on the early exits, the visible rows are rebuilt and the row cache pruned so
            // stale rows do not linger.
            RebuildVisibleRows();
            PruneRowCache();
            return;
        }
        if (type.Length == 0)
        {
            messageLabel.Text = Localize("Pilih merek dan tipe di atas.", "Pick a brand and type above.");
            messageLabel.IsVisible = true;
            RebuildVisibleRows();
            PruneRowCache();
            return;
        }
        messageLabel.IsVisible = false;
        AddTroubleshootingRow(brand, type);
        RebuildVisibleRows();
        PruneRowCache();
        // A net queued by earlier selection is shown once the tree exists.
        if (pendingNet.Length > 0) ShowBoardFile(pendingNet);
    }

    private void BuildTreeRows(string brand, string type)
    {
        Hasil? result = GetOrBuildResult(brand, type);
        string set = result == null ? "" : result.Set;
        // While the result is unavailable or still building, the stage count comes from
        // TahapKategori.Jumlah with an empty set.
        int count = result == null ? TahapKategori.Jumlah(set) : result.JumlahTahap;
        // The stage that TahapKategori.Petakan maps 4 to is the only one that can expand into
        // per-net children.
        int memoryStage = TahapKategori.Petakan(set, 4);
        for (int stage = 1; stage <= count; stage++)
        {
            // It expands only when at least one station matches it; otherwise it is an ordinary
            // leaf like every other stage.
            bool expandable = stage == memoryStage && result != null && HasStageMatch(result, memoryStage, null);
            // Rows are looked up by key ("TH|brand|type|stage") so repeated rebuilds reuse the
            // same Baris objects and keep state such as expansion.
            Baris row = GetOrCreateRow("TH|" + brand + "|" + type + "|" + stage.ToString(CultureInfo.InvariantCulture));
            row.Jenis = expandable ? JenisBaris.Stage : JenisBaris.Item;
            row.Tingkat = 3 - GeserTingkat;
            row.Tahap = stage;
            row.Merek = brand;
            row.Tipe = type;
            // An expandable header carries no tagged key, so selecting it opens no net table;
            // leaves carry "@T<stage>" and match every source.
            row.Berkas = expandable ? "" : MakeTaggedKey(stage, null);
            row.Teks = stage.ToString() + " · " + global::PmicDiagram.BoardviewPage.StageNameIn(set, stage);
            row.Glif = GetStageGlyph(set, stage);
            row.Ada = result != null && HasStageMatch(result, stage, null);
            row.PunyaAnak = expandable;
            // Open state survives rebuilds through expandedKeys, checked against the row's key.
            row.Terbuka = expandable && expandedKeys.Contains(row.Kunci);
            if (expandable)
            {
                row.Warna = Theme.Current.TextPrimary;
                row.Latar = Colors.Transparent;
                row.Ket = "";
            }
            else
            {
                // Leaf rows take their colours and note from ApplyRowState; the expandable header
                // is fixed to primary text on a transparent background.
                ApplyRowState(row);
            }
            BoardRowList.Add(row);
            // Children are emitted directly after their header, so list order is the tree order.
            if (!expandable) continue;
            foreach (string net in GetStageNets(result!))
            {
                Baris item = GetOrCreateRow("TI|" + brand + "|" + type + "|" + net);
                item.Jenis = JenisBaris.Item;
                item.Tingkat = 4 - GeserTingkat;
                item.Tahap = memoryStage;
                item.Merek = brand;
                item.Tipe = type;
                // Each child's key names its source net, so GetNetRows narrows the stations to
                // that net.
                item.Berkas = MakeTaggedKey(memoryStage, net);
                item.Teks = GetEntityLabel(result, net);
                // The unclassified "-" child gets its own glyph.
                item.Glif = net == "-" ? "\uF63E" : "\uF35C";
                item.Ada = true;
                item.PunyaAnak = false;
                item.Terbuka = false;
                ApplyRowState(item);
                BoardRowList.Add(item);
            }
        }
    }

    private bool IsPinned(string brand, string type)
    {
        for (int i = 0; i < pinnedModels.Count; i++)
        {
            // Brand and series compare case-insensitively, as in PruneResultCache.
            if (string.Equals(pinnedModels[i].Brand, brand, StringComparison.OrdinalIgnoreCase)
                && string.Equals(pinnedModels[i].Series, type, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static bool HasStageMatch(Hasil result, int stage, string? source)
    {
        foreach (Stasiun station in result.Stasiun)
        {
            if (MatchesStation(result, station, stage, source)) return true;
        }
        return false;
    }

    private static bool MatchesStation(Hasil result, Stasiun station, int stage, string? source)
    {
        // With no source filter, the stage mapped from 7 also takes memory stations, which sit at
        // the stage mapped from 4. Such a station therefore appears under both stages.
        if (source == null && stage == TahapKategori.Petakan(result.Set, 7) && IsMemoryStation(result, station)) return true;
        // Otherwise the stage must match exactly and, when a source is given, so must the
        // station's source net ("-" when it has none).
        return station.Tahap == stage && (source == null || GetSourceNet(station) == source);
    }

    private static bool IsMemoryStation(Hasil result, Stasiun station)
        => station.Tahap == TahapKategori.Petakan(result.Set, 4)
           && (station.Mem || station.Dst != null && station.Dst.StartsWith("MEM:", StringComparison.Ordinal));

    private static string GetSourceNet(Stasiun station) => !string.IsNullOrEmpty(station.Src) ? station.Src : "-";

    /// <summary>
    /// Returns distinct source nets of the memory stage in the order of the sorted stations.
    /// Duplicates are dropped case-sensitively, and "-" appears once and last when any station has
    /// no source.
    /// </summary>
    private static List<string> GetStageNets(Hasil result)
    {
        List<Stasiun> stations = GetMatchingStations(result, TahapKategori.Petakan(result.Set, 4), null);
        var nets = new List<string>();
        bool hasUnclassified = false;
        foreach (Stasiun station in stations)
        {
            string net = GetSourceNet(station);
            if (net == "-") hasUnclassified = true;
            else if (!nets.Contains(net)) nets.Add(net);
        }
        if (hasUnclassified) nets.Add("-");
        return nets;
    }

    private static List<Stasiun> GetMatchingStations(Hasil result, int stage, string? source)
    {
        var stations = new List<Stasiun>();
        foreach (Stasiun station in result.Stasiun)
        {
            if (MatchesStation(result, station, stage, source)) stations.Add(station);
        }
        // Sorting through ClickHandlerCache.Instance.CompareStations fixes the order both for net
        // children and for net table rows.
        stations.Sort(ClickHandlerCache.Instance.CompareStations);
        return stations;
    }

    private Hasil? GetOrBuildResult(string brand, string type)
    {
        string key = brand + "/" + type;
        // A cached null marks the pair as known to be unavailable, which is why the two ellipsis
        // texts differ.
        if (analysisCache.TryGetValue(key, out Hasil? cached))
        {
            ellipsisText = cached != null ? Localize("kosong", "empty") : Localize("Tidak tersedia", "Not available");
            return cached;
        }
        if (!TryOpenCachedBoard(brand, type))
        {
            ellipsisText = "…";
            // closedKeys.Add returns false for a repeat key, so a pinned model's board is opened
            // at most once per key.
            if (IsPinned(brand, type) && closedKeys.Add(key)) OpenBoard(brand, type, false);
            return null;
        }
        ellipsisText = Localize("menyusun…", "building…");
        // The result arrives asynchronously; until then callers get null and render the
        // placeholder tree.
        BuildResultAsync(brand, type);
        return null;
    }

    private void PruneResultCache()
    {
        // Below ten entries nothing is dropped. Beyond that every entry not matching a pinned
        // brand/series pair, case-insensitively, is removed at once.
        if (analysisCache.Count < 10) return;
        var stale = new List<string>();
        foreach (string key in analysisCache.Keys)
        {
            bool pinned = false;
            for (int i = 0; i < pinnedModels.Count && !pinned; i++)
            {
                if (string.Equals(pinnedModels[i].Brand + "/" + pinnedModels[i].Series, key, StringComparison.OrdinalIgnoreCase)) pinned = true;
            }
            if (!pinned) stale.Add(key);
        }
        // Removal happens after the loop because the dictionary cannot be changed while its keys
        // are enumerated.
        for (int i = 0; i < stale.Count; i++) analysisCache.Remove(stale[i]);
    }

    private Hasil? GetCurrentResult()
    {
        // The current selection's result, or null when it has not been built or cached.
        analysisCache.TryGetValue(PilihanPapan.Kini.Merek + "/" + PilihanPapan.Kini.Tipe, out Hasil? result);
        return result;
    }

    private IList<BarisNet> GetNetRows(string key, out bool found)
    {
        found = false;
        // dimmedNets is reset on every call, so UpdateNetDimming reflects only the latest key.
        dimmedNets.Clear();
        var rows = new List<BarisNet>();
        Hasil? result = GetCurrentResult();
        if (result == null) return rows;
        ParseTaggedKey(key, out int stage, out string? source);
        List<Stasiun> stations = GetMatchingStations(result, stage, source);
        if (stations.Count == 0) return rows;
        found = true;
        // Names are shared across stations case-insensitively; a net that appears in two stations
        // is listed once, under the first in sorted order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Stasiun station in stations)
        {
            var names = new List<string>();
            if (!string.IsNullOrEmpty(station.NetAsli)) names.Add(station.NetAsli);
            if (station.Anggota != null) names.AddRange(station.Anggota);
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                var row = new BarisNet { Nama = name };
                // Only the station's own net gets component, diode and voltage; member nets get
                // just a name.
                if (string.Equals(name, station.NetAsli, StringComparison.OrdinalIgnoreCase))
                {
                    row.Komponen = station.Tp ?? "";
                    row.Dioda = station.Dioda ?? "";
                    row.Volt = FormatVoltage(station.Nilai);
                }
                rows.Add(row);
                // A name is dimmed when its station is marked Redup or Belum.
                if (station.Redup || station.Belum) dimmedNets.Add(name);
            }
        }
        return rows;
    }

    /// <summary>
    /// Parses with the invariant culture and trims to three decimals: "1.8" gives "1.8 V",
    /// "1.23456" gives "1.235 V", "var" gives "DVFS" and anything unparsable gives an empty string.
    /// </summary>
    private static string FormatVoltage(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value == "var") return "DVFS";
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double volt)) return "";
        return volt.ToString("0.###", CultureInfo.InvariantCulture) + " V";
    }

    private void UpdateNetDimming()
    {
        for (int i = 0; i < netRows.Count; i++)
            netRows[i].Pekat = dimmedNets.Contains(netRows[i].Net) ? 0.45 : 1d;
    }

    private View BuildPickerPanel()
    {
        titleLabel.FontSize = 12.5;
        titleLabel.CharacterSpacing = 0.5;
        titleLabel.LineBreakMode = LineBreakMode.TailTruncation;
        StylePicker(brandPicker);
        StylePicker(filterPicker);
        brandPicker.SelectedIndexChanged += OnBrandChanged;
        filterPicker.SelectedIndexChanged += OnTypeChanged;
        var panel = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(8, 2, 8, 6) };
        panel.Add(brandPicker);
        panel.Add(filterPicker);
        return panel;
    }

    private static void StylePicker(Picker picker)
    {
        picker.Title = null;
        picker.FontSize = 12.5;
        picker.TextColor = Theme.Current.TextPrimary;
        picker.TitleColor = Theme.Current.TextGhost;
        picker.BackgroundColor = Theme.Current.Control;
        // Removing before adding keeps the handler attached once even if a picker is styled
        // repeatedly.
        picker.HandlerChanged -= OnPickerEvent;
        picker.HandlerChanged += OnPickerEvent;
        ApplyComboBoxTheme(picker);
    }

    private void ReloadBrands()
    {
        string brand = PilihanPapan.Kini.Merek;
        string type = PilihanPapan.Kini.Tipe;
        string key = brand + "/" + type;
        // Raised for the whole reload so the picker change handlers ignore the index changes made
        // here; finally clears it even if loading throws.
        isOptionsLoaded = true;
        try
        {
            var list = new List<string>(GetBrands());
            // A changed brand list is reassigned. An unchanged list with the same brand/type as
            // last time needs no work, so the method returns early.
            if (!SameItems(list, brands))
            {
                brands = list;
                brandPicker.ItemsSource = brands;
            }
            else if (string.Equals(key, lastSelectionKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            lastSelectionKey = key;
            int brandIndex = IndexOfIgnoreCase(brands, brand);
            if (brandPicker.SelectedIndex != brandIndex) brandPicker.SelectedIndex = brandIndex;
            // An unknown brand (index -1) loads an empty type list, which then leaves the type
            // picker at -1.
            LoadTypes(brandIndex >= 0 ? brands[brandIndex] : "");
            int typeIndex = IndexOfIgnoreCase(filterOptions, type);
            if (filterPicker.SelectedIndex != typeIndex) filterPicker.SelectedIndex = typeIndex;
        }
        finally
        {
            isOptionsLoaded = false;
        }
    }

    private void LoadTypes(string brand)
    {
        List<string> types = brand.Length == 0 ? new List<string>() : new List<string>(GetTypesFor(brand));
        // Skipping an unchanged list avoids resetting the picker's ItemsSource when nothing
        // differs.
        if (string.Equals(brand, pickedOption, StringComparison.OrdinalIgnoreCase) && SameItems(types, filterOptions)) return;
        pickedOption = brand;
        filterOptions = types;
        filterPicker.ItemsSource = filterOptions;
    }

    private void EnsureCatalogCurrent()
    {
        Manifest catalog = SumberKonten.Katalog;
        // A new catalog object, compared by reference, invalidates both the brand list and the
        // per-brand type lists.
        if (ReferenceEquals(catalog, appManifest)) return;
        appManifest = catalog;
        brandCache = null;
        manifestGroups.Clear();
    }

    private List<string> GetBrands()
    {
        EnsureCatalogCurrent();
        if (brandCache != null) return brandCache;
        brandCache = KatalogGuide.Merek();
        return brandCache;
    }

    private List<string> GetTypesFor(string brand)
    {
        EnsureCatalogCurrent();
        // Type lists are cached per brand until EnsureCatalogCurrent clears them.
        if (manifestGroups.TryGetValue(brand, out List<string>? cached)) return cached;
        List<string> types = KatalogGuide.Tipe(brand);
        manifestGroups[brand] = types;
        return types;
    }

    private static bool SameItems(List<string> first, List<string> second)
    {
        // Order-sensitive and case-sensitive comparison, so a reordered or recased list counts as
        // different.
        if (first.Count != second.Count) return false;
        for (int i = 0; i < first.Count; i++)
        {
            if (!string.Equals(first[i], second[i], StringComparison.Ordinal)) return false;
        }
        return true;
    }

    private static int IndexOfIgnoreCase(List<string> list, string? value)
    {
        if (string.IsNullOrEmpty(value)) return -1;
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private void OnBrandChanged(object? sender, EventArgs e)
    {
        // Ignores changes made by ReloadBrands, and guards its own reset of the type picker so
        // OnTypeChanged does not fire a selection.
        if (isOptionsLoaded) return;
        int index = brandPicker.SelectedIndex;
        isOptionsLoaded = true;
        try
        {
            LoadTypes(index >= 0 && index < brands.Count ? brands[index] : "");
            filterPicker.SelectedIndex = -1;
        }
        finally
        {
            isOptionsLoaded = false;
        }
    }

    private void OnTypeChanged(object? sender, EventArgs e)
    {
        if (isOptionsLoaded) return;
        int brandIndex = brandPicker.SelectedIndex;
        int typeIndex = filterPicker.SelectedIndex;
        // Both pickers must hold an index in range before a model is chosen.
        if (brandIndex < 0 || brandIndex >= brands.Count || typeIndex < 0 || typeIndex >= filterOptions.Count) return;
        try
        {
            SelectModel(brands[brandIndex], filterOptions[typeIndex]);
        }
        catch (Exception)
        {
        }
    }

    private void SelectModel(string brand, string type)
    {
        // Case-insensitive, so a recased name of the current model keeps its net table and board.
        if (!string.Equals(brand, PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(type, PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase))
        {
            pendingNet = "";
            lastNet = "";
            netRows.Clear();
            netnameLabel.Text = BuildSelectionHint();
            ClearBoard();
            PilihanPapan.Kini.Pasang(brand, type);
        }
        // Both rows keyed "T" and "G" for this model are collapsed on every pick, even when
        // re-picking the current model.
        expandedKeys.Remove(BuildRowKey("T", brand, type));
        expandedKeys.Remove(BuildRowKey("G", brand, type));
        RebuildBoardTree();
    }

    private void BuildSplitLayout(Grid grid, View top, View middle, View bottom)
    {
        var fitter = new GridHeightFitter { Owner = this, Grid = grid };
        // The top row starts 320 high and is kept in manifestRow so ResizeSplitter can change it
        // later.
        manifestRow = new RowDefinition(new GridLength(320));
        grid.RowDefinitions.Add(manifestRow);
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Row order is tree, splitter strip, table filling the rest with Star, then an auto-sized
        // bottom.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(top, 0, 0);
        grid.Add(BuildSplitter(grid), 0, 1);
        grid.Add(middle, 0, 2);
        grid.Add(bottom, 0, 3);
        grid.SizeChanged += fitter.OnLoaded;
    }

    private View BuildSplitter(Grid grid)
    {
        var binder = new GridLayoutBinder { Owner = this, Content = grid };
        var line = new BoxView
        {
            Color = Theme.Current.TextGhost, WidthRequest = 36, HeightRequest = 2, CornerRadius = 1,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, InputTransparent = true,
        };
        binder.Grid = new Grid { HeightRequest = 9, BackgroundColor = Theme.Current.Surface };
        binder.Grid.Add(line);
        ToolTipProperties.SetText(binder.Grid, Localize("Seret untuk mengubah tinggi pohon dan tabel", "Drag to resize the tree and the table"));
        // The binder's OnLoaded runs when the strip's platform handler changes.
        binder.Grid.HandlerChanged += binder.OnLoaded;
        return binder.Grid;
    }

    private void ResizeSplitter(Grid grid, double height)
    {
        if (manifestRow is null) return;
        // The upper bound keeps 180 units for the rest of the grid, but never drops below 140.
        double total = Math.Max(140, grid.Height - 180); isManifestReady = true;
        // For example, a 600-high grid gives a bound of 420, so a request of 500 becomes 420 and a
        // request of 100 becomes 140. Grids under 320 high always get 140.
        manifestRow.Height = new GridLength(Math.Max(140, Math.Min(total, height)));
    }
}
