/*
 * Handles clicks on the rows of a board tree, builds the option rows that sit under a board type,
 * and shows a board file as measurement rows with highlighted, blinking pads. A click goes through
 * HandleRowTap, TryExpandOption and ToggleRow in that order, and the first that reports it handled
 * the click ends the work. TryExpandOption can swap the clicked row for a type row, which the rest
 * of HandleRowClick then treats as a forced click. Sub-boards are matched to parent types by
 * normalised names and cached per type. expandedKeys, BoardRowList, netRows, netRef, gambar and
 * kanvas hold the state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Multilayer;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;

namespace Valrorio.Lite.App.Pages
{
    public sealed partial class PohonRailPage
    {
        /// <summary>
        /// The tekan flag forces certain outcomes: it opens rather than toggles stage and parent
        /// rows, and Item or Sub rows act only when it is true. Each early return below ends the
        /// click at the first handler that takes it.
        /// </summary>
        private void HandleRowClick(object sender, bool tekan)
        {
            if (sender is not View v)
            {
                return;
            }

            if (v.BindingContext is not Baris b)
            {
                return;
            }

            // Cleared before any handler runs, so the flag stays set only after a click on a Tipe
            // row whose key starts with "T|power_boot|".
            isPowerBootSelected = false;

            if (HandleRowTap(b, tekan))
            {
                return;
            }

            // May replace b with a type row and set tekan to true. The checks below then work on
            // that row as if it had been clicked with tekan.
            if (TryExpandOption(ref b, ref tekan))
            {
                return;
            }

            if (ToggleRow(b))
            {
                return;
            }

            if (b.Jenis == JenisBaris.Tipe)
            {
                isGuideLineMode = false;
                isPowerBootSelected = b.Kunci != null
                    && b.Kunci.StartsWith("T|power_boot|", StringComparison.Ordinal);
                UpdateHint();

                // The clicked type is already the current board, so nothing is reloaded here. The
                // click only toggles the row, re-applies the selection, or records history.
                if (string.Equals(b.Merek, PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(b.Tipe, PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase))
                {
                    // Without tekan and outside boardview mode, a click on the current board only
                    // opens or closes its row.
                    if (!tekan && !allowBoardview)
                    {
                        b.Terbuka = !b.Terbuka;
                        if (b.Terbuka)
                        {
                            expandedKeys.Add(b.Kunci);
                        }
                        else
                        {
                            expandedKeys.Remove(b.Kunci);
                        }

                        RebuildVisibleRows();
                        return;
                    }

                    // In boardview mode the same board is installed again, and history is added
                    // only on a tekan click.
                    if (allowBoardview)
                    {
                        PilihanPapan.Kini.Pasang(b.Merek, b.Tipe);
                        if (tekan)
                        {
                            AddBoardHistory(b.Merek, b.Tipe, "", b.Tipe);
                        }

                        return;
                    }

                    AddBoardHistory(b.Merek, b.Tipe, "", b.Tipe);
                    return;
                }

                // Switching to another board. Pending and last net and the measurement rows are
                // cleared first so nothing from the old board stays on screen. The new selection
                // is installed before its keys are added and the tree is rebuilt.
                pendingNet = "";
                lastNet = "";
                netRows.Clear();
                netnameLabel.Text = BuildSelectionHint();
                ClearBoard();
                PilihanPapan.Kini.Pasang(b.Merek, b.Tipe);
                AddBoardKeys(b.Merek, b.Tipe);
                RebuildBoardTree();

                if (allowBoardview)
                {
                    if (tekan)
                    {
                        AddBoardHistory(b.Merek, b.Tipe, "", b.Tipe);
                    }

                    return;
                }

                // isSelecting is cleared only on the path without boardview.
                isSelecting = false;
                return;
            }

            if (b.Jenis == JenisBaris.Stage)
            {
                // tekan forces the stage open; otherwise the click toggles it. For example, a
                // tekan click on an open stage leaves it open. History is added only when the
                // stage ends up open.
                b.Terbuka = tekan || !b.Terbuka;
                if (b.Terbuka)
                {
                    expandedKeys.Add(b.Kunci);
                }
                else
                {
                    expandedKeys.Remove(b.Kunci);
                }

                RebuildVisibleRows();
                if (b.Terbuka)
                {
                    AddSimpleHistory(b.Merek, b.Tipe, b.Teks);
                }

                return;
            }

            // Any other row with children opens or toggles under the same tekan rule as a stage,
            // but adds no history.
            if (b.PunyaAnak)
            {
                b.Terbuka = tekan || !b.Terbuka;
                if (b.Terbuka)
                {
                    expandedKeys.Add(b.Kunci);
                }
                else
                {
                    expandedKeys.Remove(b.Kunci);
                }

                RebuildVisibleRows();
                return;
            }

            // Past this point only Item and Sub rows act, and only when they exist on the board
            // and the click carries tekan.
            if (b.Jenis != JenisBaris.Item && b.Jenis != JenisBaris.Sub)
            {
                return;
            }

            if (!b.Ada)
            {
                return;
            }

            if (!tekan)
            {
                return;
            }

            // A row with an empty brand or type falls back to the current board selection.
            var merek = b.Merek.Length > 0 ? b.Merek : PilihanPapan.Kini.Merek;
            var tipeItem = b.Tipe.Length > 0 ? b.Tipe : PilihanPapan.Kini.Tipe;
            // In boardview mode, keys starting with "TH|" or "TI|" show the file inside this page.
            // Other items become a history entry titled by the file name without its number.
            if (allowBoardview && b.Kunci != null && (b.Kunci.StartsWith("TH|", StringComparison.Ordinal) || b.Kunci.StartsWith("TI|", StringComparison.Ordinal)))
            {
                ShowBoardFile(b.Berkas);
                return;
            }

            AddBoardHistory(merek, tipeItem, b.Berkas, KatalogSolusi.TanpaNomor(b.Berkas));
        }

        /// <summary>Kunci baris mode multilayer (prefiks ML|).</summary>
        private static string MultilayerKey(string model) => "ML|" + model;

        /// <summary>
        /// Appends option rows one level below b. There is one 2-layer row when SamakanTipe returns
        /// a non-empty result, one row per multilayer model, and one row per sub-board, with keys
        /// "P|2L|", "P|ML|" and "P|SB|" plus brand and model. The rows are added to BoardRowList in
        /// that order.
        /// </summary>
        private void AddBoardRows(Baris b, IList<string> ml, IList<string> subs)
        {
            var m = b.Merek;
            var t = b.Tipe;
            var tingkat = b.Tingkat + 1;
            // The 2-layer row is marked active only when it is the current brand and type and
            // multilayer is not active.
            var itemAktif = m.Equals(PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
                && t.Equals(PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase)
                && !MlAktif;

            if (KatalogPapan.SamakanTipe(m, t).Length > 0)
            {
                var bl = GetOrCreateRow("P|2L|" + m + "|" + t);
                FillRowAsOption(bl, tingkat, m, t, "",
                    "Boardview 2 Layer", "\uF35C", itemAktif);
                // Called after FillRowAsOption, because that method resets Lencana and PersenNet
                // to 0 and "".
                ApplyNetMatch(bl, m, t);
            }
            for (var i = 0; i < ml.Count; i++)
            {
                var bm = GetOrCreateRow("P|ML|" + m + "|" + ml[i]);
                // A multilayer row is active only when MlAktif is set and selectedBoard.Technology
                // equals "ML|" plus this model, the key that AddOptionRow writes.
                FillRowAsOption(bm, tingkat, m, t, ml[i], LabelMultilayerText(ml[i]), "\uDB81\uDCCA", MlAktif
                    && string.Equals(selectedBoard.Technology, MultilayerKey(ml[i]), StringComparison.OrdinalIgnoreCase));
                ApplyNetMatch(bm, m, ml[i]);
            }
            for (var i = 0; i < subs.Count; i++)
            {
                var subAktif = !MlAktif
                    && m.Equals(PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase)
                    && subs[i].Equals(PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase);
                var bs = GetOrCreateRow("P|SB|" + m + "|" + subs[i]);
                FillRowAsOption(bs, tingkat, m, t, "", SubBoardTitle(t, subs[i]), "\uE15E", subAktif);
                // Set after FillRowAsOption, which clears SubBoard. TryExpandOption reads this
                // field to open the sub-board as a type.
                bs.SubBoard = subs[i];
                ApplyNetMatch(bs, m, subs[i]);
            }
        }

        /// <summary>
        /// A match is close when TanpaNamaNet holds, or the percent lies in 0..9. For example, 9
        /// gives true, 10 gives false, and a negative result gives false.
        /// </summary>
        private static bool IsCloseNetMatch(string m, string t)
        {
            if (KatalogSolusi.TanpaNamaNet(m, t))
            {
                return true;
            }

            var percent = KatalogSolusi.PersenNamaNet(m, t);
            return percent >= 0 && percent < 10;
        }

        private static void ApplyNetMatch(Baris b, string m, string t)
        {
            var isClose = IsCloseNetMatch(m, t);
            // A close match gets badge value 32. The percent text is empty when PersenNamaNet is
            // negative, so a TanpaNamaNet match can show the badge with no number.
            b.Lencana = isClose ? 32 : 0;
            b.PersenNet = isClose ? FormatPercent(KatalogSolusi.PersenNamaNet(m, t)) : "";
        }

        /// <summary>
        /// Examples: 7 becomes "7%", and -1 becomes "".
        /// </summary>
        private static string FormatPercent(int p) =>
            p >= 0 ? p + "%" : "";

        /// <summary>
        /// Returns true only when at least one candidate exists (the 2-layer type, a multilayer
        /// model or a sub-board) and every candidate is a close match. persen receives the largest
        /// percent among them. For example, candidates at 3 and 8 give 8. With no candidates it
        /// returns false and persen stays -1. On the first far match it returns false, and persen
        /// holds the maximum reached so far.
        /// </summary>
        private static bool TryMatchAllNets(
            string m, string t,
            IList<string> ml, IList<string> subs,
            out int persen)
        {
            var ada = false;
            persen = -1;
            if (KatalogPapan.SamakanTipe(m, t).Length > 0)
            {
                if (!IsCloseNetMatch(m, t)) return false;
                ada = true;
                persen = Math.Max(persen, KatalogSolusi.PersenNamaNet(m, t));
            }

            for (var i = 0; i < ml.Count; i++)
            {
                if (!IsCloseNetMatch(m, ml[i])) return false;
                ada = true;
                persen = Math.Max(persen, KatalogSolusi.PersenNamaNet(m, ml[i]));
            }

            for (var i = 0; i < subs.Count; i++)
            {
                if (!IsCloseNetMatch(m, subs[i])) return false;
                ada = true;
                persen = Math.Max(persen, KatalogSolusi.PersenNamaNet(m, subs[i]));
            }

            return ada;
        }

        /// <summary>
        /// Groups the sub-boards of a type under parent names, and caches the result per type, with
        /// null stored as "". The whole cache is dropped when SumberKonten.Katalog is no longer the
        /// same object as selectedItem; the test compares references, because both sides are typed
        /// object. IndexByKey maps each parent to its sub-boards. Entries lists only parents
        /// created here from trimmed sub names.
        /// </summary>
        private BoardGroup GetSubBoardGroups(string tipe)
        {
            object katalog = SumberKonten.Katalog;
            if (selectedItem != katalog)
            {
                panelEntries.Clear();
                selectedItem = katalog;
            }

            if (panelEntries.TryGetValue(tipe ?? "", out var grup))
            {
                return grup;
            }

            grup = new BoardGroup();
            // Stored before it is filled, so a type with no sub-boards also caches an empty group.
            panelEntries[tipe ?? ""] = grup;
            var subs = KatalogPapan.TipeMemenuhi(tipe, SyaratPapan.Boardview, "SubBoard");
            if (subs.Count == 0)
            {
                return grup;
            }

            // Parent candidates are the boardview types plus the multilayer-only types. They are
            // keyed by upper-cased name, and a later duplicate name overwrites an earlier one.
            var induk = UnionSorted(
                KatalogPapan.TipeMemenuhi(tipe, SyaratPapan.Boardview, ""),
                KatalogPapan.TipeHanyaMultilayer(tipe));
            var indukPerNama = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i < induk.Count; i++)
            {
                indukPerNama[ToDisplayCase(induk[i])] = induk[i];
            }

            for (var i = 0; i < subs.Count; i++)
            {
                // The sub name is upper-cased with a trailing " SUB" removed. An exact hit on a
                // parent name takes that parent directly.
                var nama = NormalizeBoardName(subs[i]);
                if (!indukPerNama.TryGetValue(nama, out var pemilik))
                {
                    var panjang = 0;
                    foreach (var pasangan in indukPerNama)
                    {
                        // Picks the longest parent name that is a whole-word prefix of the sub
                        // name. It must be shorter than the name and followed by a space. For
                        // example, with parents "AB" and "AB 12", the sub "AB 12 X" picks "AB 12".
                        if (pasangan.Key.Length > panjang
                            && pasangan.Key.Length < nama.Length
                            && nama[pasangan.Key.Length] == ' '
                            && nama.StartsWith(pasangan.Key, StringComparison.Ordinal))
                        {
                            pemilik = pasangan.Value;
                            panjang = pasangan.Key.Length;
                        }
                    }

                    // A prefix owner counts only if the rest after it holds nothing but noise
                    // tokens. Otherwise the raw sub name is trimmed of trailing noise. An existing
                    // parent with that name is reused, including one created earlier in this loop.
                    // If none exists, a new parent is registered, so later subs with the same base
                    // join it.
                    if (pemilik == null || !HasOnlyNoiseTokens(nama.Substring(panjang)))
                    {
                        var dasar = TrimTrailingNoise(subs[i]);
                        var kunci = ToDisplayCase(dasar);
                        if (!indukPerNama.TryGetValue(kunci, out pemilik))
                        {
                            pemilik = dasar;
                            indukPerNama[kunci] = dasar;
                            grup.Entries.Add(dasar);
                        }
                    }
                }

                if (!grup.IndexByKey.TryGetValue(pemilik, out var anggota))
                {
                    anggota = new List<string>();
                    grup.IndexByKey[pemilik] = anggota;
                }

                anggota.Add(subs[i]);
            }

            return grup;
        }

        /// <summary>
        /// Searches every group member of the type without regard to case, building the groups
        /// first if needed. Returns the owning parent, or "" when the sub is in no group.
        /// </summary>
        private string FindGroupForPart(string tipe, string sub)
        {
            foreach (var pasangan in GetSubBoardGroups(tipe).IndexByKey)
            {
                for (var i = 0; i < pasangan.Value.Count; i++)
                {
                    if (string.Equals(pasangan.Value[i], sub, StringComparison.OrdinalIgnoreCase))
                    {
                        return pasangan.Key;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Collapses each run of whitespace into one space and drops leading and trailing
        /// whitespace. No space is placed next to an underscore. besar upper-cases every character.
        /// For example, "  ab  _cd  ef " with besar gives "AB_CD EF".
        /// </summary>
        private static string ToTitleWords(string teks, bool besar)
        {
            var sb = new StringBuilder();
            var spasi = false;
            for (var i = 0; teks != null && i < teks.Length; i++)
            {
                var c = teks[i];
                if (char.IsWhiteSpace(c))
                {
                    spasi = true;
                }
                else
                {
                    var lekat = c == '_' || sb.Length == 0 || sb[sb.Length - 1] == '_';
                    if (spasi && !lekat)
                    {
                        sb.Append(' ');
                    }

                    spasi = false;
                    sb.Append(besar ? char.ToUpperInvariant(c) : c);
                }
            }

            return sb.ToString();
        }

        private static string ToDisplayCase(string teks) => ToTitleWords(teks, true);

        private static string StripSubSuffix(string teks)
        {
            // Matches " SUB" in any case and removes those four characters. For example, "X Sub"
            // becomes "X".
            if (!teks.EndsWith(" SUB", StringComparison.OrdinalIgnoreCase))
            {
                return teks;
            }

            return teks.Substring(0, teks.Length - 4);
        }

        private static string NormalizeBoardName(string teks) => StripSubSuffix(ToDisplayCase(teks));

        /// <summary>
        /// An empty string is not all digits. Only the ASCII digits 0 to 9 count.
        /// </summary>
        private static bool IsAllDigits(string teks)
        {
            if (teks.Length == 0)
            {
                return false;
            }

            for (var i = 0; i < teks.Length; i++)
            {
                if (teks[i] < '0' || teks[i] > '9')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Text inside parentheses is dropped, nested or not, and each "(" leaves a space. An
        /// unbalanced ")" or an unclosed "(" gives false. What remains is split on space,
        /// underscore and hyphen. Every token must be in partKeywords or be all digits. At least
        /// one keyword must appear, unless there are no tokens at all, which counts as noise.
        /// </summary>
        private static bool HasOnlyNoiseTokens(string teks)
        {
            var sb = new StringBuilder();
            var kedalaman = 0;
            for (var i = 0; i < teks.Length; i++)
            {
                var c = teks[i];
                if (c == '(')
                {
                    kedalaman++;
                    sb.Append(' ');
                }
                else if (c == ')')
                {
                    if (kedalaman == 0)
                    {
                        return false;
                    }

                    kedalaman--;
                }
                else if (kedalaman == 0)
                {
                    sb.Append(c);
                }
            }

            if (kedalaman != 0)
            {
                return false;
            }

            // partKeywords is looked up with the token as it stands. The caller passes upper-cased
            // text, so matching depends on the set holding upper-case words.
            var token = sb.ToString().Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            var adaKata = false;
            for (var i = 0; i < token.Length; i++)
            {
                if (partKeywords.Contains(token[i]))
                {
                    adaKata = true;
                }
                else if (!IsAllDigits(token[i]))
                {
                    return false;
                }
            }

            return token.Length == 0 || adaKata;
        }

        /// <summary>
        /// Keeps the original case and removes a trailing " SUB". It then repeatedly drops a
        /// trailing run of digit words together with the keyword in front of it. For example, with
        /// K in partKeywords, "Main K 2" becomes "Main". Trailing digits without a keyword before
        /// them stay. If every word would be dropped, the full word list is kept.
        /// </summary>
        private static string TrimTrailingNoise(string teks)
        {
            var kata = StripSubSuffix(ToTitleWords(teks, false)).Split(' ');
            var n = kata.Length;
            while (true)
            {
                var j = n;
                while (j > 0 && IsAllDigits(kata[j - 1]))
                {
                    j--;
                }

                // Upper-cased here because the words keep their original case, while partKeywords
                // is queried in upper case elsewhere too.
                if (j == 0 || !partKeywords.Contains(kata[j - 1].ToUpperInvariant()))
                {
                    break;
                }

                n = j - 1;
            }

            if (n == 0)
            {
                n = kata.Length;
            }

            return string.Join(" ", kata, 0, n);
        }

        /// <summary>
        /// Uses the text after the parent name as the title. For example, type "abc" with sub "abc
        /// main sub" gives "Sub Board MAIN". A sub that does not extend the parent name gets plain
        /// "Sub Board".
        /// </summary>
        private static string SubBoardTitle(string tipe, string sub)
        {
            var namaSub = NormalizeBoardName(sub);
            var namaInduk = ToDisplayCase(tipe);
            var sisa = namaSub.Length > namaInduk.Length && namaSub.StartsWith(namaInduk, StringComparison.Ordinal)
                ? namaSub.Substring(namaInduk.Length).Trim()
                : "";
            return sisa.Length != 0 ? "Sub Board " + sisa : "Sub Board";
        }

        /// <summary>
        /// Replaces a case-sensitive leading "Multilayer" and keeps the rest. For example,
        /// "Multilayer (2)" becomes "Boardview Multi Layer (2)". Other labels pass through
        /// unchanged.
        /// </summary>
        private static string LabelMultilayerText(string model)
        {
            var label = Valrorio.App.Konten.Manifest.LabelMultilayer(model);
            if (!label.StartsWith("Multilayer", StringComparison.Ordinal))
            {
                return label;
            }

            return "Boardview Multi Layer" + label.Substring("Multilayer".Length);
        }

        /// <summary>
        /// Sets every field, so whatever the row object held before does not leak into its option
        /// role. It also appends the row to BoardRowList, so the order of calls is the display
        /// order.
        /// </summary>
        private void FillRowAsOption(Baris b, int tingkat, string merek, string tipe, string model, string teks, string glif, bool aktif)
        {
            b.Jenis = JenisBaris.Pilihan;
            b.Lencana = 0;
            b.PersenNet = "";
            b.Tingkat = tingkat;
            b.Merek = merek;
            b.Tipe = tipe;
            b.Model = model;
            b.SubBoard = "";
            b.Berkas = "";
            b.Pilihan = false;
            b.Teks = teks;
            b.Ket = "";
            b.Glif = glif;
            b.Ada = true;
            b.PunyaAnak = false;
            b.Terbuka = false;
            b.Warna = aktif ? Theme.Current.AccentText : Theme.Current.TextSecondary;
            b.Latar = aktif ? Theme.Current.Selected : Colors.Transparent;
            BoardRowList.Add(b);
        }

        /// <summary>
        /// Returns true when the click is fully handled. It returns false to let HandleRowClick
        /// continue, and then b may be a substitute row and tekan is true. Any row that is not an
        /// option, apart from a boardview Tipe row flagged Pilihan (which only toggles), passes
        /// through unchanged.
        /// </summary>
        private bool TryExpandOption(ref Baris b, ref bool tekan)
        {
            if (allowBoardview && b.Jenis == JenisBaris.Tipe && b.Pilihan)
            {
                b.Terbuka = !b.Terbuka;
                if (b.Terbuka)
                {
                    expandedKeys.Add(b.Kunci);
                }
                else
                {
                    expandedKeys.Remove(b.Kunci);
                }

                RebuildVisibleRows();
                return true;
            }

            if (b.Jenis != JenisBaris.Pilihan)
            {
                return false;
            }

            // A multilayer option records a multilayer history entry and takes no further part in
            // the click.
            if (b.Model.Length > 0)
            {
                AddOptionRow(b.Merek, b.Tipe, b.Model, b.Teks);
                return true;
            }

            if (b.SubBoard.Length > 0)
            {
                // A sub-board option becomes a fresh Tipe row with the sub name as its type. Its
                // Kunci is null, so the power_boot check and the history key rely on Merek and
                // Tipe alone.
                b = new Baris
                {
                    Jenis = JenisBaris.Tipe,
                    Merek = b.Merek,
                    Tipe = b.SubBoard,
                };
                tekan = true;
                return false;
            }

            // Other options go to their type row, found by category, brand and type. If the key
            // does not lead to a Tipe row, the click is swallowed.
            var barisTipe = GetOrCreateRow(TypeRowKey(KatalogPapan.Kategori(b.Merek, b.Tipe), b.Merek, b.Tipe));
            if (barisTipe.Jenis != JenisBaris.Tipe)
            {
                return true;
            }

            b = barisTipe;
            tekan = true;
            return false;
        }

        /// <summary>
        /// Version 3 and Technology "ML|" plus the model mark this entry as multilayer. The title
        /// joins type and option text, for example "X · Boardview Multi Layer".
        /// </summary>
        private void AddOptionRow(string merek, string tipe, string model, string judul)
        {
            var info = new BoardInfo();
            info.Brand = merek;
            info.Series = tipe;
            info.Version = 3;
            info.Title = tipe + " · " + judul;
            info.Subtype = model;
            info.Technology = MultilayerKey(model);
            PushHistoryEntry(info);
        }

        /// <summary>
        /// Creates a new MultilayerView for the tab and connects its callbacks according to
        /// allowExplore and allowBoardview. The toggles are routed to the launcher's tab methods
        /// and pad picks to its net handler. It then calls MlPaket.UnduhAsync with the tab's brand
        /// and subtype without awaiting it.
        /// </summary>
        private void OpenMultilayerView(BoardInfo tab)
        {
            var launcher = new MultilayerLauncher();
            launcher.OwnerPage = this;
            launcher.ExpectedTab = tab;
            launcher.ExpectedTab.LayerView = new MultilayerView();
            if (!allowExplore)
            {
                launcher.ExpectedTab.LayerView.OpenMeter = SetVisibleAsync;
            }

            if (allowBoardview && !allowExplore)
            {
                launcher.ExpectedTab.LayerView.OpenWave = ToggleSidePane;
                launcher.ExpectedTab.LayerView.SetWaveOn(guideVisible);
            }

            if (allowBoardview)
            {
                launcher.ExpectedTab.LayerView.GeserDokKiri(36d);
            }

            launcher.ExpectedTab.LayerView.KnowledgeToggle = launcher.ShowOverviewTab;
            launcher.ExpectedTab.LayerView.SchematicToggle = launcher.ShowPinTab;
            launcher.ExpectedTab.LayerView.GuideToggle = launcher.ShowNetTab;
            launcher.ExpectedTab.LayerView.PowerBootToggle = launcher.ShowSummaryTab;
            if (allowBoardview)
            {
                launcher.ExpectedTab.LayerView.TampilkanHandleGuide(false);
                launcher.ExpectedTab.LayerView.TampilkanHandleInfo(true);
            }

            launcher.ExpectedTab.LayerView.JalurSeriDiubah += OnSerialPathChanged;
            // Starts the view with the current detailsOpen, so it agrees with views opened
            // earlier. Its later changes come back through OnSerialPathChanged.
            launcher.ExpectedTab.LayerView.SetJalurSeri(detailsOpen);
            launcher.ExpectedTab.LayerView.PadPicked = launcher.OnNetSelected;
            MlPaket.UnduhAsync(launcher.ExpectedTab.LayerView, launcher.ExpectedTab.Brand, launcher.ExpectedTab.Subtype);
        }

        /// <summary>
        /// Removes the view from detailContentView only if it is the content shown there, then
        /// drops the tab's reference. A tab without a view is left alone.
        /// </summary>
        private void CloseMultilayerView(BoardInfo tab)
        {
            if (tab.LayerView == null)
            {
                return;
            }

            if (detailContentView != null && detailContentView.Content == tab.LayerView)
            {
                detailContentView.Content = null;
            }

            tab.LayerView = null;
        }

        private void RefreshPanelVisibility()
        {
            // Multilayer display means viewMode 3 with MlAktif. In that mode the board canvas is
            // hidden and the splitter is shown.
            var multilayer = viewMode == 3 && MlAktif;
            if (schematicToggle != null)
            {
                schematicToggle.IsVisible = isSearchVisible && !multilayer && !allowBoardview;
            }

            if (multilayer && selectedBoard != null && selectedBoard.LayerView != null)
            {
                ApplyHandleState(isSearchVisible);
            }

            UpdateVisibility();

            if (boardContent != null)
            {
                boardContent.IsVisible = !multilayer;
            }

            if (sidePanel != null)
            {
                View toolbar = multilayer && selectedBoard.LayerView != null ? selectedBoard.LayerView.AmbilToolbar() : null;
                // The side panel is rebuilt only when it does not already hold exactly this
                // toolbar as its single child. Outside multilayer mode the toolbar is null, so the
                // panel is emptied.
                if (!(toolbar != null
                    && sidePanel.Children.Count == 1
                    && ReferenceEquals(sidePanel.Children[0], toolbar)))
                {
                    sidePanel.Children.Clear();
                    if (toolbar != null)
                    {
                        sidePanel.Add(toolbar);
                    }
                }
            }

            if (sideSplitter != null)
            {
                sideSplitter.IsVisible = multilayer;
            }

            if (boardLayout != null)
            {
                boardLayout.IsVisible = true;
            }

            UpdateHintVisibility();
        }

        private void UpdateHintVisibility()
        {
            if (statusPanel == null)
            {
                return;
            }

            // Hidden in multilayer mode. In boardview mode it is also hidden after dismissal,
            // while the busy overlay shows, or when the status text is empty.
            var tampil = viewMode != 3 || !MlAktif;
            if (allowBoardview)
            {
                tampil = tampil && !isTextDirty && !busyOverlay.IsVisible && !string.IsNullOrEmpty(statusLabel.Text);
            }

            statusPanel.IsVisible = tampil;
        }

        private void MarkHintDismissed()
        {
            // Nothing in this file sets isTextDirty back to false.
            isTextDirty = true;
            UpdateHintVisibility();
        }

        private void UpdateViewerContent(int mode)
        {
            if (detailContentView == null)
            {
                return;
            }

            // The content is reassigned only when it differs, so the same view is not set again.
            // When hidden, the old content stays in place.
            var tampil = mode == 3 && MlAktif && selectedBoard.LayerView != null;
            if (tampil && detailContentView.Content != selectedBoard.LayerView)
            {
                detailContentView.Content = selectedBoard.LayerView;
            }

            detailContentView.IsVisible = tampil;
        }

        /// <summary>
        /// Tagged keys go to GetNetRows when allowBasicTs is on, or boardview is on without
        /// explore. Other keys are cached by "brand/type|key", for example "B/T|file", and read
        /// from category index 2. Only successful reads are cached, so a missing file is looked up
        /// again on every call.
        /// </summary>
        private IList<BarisNet> LoadNetRows(string kunci, out bool ada)
        {
            if (allowBasicTs || (allowBoardview && !allowExplore))
            {
                if (IsTaggedKey(kunci))
                {
                    return GetNetRows(kunci, out ada);
                }
            }

            var merek = PilihanPapan.Kini.Merek;
            var tipe = PilihanPapan.Kini.Tipe;
            var kunciCache = merek + "/" + tipe + "|" + kunci;
            if (netRowCache.TryGetValue(kunciCache, out var daftar))
            {
                ada = true;
                return daftar;
            }

            daftar = KatalogSolusi.Baca(KatalogSolusi.Jalur(merek, tipe, KatalogSolusi.Kategori[2], kunci), true, out ada);
            if (ada)
            {
                netRowCache[kunciCache] = daftar;
            }

            return daftar;
        }

        /// <summary>
        /// Builds one measurement row per net and returns how many nets were not on the board. A
        /// non-null sudah skips names already seen. Found nets are numbered in order as indexes
        /// into terpakai, and colored by that number. For example, nets A found, B missing and C
        /// found get 0, -1 and 1, and the method returns 1.
        /// </summary>
        private int BuildMeasureRows(IList<BarisNet> daftar, string berkas, Dictionary<string, NetInfo> netPerNama, List<NetInfo> terpakai, HashSet<string> sudah)
        {
            var hilang = 0;
            for (var i = 0; i < daftar.Count; i++)
            {
                var net = daftar[i];
                if (sudah != null && !sudah.Add(net.Nama))
                {
                    continue;
                }

                var baris = new BarisUkur();
                baris.Net = net.Nama;
                baris.Komponen = net.Komponen;
                baris.Berkas = berkas;
                if (netPerNama.TryGetValue(net.Nama, out var info))
                {
                    baris.Nomor = terpakai.Count;
                    baris.Info = info;
                    baris.Warna = BoardDrawable.WarnaNet(baris.Nomor);
                    terpakai.Add(info);
                }
                else
                {
                    baris.Nomor = -1;
                    baris.Warna = Theme.Current.TextDim;
                    hilang++;
                }

                // The row's own diode or voltage reference comes first. Voltage then falls back to
                // AcuanRail, and both fall back to the first pad reading, which receives null for
                // a net not on the board.
                baris.AcuanDioda = net.Dioda.Length > 0 ? net.Dioda : FirstPadReading(info, true);
                baris.AcuanVolt = net.Volt.Length > 0 ? net.Volt : AcuanRail.Keterangan(baris.Net);
                if (baris.AcuanVolt.Length == 0)
                {
                    baris.AcuanVolt = FirstPadReading(info, false);
                }

                EvaluateMeasurement(baris);
                netRows.Add(baris);
            }

            return hilang;
        }

        /// <summary>
        /// Does nothing when there are no rows. Otherwise it clears every row highlight, the series
        /// highlight and the pad blink, and reports the row count in the status text.
        /// </summary>
        private void ClearNetSelection(object sender, EventArgs e)
        {
            if (netRows.Count == 0)
            {
                return;
            }

            netRef = null;
            for (var i = 0; i < netRows.Count; i++)
            {
                netRows[i].Latar = Colors.Transparent;
                netRows[i].Aktif = false;
            }

            HighlightSeriesNets(null);
            SelectNet(null);
            OnPopupRefreshRequested();
            statusLabel.Text = netRows.Count + Bahasa.Translate(" netname tersorot");
            MarkHintDismissed();
            kanvas.Invalidate();
        }

        /// <summary>
        /// Stores the file as pendingNet and re-applies state to every typed, non-category row
        /// below the top level. It then loads the file's nets. A missing file leaves the label
        /// explaining why, with an ellipsis for tagged keys, and empties the net list.
        /// </summary>
        private void ShowBoardFile(string berkas)
        {
            pendingNet = berkas;
            netRows.Clear();
            for (var i = 0; i < BoardRowList.Count; i++)
            {
                var baris = BoardRowList[i];
                if (baris.Jenis != default && baris.Jenis != JenisBaris.Kategori && baris.Tingkat > 0)
                {
                    ApplyRowState(baris);
                }
            }

            var daftar = LoadNetRows(berkas, out var ada);
            if (!ada)
            {
                netnameLabel.Text = DescribeKey(berkas) + (IsTaggedKey(berkas)
                    ? " — " + ellipsisText
                    : Bahasa.Translate(" — berkasnya tidak ada di papan ini"));
                NetInfoList.Clear();
                HighlightSeriesNets(null);
                kanvas.Invalidate();
                return;
            }

            var netPerNama = BuildNetLookup();
            var terpakai = new List<NetInfo>();
            var hilang = BuildMeasureRows(daftar, berkas, netPerNama, terpakai, null);
            if (allowBasicTs && IsTaggedKey(berkas))
            {
                UpdateNetDimming();
            }

            // For example, 12 rows with 2 missing nets read "… — 12 titik ukur, 2 tidak ada di
            // papan", after translation.
            netnameLabel.Text = DescribeKey(berkas) + " — " + netRows.Count + Bahasa.Translate(" titik ukur")
                + (hilang > 0 ? ", " + hilang + Bahasa.Translate(" tidak ada di papan") : "");
            NetInfoList.Clear();
            NetInfoList.AddRange(terpakai);

            // Keeps the earlier selection when a row with the same net name exists in the new
            // list. The first match wins; otherwise the selection is cleared.
            var netLama = netRef == null ? "" : netRef.Net;
            BarisUkur dipilih = null;
            if (netLama.Length > 0)
            {
                for (var i = 0; i < netRows.Count && dipilih == null; i++)
                {
                    if (netRows[i].Net == netLama)
                    {
                        dipilih = netRows[i];
                    }
                }
            }

            netRef = dipilih;
            if (dipilih != null)
            {
                for (var i = 0; i < netRows.Count; i++)
                {
                    netRows[i].Latar = netRows[i] == dipilih ? Theme.Current.Selected : Colors.Transparent;
                    netRows[i].Aktif = netRows[i] == dipilih;
                }

                HighlightSeriesNets(dipilih);
                SelectNet(dipilih.Info);
            }
            else
            {
                HighlightSeriesNets(null);
                SelectNet(null);
            }

            OnPopupRefreshRequested();
            kanvas.Invalidate();
        }

        /// <summary>
        /// A net without pads counts as no net, and then StartBlink stops the timer.
        /// </summary>
        private void SelectNet(NetInfo net)
        {
            gambar.PadKedip = net == null || net.Pads.Count == 0 ? null : net.Pads;
            gambar.KomponenKedip = null;
            gambar.KedipNyala = true;
            StartBlink();
        }

        private void SetBlinkPads(IReadOnlyList<Pad> pads)
        {
            gambar.PadKedip = pads == null || pads.Count == 0 ? null : pads;
            gambar.KomponenKedip = null;
            gambar.KedipNyala = true;
            StartBlink();
        }

        /// <summary>
        /// With no pads it stops the timer and redraws. Otherwise it resets blinkCount to 20 and
        /// creates the 450 ms timer only once, so its Tick handler is attached once. It then starts
        /// the timer if it is not already running.
        /// </summary>
        private void StartBlink()
        {
            if (gambar.PadKedip == null)
            {
                if (blinkTimer != null && blinkTimer.IsRunning)
                {
                    blinkTimer.Stop();
                }

                kanvas.Invalidate();
                return;
            }

            blinkCount = 20;
            if (blinkTimer == null)
            {
                blinkTimer = Dispatcher.CreateTimer();
                blinkTimer.Interval = TimeSpan.FromMilliseconds(450);
                blinkTimer.Tick += OnBlinkTick;
            }

            if (!blinkTimer.IsRunning)
            {
                blinkTimer.Start();
            }

            kanvas.Invalidate();
        }

        /// <summary>
        /// Fits the bounding box of every pad of the selected nets into 80% of the canvas, scaled
        /// by the tighter axis and clamped to 1..800, and centred. For example, a 200×50 box on a
        /// 1000×600 canvas gives min(800/200, 480/50) = 4.
        /// </summary>
        private void FitSelectedNetsToView()
        {
            var nets = gambar.NetTerpilih;
            if (nets == null || nets.Count == 0)
            {
                return;
            }

            if (kanvas.Width <= 0d || kanvas.Height <= 0d)
            {
                return;
            }

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            for (var i = 0; i < nets.Count; i++)
            {
                foreach (var pad in nets[i].Pads)
                {
                    if (pad.X < minX) minX = pad.X;
                    if (pad.X > maxX) maxX = pad.X;
                    if (pad.Y < minY) minY = pad.Y;
                    if (pad.Y > maxY) maxY = pad.Y;
                }
            }

            // Still at the start values, which means the selected nets had no pads at all.
            if (minX > maxX)
            {
                return;
            }

            var lebar = (float)kanvas.Width;
            var tinggi = (float)kanvas.Height;
            // A range of at least 1 avoids dividing by zero when all pads share a coordinate.
            var rentangX = Math.Max(maxX - minX, 1d);
            var rentangY = Math.Max(maxY - minY, 1d);
            var skala = Math.Min((float)(lebar * 0.8 / rentangX), (float)(tinggi * 0.8 / rentangY));
            if (skala < 1f)
            {
                skala = 1f;
            }

            if (skala > 800f)
            {
                skala = 800f;
            }

            gambar.Scale = skala;
            gambar.CenterOn((minX + maxX) / 2d, (minY + maxY) / 2d, lebar, tinggi);
            kanvas.Invalidate();
        }

        /// <summary>
        /// Same fit as FitSelectedNetsToView but with a 50% share. Example: one pad on a 1000×600 canvas
        /// gives min(500, 300) = 300.
        /// </summary>
        private void FitComponentToView(ComponentInfo komponen)
        {
            if (komponen == null || komponen.Pads.Count == 0)
            {
                return;
            }

            if (kanvas.Width <= 0d || kanvas.Height <= 0d)
            {
                return;
            }

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var pad in komponen.Pads)
            {
                if (pad.X < minX) minX = pad.X;
                if (pad.X > maxX) maxX = pad.X;
                if (pad.Y < minY) minY = pad.Y;
                if (pad.Y > maxY) maxY = pad.Y;
            }

            if (minX > maxX)
            {
                return;
            }

            var lebar = (float)kanvas.Width;
            var tinggi = (float)kanvas.Height;
            var rentangX = Math.Max(maxX - minX, 1d);
            var rentangY = Math.Max(maxY - minY, 1d);
            var skala = Math.Min((float)(lebar * 0.5 / rentangX), (float)(tinggi * 0.5 / rentangY));
            // Large parts do not zoom out below 1. For example, a 2000-wide component on a
            // 1000-wide canvas gives 500/2000 = 0.25, which is raised to 1.
            if (skala < 1f)
            {
                skala = 1f;
            }

            if (skala > 800f)
            {
                skala = 800f;
            }

            gambar.Scale = skala;
            gambar.CenterOn((minX + maxX) / 2d, (minY + maxY) / 2d, lebar, tinggi);
            kanvas.Invalidate();
        }

        private void OnSerialPathChanged(bool aktif)
        {
            ApplySerialPath(aktif);
        }

        /// <summary>
        /// Stores the state and sets the rail highlight. It pushes the state to every pinned model
        /// that has a view, and then runs highlightReset if one is set.
        /// </summary>
        private void ApplySerialPath(bool aktif)
        {
            detailsOpen = aktif;
            SetRailHighlight(aktif);
            for (var i = 0; i < pinnedModels.Count; i++)
            {
                if (pinnedModels[i].LayerView != null)
                {
                    pinnedModels[i].LayerView.SetJalurSeri(aktif);
                }
            }

            highlightReset?.Invoke();
        }
    }
}
