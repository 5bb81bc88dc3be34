/*
 * Runs the guide panel of this page. It builds the filter buttons and variant chips, fills a
 * grouped list of points or routes (Jalur) narrowed by the search text, and pushes the current
 * selection into gambarGuide before redrawing kanvasGuide. Selection state is shared by most
 * methods here: guideIndex, guideCaption, guideTitle, selectedGuidePoint, selectedGuidePath and
 * isGuideActive. Handlers usually change that state, then call RebuildItemList and
 * RefreshGuideSelection in that order. The file also handles zoom, rotation, the flow-animation
 * timer, per-board panel canvases, a static image cache, and a rail cache that holds at most ten
 * boards and is emptied when the catalog version changes.
 */
namespace Valrorio.Lite.App.Pages;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using global::App.Analysis.Pmic;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using static Valrorio.Lite.App.Analysis.BerkasGuide;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// Copies the guide view state into a board so it can be restored later. Only version-2 boards
    /// whose Layer matches guideSort take the values.
    /// </summary>
    private void FillPanelState(BoardInfo board)
    {
        // A null board and any board other than version 2 are left unchanged.
        if (board == null || board.Version != 2) return;

        // The layer must equal guideSort exactly, with an ordinal and case-sensitive comparison.
        if (!string.Equals(guideSort, board.Layer, StringComparison.Ordinal)) return;

        board.Region = guideName;
        board.Package = guideAlign;
        board.Index = guideIndex;
        board.Stackup = guideTitle;
        // The selected point's name takes precedence over the selected route's name. When neither
        // is selected, Footprint becomes an empty string.
        board.Footprint = selectedGuidePoint != null ? selectedGuidePoint.Nama : (selectedGuidePath != null ? selectedGuidePath.Nama : "");
    }

    /// <summary>Cari jalur atau titik per nama di skema yang sedang tampil.</summary>
    private Jalur FindJalurByName(string name)
    {
        // Returns null while no guide page is shown. Matching is exact and ordinal, so with
        // duplicate names the earliest route in page order wins.
        if (string.IsNullOrEmpty(name) || selectedGuidePage == null) return null;
        foreach (Jalur j in selectedGuidePage.Jalur)
            if (string.Equals(j.Nama, name, StringComparison.Ordinal))
                return j;
        return null;
    }

    /// <summary>
    /// Searches only the points of the current variant (guideIndex), not every variant. An empty or
    /// null name returns null.
    /// </summary>
    private Titik FindTitikByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (Titik t in GetVariantPoints())
            if (string.Equals(t.Nama, name, StringComparison.Ordinal))
                return t;
        return null;
    }

    /// <summary>
    /// Lays out a fixed pair of scenes, top and bottom, for selectedGuideSheet. ResolveBoardImage
    /// supplies the image for each scene.
    /// </summary>
    private void ArrangeGuideImages()
    {
        if (selectedGuidePage == null) return;

        IList<string> adegan = new List<string> { "top", "bottom" };
        gambarGuide.SusunAdegan(selectedGuideSheet, adegan, ResolveBoardImage);
    }

    /// <summary>
    /// Recreates both button rows from scratch. PAS is always shown unselected. SEMUA JALUR appears
    /// only on nets pages and is highlighted while isGuideActive is set.
    /// </summary>
    private void RebuildFilterButtons()
    {
        if (selectedGuidePage == null) return;

        guideTabStack.Clear();
        guideTabStack.Add(CreateFilterButton(Bahasa.Translate("PAS"), false, FitGuideToCanvas));
        if (IsNetsPage(selectedGuidePage))
            guideTabStack.Add(CreateFilterButton(Bahasa.Translate("SEMUA JALUR"), isGuideActive, ToggleAllJalur));
        guideTabStack.IsVisible = true;

        guideChipStack.Clear();
        // The chip row is hidden when the page has no variants.
        guideChipStack.IsVisible = selectedGuidePage.Varian.Count > 0;
        for (int i = 0; i < selectedGuidePage.Varian.Count; i++)
        {
            // Copies the loop index so each lambda captures its own value. Capturing i directly
            // would make every chip select index Varian.Count.
            int varian = i;
            guideChipStack.Add(CreateFilterButton(
                selectedGuidePage.Varian[i].Nama,
                i == guideIndex,
                () => SelectVariant(varian)));
        }
    }

    /// <summary>
    /// Switches the all-routes view on or off and drops any point or route selection. The rebuild
    /// order matters: the buttons are rebuilt to show the new toggle state, the list is rebuilt,
    /// then the drawing is updated.
    /// </summary>
    private void ToggleAllJalur()
    {
        isGuideActive = !isGuideActive;
        selectedGuidePath = null;
        selectedGuidePoint = null;

        RebuildFilterButtons();
        RebuildItemList();
        RefreshGuideSelection();
    }

    /// <summary>
    /// terpilih picks the filled accent background with white text. Otherwise the button gets the
    /// deep accent with primary text. The border is accent in both cases.
    /// </summary>
    private Microsoft.Maui.Controls.View CreateFilterButton(string label, bool terpilih, Action aksi)
    {
        Button tb = new Button
        {
            Text = label,
            FontSize = 10.5,
            FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(8, 0),
            HeightRequest = 24,
            MinimumHeightRequest = 24,
            CornerRadius = 4,
            BorderWidth = 1,
            BackgroundColor = terpilih ? Theme.Current.Accent : Theme.Current.AccentDeep,
            TextColor = terpilih ? Colors.White : Theme.Current.TextPrimary,
            BorderColor = Theme.Current.Accent
        };
        // Each click runs the given action. When a stack is cleared, its old buttons are dropped
        // together with their handlers.
        tb.Clicked += (_, _) => aksi();
        return tb;
    }

    /// <summary>Tombol kecil dengan ikon di kiri label dan tooltip.</summary>
    private static Button CreateIconButton(string label, ImageSource ikon, string tip, Action aksi)
    {
        // Static and independent of page state. The icon sits to the left of the text with 6 units
        // of spacing.
        Button tb = new Button
        {
            Text = label,
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            Padding = new Thickness(8, 0),
            MinimumWidthRequest = 38,
            HeightRequest = 30,
            CornerRadius = 4,
            Margin = new Thickness(0, 2, 6, 2),
            BackgroundColor = Theme.Current.AccentDeep,
            TextColor = Theme.Current.TextPrimary,
            ImageSource = ikon,
            ContentLayout = new Button.ButtonContentLayout(
                Button.ButtonContentLayout.ImagePosition.Left, 6)
        };
        // Attaches the tooltip text through the MAUI ToolTipProperties attached property.
        ToolTipProperties.SetText(tb, tip);
        tb.Clicked += (_, _) => aksi();
        return tb;
    }

    /// <summary>
    /// After a clockwise turn the drawing bounds change, so the view is refitted first. The
    /// selection is then reapplied and the connector view refitted before the final redraw.
    /// </summary>
    private void RotateGuideAndRefresh()
    {
        if (selectedGuidePage == null) return;

        gambarGuide.PutarSearahJarum();
        FitGuideToCanvas();
        RefreshGuideSelection();
        FitConnectorGuide();
        kanvasGuide.Invalidate();
    }

    private void FitConnectorGuide()
    {
        // Does nothing when gambarGuide has no connector to fit.
        if (!gambarGuide.AdaKonektor) return;

        gambarGuide.PaskanKonektor(
            (float)kanvasGuide.Width, (float)kanvasGuide.Height);
        kanvasGuide.Invalidate();
    }

    private void FitGuideToCanvas()
    {
        // Fits the drawing to the current canvas size and redraws.
        gambarGuide.Paskan((float)kanvasGuide.Width, (float)kanvasGuide.Height);
        kanvasGuide.Invalidate();
    }

    /// <summary>
    /// Choosing the variant that is already active does nothing. Otherwise the point, route, title
    /// and caption are reset, and the new index is also stored on selectedBoard.
    /// </summary>
    private void SelectVariant(int indeks)
    {
        if (guideIndex == indeks) return;
        guideIndex = indeks;
        selectedGuidePoint = null;
        selectedGuidePath = null;
        guideTitle = "";
        guideCaption = "";
        if (selectedBoard != null)
            selectedBoard.Index = indeks;

        // The chips are rebuilt before the caption is recomputed, so the highlight follows the new
        // guideIndex.
        RebuildFilterButtons();

        // Opens the first group of the new variant. In connector mode the title follows the
        // caption, so that group is drawn straight away.
        guideCaption = GetDefaultGroup();
        if (IsConnectorMode())
            guideTitle = guideCaption;
        RebuildItemList();
        RefreshGuideSelection();
        FitConnectorGuide();
    }

    /// <summary>
    /// Nets pages are checked before Mode. Any mode not listed, including a null one, falls through
    /// to the diode-mode text.
    /// </summary>
    private static string GetModeHelpText(Halaman halaman)
    {
        if (IsNetsPage(halaman))
            return Bahasa.Translate("Jalur net dari konektor ke IC-nya. Warna membedakan net, bukan tegangan.");
        switch (halaman.Mode)
        {
            case "location":
                return Bahasa.Translate("Titik ukur tegangan. Tanda ? berarti masih perlu dicek.");
            case "component":
                return Bahasa.Translate("Letak komponen sesuai nama di skema. Tanda ? berarti masih perlu dicek.");
            case "resistance":
                return Bahasa.Translate("Nilai tahanan pada pad, diukur di mode ohm.");
            default:
                return Bahasa.Translate("Diukur di mode dioda. Nilai mendekati 0 biasanya short, OL berarti jalur putus.");
        }
    }

    /// <summary>
    /// Returns the points of variant guideIndex, or an empty list when no page is shown.
    /// </summary>
    IList<Titik> GetVariantPoints()
        => selectedGuidePage != null ? selectedGuidePage.TitikVarian(guideIndex) : new List<Titik>();

    /// <summary>
    /// On a nets page this is the raw Golongan of the first route. Elsewhere it is the normalized
    /// group of the first point of the current variant, because the foreach returns on its first
    /// pass. An empty source gives an empty string.
    /// </summary>
    private string GetDefaultGroup()
    {
        if (selectedGuidePage == null)
            return "";

        if (IsNetsPage(selectedGuidePage))
            return selectedGuidePage.Jalur.Count > 0 ? selectedGuidePage.Jalur[0].Golongan : "";

        foreach (Titik t in GetVariantPoints())
            return NormalizeGroup(t.Golongan);

        return "";
    }

    /// <summary>
    /// Rows are cached in guideItemMap by key: a "G|" string for headers, and the Titik or Jalur
    /// object itself for items. The same ItemEntry is therefore reused across rebuilds, which lets
    /// SyncCollection move existing rows instead of recreating them.
    /// </summary>
    private ItemEntry GetOrCreateRow(object kunci)
    {
        if (guideItemMap.TryGetValue(kunci, out ItemEntry baris))
            return baris;

        baris = new ItemEntry();
        guideItemMap[kunci] = baris;
        return baris;
    }

    /// <summary>
    /// Builds the new row order in guideItemList, then brings the bound guideItems collection into
    /// line with it. A null search text is treated as empty, and surrounding spaces are trimmed.
    /// </summary>
    private void RebuildItemList()
    {
        guideItemList.Clear();

        if (selectedGuidePage != null)
        {
            string cari = (guideSearchEntry.Text ?? "").Trim();
            if (IsNetsPage(selectedGuidePage))
                FillJalurItems(cari);
            else
                FillPointItems(cari);
        }

        SyncCollection(guideItems, guideItemList);
    }

    /// <summary>Baris penanda golongan. Ketuk memilih golongan itu.</summary>
    private void AddGroupHeader(string golongan)
    {
        // The "G|" prefix keeps header keys, which are strings, apart from the object keys used
        // for item rows.
        object kunci = "G|" + golongan;
        ItemEntry baris = GetOrCreateRow(kunci);

        baris.HasChildren = true;
        baris.Name = golongan;
        // An empty group shows a dash. Any other group is shown in invariant upper case.
        baris.Teks = golongan.Length == 0 ? "—" : golongan.ToUpperInvariant();
        // Terbuka marks the header of the group that guideCaption currently opens.
        baris.Terbuka = string.Equals(guideCaption, golongan, StringComparison.Ordinal);

        guideItemList.Add(baris);
    }

    /// <summary>
    /// Nets pages are never in connector mode. Otherwise the page name is tested against
    /// connectorPattern, with a null name tested as empty.
    /// </summary>
    bool IsConnectorMode()
    {
        if (selectedGuidePage == null || IsNetsPage(selectedGuidePage)) return false;
        return connectorPattern.IsMatch(selectedGuidePage.Nama ?? "");
    }

    /// <summary>
    /// Strips every rowSuffixPattern match from the group, so point groups that differ only in that
    /// suffix fall together. Null becomes empty.
    /// </summary>
    private static string NormalizeGroup(string golongan)
        => golongan == null ? "" : rowSuffixPattern.Replace(golongan, "");

    /// <summary>Isi jendela titik: golongan-golongan yang memuat titik yang
    /// cocok filter, anggotanya di bawah tiap golongan kalau golongan itu
    /// dibuka atau filter terisi.</summary>
    private void FillPointItems(string cari)
    {
        // urut keeps the order in which groups are first seen. The dictionary only collects each
        // group's members.
        List<string> urut = new List<string>();
        Dictionary<string, List<Titik>> per = new Dictionary<string, List<Titik>>(StringComparer.Ordinal);

        IList<Titik> semua = GetVariantPoints();
        for (int i = 0; i < semua.Count; i++)
        {
            Titik t = semua[i];
            // With search text, a point stays if the text appears in its name or its value,
            // ignoring case.
            if (cari.Length > 0
                && t.Nama.IndexOf(cari, StringComparison.OrdinalIgnoreCase) < 0
                && t.Nilai.IndexOf(cari, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            string gol = NormalizeGroup(t.Golongan);
            if (!per.TryGetValue(gol, out List<Titik> anggota))
            {
                anggota = new List<Titik>();
                per[gol] = anggota;
                urut.Add(gol);
            }
            anggota.Add(t);
        }

        for (int gi = 0; gi < urut.Count; gi++)
        {
            string gol = urut[gi];
            AddGroupHeader(gol);
            // With no search, only the group equal to guideCaption is expanded. With search, every
            // group that has a match is expanded. Example: groups A and B, caption B, empty search
            // gives header A, header B, then B's points.
            if (cari.Length == 0 && !string.Equals(gol, guideCaption, StringComparison.Ordinal))
                continue;

            List<Titik> anggota = per[gol];
            for (int i = 0; i < anggota.Count; i++)
            {
                Titik t = anggota[i];
                ItemEntry baris = GetOrCreateRow(t);
                baris.Anchor = t;
                baris.Name = gol;
                // Points whose Pasti is false get a trailing " ?", as the mode help text
                // describes.
                baris.Teks = t.Pasti ? t.Nama : t.Nama + " ?";
                // The value is hidden when it equals the name, so the same text is not shown
                // twice.
                baris.Ket = t.Nilai == t.Nama ? "" : t.Nilai;
                // The highlight compares by reference to the selected point.
                baris.Tersorot = ReferenceEquals(selectedGuidePoint, t);
                guideItemList.Add(baris);
            }
        }
    }

    /// <summary>
    /// Routes are walked in page order. A header is added whenever a kept route's group differs
    /// from the previous kept route's group, rather than grouping everything first as
    /// FillPointItems does.
    /// </summary>
    private void FillJalurItems(string cari)
    {
        string golonganAktif = null;
        for (int i = 0; i < selectedGuidePage.Jalur.Count; i++)
        {
            Jalur j = selectedGuidePage.Jalur[i];
            if (cari.Length > 0 && j.Nama.IndexOf(cari, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            if (golonganAktif == null || !string.Equals(golonganAktif, j.Golongan, StringComparison.Ordinal))
            {
                golonganAktif = j.Golongan;
                AddGroupHeader(golonganAktif);
            }

            // When there is no search, a collapsed group contributes only its header.
            if (cari.Length == 0 && !string.Equals(j.Golongan, guideCaption, StringComparison.Ordinal))
                continue;

            ItemEntry baris = GetOrCreateRow(j);
            baris.Route = j;
            baris.Name = j.Golongan;
            baris.Teks = j.Nama;
            // A route's pin is shown as "pin " plus its value, or nothing when Pin is empty.
            baris.Ket = j.Pin.Length > 0 ? "pin " + j.Pin : "";
            baris.Tersorot = ReferenceEquals(selectedGuidePath, j);
            baris.AdaWarna = true;
            baris.WarnaKotak = GetJalurColor(j);
            guideItemList.Add(baris);
        }
    }

    /// <summary>Warna kotak petunjuk jalur. Warna kosong atau tak terbaca
    /// jadi aksen aplikasi.</summary>
    private static Color GetJalurColor(Jalur j)
    {
        // An empty color string falls back to the app accent without trying to parse it.
        if (j.Warna.Length == 0)
            return Theme.Current.Accent;
        try
        {
            // Color.FromArgb parses a hex color string. A value it cannot parse throws and is
            // caught below.
            return Color.FromArgb(j.Warna);
        }
        catch (Exception)
        {
            return Theme.Current.Accent;
        }
    }

    /// <summary>
    /// Reshapes sumber, the bound collection, into the order of urutan using Remove, Move and
    /// Insert, so the list view keeps the views of rows that survive. Example: sumber [A,B,C],
    /// urutan [C,A]. B is removed, giving [A,C]. At i=0, C is found at 1 and moved to 0, giving
    /// [C,A]. At i=1, A is already in place.
    /// </summary>
    private static void SyncCollection(ObservableCollection<ItemEntry> sumber, List<ItemEntry> urutan)
    {
        // Hapus yang hilang; yang bertahan pindah ke slot yang benar.
        for (int i = sumber.Count - 1; i >= 0; i--)
            if (!urutan.Contains(sumber[i]))
                sumber.RemoveAt(i);

        // Positions before i are already settled, so the search for the wanted row starts at i.
        for (int i = 0; i < urutan.Count; i++)
        {
            if (i < sumber.Count && ReferenceEquals(sumber[i], urutan[i]))
                continue;

            int dari = -1;
            for (int j = i; j < sumber.Count; j++)
                if (ReferenceEquals(sumber[j], urutan[i])) { dari = j; break; }

            if (dari >= 0)
                sumber.Move(dari, i);
            else
                sumber.Insert(i, urutan[i]);
        }

        // Trims anything left past the target length after the moves and inserts.
        while (sumber.Count > urutan.Count)
            sumber.RemoveAt(sumber.Count - 1);
    }

    /// <summary>
    /// The tapped row comes from the sender's BindingContext. The tap is ignored when that context
    /// is not an ItemEntry or when no guide page is shown.
    /// </summary>
    private void OnGuideTapped(object pengirim, TappedEventArgs e)
    {
        if (!((pengirim as BindableObject)?.BindingContext is ItemEntry baris) || selectedGuidePage == null)
            return;

        if (isGuideActive)
        {
            // Pilih penanda mengganti tampilan SEMUA JALUR dengan satu
            // golongan: tanpa ini jendela guide tetap penuh jalurnya.
            isGuideActive = false;
            RebuildFilterButtons();
        }

        // A header tap toggles its group as both caption and title, clears any point or route
        // selection, then rebuilds and redraws.
        if (baris.HasChildren)
        {
            // Ketuk golongan yang sama lagi membuang pilihannya.
            bool diulang = string.Equals(guideCaption, baris.Name, StringComparison.Ordinal);
            guideCaption = diulang ? "" : baris.Name;
            guideTitle = guideCaption;
            selectedGuidePoint = null;
            selectedGuidePath = null;
            RebuildItemList();
            RefreshGuideSelection();
            FitConnectorGuide();
            return;
        }

        // The net name comes from the row's point, then from its route, and is empty for neither.
        string nama = baris.Anchor != null
            ? baris.Anchor.Nama
            : (baris.Route != null ? baris.Route.Nama : "");
        if (!string.IsNullOrEmpty(nama))
        {
            if (footerHostGrid != null)
            {
                // With a footer grid, net info goes to ShowNetInfo when basic mode is allowed, or
                // when boardview is allowed without explore. Otherwise, and whenever there is no
                // footer grid, InfoNet offers it as a popup at the tap position.
                if (allowBasicTs || (allowBoardview && !allowExplore))
                    ShowNetInfo(nama);
                else
                {
                    InfoNet.TawarkanDi(
                        boardContainer, e, pengirim as View, nama, BuildNetContext(), null);
                }
            }
            else
            {
                InfoNet.TawarkanDi(boardContainer, e, pengirim as View, nama, BuildNetContext(), null);
            }
        }

        // A route tap draws only that route. Labels and point highlight are cleared, and
        // gambarGuide is set directly instead of through RefreshGuideSelection.
        if (baris.Route != null)
        {
            guideTitle = "";
            selectedGuidePoint = null;
            selectedGuidePath = baris.Route;
            gambarGuide.Sorot = null;
            gambarGuide.Jalur = new List<Jalur> { baris.Route };
            gambarGuide.SusunLabel(null, "", 14f);
            RebuildItemList();
            UpdateAnimationTimer();
            kanvasGuide.Invalidate();
            return;
        }

        // Any other row is treated as a point row.
        SelectTitik(baris.Anchor);
    }

    /// <summary>
    /// In connector mode, picking a point selects its whole normalized group as title and caption.
    /// dirapel holds the previous title, so the connector view is refitted only when the group
    /// actually changes. This avoids a jump when tapping within the same group.
    /// </summary>
    private void SelectTitik(Titik t)
    {
        if (IsConnectorMode())
        {
            string dirapel = guideTitle;
            selectedGuidePoint = t;
            selectedGuidePath = null;
            guideTitle = NormalizeGroup(t.Golongan);
            guideCaption = guideTitle;
            RebuildItemList();
            RefreshGuideSelection();
            if (!string.Equals(dirapel, guideTitle, StringComparison.Ordinal))
                FitConnectorGuide();

            return;
        }

        // Outside connector mode, only the point itself is highlighted. Routes and labels are
        // cleared.
        selectedGuidePoint = t;
        selectedGuidePath = null;
        guideTitle = "";

        gambarGuide.Sorot = t;
        gambarGuide.Jalur = new List<Jalur>();
        gambarGuide.SusunLabel(null, "", 14f);
        RebuildItemList();
        UpdateAnimationTimer();
        kanvasGuide.Invalidate();
    }

    /// <summary>
    /// First resets the highlight, routes and labels to the bare selected point. It then applies
    /// the strongest active choice in order: all routes (nets page only), the selected route, or
    /// the title group.
    /// </summary>
    private void RefreshGuideSelection()
    {
        if (selectedGuidePage == null) return;

        gambarGuide.Sorot = selectedGuidePoint;
        gambarGuide.Jalur = new List<Jalur>();
        gambarGuide.SusunLabel(null, "", 14f);

        if (isGuideActive && IsNetsPage(selectedGuidePage))
        {
            // Hands gambarGuide a new list holding every route of the page, so the page's own list
            // is not shared with it.
            gambarGuide.Jalur = new List<Jalur>(selectedGuidePage.Jalur);
            UpdateAnimationTimer();
            kanvasGuide.Invalidate();
            return;
        }

        if (selectedGuidePath != null)
        {
            // Ada jalur yang dipilih: cuma jalur itu yang digambar.
            gambarGuide.Jalur = new List<Jalur> { selectedGuidePath };
        }
        else if (guideTitle.Length > 0)
        {
            // On nets pages a group title selects routes. On other pages it selects point labels.
            if (IsNetsPage(selectedGuidePage))
                ShowJalurByGroup();
            else
                ShowTitikLabels();
        }

        UpdateAnimationTimer();
        kanvasGuide.Invalidate();
    }

    /// <summary>
    /// Unlike ShowTitikLabels, this compares the raw Golongan to guideTitle, without
    /// NormalizeGroup.
    /// </summary>
    private void ShowJalurByGroup()
    {
        List<Jalur> yang = new List<Jalur>();
        foreach (Jalur j in selectedGuidePage.Jalur)
            if (string.Equals(j.Golongan, guideTitle, StringComparison.Ordinal))
                yang.Add(j);
        gambarGuide.Jalur = yang;
    }

    /// <summary>
    /// Collects the current variant's points whose normalized group equals guideTitle. If none
    /// match, labels stay empty.
    /// </summary>
    private void ShowTitikLabels()
    {
        List<Titik> yang = new List<Titik>();
        IList<Titik> semua = GetVariantPoints();
        for (int i = 0; i < semua.Count; i++)
            if (string.Equals(NormalizeGroup(semua[i].Golongan), guideTitle, StringComparison.Ordinal))
                yang.Add(semua[i]);

        if (yang.Count == 0)
            return;

        // Connector pages lay the group out as a connector instead of as labels.
        if (IsConnectorMode())
        {
            gambarGuide.SusunKonektor(yang, guideTitle);
            return;
        }

        // The label size is divided by the current scale so labels keep about 13 units on screen
        // at any zoom. Example: Scale 2 gives 6.5. A scale of zero or less uses 13 as is, which
        // avoids division by zero.
        float ukuran = gambarGuide.Scale > 0
            ? 13f / gambarGuide.Scale
            : 13f;

        gambarGuide.SusunLabel(yang, selectedGuidePage.Mode, ukuran);
    }

    /// <summary>
    /// Images are cached in the static imageCache under "Source|file", so the cache is shared by
    /// every page instance.
    /// </summary>
    private static IImage LoadCachedImage(GuideCache.GuideBundle bundle, string berkas)
    {
        if (string.IsNullOrEmpty(berkas) || bundle == null)
            return null;

        string kunci = bundle.Source + "|" + berkas;
        if (imageCache.TryGetValue(kunci, out IImage tersimpan))
            return tersimpan;

        // A missing file returns null without caching anything, so it is looked up again on the
        // next call.
        byte[] bytes = bundle.GetFile(berkas);
        if (bytes == null)
            return null;

        try
        {
            using (MemoryStream stream = new MemoryStream(bytes, false))
            {
                // Decodes the bytes with PNG as the format.
                IImage gambar = PlatformImage.FromStream(stream, ImageFormat.Png);
                imageCache[kunci] = gambar;
                return gambar;
            }
        }
        catch (Exception)
        {
            // A failed decode is cached as null. TryGetValue then finds the key, and later calls
            // return null without decoding again.
            imageCache[kunci] = null;
            return null;
        }
    }

    /// <summary>
    /// The flow animation runs only when viewMode is 2 and gambarGuide reports that it needs
    /// animation.
    /// </summary>
    private void UpdateAnimationTimer()
    {
        bool bergerak = viewMode == 2 && gambarGuide.PerluAnimasi;

        if (diagramTimer == null)
        {
            if (!bergerak)
                return;

            // The timer is created lazily on first need and kept afterwards. It ticks every 50 ms,
            // about 20 times per second, and calls OnGuideFlowTick.
            diagramTimer = Dispatcher.CreateTimer();
            diagramTimer.Interval = TimeSpan.FromMilliseconds(50);
            diagramTimer.Tick += OnGuideFlowTick;
        }

        if (bergerak && !diagramTimer.IsRunning)
        {
            diagramTimer.Start();
        }
        else if (!bergerak && diagramTimer.IsRunning)
        {
            diagramTimer.Stop();
            // Stopping resets Fase to 0 and redraws, so the drawing rests at its starting phase.
            gambarGuide.Fase = 0;
            kanvasGuide.Invalidate();
        }
    }

    /// <summary>
    /// Zooms around the canvas point (fx, fy). A non-finite target scale, or a current scale of
    /// zero or less, is ignored.
    /// </summary>
    private void ZoomGuideAt(float fx, float fy, float skala)
    {
        float dasar = gambarGuide.Scale;
        if (dasar <= 0 || !float.IsFinite(skala))
            return;

        float skalaPas = gambarGuide.SkalaPas(
            (float)kanvasGuide.Width, (float)kanvasGuide.Height);
        // The scale is clamped to between half and forty times the scale that fits the canvas.
        skala = Math.Clamp(skala, skalaPas * 0.5f, skalaPas * 40);

        float rasio = skala / dasar;
        // Shifts the offsets so the content under the focus stays put. Example: fx 100, OffsetX
        // 20, Scale 1 to 2. Content x 80 sat at 100; the new OffsetX is 100 - 80·2 = -60, and -60
        // + 80·2 = 100.
        gambarGuide.OffsetX = fx - (fx - gambarGuide.OffsetX) * rasio;
        gambarGuide.OffsetY = fy - (fy - gambarGuide.OffsetY) * rasio;
        gambarGuide.Scale = skala;
        kanvasGuide.Invalidate();
    }

    /// <summary>
    /// Wires a canvas with its drawable, a white background, and the tap, pan and pinch gestures,
    /// then hooks its handler-attach event.
    /// </summary>
    private void SetupGuideCanvas(GuideDrawable drawable, GraphicsView view)
    {
        view.Drawable = drawable;
        view.BackgroundColor = Colors.White;

        AddGestureRecognizers(view);
        HookHandlerChanged(view);
    }

    private void AttachPanelCanvas(BoardInfo lapis)
    {
        // Does nothing for a null board or one that already has a canvas, so repeated calls add
        // only one view.
        if (lapis == null || lapis.Canvas != null)
            return;

        lapis.GuidePainter = new GuideDrawable();
        lapis.Canvas = new GraphicsView();
        SetupGuideCanvas(lapis.GuidePainter, lapis.Canvas);
        // Starts hidden; UpdatePanelVisibility decides later when it is shown.
        lapis.Canvas.IsVisible = false;
        guideHeaderGrid.Add(lapis.Canvas);
    }

    /// <summary>
    /// Version-3 boards have their multilayer view closed first, even when they have no canvas.
    /// </summary>
    private void DetachPanelCanvas(BoardInfo lapis)
    {
        if (lapis != null && lapis.Version == 3)
            CloseMultilayerView(lapis);

        if (lapis == null || lapis.Canvas == null) return;

        // Version-2 canvases live in guideHeaderGrid and all others in boardHost, so the view is
        // removed from whichever parent holds it.
        if (lapis.Version == 2)
            guideHeaderGrid.Remove(lapis.Canvas);
        else
            boardHost.Remove(lapis.Canvas);
        // Detaches the drawable and clears every painter reference on the board.
        lapis.Canvas.Drawable = null;
        lapis.Canvas = null;
        lapis.BoardPainter = null;
        lapis.GuidePainter = null;
    }

    private void UpdatePanelVisibility()
    {
        // The shared guideCanvas is shown unless the selected board is version 2 and has its own
        // canvas.
        bool pandang = selectedBoard == null || selectedBoard.Version != 2 || selectedBoard.Canvas == null;
        guideCanvas.IsVisible = pandang;
        for (int i = 0; i < pinnedModels.Count; i++)
        {
            BoardInfo lapis = pinnedModels[i];
            // Among pinned version-2 boards, only the selected board's canvas is visible.
            if (lapis.Version == 2 && lapis.Canvas != null)
                lapis.Canvas.IsVisible = ReferenceEquals(lapis, selectedBoard);
        }
    }

    private void AddGestureRecognizers(GraphicsView view)
    {
        // Each view gets its own handler object that knows the page and the canvas. Taps, pans and
        // pinches are all routed to it.
        CanvasGestureHandler handler = new CanvasGestureHandler();
        handler.OwnerPage = this;
        handler.Canvas = view;

        TapGestureRecognizer tap = new TapGestureRecognizer();
        tap.Tapped += handler.OnCanvasTapped;

        PanGestureRecognizer pan = new PanGestureRecognizer();
        pan.PanUpdated += handler.OnCanvasPan;

        PinchGestureRecognizer cubit = new PinchGestureRecognizer();
        cubit.PinchUpdated += handler.OnCanvasPinch;

        handler.Canvas.GestureRecognizers.Add(tap);
        handler.Canvas.GestureRecognizers.Add(pan);
        handler.Canvas.GestureRecognizers.Add(cubit);
    }

    /// <summary>
    /// Returns the same list as GetVariantPoints.
    /// </summary>
    private IList<Titik> GetVariantPointList()
    {
        return GetVariantPoints();
    }

    private void HookHandlerChanged(GraphicsView view)
    {
        // A setup object starting with IsHooked false is subscribed to the canvas's HandlerChanged
        // event.
        GuideHandlerSetup setup = new GuideHandlerSetup();
        setup.Canvas = view;
        setup.OwnerPage = this;
        setup.IsHooked = false;
        setup.Canvas.HandlerChanged += setup.OnGuideCanvasHandlerAttached;
    }

    /// <summary>
    /// guideSearch holds the last catalog version seen. Any change, including a missing catalog
    /// becoming an empty string, empties the rail cache before the new version is stored.
    /// </summary>
    private void RefreshManifestVersion()
    {
        Manifest katalog = SumberKonten.Katalog;
        string versi = katalog?.Versi ?? "";

        if (string.Equals(versi, guideSearch, StringComparison.Ordinal))
            return;

        ClearRailCache();
        guideSearch = versi;
    }

    /// <summary>
    /// Builds a NetLineIndex for a brand and series from the active package. It does nothing unless
    /// boardview is allowed and a package is given.
    /// </summary>
    private void LoadPaketCache(string merek, string kode, PaketPapan paket)
    {
        if (!allowBoardview || paket == null)
            return;

        try
        {
            CacheKeyHolder kunci = new CacheKeyHolder();
            // Stops when the package is no longer the active one in SumberKonten.
            if (!ReferenceEquals(SumberKonten.Paket, paket)) return;

            NetLineIndex indeks = new NetLineIndex();
            indeks.KeyFilter = SumberKonten.TeksPmic(paket) ?? "";
            indeks.SourceText = SumberKonten.TeksPmicSunting(paket) ?? "";
            indeks.SelectedLabel = SumberKonten.TeksRf(paket) ?? "";
            indeks.Rails = KatalogSolusi.DaftarRail(merek, kode);
            for (int i = 0; i < indeks.Rails.Count; i++)
            {
                KatalogSolusi.ItemRail rj = indeks.Rails[i];
                // Only rails that exist and whose stage passes IsPeripheralName have their net
                // rows read. The rows come from category index 2 and are stored by rail name only
                // when found.
                if (!rj.Ada || !IsPeripheralName(rj.Stage))
                    continue;

                bool ada;
                IList<BarisNet> baris = KatalogSolusi.Baca(KatalogSolusi.Jalur(merek, kode,
                    KatalogSolusi.Kategori[2], rj.Nama), true, out ada);
                if (ada)
                    indeks.LinesByNet[rj.Nama] = baris;
            }

            // The active package is checked again after the reads. If it changed meanwhile, the
            // built index is dropped.
            if (!ReferenceEquals(SumberKonten.Paket, paket))
                return;

            // Syncs the catalog version before storing, so a version change clears old entries
            // rather than the new one.
            RefreshManifestVersion();
            kunci.TargetName = merek + "/" + kode;
            guideEntries[kunci.TargetName] = indeks;

            // guideHistory keeps keys oldest first. A reloaded key moves to the end, and past ten
            // entries the oldest is dropped from both collections. Example: an eleventh distinct
            // board evicts history[0].
            guideHistory.RemoveAll(kunci.MatchesName);
            guideHistory.Add(kunci.TargetName);
            while (guideHistory.Count > 10)
            {
                guideEntries.Remove(guideHistory[0]);
                guideHistory.RemoveAt(0);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The version is synced first, so entries from an older catalog are never returned.
    /// </summary>
    private NetLineIndex GetCachedRail(string merek, string kode)
    {
        RefreshManifestVersion();
        return guideEntries.TryGetValue(merek + "/" + kode, out NetLineIndex cache)
            ? cache : null;
    }

    /// <summary>
    /// Rail data counts as present when the cached board opens or an index for brand/series is
    /// cached.
    /// </summary>
    private bool HasRailData(string merek, string kode)
        => TryOpenCachedBoard(merek, kode) || GetCachedRail(merek, kode) != null;

    private void ClearRailCache()
    {
        guideEntries.Clear();
        guideHistory.Clear();
    }

    /// <summary>
    /// Counts package names ending in ".pmic.json", ignoring case. Returns true only for two or
    /// more.
    /// </summary>
    private static bool HasMultiplePmicFiles(PaketPapan paket)
    {
        int jumlah = 0;
        foreach (string nama in paket.Nama())
            if (nama.EndsWith(".pmic.json", StringComparison.OrdinalIgnoreCase))
                jumlah++;
        return jumlah > 1;
    }

    /// <summary>
    /// A board with a series but no rail data goes to LoadGuideData when the panel is detached, and
    /// to RebuildTree otherwise. A null board, an empty series, or one with data goes to
    /// RebuildStages.
    /// </summary>
    private void ResolvePanelView()
    {
        BoardInfo papan = selectedBoard;
        if (papan != null && papan.Series.Length > 0
            && !HasRailData(papan.Brand, papan.Series))
        {
            if (PanelDilepas)
                LoadGuideData();
            else
                RebuildTree();
        }
        else
            RebuildStages();
    }

    /// <summary>
    /// Tries three sources in order: the opened cached board, the cached index, and finally a
    /// placeholder item for every role, named by NamaBerkas.
    /// </summary>
    private IList<KatalogSolusi.ItemRail> GetRailItems(string merek, string kode)
    {
        if (TryOpenCachedBoard(merek, kode))
            return KatalogSolusi.DaftarRail(merek, kode);

        NetLineIndex indeks = GetCachedRail(merek, kode);
        if (indeks != null && indeks.Rails != null)
            return indeks.Rails;

        KatalogSolusi.Peran[] peran = KatalogSolusi.SemuaPeran();
        List<KatalogSolusi.ItemRail> rakit = new List<KatalogSolusi.ItemRail>(peran.Length);
        for (int i = 0; i < peran.Length; i++)
            rakit.Add(new KatalogSolusi.ItemRail
            {
                Stage = peran[i].Stage,
                Nomor = peran[i].Nomor,
                Nama = KatalogSolusi.NamaBerkas(peran[i])
            });
        return rakit;
    }

    /// <summary>Daftar net suatu rail dari paket solusi aktif.</summary>
    private IList<BarisNet> LoadSolutionNetRows(string nama, out bool ada)
    {
        ada = false;

        BoardInfo papan = selectedBoard;
        if (papan == null || string.IsNullOrEmpty(nama))
            return null;

        if (TryOpenCachedBoard(papan.Brand, papan.Series))
            return KatalogSolusi.Baca(KatalogSolusi.Jalur(papan.Brand, papan.Series,
                KatalogSolusi.Kategori[2], nama), true, out ada);

        NetLineIndex indeks = GetCachedRail(papan.Brand, papan.Series);
        if (indeks != null && indeks.LinesByNet.TryGetValue(nama, out IList<BarisNet> baris))
        {
            ada = true;
            return baris;
        }

        return null;
    }

    /// <summary>
    /// True while a detached window exists for the panel.
    /// </summary>
    private bool PanelDilepas => detachedWindow != null;
}
