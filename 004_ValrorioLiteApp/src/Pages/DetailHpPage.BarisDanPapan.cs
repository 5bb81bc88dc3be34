/*
 * Builds the left-hand tree of brand, type and layer-option rows from the board catalog, filtered
 * by search text and the vendor, family and chipset pickers. It keeps the bound visible-row list
 * in step with small edits rather than replacing it. Rows are cached by string key, so each
 * rebuild reuses the same Baris objects, and expansion state survives in knownTypeNames under
 * those keys. Row taps either toggle expansion and rebuild, or open a tab. The rest puts a loaded
 * BoardData into the drawable and controller and focuses a net, a net group or a component by
 * zooming to its pads. It also handles board taps and intercepts in-page word links so they route
 * to net selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PmicDiagram;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage
{
    /// <summary>
    /// Returns null both when nothing is picked and when the picked item equals the "all" label
    /// (ordinal, exact match), so FilterByChipset can treat null as "no constraint".
    /// </summary>
    private static string GetFilterValue(Picker picker, string semua)
    {
        string nilai = GetSelectedItemName(picker);
        if (nilai != null && !string.Equals(nilai, semua, StringComparison.Ordinal))
        {
            return nilai;
        }
        return null;
    }

    /// <summary>
    /// The same key always returns the same Baris instance across rebuilds, which SyncVisibleRows
    /// depends on, because it compares rows by reference. Keys start with "M|" for brands, "T|" for
    /// types and "P|" for options.
    /// </summary>
    private Baris GetOrCreateRow(string kunci)
    {
        Baris ada;
        if (rowCache.TryGetValue(kunci, out ada))
        {
            return ada;
        }
        var baru = new Baris();
        baru.Kunci = kunci;
        rowCache[kunci] = baru;
        return baru;
    }

    private void RebuildRows()
    {
        // Hitung ulang semua baris, lalu gantikan isi koleksi seminimal mungkin.
        RequestBoardLoad();
        // allRows is cleared first, so on the empty-catalog path below SyncVisibleRows finds no
        // surviving rows and empties the visible list.
        allRows.Clear();

        // A null entry text counts as empty; with empty text FilterByText passes lists through
        // unchanged and brands open only from stored state.
        string kata  = searchEntry.Text == null ? "" : searchEntry.Text.Trim();
        string fVendor   = GetFilterValue(vendorPicker, VendorAllLabel);
        string fKeluarga = GetFilterValue(familyPicker, FamilyAllLabel);
        string fChipset  = GetFilterValue(chipsetPicker, ChipsetAllLabel);

        var merek = KatalogPapan.MerekPmic();
        // With no PMIC brands, the catalog's own problem text is preferred over the generic
        // message, and TrimRowCache is skipped on this early return.
        if (merek.Count == 0)
        {
            warningLabel.Text = KatalogPapan.Masalah.Length > 0 ? KatalogPapan.Masalah
                : Bahasa.Translate("Katalog papan belum termuat. Sambungkan alat ke jaringan sekali supaya daftarnya turun dari server.");
            warningLabel.IsVisible = true;
            SyncVisibleRows();
            return;
        }

        var catatan = new List<string>();
        if (KatalogPapan.CacahPapanBerpmic() == 0)
        {
            catatan.Add(Bahasa.Translate("Katalog belum mencatat uraian pin (0 dari ") + KatalogPapan.CacahPapan().ToString() + Bahasa.Translate(" papan), jadi daftar di bawah BELUM tersaring — sebagian papan mungkin tidak punya .pmic.json. Jalankan Terapkan di server supaya benderanya tercatat."));
        }
        if (!IndeksSoc.Siap)
        {
            catatan.Add(Bahasa.Translate("Saringan chipset belum bisa dipakai: chipset terbaca ") + IndeksSoc.Berchipset.ToString() + Bahasa.Translate(" dari ") + IndeksSoc.Cacah.ToString() + Bahasa.Translate(" papan. Daftar tipe di bawah tetap lengkap."));
        }
        // Notes are joined with two spaces; hiding the label when there are none also clears a
        // warning left from the empty-catalog case.
        warningLabel.Text = string.Join("  ", catatan);
        warningLabel.IsVisible = catatan.Count > 0;

        for (int m = 0; m < merek.Count; m++)
        {
            string mr = merek[m];
            // Filters run in a fixed order: search text, then types listed in typesWithoutDetail,
            // then chipset. A brand with no surviving type gets no row at all.
            IList<string> tipe0 = FilterTypesWithoutDetail(mr, FilterByText(KatalogPapan.TipeMilikPmic(mr), kata));
            IList<string> tipeTersaring = FilterByChipset(mr, tipe0, fVendor, fKeluarga, fChipset);
            if (tipeTersaring.Count == 0)
            {
                continue;
            }

            Baris dm = GetOrCreateRow("M|" + mr);
            dm.Jenis = JenisBaris.Merek;
            dm.Tingkat = 0;
            dm.Merek = mr;
            dm.Tipe = "";
            dm.Teks = mr;
            // The brand's count shows filtered types only, e.g. 12 types of which 3 match the
            // search gives "3".
            dm.Ket = tipeTersaring.Count.ToString();
            dm.PunyaAnak = true;
            dm.Warna = Theme.Current.TextPrimary;
            dm.Latar = Colors.Transparent;
            // Any non-empty search opens every brand so matches are visible; otherwise a brand is
            // open only when its "M|" key is in knownTypeNames.
            dm.Terbuka = kata.Length > 0 || knownTypeNames.Contains(dm.Kunci);
            allRows.Add(dm);
            if (!dm.Terbuka)
            {
                continue;
            }

            for (int t = 0; t < tipeTersaring.Count; t++)
            {
                string tp = tipeTersaring[t];
                bool dipilih = string.Equals(highlightedPath, mr + "/" + tp, StringComparison.OrdinalIgnoreCase);
                Baris dt = GetOrCreateRow("T|" + mr + "|" + tp);
                var layer = KatalogPapan.Multilayer(mr, tp);
                // A type has children only when its multilayer list is non-null and non-empty.
                // Only a leaf type can take the selected colours; for a multilayer type the
                // highlight goes to its option rows instead.
                bool multi = layer != null && layer.Count > 0;
                dt.Jenis = JenisBaris.Tipe;
                dt.Tingkat = 1;
                dt.Merek = mr;
                dt.Tipe = tp;
                dt.Teks = tp;
                dt.Ket = "";
                dt.Model = "";
                dt.PunyaAnak = multi;
                dt.Terbuka = multi && knownTypeNames.Contains(dt.Kunci);
                bool dapat = dipilih && !multi;
                dt.Warna = dapat ? Theme.Current.AccentText : Theme.Current.TextSecondary;
                dt.Latar = dapat ? Theme.Current.Selected : Colors.Transparent;
                allRows.Add(dt);

                if (dt.Terbuka)
                {
                    // Option rows are appended straight after their type row, so allRows stays in
                    // depth-first display order.
                    AddPinOptions(mr, tp, layer);
                }
            }
        }

        SyncVisibleRows();
        // Trimming runs after the rows are final because it keeps only keys present in allRows.
        TrimRowCache();
    }

    private void AddPinOptions(string mr, string tp, IList<string> multi)
    {
        // Selection comes from activeTab: only when its Code equals "brand/type" (ignoring case)
        // is Detail taken as the active layer, where an empty Detail means the two-layer view. For
        // example, Code "A/B" with Detail "" highlights the two-layer row under type B of brand A.
        var dipilih = activeTab;
        bool tipeTerpilih = dipilih != null
            && string.Equals(dipilih.Code, mr + "/" + tp, StringComparison.OrdinalIgnoreCase);
        string pinAktif = tipeTerpilih ? dipilih.Detail : "";
        // The two-layer option row exists only when SamakanTipe yields a non-empty result.
        if (KatalogPapan.SamakanTipe(mr, tp).Length > 0)
        {
            AddOptionRow(mr, tp, "", "Boardview 2 Layer", tipeTerpilih && pinAktif.Length == 0);
        }
        for (int l = 0; l < multi.Count; l++)
        {
            AddOptionRow(mr, tp, multi[l], multi[l],
                tipeTerpilih && string.Equals(pinAktif, multi[l], StringComparison.OrdinalIgnoreCase));
        }
    }

    private void AddOptionRow(string mr, string tp, string layer, string label, bool dipilih)
    {
        // The "2L"/"ML" tag keeps the two-layer option apart from layer rows. Model holds the
        // layer, which OnRowTapped passes to OpenTab.
        Baris dp = GetOrCreateRow("P|" + (layer.Length == 0 ? "2L" : "ML") + "|" + mr + "|" + tp + "|" + layer);
        dp.Jenis = JenisBaris.Pilihan;
        dp.Tingkat = 2;
        dp.Merek = mr;
        dp.Tipe = tp;
        dp.Model = layer;
        dp.Teks = label;
        dp.Ket = "";
        dp.PunyaAnak = false;
        dp.Terbuka = false;
        dp.Warna = dipilih ? Theme.Current.AccentText : Theme.Current.TextSecondary;
        dp.Latar = dipilih ? Theme.Current.Selected : Colors.Transparent;
        allRows.Add(dp);
    }

    private void Refresh()
    {
        // The SoC index is refreshed first so the chipset filter and the IndeksSoc.Siap warning
        // see current data.
        RefreshSocIndex();
        RebuildRows();
    }

    private static IList<string> FilterByChipset(string merek, IList<string> tipe0, string fVendor, string fKeluarga, string fChipset)
    {
        // With all three filters null the input list itself is returned. Otherwise a type survives
        // only when it has a non-empty board path that IndeksSoc.Cocok accepts, so types without a
        // path drop out as soon as any filter is set.
        if (fVendor == null && fKeluarga == null && fChipset == null)
        {
            return tipe0;
        }
        var lanjut = new List<string>();
        for (int i = 0; i < tipe0.Count; i++)
        {
            string jalur = KatalogPapan.JalurPapan(merek, tipe0[i]);
            if (jalur.Length > 0 && IndeksSoc.Cocok(jalur, fVendor, fKeluarga, fChipset))
            {
                lanjut.Add(tipe0[i]);
            }
        }
        return lanjut;
    }

    private IList<string> FilterTypesWithoutDetail(string mr, IList<string> tipe0)
    {
        // Entries in typesWithoutDetail are "brand/type" strings. Example: input [A, B, C] with
        // "m/B" listed: at i=1 the list starts as [A], then C is appended, giving [A, C].
        if (typesWithoutDetail.Count == 0)
        {
            return tipe0;
        }
        // The output list is only allocated once the first type without detail is found; until then the
        // input list is returned unchanged with no copy.
        List<string> outp = null;
        for (int i = 0; i < tipe0.Count; i++)
        {
            if (!typesWithoutDetail.Contains(mr + "/" + tipe0[i]))
            {
                if (outp != null)
                {
                    outp.Add(tipe0[i]);
                }
            }
            else if (outp == null)
            {
                // Capacity is one less than the input because at least the current item is being
                // dropped.
                outp = new List<string>(tipe0.Count - 1);
                for (int j = 0; j < i; j++)
                {
                    outp.Add(tipe0[j]);
                }
            }
        }
        return outp ?? tipe0;
    }

    private static IList<string> FilterByText(IList<string> dasar, string kata)
    {
        // Matching is a case-insensitive ordinal substring test; empty text returns the same list
        // instance.
        if (kata.Length == 0)
        {
            return dasar;
        }
        var outp = new List<string>();
        for (int i = 0; i < dasar.Count; i++)
        {
            if (dasar[i].IndexOf(kata, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                outp.Add(dasar[i]);
            }
        }
        return outp;
    }

    private void SyncVisibleRows()
    {
        // Baris yang sama dipertahankan; yang berubah saja disisipkan/dibuang.
        var sasaran = new HashSet<Baris>(allRows);
        // Counts how many currently shown rows still exist; if none do, the list is replaced
        // wholesale instead of edited.
        int masih = 0;
        for (int i = 0; i < visibleRows.Count; i++)
        {
            if (sasaran.Contains(visibleRows[i]))
            {
                masih++;
            }
        }
        if (masih == 0)
        {
            visibleRows.Clear();
            for (int i = 0; i < allRows.Count; i++)
            {
                visibleRows.Add(allRows[i]);
            }
            return;
        }
        // Stale rows are removed back to front so removals don't shift indexes still to be
        // checked. Rows are then inserted wherever the position disagrees with allRows, and
        // surplus tail rows are cut. Example: shown [A, B, C], target [A, C, D]: B goes, giving
        // [A, C], then D is inserted at index 2. With shown [A, B] and target [B, A], B is
        // inserted at 0, giving [B, A, B], and the tail trim leaves [B, A].
        for (int i = visibleRows.Count - 1; i >= 0; i--)
        {
            if (!sasaran.Contains(visibleRows[i]))
            {
                visibleRows.RemoveAt(i);
            }
        }
        for (int i = 0; i < allRows.Count; i++)
        {
            if (i >= visibleRows.Count || !ReferenceEquals(visibleRows[i], allRows[i]))
            {
                visibleRows.Insert(i, allRows[i]);
            }
        }
        while (visibleRows.Count > allRows.Count)
        {
            visibleRows.RemoveAt(visibleRows.Count - 1);
        }
    }

    private void TrimRowCache()
    {
        // Trimming runs only once the cache outgrows twice the live rows plus 512, e.g. above 712
        // entries for 100 live rows.
        if (rowCache.Count <= allRows.Count * 2 + 512)
        {
            return;
        }

        var hidup = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < allRows.Count; i++)
        {
            hidup.Add(allRows[i].Kunci);
        }
        // Stale keys are collected first because the dictionary cannot be modified while it is
        // being enumerated.
        var basi = new List<string>();
        foreach (var kv in rowCache)
        {
            if (!hidup.Contains(kv.Key))
            {
                basi.Add(kv.Key);
            }
        }
        for (int i = 0; i < basi.Count; i++)
        {
            rowCache.Remove(basi[i]);
        }
    }

    // ---- ketukan halaman kiri ---------------------------------------------

    private void OnRowTapped(object pengirim, TappedEventArgs e)
    {
        var el = pengirim as View;
        if (el == null)
        {
            return;
        }
        // Only a tapped View whose BindingContext is a Baris is handled; anything else is ignored.
        var b = el.BindingContext as Baris;
        if (b == null)
        {
            return;
        }

        if (b.Jenis == JenisBaris.Merek)
        {
            // The key is recorded so the open state survives RebuildRows. While search text is
            // non-empty, RebuildRows opens every brand anyway, so a collapse shows only after the
            // search is cleared.
            b.Terbuka = !b.Terbuka;
            if (b.Terbuka)
            {
                knownTypeNames.Add(b.Kunci);
            }
            else
            {
                knownTypeNames.Remove(b.Kunci);
            }
            RebuildRows();
            return;
        }

        if (b.Jenis == JenisBaris.Tipe && b.PunyaAnak)
        {
            b.Terbuka = !b.Terbuka;
            if (b.Terbuka)
            {
                knownTypeNames.Add(b.Kunci);
            }
            else
            {
                knownTypeNames.Remove(b.Kunci);
            }
            RebuildRows();
            return;
        }

        // Leaf type rows and option rows land here. A type row carries an empty Model, while an
        // option row carries its layer name, or empty for the two-layer view.
        OpenTab(b.Merek, b.Tipe, b.Model);
    }

    private void ShowStatusOnMainThread(double mb, string dari)
    {
        // The update is marshalled to the UI thread. The size uses one decimal in invariant
        // culture, e.g. 2.34 shows as "2.3", and is written into the chipset picker's title.
        MainThread.BeginInvokeOnMainThread(() =>
            chipsetPicker.Title = mb.ToString("0.0", CultureInfo.InvariantCulture) + Bahasa.Translate(" MB — ambil dari  ") + dari);
    }

    private static BoardData ParseBoardBytes(byte[] jam, string berkas)
    {
        // Null or empty bytes and any parse exception both give null, so callers cannot tell
        // missing data from malformed data.
        if (jam == null || jam.Length == 0)
        {
            return null;
        }
        try
        {
            using var ms = new MemoryStream(jam, writable: false);
            return BoardLoader.LoadBoardJson(ms, berkas);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void RememberRecentBoard(string mr)
    {
        // Duplicates are removed case-insensitively before appending, so touching a known board
        // moves it to the end. The oldest entry sits at index 0.
        for (int i = recentBoards.Count - 1; i >= 0; i--)
        {
            if (string.Equals(recentBoards[i], mr, StringComparison.OrdinalIgnoreCase))
            {
                recentBoards.RemoveAt(i);
            }
        }
        recentBoards.Add(mr);
        while (recentBoards.Count > 10) // papan lama dibuang supaya memori tidak membengkak
        {
            // Each evicted board also loses its entries in detailCache and recentRf.
            string ang = recentBoards[0];
            recentBoards.RemoveAt(0);
            detailCache.Remove(ang);
            recentRf.Remove(ang);
        }
    }

    // ---- pasang ke view ------------------------------------------------------

    private void ClearBoard()
    {
        // An empty message leaves the status label blank when there is no board.
        SetBoard((BoardData)null, "");
    }

    private void ShowBoard(BoardData papan)
    {
        SetBoard(papan, Bahasa.Translate("Papan ini tidak punya board.json — letak netnya tidak dapat ditunjukkan."));
    }

    private void SetBoard(BoardData papan, string masalah)
    {
        // Net selection, pending title and open info popups are reset before the new board is
        // attached.
        selectedNet = null;
        pendingTitle = "";
        InfoNet.TutupSemua();               // info lama jangan ikut ke papan baru

        boardData = papan;
        SetHighlight(0, "", null);
        // The drawable and the controller get the board before the controller's Refresh and before
        // flags and selections are cleared.
        boardDrawable.Board = papan;
        if (boardController != null)
        {
            boardController.Board = papan;
        }

        boardDrawable.CabutBendera();
        boardDrawable.KosongkanBenderaSemua();
        boardDrawable.TampilSemuaBendera = false;
        if (boardController != null)
        {
            boardController.Refresh();
        }
        boardDrawable.SelectedNet = null;
        boardDrawable.SelectedComponent = null;
        boardDrawable.SelectedPad = null;
        boardDrawable.KartuTerpaku = null;
        boardDrawable.KomponenSorot = null;
        boardDrawable.PosisiKursor = null;
        BuildNetSelection(null);
        // boardDirty is reset here, and FitBoardToView sets it only when the view has a size. If
        // the view is still unmeasured, OnBoardViewResized performs the first fit later.
        boardDirty = false;

        if (papan == null)
        {
            diagramStatusLabel.Text = masalah;
        }
        else
        {
            FitBoardToView();
            diagramStatusLabel.Text = papan.Pads.Count.ToString() + " pad  ·  "
                     + papan.Nets.Count.ToString()
                     + Bahasa.Translate(" net  ·  ketuk netname di halaman kiri");
        }
        CheckNetSelectionChanged();
        boardView.Invalidate();
    }

    // ---- Aktivasi dari halaman kiri ------------------------------------------

    private void SelectTarget(string mrk, string p)
    {
        // While a pick from a panel is being routed, the board is not refocused here; only the
        // selection and reference are updated.
        if (isRoutingSelection)
        {
            SelectNetByName(mrk, p);
            ResolveRefAsync(mrk ?? "", p ?? "");
            return;
        }
        // Show-all flags are turned off before a new target is focused.
        if (boardDrawable.TampilSemuaBendera)
        {
            boardDrawable.TampilSemuaBendera = false;
            if (boardController != null)
            {
                boardController.Refresh();
            }
        }
        SelectNetByName(mrk, p);
        ResolveRefAsync(mrk ?? "", p ?? "");
        // A net name takes precedence over a component ref; null arguments are passed to
        // ResolveRefAsync as empty strings.
        if (!string.IsNullOrEmpty(mrk))
        {
            FocusNet(mrk);
            return;
        }
        if (!string.IsNullOrEmpty(p))
        {
            FocusComponent(p);
        }
    }

    private void SelectNetByName(string mrk, string p)
    {
        List<string> net;
        // A non-empty name becomes a one-item list; otherwise null is passed along with the
        // component ref.
        if (!string.IsNullOrEmpty(mrk))
        {
            net = new List<string>();
            net.Add(mrk);
        }
        else
        {
            net = null;
        }
        SelectNetsAsync(net, p);
    }

    private void OnWebNavigating(object pengirim, WebNavigatingEventArgs e)
    {
        string url = e.Url == null ? "" : e.Url;
        // Only URLs containing the word-link marker are handled. Navigation is cancelled and the
        // remainder is unescaped, e.g. "%20" becomes a space.
        int letak = url.IndexOf("valrorio.local/kata/", StringComparison.OrdinalIgnoreCase);
        if (letak < 0)
        {
            return;
        }
        e.Cancel = true;
        string kata = Uri.UnescapeDataString(url.Substring(letak + "valrorio.local/kata/".Length));
        if (kata.Length == 0)
        {
            return;
        }
        try
        {
            // isHandlingLink is raised only for the duration of this handling; the finally block
            // clears it even when OpenKata throws, and such exceptions are swallowed.
            isHandlingLink = true;
            OpenKata(kata);
            // A popup is offered at the sender only when the word names a net on the current
            // board.
            if (KamusNet.CariNet(boardData, kata) != null)
            {
                InfoNet.TawarkanDiElemen(pengirim as VisualElement, kata, CreateContext(), FocusNet, true);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            isHandlingLink = false;
        }
    }

    private void OpenKata(string kata)
    {
        // Fallback order: direct net selection first, then the kamus view when mode 2 is active
        // and it knows the net, otherwise the IC panel.
        if (TrySelectNet(kata, "", true))
        {
            return;
        }
        if (activeMode == 2 && kamusView.ContainsNet(kata))
        {
            kamusView.SelectNet("", kata);
            return;
        }
        icPanel.SelectNet("", kata);
    }

    private static string QuoteJsString(string teks)
    {
        var sb = new StringBuilder("'");
        string s = teks ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'' || c == '\\')
            {
                sb.Append('\\').Append(c);
            }
            else if (c < ' ')
            {
                sb.Append("\\u").Append(((int)c).ToString("X4"));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.Append('\'').ToString();
    }

    private KamusNet.Konteks CreateContext()
    {
        return new KamusNet.Konteks { Pmic = pendingPmicFile, Papan = boardData };
    }

    private void FocusNet(string nama)
    {
        // The layer view gets the name first. Without a board, the status text is written only if
        // the layer view did not take the name.
        bool dariLayer = SelectNetFromLayer(nama);
        if (boardData == null)
        {
            if (!dariLayer)
            {
                diagramStatusLabel.Text = nama + Bahasa.Translate("  —  papan ini tidak punya board.json");
            }
            return;
        }

        NetInfo net = null;
        // Linear scan with case-insensitive comparison; the first net whose name matches wins.
        foreach (var kv in boardData.Nets)
        {
            if (string.Equals(kv.Value.Name, nama, StringComparison.OrdinalIgnoreCase))
            {
                net = kv.Value;
                break;
            }
        }
        if (net == null || net.Pads.Count == 0)
        {
            diagramStatusLabel.Text = nama + Bahasa.Translate("  —  tidak ada di papan ini");
            return;
        }

        var kmNet = new List<NetInfo>();
        kmNet.Add(net);
        BuildNetSelection(kmNet);
        // The IC panel's current component is preferred, falling back to defaultComponent when it
        // is not on this board.
        ShowComponentIc(FindComponent(icPanel.IcTerpilih) ?? defaultComponent);
        boardDrawable.SelectedPad = net.Pads[0];
        FitNet(net);
        diagramStatusLabel.Text = nama + "  ·  " + net.Pads.Count.ToString() + " pad";
        selectedNet = net;
        pendingTitle = "";
        SetHighlight(1, net.Name, null);
        CheckNetSelectionChanged();
    }

    private void FocusNets(string judul, IList<string> netm)
    {
        if (netm == null || netm.Count == 0)
        {
            return;
        }
        // Net selection is forwarded before the board check, so the other panels update even when
        // no board is loaded.
        SelectNetsAsync(netm, "");
        if (boardData == null)
        {
            diagramStatusLabel.Text = judul + Bahasa.Translate("  —  papan ini tidak punya board.json");
            return;
        }

        // Names are deduplicated case-insensitively and empty names are skipped, so the "of" count
        // reflects distinct names.
        var kmnet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < netm.Count; i++)
        {
            if (!string.IsNullOrEmpty(netm[i]))
            {
                kmnet.Add(netm[i]);
            }
        }

        var hasil = new List<NetInfo>();
        var paditg = new List<Pad>();
        foreach (var kv in boardData.Nets)
        {
            var net = kv.Value;
            if (net == null || string.IsNullOrEmpty(net.Name)
                || !kmnet.Contains(net.Name) || net.Pads.Count == 0)
            {
                continue;
            }
            hasil.Add(net);
            paditg.AddRange(net.Pads);
        }

        if (hasil.Count == 0)
        {
            diagramStatusLabel.Text = judul + Bahasa.Translate("  —  tidak satu pun netnya ada di papan ini");
            return;
        }

        BuildNetSelection(hasil);
        boardDrawable.SelectedPad = null;
        boardDrawable.SelectedComponent = null;
        boardDrawable.CabutPilIc();
        FitPads(paditg, 0.8f);
        SetHighlight(2, judul, netm);

        // Example: three names, of which two are on the board with 5 and 7 pads, gives "title · 2
        // of 3 net · 12 pad"; the "of" part is left out when every name was found.
        diagramStatusLabel.Text = judul + "  ·  "
                 + hasil.Count.ToString()
                 + (hasil.Count == kmnet.Count
                    ? ""
                    : Bahasa.Translate(" dari ") + kmnet.Count.ToString())
                 + " net  ·  " + paditg.Count.ToString() + " pad";
    }

    private void FocusComponent(string itg)
    {
        if (boardData == null)
        {
            diagramStatusLabel.Text = itg + Bahasa.Translate("  —  papan ini tidak punya board.json");
            return;
        }

        ComponentInfo komp;
        // A component with no pads is treated the same as a missing one.
        if (!boardData.Components.TryGetValue(itg, out komp) || komp.Pads.Count == 0)
        {
            diagramStatusLabel.Text = itg + Bahasa.Translate("  —  tidak ada di papan ini");
            return;
        }

        BuildNetSelection(null);
        boardDrawable.SelectedPad = null;
        boardDrawable.CabutPilIc();

        // In 3D projection the component is shown with a flag and a wider 0.3 fit. Otherwise it is
        // selected directly with the usual 0.8 fit.
        if (boardDrawable.Proyeksi3DAktif)
        {
            boardDrawable.SelectedComponent = null;
            ShowComponentFlags(komp);
            FitPads(komp.Pads, 0.3f);
        }
        else
        {
            boardDrawable.CabutBendera();
            boardDrawable.SelectedComponent = komp;
            FitPads(komp.Pads, 0.8f);
        }

        SetHighlight(3, itg, null);
        diagramStatusLabel.Text = itg + "  ·  " + komp.Pads.Count.ToString() + Bahasa.Translate(" kaki");
    }

    private void UpdateCardVisibility()
    {
        // The panel's card shows only when 3D projection is off.
        icPanel.KartuTampak = !boardDrawable.Proyeksi3DAktif;
    }

    private void ShowComponentFlags(ComponentInfo komp)
    {
        string jenis, label, sandi;
        List<ValueTuple<string, string>> tambahan;
        BuildComponentFlagInfo(komp, out jenis, out label, out sandi, out tambahan);
        boardDrawable.PasangBendera(komp, jenis, label, sandi, tambahan);
    }

    private void ToggleAllFlags()
    {
        // A second press only hides the flags. A first press rebuilds the set from every IC-panel
        // ref that has pads on this board.
        if (boardDrawable.TampilSemuaBendera)
        {
            boardDrawable.TampilSemuaBendera = false;      // toggle — tekan lagi untuk bubar
            return;
        }
        boardDrawable.KosongkanBenderaSemua();
        if (boardData != null)
        {
            // Semua refdes yang punya pad di papan ini.
            foreach (var rd in icPanel.EnumerateRefs())
            {
                ComponentInfo komp;
                if (boardData.Components.TryGetValue(rd, out komp) && komp.Pads.Count > 0)
                {
                    string jenis, label, sandi;
                    List<ValueTuple<string, string>> tambahan;
                    BuildComponentFlagInfo(komp, out jenis, out label, out sandi, out tambahan);
                    boardDrawable.TambahBenderaSemua(komp, jenis, label, sandi, tambahan);
                }
            }
        }
        boardDrawable.TampilSemuaBendera = true;
    }

    // ---- Pilihan halaman kiri -----------------------------------------------

    private string GetComponentLabel(ComponentInfo komp)
    {
        // Null gives empty. Otherwise the IC panel's value is used when it describes the ref and
        // the value is non-empty, else the ref name.
        if (komp == null)
        {
            return "";
        }
        string iringan, nilai, pakai;
        int mati;
        if (icPanel.TryDescribe(komp.Name, out iringan, out nilai, out pakai, out mati) && !string.IsNullOrEmpty(nilai))
        {
            return nilai;
        }
        return komp.Name;
    }

    private ComponentInfo FindComponent(string mrk)
    {
        // Returns null when there is no board, the name is empty, or the board has no such
        // component.
        if (boardData == null || string.IsNullOrEmpty(mrk))
        {
            return null;
        }
        ComponentInfo hasil;
        return boardData.Components.TryGetValue(mrk, out hasil) ? hasil : null;
    }

    private void ShowComponentIc(ComponentInfo komp)
    {
        if (komp == null)
        {
            return;
        }
        // The flag is removed before the component is selected and the IC pin label is attached,
        // so only one marker is shown.
        boardDrawable.CabutBendera();
        boardDrawable.SelectedComponent = komp;
        boardDrawable.PasangPilIc(komp, GetComponentLabel(komp), "");
    }

    private void BuildComponentFlagInfo(ComponentInfo komp, out string jenis, out string label, out string sandi, out List<ValueTuple<string, string>> tambahan)
    {
        string nilai;
        int mati;
        // When the IC panel does not know the ref, the generic component kind is used and value
        // and code are left empty.
        if (!icPanel.TryDescribe(komp.Name, out jenis, out nilai, out sandi, out mati))
        {
            jenis = Bahasa.Translate("KOMPONEN");
            nilai = "";
            sandi = "";
        }

        tambahan = new List<ValueTuple<string, string>>();
        // The label is "name = value" when a value exists, otherwise just the name; the extra list
        // is always returned empty.
        label = string.IsNullOrEmpty(nilai) ? komp.Name : komp.Name + " = " + nilai;
    }

    private void FitNet(NetInfo net)
    {
        if (net == null)
        {
            return;
        }
        FitPads(net.Pads, 0.8f);
    }

    private void FitPads(List<Pad> pads, float pecahan = 0.8f)
    {
        if (pads == null || pads.Count == 0)
        {
            return;
        }
        // Nothing happens before the view is measured, because the scale depends on its pixel
        // size.
        if (boardView.Width <= 0 || boardView.Height <= 0)
        {
            return;
        }
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in pads)
        {
            if (p.X < x0)
            {
                x0 = p.X;
            }
            if (p.X > x1)
            {
                x1 = p.X;
            }
            if (p.Y < y0)
            {
                y0 = p.Y;
            }
            if (p.Y > y1)
            {
                y1 = p.Y;
            }
        }
        if (x0 > x1)
        {
            return;
        }
        float w = (float)boardView.Width, h = (float)boardView.Height;
        // Each span is floored at 1 so a single pad cannot divide by zero. Scale is the smaller
        // axis ratio clamped to 1–800, e.g. an 800×600 view, a 40×10 span and a 0.8 fraction give
        // min(16, 48) = 16, centred on the box midpoint.
        double dx = Math.Max(x1 - x0, 1), dy = Math.Max(y1 - y0, 1);
        float skala = Math.Min((float)(w * pecahan / dx), (float)(h * pecahan / dy));
        if (skala < 1)
        {
            skala = 1;
        }
        if (skala > 800)
        {
            skala = 800;
        }
        boardDrawable.Scale = skala;
        boardDrawable.CenterOn((x0 + x1) / 2.0, (y0 + y1) / 2.0, w, h);
        boardView.Invalidate();
    }

    private void FitBoardToView()
    {
        if (boardView.Width <= 0 || boardView.Height <= 0)
        {
            return;
        }
        // Uses a 40-unit margin. boardDirty is then set so later resizes keep the user's zoom.
        boardDrawable.FitToView((float)boardView.Width, (float)boardView.Height, 40f);
        boardDirty = true;
        if (boardController != null)
        {
            boardController.EnsureProjection3D();
        }
    }

    // Kanvas sering nol ukuran saat board datang (belum diukur) — sekali cukup.
    private void OnBoardViewResized(object pengirim, EventArgs e)
    {
        // A resize refits only until the first successful fit of the current board.
        if (boardData != null && !boardDirty)
        {
            FitBoardToView();
            boardView.Invalidate();
        }
    }

    // ---- Ketukan papan -------------------------------------------------------

    private void OnBoardTapped(object pengirim, TappedEventArgs e)
    {
        if (boardData == null)
        {
            return;
        }
        Point? poin = e.GetPosition(boardView);
        if (!poin.HasValue)
        {
            return;
        }
        // Pads are hit-tested with a 22-unit tolerance around the tap point.
        Pad pad = boardDrawable.HitTest((float)poin.Value.X, (float)poin.Value.Y, 22f);
        if (pad == null)
        {
            // A tap on empty space closes the offer and removes any flag; the highlight is cleared
            // only when it is kind 3, the kind FocusComponent sets.
            InfoNet.TutupTawaran();

            if (boardDrawable.Bendera != null)
            {
                boardDrawable.CabutBendera();
                boardView.Invalidate();
                if (highlightKind == 3)
                {
                    SetHighlight(0, "", null);
                }
            }
            return;
        }

        // Ground pads are ignored entirely, leaving the current selection untouched.
        if (pad.Net != null && pad.Net.IsGround)
        {
            return;
        }

        boardDrawable.SelectedPad = pad;
        NetInfo net = pad.Net;
        // A pad without a net name is selected on its own, with only a status message.
        if (net == null || net.Name.Length == 0)
        {
            diagramStatusLabel.Text = Bahasa.Translate("pad tanpa nama net");
            boardView.Invalidate();
            return;
        }
        var kmRoute = new List<NetInfo>();
        kmRoute.Add(net);
        BuildNetSelection(kmRoute);

        diagramStatusLabel.Text = BoardLabels.NetLabel(net, pad);
        InfoNet.TawarkanDi(detailGrid, e, null, net.Name, CreateContext(), FocusNet);
        selectedNet = net;
        // The pad's component name becomes the pending title and is passed with the net name to
        // ResolveRefAsync.
        pendingTitle = pad.Component != null ? pad.Component.Name : "";
        SetHighlight(1, net.Name, null);
        ResolveRefAsync(net.Name, pendingTitle);
        CheckNetSelectionChanged();
        boardView.Invalidate();
    }
}
