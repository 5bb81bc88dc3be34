/*
 * Drives the diagnosis side panel and net highlighting for the rail page. A complaint list built
 * from the diagnosis data leads either to a list of gates or straight into a route, which is shown
 * one step at a time, and each step can list the rail nets it names. Those nets come from the PMIC
 * data for the selected board's brand and series, which is parsed once and cached. Tapping a net
 * or "Sorot semua" highlights the matching board nets on the canvas. A separate path,
 * ApplyNetSelection, picks which tab (PMIC, block view or module diagram) should show a net. Every
 * panel view is rebuilt into the shared contentStack, so each screen clears it before adding its
 * own views.
 */
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Valrorio.Lite.App.Pages
{
    public sealed partial class PohonRailPage : Microsoft.Maui.Controls.ContentPage, ITuanRumahJendela, Services.IJedaSiap
    {

        /// <summary>
        /// Returns the selection of whichever tab activeSource points at: 1 is the block view, 2 is
        /// the module diagram, and any other value falls through to the PMIC panel. A view that has
        /// not been created yields an empty string, not null.
        /// </summary>
        private string GetSelectedItem()
        {
            if (activeSource == 1)
            {
                return rfBlockView == null ? "" : rfBlockView.BlokTerpilih;
            }

            if (activeSource == 2)
            {
                return moduleDiagram == null ? "" : moduleDiagram.ModulTerpilih;
            }

            return pmicPanel == null ? "" : pmicPanel.IcTerpilih;
        }

        /// <summary>
        /// Highlights every board net whose name is in netNames and that has at least one pad, plus
        /// whatever CollectSeriesNets adds. If componentRef names a component with pads, the view
        /// fits that component instead of the nets. The status line reports how many requested
        /// names were found on this board.
        /// </summary>
        private void ShowHighlightedNets(string title, System.Collections.Generic.IList<string> netNames, string componentRef)
        {
            // Without loaded board data or a drawing surface there is nothing to highlight, so the
            // call does nothing.
            if (boardData == null || gambar == null)
            {
                return;
            }

            // Matching ignores case, and empty names are skipped, so a request for "VBAT" and
            // "vbat" counts as one wanted net.
            var wanted = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < netNames.Count; index++)
            {
                if (!string.IsNullOrEmpty(netNames[index]))
                {
                    wanted.Add(netNames[index]);
                }
            }

            var nets = new System.Collections.Generic.List<NetInfo>();
            var colorIndices = new System.Collections.Generic.List<int>();
            var seriesIndices = new System.Collections.Generic.List<int>();
            foreach (NetInfo net in boardData.Nets.Values)
            {
                // Each directly matched net gets a colour index equal to its position in the list
                // (0, 1, 2, …) and a series index of 0.
                if (net != null && !string.IsNullOrEmpty(net.Name) && net.Pads.Count > 0 && wanted.Contains(net.Name))
                {
                    nets.Add(net);
                    colorIndices.Add(nets.Count - 1);
                    seriesIndices.Add(0);
                }
            }

            // The count is taken before the loop, so only the directly matched nets are passed to
            // CollectSeriesNets, even if that call adds entries to the three lists. The count
            // reported in the status line also excludes any added entries.
            int count = nets.Count;
            for (int index = 0; index < count; index++)
            {
                CollectSeriesNets(nets[index], colorIndices[index], nets, colorIndices, seriesIndices);
            }

            ComponentInfo component = null;
            // A component is used only when a non-empty reference is found in the board and has
            // pads. Otherwise the selected component is cleared.
            bool hasComponent = !string.IsNullOrEmpty(componentRef) && boardData.Components.TryGetValue(componentRef, out component) && component.Pads.Count > 0;
            gambar.SelectedComponent = hasComponent ? component : null;
            gambar.SelectedPad = null;
            // The reset action is stored before the empty check, so re-running it repeats the same
            // request with the same title, names and component, even when nothing matched.
            highlightReset = () => ShowHighlightedNets(title, netNames, componentRef);
            if (count == 0)
            {
                // When none of the requested nets exist on this board, the existing net selection
                // is left as it is and only the status text changes.
                statusLabel.Text = title + Bahasa.Translate("  —  tidak satu pun netnya ada di papan ini");
                MarkHintDismissed();
                return;
            }

            gambar.PilihNet(nets);
            gambar.PatokNomorWarna(colorIndices);
            gambar.PatokDalamSeri(seriesIndices);
            // -1 is passed so that no single net is singled out, and colour highlighting is turned
            // on for the whole selection.
            gambar.NetSolo = -1;
            gambar.SorotWarnaNet = true;
            UpdateFlowTimer();
            if (hasComponent)
            {
                FitComponentToView(component);
            }
            else
            {
                FitSelectedNetsToView();
            }

            // For example, 3 of 5 wanted names found gives "title  ·  3 dari 5 net". When all 5
            // are found, the "dari" part is omitted and it reads "title  ·  5 net".
            statusLabel.Text = title + "  ·  " + count + (count == wanted.Count ? "" : Bahasa.Translate(" dari ") + wanted.Count) + " net";
            MarkHintDismissed();
            kanvas.Invalidate();
        }

        /// <summary>
        /// Routes a net to the tab that can show it, using candidate as the preferred owner. If
        /// TrySelectNet cannot place the candidate, the net is selected without a candidate on the
        /// module diagram (tab 2, when it has the net) or on the PMIC panel (tab 0). Tab 1 gets no
        /// fallback.
        /// </summary>
        private void ApplyNetSelection(string candidate, string netName)
        {
            if (pmicPanel == null || parsedPmic == null || string.IsNullOrEmpty(netName))
            {
                return;
            }

            // isPmicLoaded is true only while the selection calls run. The finally block clears it
            // even when a call throws, and the catch discards the exception.
            isPmicLoaded = true;

            try
            {
                if (!TrySelectNet(candidate, netName))
                {
                    if (activeSource == 2 && moduleDiagram.ContainsNet(netName))
                    {
                        moduleDiagram.SelectNet("", netName);
                    }
                    else if (activeSource == 0)
                    {
                        pmicPanel.SelectNet("", netName);
                    }
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                isPmicLoaded = false;
            }
        }

        /// <summary>
        /// Picks a target tab for the candidate, switches to it, and hands the net to that view. It
        /// returns false without switching when the candidate is empty or no view recognises it.
        /// </summary>
        private bool TrySelectNet(string candidate, string netName)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                return false;
            }

            bool usesConnector = moduleDiagram.UsesConnector(candidate);
            bool hasIc = pmicPanel.HasDetails(candidate);
            bool hasBlock = rfBlockView.HasBlock(candidate);
            // Because && binds tighter than ||, this is usesConnector || (HasModule &&
            // ContainsNet). A connector match counts for the module tab even when the diagram does
            // not contain the net.
            bool moduleMatches = usesConnector || moduleDiagram.HasModule(candidate) && moduleDiagram.ContainsNet(netName);
            // Tab yang sedang aktif dan mau kandidat ceritanya didahulukan: kalau tidak, klik di tab rail bisa pindah ke tab lain, membingungkan itu.
            int target;
            if (activeSource == 2 && moduleMatches)
            {
                target = 2;
            }
            else if (activeSource == 1 && hasBlock)
            {
                target = 1;
            }
            else if (activeSource == 0 && hasIc)
            {
                target = 0;
            }
            else if (hasBlock)
            {
                target = 1;
            }
            else if (usesConnector)
            {
                target = 2;
            }
            else if (hasIc)
            {
                target = 0;
            }
            else if (moduleMatches)
            {
                target = 2;
            }
            else
            {
                return false;
            }

            // The tab is switched before the view is asked to select, so the selection is made on
            // the view that is now showing.
            OnTabSelected(target);
            if (target == 2)
            {
                moduleDiagram.SelectNet(candidate, netName);
            }
            else if (target == 1)
            {
                rfBlockView.FocusNet(candidate, netName);
            }
            else
            {
                pmicPanel.SelectNet(candidate, netName);
            }

            return true;
        }

        private Microsoft.Maui.Controls.View BuildDiagnosisPanel()
        {
            // Creates the card and also assigns guideKnowledgeTab through the out parameter.
            // SetGuidePanelOpen later sets its On state from that field.
            diagnosisView = CreateInfoCard("Diagnosis", out guideKnowledgeTab, new System.Action(ToggleLegend), 120d, "diagnosa", true);
            return diagnosisView;
        }

        private Valrorio.Lite.App.Analysis.BerkasDiagnosa.Isi LoadDiagnosisData()
        {
            // The null-conditional operators pass null brand and series when no board is selected,
            // rather than throwing here.
            return Valrorio.Lite.App.Analysis.BerkasDiagnosa.Muat(selectedBoard?.Brand, selectedBoard?.Series);
        }

        private Microsoft.Maui.Controls.View BuildSidePanel()
        {
            // contentStack must exist before ShowComplaintList runs, because every panel screen
            // clears and refills it.
            contentStack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 8, Padding = new Microsoft.Maui.Thickness(10) };
            guideView = new Microsoft.Maui.Controls.Grid
            {
                BackgroundColor = Theme.Current.PageBg,
                IsClippedToBounds = true,
                Children = { new Microsoft.Maui.Controls.ScrollView { Content = contentStack } },
            };
            ShowComplaintList();
            guideView.IsVisible = isGuideVisible;
            return guideView;
        }

        /// <summary>
        /// Shows or hides the guide column. When opening while guideVisible is set, the other side
        /// pane is closed first, so the two are not open together.
        /// </summary>
        private void SetGuidePanelOpen(bool open)
        {
            if (open && guideVisible)
            {
                SetSidePaneVisible(false);
            }

            isGuideVisible = open;
            if (guideColumn != null)
            {
                // The column is given a fixed 300 units when open and 0 when closed, so no space
                // is reserved while the panel is hidden.
                guideColumn.Width = new Microsoft.Maui.GridLength(open ? 300 : 0);
            }

            if (guideView != null)
            {
                guideView.IsVisible = open;
            }

            if (guideKnowledgeTab != null)
            {
                guideKnowledgeTab.On = open;
            }

            // The null checks let this run before the panel has been built. Layout is refreshed
            // after the width change, and visibility is updated after that.
            RequestLayoutRefresh();
            UpdateVisibility();
        }

        /// <summary>
        /// Returns the parsed PMIC data for the selected board, with the edit text applied, or null
        /// when there is no board or series, no content, or parsing throws.
        /// </summary>
        private Valrorio.Lite.App.Analysis.BerkasPmic.Isi LoadPmicData()
        {
            BoardInfo board = selectedBoard;
            if (board == null || string.IsNullOrEmpty(board.Series))
            {
                return null;
            }

            // The cache key is brand and series joined by "/", compared without regard to case. A
            // repeat call for the same board returns the stored object without parsing again.
            string cacheKey = board.Brand + "/" + board.Series;
            if (pmicData != null && string.Equals(guideFilter, cacheKey, System.StringComparison.OrdinalIgnoreCase))
            {
                return pmicData;
            }

            // Only the PMIC text and the edit text are used here. The third output is discarded.
            if (!TryGetPinContent(board.Brand, board.Series, out string pmicText, out string editText, out _) || string.IsNullOrEmpty(pmicText))
            {
                return null;
            }

            try
            {
                Valrorio.Lite.App.Analysis.BerkasPmic.Isi parsed = Valrorio.Lite.App.Analysis.BerkasPmic.Urai(pmicText);
                if (parsed != null)
                {
                    // The parsed edit data is applied onto the parsed object itself, so the cached
                    // data already includes the edits.
                    Valrorio.Lite.App.Analysis.BerkasPmic.Terap(parsed, Valrorio.Lite.App.Analysis.BerkasPmic.UraiSunting(editText));
                }

                // If parsing returns null, the key is still recorded, but the null pmicData fails
                // the cache test, so the next call parses again.
                pmicData = parsed;
                guideFilter = cacheKey;
                return parsed;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the PMIC nets whose names appear exactly (case-sensitive) in names, each paired
        /// with a short kind text, sorted by name. It returns an empty list when PMIC data or names
        /// are missing.
        /// </summary>
        private System.Collections.Generic.List<(string Nama, string Sifat)> CollectPmicNets(string[] names)
        {
            var result = new System.Collections.Generic.List<(string Nama, string Sifat)>();
            Valrorio.Lite.App.Analysis.BerkasPmic.Isi pmic = LoadPmicData();
            if (pmic == null || names == null || names.Length == 0)
            {
                return result;
            }

            var wanted = new System.Collections.Generic.HashSet<string>(names, System.StringComparer.Ordinal);
            // Lookup against names is case-sensitive, but duplicates are dropped ignoring case, so
            // the first spelling seen is the one kept.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var konteks = new Valrorio.Lite.App.Analysis.KamusNet.Konteks { Pmic = pmic };
            // Adds a net once, using kind when it is not blank. Otherwise the kind is filled from
            // KamusNet.Urai for that net, using the PMIC data as context.
            void CollectRailMatch(string net, string kind)
            {
                if (string.IsNullOrWhiteSpace(net) || wanted.Contains(net) == false || seen.Add(net) == false)
                {
                    return;
                }

                result.Add((net, string.IsNullOrWhiteSpace(kind) ? Valrorio.Lite.App.Analysis.KamusNet.Urai(net, konteks).Nilai : kind.Trim()));
            }

            if (pmic.Rail != null)
            {
                foreach (Valrorio.Lite.App.Analysis.BerkasPmic.Rail rail in pmic.Rail)
                {
                    // A rail's Volt is preferred over Nilai. If both are blank, the KamusNet
                    // lookup supplies the text.
                    CollectRailMatch(rail.Net, string.IsNullOrEmpty(rail.Volt) ? rail.Nilai : rail.Volt);
                    if (rail.Ruas != null)
                    {
                        foreach (string segment in rail.Ruas)
                        {
                            CollectRailMatch(segment, "");
                        }
                    }
                }
            }

            // Rails are scanned before rows, so a net found in both keeps the kind from its rail
            // entry.
            if (pmic.Baris != null)
            {
                foreach (Valrorio.Lite.App.Analysis.BerkasPmic.Baris row in pmic.Baris)
                {
                    CollectRailMatch(row.Netname, "");
                }
            }

            // Rows are ordered by net name, ignoring case.
            result.Sort((left, right) => string.Compare(left.Nama, right.Nama, System.StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Shows the first screen: a title with no back button, a note naming the diagnosis source
        /// and version, and one card per complaint.
        /// </summary>
        private void ShowComplaintList()
        {
            Valrorio.Lite.App.Analysis.BerkasDiagnosa.Isi data = LoadDiagnosisData();
            contentStack.Clear();
            contentStack.Add(BuildBackHeader("Pilih Keluhan", null));
            contentStack.Add(BuildNote("Mulai dari gejala yang terlihat.  ·  diag " + Valrorio.Lite.App.Analysis.BerkasDiagnosa.Sumber + " v" + data.Versi));
            if (data.Keluhan == null || data.Keluhan.Length == 0)
            {
                contentStack.Add(BuildNote("Data diagnosa belum termuat."));
                return;
            }

            foreach (Valrorio.Lite.App.Analysis.BerkasDiagnosa.Keluhan complaint in data.Keluhan)
            {
                // Each iteration has its own complaint variable, so every card's lambda opens the
                // complaint it was built for.
                contentStack.Add(BuildComplaintCard(complaint.Nama, () => OpenComplaint(complaint)));
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive Jenis text: "gerbang" shows the gate list,
        /// "langsung" opens the route directly, and any other value shows the placeholder.
        /// </summary>
        private void OpenComplaint(Valrorio.Lite.App.Analysis.BerkasDiagnosa.Keluhan complaint)
        {
            if (complaint == null)
            {
                return;
            }

            if (complaint.Jenis == "gerbang")
            {
                ShowGates(complaint);
                return;
            }

            if (complaint.Jenis == "langsung")
            {
                OpenDirectRoute(complaint.Judul, complaint.Rute, complaint.Masuk);
                return;
            }

            // Di luar dua jenis di atas: laporkan apa adanya daripada diam.
            ShowPlaceholder(complaint.Nama);
        }

        /// <summary>
        /// Shows a complaint's gates as cards. The back button runs RefreshFilters, and each card
        /// opens its own route.
        /// </summary>
        private void ShowGates(Valrorio.Lite.App.Analysis.BerkasDiagnosa.Keluhan complaint)
        {
            contentStack.Clear();
            contentStack.Add(BuildBackHeader(complaint.Nama, RefreshFilters));
            if (string.IsNullOrEmpty(complaint.Petunjuk) == false)
            {
                contentStack.Add(BuildNote(complaint.Petunjuk));
            }

            if (complaint.Gerbang != null)
            {
                foreach (Valrorio.Lite.App.Analysis.BerkasDiagnosa.Gerbang gate in complaint.Gerbang)
                {
                    // When a gate has no title of its own, it takes the name of the complaint
                    // whose code is gate.Masuk. The diagnosis data is reloaded at tap time for
                    // that lookup.
                    AddCardRow(gate.Gejala, gate.Arah, () => OpenDirectRoute(gate.Judul ?? LoadDiagnosisData().KeluhanKode(gate.Masuk)?.Nama, gate.Rute, gate.Masuk));
                }
            }
        }

        private void AddCardRow(string title, string direction, System.Action onTap)
        {
            contentStack.Add(BuildGateCard(title, direction, onTap));
        }

        /// <summary>
        /// Back from a route goes to the complaint named by route.Balik if it is a gate complaint.
        /// Otherwise, including a null route or an unknown code, it goes to the full complaint
        /// list.
        /// </summary>
        private void ReturnToComplaint(Valrorio.Lite.App.Analysis.BerkasDiagnosa.Rute route)
        {
            Valrorio.Lite.App.Analysis.BerkasDiagnosa.Keluhan complaint = route == null ? null : LoadDiagnosisData().KeluhanKode(route.Balik);
            if (complaint != null && complaint.Jenis == "gerbang")
            {
                ShowGates(complaint);
                return;
            }

            ShowComplaintList();
        }

        /// <summary>
        /// An unknown route id, or a route with no steps, shows the placeholder. This keeps
        /// ShowRouteStep from ever getting an empty Langkah array.
        /// </summary>
        private void OpenDirectRoute(string title, string routeId, string entry)
        {
            Valrorio.Lite.App.Analysis.BerkasDiagnosa.Rute route = LoadDiagnosisData().RuteId(routeId);
            if (route == null || route.Langkah == null || route.Langkah.Length == 0)
            {
                ShowPlaceholder(title);
                return;
            }

            // The entry code picks the starting step. A negative index, meaning the entry was not
            // found, starts at step 0.
            int stepIndex = Valrorio.Lite.App.Analysis.BerkasDiagnosa.Isi.IndeksLangkah(route, entry);
            if (stepIndex < 0)
            {
                stepIndex = 0;
            }

            ShowRouteStep(title, route, stepIndex);
        }

        /// <summary>
        /// Rebuilds the whole panel for one step of the route. Precondition: route.Langkah is not
        /// empty, because the upper clamp would otherwise give -1 and the index would fail.
        /// </summary>
        private void ShowRouteStep(string title, Valrorio.Lite.App.Analysis.BerkasDiagnosa.Rute route, int stepIndex)
        {
            if (stepIndex < 0)
            {
                stepIndex = 0;
            }

            // Indexes outside the range are clamped. For example, with 4 steps, -1 becomes 0 and 7
            // becomes 3.
            if (stepIndex >= route.Langkah.Length)
            {
                stepIndex = route.Langkah.Length - 1;
            }

            contentStack.Clear();
            contentStack.Add(BuildBackHeader(title, () => ReturnToComplaint(route)));
            // The note is 1-based: index 3 of 4 steps reads "Langkah 4 dari 4". The "next" button
            // is then disabled.
            contentStack.Add(BuildNote("Langkah " + (stepIndex + 1) + " dari " + route.Langkah.Length));
            Microsoft.Maui.Controls.Button previousButton = BuildButton("‹ Sebelumnya", stepIndex > 0);
            Microsoft.Maui.Controls.Button nextButton = BuildButton("Berikutnya ›", stepIndex < route.Langkah.Length - 1);
            // The handlers use this copy of the clamped index, so each click moves exactly one
            // step from the step on screen.
            int currentStep = stepIndex;
            previousButton.Clicked += (sender, args) => ShowRouteStep(title, route, currentStep - 1);
            nextButton.Clicked += (sender, args) => ShowRouteStep(title, route, currentStep + 1);
            var navigation = new Microsoft.Maui.Controls.Grid
            {
                ColumnSpacing = 8,
                Margin = new Microsoft.Maui.Thickness(0, 4, 0, 0),
                ColumnDefinitions = { new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star) },
            };
            navigation.Add(previousButton, 0, 0);
            navigation.Add(nextButton, 1, 0);
            contentStack.Add(navigation);
            contentStack.Add(BuildStepCard(route.Langkah[stepIndex]));
        }

        private void ShowPlaceholder(string title)
        {
            contentStack.Clear();
            // Back here runs RefreshFiltersOnChange, not the RefreshFilters used by the gate
            // screen.
            contentStack.Add(BuildBackHeader(title, RefreshFiltersOnChange));
            contentStack.Add(BuildNote("Alur ini menyusul."));
        }

        private Microsoft.Maui.Controls.View BuildBackHeader(string title, System.Action onBack)
        {
            // Tanpa onBack (kolom utama): hanya judulnya.  Dengan onBack: tombol kembali + judul.
            var header = new Microsoft.Maui.Controls.HorizontalStackLayout { Spacing = 8, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
            if (onBack != null)
            {
                var backButton = new Microsoft.Maui.Controls.Button { Text = "‹", FontSize = 16, WidthRequest = 28, HeightRequest = 28, Padding = new Microsoft.Maui.Thickness(0), CornerRadius = 6, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary };
                backButton.Clicked += (sender, args) => onBack();
                header.Add(backButton);
            }

            header.Add(new Microsoft.Maui.Controls.Label { Text = title, FontSize = 16, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, TextColor = Theme.Current.TextPrimary, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center });
            return header;
        }

        /// <summary>
        /// Builds the small, dimmed text line used for notes and status lines throughout the panel.
        /// </summary>
        private static Microsoft.Maui.Controls.Label BuildNote(string text)
        {
            return new Microsoft.Maui.Controls.Label { Text = text, FontSize = 12, TextColor = Theme.Current.TextDim };
        }

        private Microsoft.Maui.Controls.View BuildComplaintCard(string title, System.Action onTap)
        {
            var card = new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Theme.Current.Surface,
                Stroke = Theme.Current.SurfaceStroke,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Microsoft.Maui.Thickness(12, 10),
                Content = new Microsoft.Maui.Controls.Label { Text = title, FontSize = 14, TextColor = Theme.Current.TextPrimary },
            };
            // The whole bordered card is the tap target, not just its label.
            AttachTapHandler(card, onTap);
            return card;
        }

        /// <summary>
        /// Builds a two-line card: the symptom above and the direction in the accent colour below.
        /// </summary>
        private Microsoft.Maui.Controls.View BuildGateCard(string title, string direction, System.Action onTap)
        {
            var stack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 4 };
            stack.Add(new Microsoft.Maui.Controls.Label { Text = title, FontSize = 13, TextColor = Theme.Current.TextPrimary });
            stack.Add(new Microsoft.Maui.Controls.Label { Text = direction, FontSize = 11, TextColor = Theme.Current.Accent });
            var card = new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Theme.Current.Surface,
                Stroke = Theme.Current.SurfaceStroke,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Microsoft.Maui.Thickness(12, 10),
                Content = stack,
            };
            AttachTapHandler(card, onTap);
            return card;
        }

        /// <summary>
        /// Builds one step card. The stage label and "Gol" tag appear only when present, while the
        /// four detail rows are always added, even with empty text. The net list, when the step has
        /// concepts, goes between "Titik ukur" and "Baca hasil".
        /// </summary>
        private Microsoft.Maui.Controls.View BuildStepCard(Valrorio.Lite.App.Analysis.BerkasDiagnosa.Langkah step)
        {
            var stack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 8 };
            if (string.IsNullOrEmpty(step.Babak) == false)
            {
                stack.Add(new Microsoft.Maui.Controls.Label { Text = step.Babak, FontSize = 10, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, CharacterSpacing = 1, TextColor = Theme.Current.TextDim });
            }

            var titleRow = new Microsoft.Maui.Controls.HorizontalStackLayout { Spacing = 8, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
            titleRow.Add(new Microsoft.Maui.Controls.Label { Text = step.Judul, FontSize = 15, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, TextColor = Theme.Current.TextPrimary });
            if (string.IsNullOrEmpty(step.Gol) == false)
            {
                titleRow.Add(new Microsoft.Maui.Controls.Label { Text = "Gol " + step.Gol, FontSize = 11, TextColor = Theme.Current.Accent, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center });
            }

            stack.Add(titleRow);
            stack.Add(BuildDetailRow("Arti", step.Arti));
            stack.Add(BuildDetailRow("Cara memeriksa", step.Cara));
            stack.Add(BuildDetailRow("Titik ukur", step.Titik));
            if (step.Konsep != null && step.Konsep.Length > 0)
            {
                // The step's concept names are passed as net names, and the step title is used to
                // build the highlight status text.
                stack.Add(BuildNetList(step.Konsep, step.Judul));
            }

            stack.Add(BuildDetailRow("Baca hasil", step.Baca));
            return new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Theme.Current.Surface,
                Stroke = Theme.Current.SurfaceStroke,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Microsoft.Maui.Thickness(12),
                Content = stack,
            };
        }

        private static Microsoft.Maui.Controls.View BuildDetailRow(string caption, string text)
        {
            var stack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2 };
            stack.Add(new Microsoft.Maui.Controls.Label { Text = caption, FontSize = 10, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, CharacterSpacing = 1, TextColor = Theme.Current.TextDim });
            stack.Add(new Microsoft.Maui.Controls.Label { Text = text, FontSize = 12, TextColor = Theme.Current.TextPrimary });
            return stack;
        }

        /// <summary>
        /// Builds a net list for one step from the PMIC nets that match the concept names. The
        /// "highlight all" button covers every matched net, while at most 40 rows are listed
        /// individually.
        /// </summary>
        private Microsoft.Maui.Controls.View BuildNetList(string[] concepts, string title)
        {
            var stack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2, Margin = new Microsoft.Maui.Thickness(0, 2, 0, 0) };
            System.Collections.Generic.List<(string Nama, string Sifat)> nets = CollectPmicNets(concepts);
            if (nets.Count == 0)
            {
                // With no PMIC data or no matching nets, only this message is shown, with no
                // button or header.
                stack.Add(new Microsoft.Maui.Controls.Label { Text = "Belum ada net untuk model ini.", FontSize = 11, TextColor = Theme.Current.TextDim });
                return stack;
            }

            var netNames = new System.Collections.Generic.List<string>();
            foreach ((string Nama, string Sifat) net in nets)
            {
                netNames.Add(net.Nama);
            }

            var highlightAllButton = new Microsoft.Maui.Controls.Button { Text = "Sorot semua (" + nets.Count + ")", FontSize = 11, Padding = new Microsoft.Maui.Thickness(8, 3), CornerRadius = 6, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.Accent, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start };
            // The button highlights all matched nets, including those beyond the 40 listed rows.
            // No component is passed, so the view fits the nets.
            highlightAllButton.Clicked += (sender, args) => ShowHighlightedNets(Bahasa.Translate("Net ") + title, netNames, null);
            stack.Add(highlightAllButton);
            stack.Add(BuildNetRow("Net", "V", true, null));
            int shown = 0;
            foreach ((string Nama, string Sifat) net in nets)
            {
                // A per-iteration copy is captured, so each row's tap highlights only its own net.
                string netName = net.Nama;
                // Post-increment: rows 1 to 40 pass, and the loop breaks when the 41st is reached.
                if (shown++ >= 40)
                {
                    break;
                }

                stack.Add(BuildNetRow(netName, net.Sifat, false, () => ShowHighlightedNets(Bahasa.Translate("Net ") + netName, new[] { netName }, null)));
            }

            if (nets.Count > 40)
            {
                // For example, 55 matched nets give 40 rows and the line "… 15 net lagi (pakai
                // Sorot semua)".
                stack.Add(new Microsoft.Maui.Controls.Label { Text = "… " + (nets.Count - 40) + " net lagi (pakai Sorot semua)", FontSize = 10, TextColor = Theme.Current.TextDim });
            }

            return stack;
        }

        /// <summary>
        /// A header row is returned as a bare grid, with no border and no tap handling. Data rows
        /// are wrapped in a bordered card, which is tappable only when onTap is given.
        /// </summary>
        private static Microsoft.Maui.Controls.View BuildNetRow(string name, string kind, bool isHeader, System.Action onTap)
        {
            var grid = new Microsoft.Maui.Controls.Grid { ColumnSpacing = 6, Padding = new Microsoft.Maui.Thickness(8, 4), ColumnDefinitions = { new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star), new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto) } };
            Microsoft.Maui.Graphics.Color nameColor = isHeader ? Theme.Current.TextDim : Theme.Current.Accent;
            // The name column takes the remaining width and cuts long names at the end, while the
            // kind column sizes to its text.
            grid.Add(new Microsoft.Maui.Controls.Label { Text = name, FontFamily = "Consolas", FontSize = 12, TextColor = nameColor, LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation }, 0, 0);
            grid.Add(new Microsoft.Maui.Controls.Label { Text = kind, FontSize = 11, TextColor = Theme.Current.TextDim, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center }, 1, 0);
            if (isHeader)
            {
                return grid;
            }

            var card = new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Theme.Current.Surface,
                Stroke = Theme.Current.SurfaceStroke,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Content = grid,
            };
            if (onTap != null)
            {
                var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
                tap.Tapped += (sender, args) => onTap();
                card.GestureRecognizers.Add(tap);
            }

            return card;
        }

        /// <summary>
        /// Builds the step navigation buttons. The enabled flag is how the first and last steps
        /// block moving past the route's ends.
        /// </summary>
        private static Microsoft.Maui.Controls.Button BuildButton(string text, bool enabled)
        {
            return new Microsoft.Maui.Controls.Button { Text = text, FontSize = 12, IsEnabled = enabled, Padding = new Microsoft.Maui.Thickness(8, 4), CornerRadius = 6, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary };
        }
    }
}
