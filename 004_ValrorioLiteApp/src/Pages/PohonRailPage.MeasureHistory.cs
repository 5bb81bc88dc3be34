/*
 * Builds the page's series-rail toggle and its measurement rows, chooses which nets the board
 * drawable highlights, and grades each measurement against its reference. It also keeps the list
 * of pinned board entries, capped at 10, with a saved view per entry and caches that are pruned
 * alongside it. A tapped measurement row goes through SelectMeasurementRow to HighlightSeriesNets,
 * which calls CollectSeriesNets and then UpdateFlowTimer. Adding an entry goes through
 * PushHistoryEntry to ActivateHistoryEntry, which saves the previous board's view before
 * switching. These paths share pinnedModels, selectedBoard, gambar and boardCache, filterHistory,
 * railCache and netRowCache.
 */
namespace Valrorio.Lite.App.Pages {

    public sealed partial class PohonRailPage : Microsoft.Maui.Controls.ContentPage, global::Valrorio.Lite.App.Controls.ITuanRumahJendela, global::Valrorio.Lite.App.Services.IJedaSiap {

        /// <summary>
        /// Builds a hidden tappable box holding a check mark and a title, and adds it to column 0
        /// of host. Each tap calls ToggleDetails. The parts SetRailHighlight changes later are kept
        /// in statusHint, borderRight and borderLeft.
        /// </summary>
        private void BuildRailRow(global::Microsoft.Maui.Controls.Grid host) {
            global::Microsoft.Maui.Controls.Label checkLabel = new global::Microsoft.Maui.Controls.Label {
                Text = "✓",
                IsVisible = false,
                FontSize = 16.0,
                FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold,
                TextColor = global::Microsoft.Maui.Graphics.Colors.White,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center
            };
            // statusHint is the check mark. It starts hidden, and SetRailHighlight shows it when
            // highlighting is on.
            statusHint = checkLabel;
            global::Microsoft.Maui.Controls.Border checkBox = new global::Microsoft.Maui.Controls.Border {
                WidthRequest = 24.0,
                HeightRequest = 24.0,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                BackgroundColor = global::Microsoft.Maui.Graphics.Colors.Transparent,
                StrokeThickness = 2.0,
                Stroke = global::Valrorio.Lite.App.Theme.Current.TextPrimary,
                StrokeShape = new global::Microsoft.Maui.Controls.Shapes.RoundRectangle {
                    CornerRadius = new global::Microsoft.Maui.CornerRadius(
    6.0)
                },
                Content = statusHint
            };
            // borderRight is the 24×24 outlined box. SetRailHighlight fills it with the accent
            // colour when on and makes it transparent when off.
            borderRight = checkBox;
            global::Microsoft.Maui.Controls.HorizontalStackLayout titleRow = new global::Microsoft.Maui.Controls.HorizontalStackLayout {
                Spacing = 8.0,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center
            };
            titleRow.Children.Add(borderRight);
            titleRow.Children.Add(new global::Microsoft.Maui.Controls.Label {
                Text = "Jalur seri",
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                FontSize = 16.0,
                FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold,
                TextColor = global::Valrorio.Lite.App.Theme.Current.TextPrimary
            });
            // End/Start alignment plus a 46-unit right margin pins the box to the top-right of the
            // host cell. ZIndex 11 draws it above siblings that have a lower ZIndex.
            global::Microsoft.Maui.Controls.Border toggleBorder = new global::Microsoft.Maui.Controls.Border {
                ZIndex = 11,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.End,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Start,
                Margin = new global::Microsoft.Maui.Thickness(
                    0.0,
                    8.0,
                    46.0,
                    0.0),
                Padding = new global::Microsoft.Maui.Thickness(
                    12.0,
                    8.0),
                StrokeThickness = 1.0,
                Stroke = global::Valrorio.Lite.App.Theme.Current.SurfaceStroke,
                BackgroundColor = global::Valrorio.Lite.App.Theme.Current.Surface,
                StrokeShape = new global::Microsoft.Maui.Controls.Shapes.RoundRectangle {
                    CornerRadius = new global::Microsoft.Maui.CornerRadius(
    10.0)
                },
                Content = titleRow,
                IsVisible = false
            };
            borderLeft = toggleBorder;
            global::Microsoft.Maui.Controls.TapGestureRecognizer tapRecognizer = new global::Microsoft.Maui.Controls.TapGestureRecognizer();
            tapRecognizer.Tapped += ToggleDetails;
            borderLeft.GestureRecognizers.Add(tapRecognizer);
            // The toggle is added to host first and then given column 0 through the attached
            // Grid.ColumnProperty.
            host.Children.Add(borderLeft);
            borderLeft.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 0);
        }

        /// <summary>
        /// The null checks let this run before BuildRailRow has created the check mark and box. In
        /// that case it changes nothing.
        /// </summary>
        private void SetRailHighlight(bool on) {
            if (statusHint != null)
                statusHint.IsVisible = on;
            if (borderRight != null)
                borderRight.BackgroundColor = (on ? global::Valrorio.Lite.App.Theme.Current.Accent : global::Microsoft.Maui.Graphics.Colors.Transparent);
        }

        /// <summary>
        /// Appends the nets that JalurSeri.Lanjutan returns for net to three parallel lists,
        /// keeping them the same length. It uses the category list
        /// "resistor,induktor,filter,kapasitor", a limit of 24 and false. Each new net gets the
        /// caller's colorIndex and its own Dalam as depth. It returns with nothing added when net
        /// or boardData is null or details are closed. Example: nets holds 3 entries and Lanjutan
        /// yields 2, one already listed, so only one is added and the count becomes 4.
        /// </summary>
        private void CollectSeriesNets(global::Valrorio.Lite.App.BoardViewer.NetInfo net, int colorIndex, global::System.Collections.Generic.List<global::Valrorio.Lite.App.BoardViewer.NetInfo> nets, global::System.Collections.Generic.List<int> colorIndices, global::System.Collections.Generic.List<int> depths) {
            if (net == null || boardData == null)
                return ;
            if (!detailsOpen)
                return ;
            // Caps: a net with 24 or more pads is not expanded, and the combined list never grows
            // past 48 entries.
            if (net.Pads.Count >= 24 || nets.Count >= 48)
                return ;
            global::System.Collections.Generic.List<global::Valrorio.Lite.App.BoardViewer.JalurSeri.Sambungan> sambungans = global::Valrorio.Lite.App.BoardViewer.JalurSeri.Lanjutan(boardData, net, "resistor,induktor,filter,kapasitor", 24, false);
            for (int i = 0; i < sambungans.Count; i++) {
                // A fresh helper is made on each pass, with TargetNet set, so nets.Exists can use
                // its IsTargetNet method as the match predicate that skips duplicates.
                global::Valrorio.Lite.App.Pages.PohonRailPage.NetMatchHelper netMatch = new global::Valrorio.Lite.App.Pages.PohonRailPage.NetMatchHelper();
                netMatch.TargetNet = sambungans[i].Net;
                if (!nets.Exists(netMatch.IsTargetNet)) {
                    nets.Add(netMatch.TargetNet);
                    colorIndices.Add(colorIndex);
                    depths.Add(sambungans[i].Dalam);
                    // Stops the moment the 48th entry is added, even if more connections remain.
                    if (nets.Count >= 48)
                        return ;
                }
            }
        }

        /// <summary>
        /// Fills three parallel lists (nets, colour indices, depths) and hands them to gambar. If
        /// row is null, has a negative Nomor or has no Info, every net in NetInfoList is shown with
        /// its list position as colour index. Otherwise only the row's net and its series nets are
        /// shown, all coloured by row.Nomor. It ends by updating the flow animation.
        /// </summary>
        private void HighlightSeriesNets(global::Valrorio.Lite.App.Pages.PohonRailPage.BarisUkur row) {
            if (gambar != null)
                gambar.SorotWarnaNet = false;
            global::System.Collections.Generic.List<global::Valrorio.Lite.App.BoardViewer.NetInfo> nets = new global::System.Collections.Generic.List<global::Valrorio.Lite.App.BoardViewer.NetInfo>();
            global::System.Collections.Generic.List<int> colorIndices = new global::System.Collections.Generic.List<int>();
            global::System.Collections.Generic.List<int> depths = new global::System.Collections.Generic.List<int>();
            if (row == null || row.Nomor < 0 || row.Info == null) {
                for (int i = 0; i < NetInfoList.Count; i++) {
                    nets.Add(NetInfoList[i]);
                    colorIndices.Add(i);
                    depths.Add(0);
                }
                // This second loop runs only after all base nets are in the list, so the duplicate
                // check keeps a base net from being added again as another net's series net.
                // Example: NetInfoList is [A, B] and A's series reaches B; B stays once, at colour
                // 1, depth 0.
                for (int j = 0; j < NetInfoList.Count; j++)
                    CollectSeriesNets(NetInfoList[j], j, nets, colorIndices, depths);
            } else {
                nets.Add(row.Info);
                colorIndices.Add(row.Nomor);
                depths.Add(0);
                CollectSeriesNets(row.Info, row.Nomor, nets, colorIndices, depths);
            }
            gambar.PilihNet(nets);
            gambar.PatokNomorWarna(colorIndices);
            gambar.PatokDalamSeri(depths);
            gambar.NetSolo = -1;
            UpdateFlowTimer();
        }

        /// <summary>
        /// Flow animation runs only when viewMode is 1 and the drawable reports AdaAliran.
        /// Otherwise the timer is stopped, the phase is reset to 0 and the canvas is redrawn once,
        /// so the drawing does not freeze mid-phase.
        /// </summary>
        private void UpdateFlowTimer() {
            global::Valrorio.Lite.App.BoardViewer.BoardDrawable boardDrawable = gambar;
            bool aliranNyala = (viewMode == 1 && boardDrawable.AdaAliran);
            boardDrawable.AliranNyala = aliranNyala;
            if (!aliranNyala) {
                if (flowTimer != null && flowTimer.IsRunning)
                    flowTimer.Stop();
                boardDrawable.FaseAliran = 0f;
                kanvas?.Invalidate();
            } else {
                // The timer is created once and reused. This way OnFlowTick is subscribed only a
                // single time, at a 33 ms interval (about 30 ticks a second).
                if (flowTimer == null) {
                    flowTimer = base.Dispatcher.CreateTimer();
                    flowTimer.Interval = global::System.TimeSpan.FromMilliseconds(
    33.0);
                    flowTimer.Tick += OnFlowTick;
                }
                if (!flowTimer.IsRunning)
                    flowTimer.Start();
            }
        }

        /// <summary>
        /// Scans the pads in order and returns the first non-empty Dioda string (when diode is
        /// true) or Tegangan string. It returns an empty string for a null net or when no pad has a
        /// reading.
        /// </summary>
        private static string FirstPadReading(global::Valrorio.Lite.App.BoardViewer.NetInfo net, bool diode) {
            if (net == null)
                return "";
            foreach (global::Valrorio.Lite.App.BoardViewer.Pad pad in net.Pads) {
                string item = (diode ? pad.Dioda : pad.Tegangan);
                if (item != null && item.Length > 0)
                    return item;
            }
            return "";
        }

        /// <summary>
        /// The record is looked up by the row's Berkas, or by pendingNet when Berkas is empty,
        /// together with row.Net. A missing record makes both readings NaN. activeIndex 1 forces
        /// the diode path and 2 forces the volt path. Any other value picks diode only when there
        /// is no volt reading and either the volt reference is empty or a diode reading exists.
        /// Example: volt NaN, AcuanVolt "3.3", dioda NaN gives the volt path, so Hasil is empty and
        /// NaN is graded.
        /// </summary>
        private void EvaluateMeasurement(global::Valrorio.Lite.App.Pages.PohonRailPage.BarisUkur row) {
            global::Valrorio.Lite.App.Analysis.HasilUkur.Catatan catatan = global::Valrorio.Lite.App.Analysis.HasilUkur.Ambil((row.Berkas.Length > 0 ? row.Berkas : pendingNet), row.Net);
            double volt = ((catatan != null) ? catatan.Volt : double.NaN);
            double dioda = ((catatan != null) ? catatan.Dioda : double.NaN);
            bool diodaYangDipakai;
            if (activeIndex == 1)
                diodaYangDipakai = true;
            else if (activeIndex == 2)
                diodaYangDipakai = false;
            else
                diodaYangDipakai = (double.IsNaN(volt) && (row.AcuanVolt.Length == 0 || !double.IsNaN(dioda)));
            if (diodaYangDipakai) {
                row.Acuan = row.AcuanDioda;
                // The diode reading is formatted with FormatVolt as well, so both modes show three
                // decimals.
                row.Hasil = FormatVolt(dioda);
                ApplyVerdict(row, global::Valrorio.Lite.App.Analysis.AcuanRail.NilaiDioda(row.AcuanDioda, dioda));
            } else {
                row.Acuan = row.AcuanVolt;
                row.Hasil = FormatVolt(volt);
                ApplyVerdict(row, global::Valrorio.Lite.App.Analysis.AcuanRail.NilaiVolt(row.Net, volt));
            }
        }

        /// <summary>
        /// Maps a verdict to Status and WarnaStatus. Only the TanpaAcuan text goes through
        /// Bahasa.Translate. Any verdict not listed gets an empty status with the dim colour.
        /// </summary>
        private static void ApplyVerdict(global::Valrorio.Lite.App.Pages.PohonRailPage.BarisUkur row, global::Valrorio.Lite.App.Analysis.AcuanRail.Nilai verdict) {
            switch (verdict) {
                case global::Valrorio.Lite.App.Analysis.AcuanRail.Nilai.Lulus:
                    row.Status = "LULUS";
                    row.WarnaStatus = global::Valrorio.Lite.App.Theme.Current.VerdictWithin;
                    break;
                case global::Valrorio.Lite.App.Analysis.AcuanRail.Nilai.Menyimpang:
                    row.Status = "MENYIMPANG";
                    row.WarnaStatus = global::Valrorio.Lite.App.Theme.Current.VerdictDeviating;
                    break;
                case global::Valrorio.Lite.App.Analysis.AcuanRail.Nilai.TanpaAcuan:
                    row.Status = global::Valrorio.Lite.App.Bahasa.Translate("TANPA ACUAN");
                    row.WarnaStatus = global::Valrorio.Lite.App.Theme.Current.TextDim;
                    break;
                default:
                    row.Status = "";
                    row.WarnaStatus = global::Valrorio.Lite.App.Theme.Current.TextDim;
                    break;
            }
        }

        /// <summary>
        /// NaN becomes an empty string, so a missing reading shows as a blank cell. Other values
        /// are rounded to three decimals with a '.' separator whatever the device culture: 3.3
        /// gives "3.300" and 0.4567 gives "0.457".
        /// </summary>
        private static string FormatVolt(double value) {
            if (double.IsNaN(value))
                return "";
            return value.ToString("0.000", global::System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a name-to-net map that ignores case. The map is empty when no board is loaded.
        /// </summary>
        private global::System.Collections.Generic.Dictionary<string, global::Valrorio.Lite.App.BoardViewer.NetInfo> BuildNetLookup() {
            global::System.Collections.Generic.Dictionary<string, global::Valrorio.Lite.App.BoardViewer.NetInfo> dictionary = new global::System.Collections.Generic.Dictionary<string, global::Valrorio.Lite.App.BoardViewer.NetInfo>(System.StringComparer.OrdinalIgnoreCase);
            if (boardData == null)
                return dictionary;
            foreach (global::Valrorio.Lite.App.BoardViewer.NetInfo net in boardData.Nets.Values) {
                // Names that differ only in case share one key, and the first net enumerated keeps
                // it. Later ones are skipped, not overwritten.
                if (!dictionary.ContainsKey(net.Name))
                    dictionary[net.Name] = net;
            }
            return dictionary;
        }

        /// <summary>
        /// Builds the template view for one BarisUkur row, with marker, name, reference and result
        /// in columns 0 to 3. All values come from bindings named by string (Nama, Acuan, Hasil,
        /// Warna, Aktif, TidakAktif, Latar, Pekat). Renaming those properties breaks the display
        /// without a compile error. Tapping the row goes to OnMeasurementTapped.
        /// </summary>
        private global::Microsoft.Maui.Controls.View CreateMeasurementRow() {
            global::Microsoft.Maui.Controls.Grid grid = CreateColumnGrid();
            grid.HeightRequest = 28.0;
            grid.Padding = new global::Microsoft.Maui.Thickness(0.0);
            global::Microsoft.Maui.Controls.Label nameLabel = CreateCellLabel(11.0, global::Microsoft.Maui.Controls.LayoutOptions.Start);
            nameLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, "Nama");
            nameLabel.TextColor = global::Valrorio.Lite.App.Theme.Current.TextPrimary;
            global::Microsoft.Maui.Controls.Label referenceLabel = CreateCellLabel(11.0, global::Microsoft.Maui.Controls.LayoutOptions.End);
            referenceLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, "Acuan");
            referenceLabel.TextColor = global::Valrorio.Lite.App.Theme.Current.TextDim;
            global::Microsoft.Maui.Controls.Label resultLabel = CreateCellLabel(11.0, global::Microsoft.Maui.Controls.LayoutOptions.End);
            resultLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty, "Hasil");
            resultLabel.FontAttributes = global::Microsoft.Maui.Controls.FontAttributes.Bold;
            resultLabel.TextColor = global::Valrorio.Lite.App.Theme.Current.AccentText;
            global::Microsoft.Maui.Controls.Grid markerGrid = new global::Microsoft.Maui.Controls.Grid {
                WidthRequest = 12.0,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center
            };
            global::Microsoft.Maui.Controls.BoxView boxView = new global::Microsoft.Maui.Controls.BoxView {
                WidthRequest = 10.0,
                HeightRequest = 10.0,
                CornerRadius = new global::Microsoft.Maui.CornerRadius(2.0),
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center
            };
            boxView.SetBinding(global::Microsoft.Maui.Controls.BoxView.ColorProperty, "Warna");
            boxView.SetBinding(global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, "TidakAktif");
            global::Microsoft.Maui.Controls.Label activeMarker = new global::Microsoft.Maui.Controls.Label {
                Text = "▶",
                FontSize = 11.0,
                VerticalTextAlignment = global::Microsoft.Maui.TextAlignment.Center,
                HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center
            };
            activeMarker.SetBinding(global::Microsoft.Maui.Controls.Label.TextColorProperty, "Warna");
            activeMarker.SetBinding(global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, "Aktif");
            // The square and the arrow share one cell of markerGrid and overlap, so which one
            // shows depends only on the bound TidakAktif and Aktif flags.
            markerGrid.Children.Add(boxView);
            markerGrid.Children.Add(activeMarker);
            global::Microsoft.Maui.Controls.GridExtensions.Add(grid, markerGrid, 0, 0);
            global::Microsoft.Maui.Controls.GridExtensions.Add(grid, nameLabel, 1, 0);
            global::Microsoft.Maui.Controls.GridExtensions.Add(grid, referenceLabel, 2, 0);
            global::Microsoft.Maui.Controls.GridExtensions.Add(grid, resultLabel, 3, 0);
            grid.SetBinding(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, "Latar");
            grid.SetBinding(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, "Pekat");
            global::Microsoft.Maui.Controls.TapGestureRecognizer tapGestureRecognizer = new global::Microsoft.Maui.Controls.TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnMeasurementTapped;
            grid.GestureRecognizers.Add(tapGestureRecognizer);
            return grid;
        }

        /// <summary>
        /// Shared cell style: long text is cut at the end instead of wrapping, so the 28-unit row
        /// height holds, with 8 units of left margin and 4 of right.
        /// </summary>
        private static global::Microsoft.Maui.Controls.Label CreateCellLabel(double fontSize, global::Microsoft.Maui.Controls.LayoutOptions horizontal) {
            return new global::Microsoft.Maui.Controls.Label {
                FontSize = fontSize,
                VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                HorizontalOptions = horizontal,
                LineBreakMode = global::Microsoft.Maui.LineBreakMode.TailTruncation,
                Margin = new global::Microsoft.Maui.Thickness(
                    8.0,
                    0.0,
                    4.0,
                    0.0)
            };
        }

        /// <summary>
        /// The tapped row is read from the view's BindingContext, and taps on anything else are
        /// ignored. On a wide layout the tap goes to SelectRow. Otherwise the row is selected and
        /// fitted, shown in the diagram when allowBasicTs is set, and a net info popup is offered
        /// with SelectNetByName as its callback.
        /// </summary>
        private void OnMeasurementTapped(object sender, global::Microsoft.Maui.Controls.TappedEventArgs e) {
            if (!(sender is global::Microsoft.Maui.Controls.View view))
                return;
            if (!(view.BindingContext is global::Valrorio.Lite.App.Pages.PohonRailPage.BarisUkur barisUkur))
                return;
            if (HasWideLayout())
                SelectRow(barisUkur);
            else {
                SelectMeasurementRow(barisUkur, true);
                // ShowNetInDiagramAsync is not awaited, so the popup below is offered without
                // waiting for the diagram.
                if (allowBasicTs && !string.IsNullOrEmpty(barisUkur.Net))
                    ShowNetInDiagramAsync(barisUkur.Net, barisUkur.Komponen);
                if (!string.IsNullOrEmpty(barisUkur.Net))
                    global::Valrorio.Lite.App.Controls.InfoNet.TawarkanDi(boardContainer, e, view, barisUkur.Net, BuildNetContext(), SelectNetByName);
            }
        }

        /// <summary>
        /// A new context is built on each call from the current parsedPmic and boardData, so it
        /// reflects whichever board is loaded at tap time.
        /// </summary>
        private global::Valrorio.Lite.App.Analysis.KamusNet.Konteks BuildNetContext() {
            return new global::Valrorio.Lite.App.Analysis.KamusNet.Konteks {
                Pmic = parsedPmic,
                Papan = boardData
            };
        }

        /// <summary>
        /// Marks row as the only selected and active row by rewriting Latar and Aktif on every row,
        /// then stores it in netRef. A row with no board net falls back to highlighting all base
        /// nets and clearing the selection. A matched row highlights its series nets, selects its
        /// net, optionally fits the view, and writes a summary such as "N1 — 5 pad  ·  U1  ·  →
        /// N2".
        /// </summary>
        private void SelectMeasurementRow(global::Valrorio.Lite.App.Pages.PohonRailPage.BarisUkur row, bool fit = true) {
            if (row == null)
                return;
            for (int i = 0; i < netRows.Count; i++)
                netRows[i].Latar = ((netRows[i] == row) ? global::Valrorio.Lite.App.Theme.Current.Selected : global::Microsoft.Maui.Graphics.Colors.Transparent);
            netRef = row;
            SyncHighlight();
            for (int j = 0; j < netRows.Count; j++)
                netRows[j].Aktif = (netRows[j] == row);
            if (row.Info == null || row.Nomor < 0) {
                statusLabel.Text = row.Net + global::Valrorio.Lite.App.Bahasa.Translate(" — tidak ada di papan ini");
                HighlightSeriesNets(null);
                SelectNet(null);
                kanvas.Invalidate();
            } else {
                HighlightSeriesNets(row);
                SelectNet(row.Info);
                if (fit)
                    FitSelectedNetsToView();
                // This uses the same arguments as CollectSeriesNets but runs even when detailsOpen
                // is false. The status can therefore name a series net that the highlight left
                // out.
                global::System.Collections.Generic.List<global::Valrorio.Lite.App.BoardViewer.JalurSeri.Sambungan> sambungans = global::Valrorio.Lite.App.BoardViewer.JalurSeri.Lanjutan(boardData, row.Info, "resistor,induktor,filter,kapasitor", 24, false);
                statusLabel.Text = row.Net + " — " + row.Info.Pads.Count.ToString() + " pad" + ((row.Komponen.Length > 0) ? ("  ·  " + row.Komponen) : "") + ((sambungans.Count > 0) ? ("  ·  → " + sambungans[0].Net.Name) : "");
                MarkHintDismissed();
                kanvas.Invalidate();
            }
        }

        /// <summary>
        /// Stores the filter and sort, and stamps lastUpdated in UTC so the time does not depend on
        /// the device time zone.
        /// </summary>
        private void RecordLookupStamp(string filter, string sort) {
            currentFilter = filter;
            currentSort = sort;
            lastUpdated = global::System.DateTime.UtcNow;
        }

        /// <summary>
        /// Sets isRefreshing and shows the overlay with a reset progress bar and the translated
        /// prompt, which is also copied to the status label. TryAutoLoadBoard depends on that flag.
        /// </summary>
        private void ShowBoardPrompt() {
            isRefreshing = true;
            loadProgress.Progress = 0.0;
            progressLabel.Text = global::Valrorio.Lite.App.Bahasa.Translate("Klik untuk memuat papan.");
            statusLabel.Text = progressLabel.Text;
            busyOverlay.IsVisible = true;
        }

        /// <summary>
        /// Loads only when a prompt is pending (isRefreshing) and the view is in mode 1.
        /// </summary>
        private void TryAutoLoadBoard() {
            if (isRefreshing && viewMode == 1)
                LoadSelectedBoard();
        }

        /// <summary>
        /// Builds a Version 1 entry whose Technology is "B|" plus the variant. With allowBasicTs
        /// the title is replaced and Technology drops the variant.
        /// </summary>
        private void AddBoardHistory(string brand, string series, string variant, string title) {
            global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo entry = new global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo();
            entry.Brand = brand;
            entry.Series = series;
            entry.Version = 1;
            entry.Title = title;
            entry.Variant = variant;
            entry.Technology = "B|" + variant;
            if (allowBasicTs) {
                entry.Title = series + " · TROUBLESHOOTING";
                entry.Technology = "B|";
            }
            PushHistoryEntry(entry);
        }

        /// <summary>
        /// With allowBasicTs the entry is built as a board entry with an empty variant, and
        /// AddBoardHistory then overrides the title. Otherwise it builds a Version 1 entry tagged
        /// "S|" plus the title, with Variant left unset.
        /// </summary>
        private void AddSimpleHistory(string brand, string series, string title) {
            if (allowBasicTs) {
                AddBoardHistory(brand, series, "", series);
                return;
            }
            global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo entry = new global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo();
            entry.Brand = brand;
            entry.Series = series;
            entry.Version = 1;
            entry.Title = title;
            entry.Technology = "S|" + title;
            PushHistoryEntry(entry);
        }

        /// <summary>
        /// Builds a Version 2 entry with Connector equal to the title and Technology equal to the
        /// layer. Technology becomes "G|" in basic-troubleshooting mode, or in boardview mode
        /// without explore.
        /// </summary>
        private void AddGuidelineHistory(string brand, string series, string layer, string title) {
            global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo entry = new global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo();
            entry.Brand = brand;
            entry.Series = series;
            entry.Version = 2;
            entry.Title = title;
            entry.Layer = layer;
            entry.Connector = title;
            entry.Technology = layer;
            if (allowBasicTs) {
                entry.Title = series + " · GUIDELINE";
                entry.Technology = "G|";
            } else if (allowBoardview && !allowExplore) {
                entry.Technology = "G|";
            }
            PushHistoryEntry(entry);
        }

        /// <summary>
        /// An entry with an empty Series is dropped. A match is found by Kunci, ignoring case, and
        /// because the loop does not break, the last match wins. A new entry gets setup by Version
        /// (2 panel canvas, 3 multilayer view, other viewer), is appended, the oldest entries are
        /// evicted, and caches are pruned. An existing entry is reused and only partly updated. In
        /// both cases the chosen entry is activated.
        /// </summary>
        private void PushHistoryEntry(global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo entry) {
            if (entry.Series.Length == 0)
                return;
            global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo existing = null;
            for (int i = 0; i < pinnedModels.Count; i++) {
                if (global::System.String.Equals(pinnedModels[i].Kunci, entry.Kunci, global::System.StringComparison.OrdinalIgnoreCase))
                    existing = pinnedModels[i];
            }
            if (existing == null) {
                if (entry.Version == 2)
                    AttachPanelCanvas(entry);
                else if (entry.Version == 3)
                    OpenMultilayerView(entry);
                else
                    EnsureViewerCreated(entry);
                pinnedModels.Add(entry);
                // Evicts from the front until 10 remain, but stops if the oldest is the selected
                // board. Example: 11 entries with [0] not selected leaves 10; with [0] selected,
                // 11 remain.
                while (pinnedModels.Count > 10) {
                    if (pinnedModels[0] == selectedBoard)
                        break;
                    DetachPanelCanvas(pinnedModels[0]);
                    pinnedModels.RemoveAt(0);
                }
                existing = entry;
                PruneHistory();
            } else if (allowBasicTs && entry.Version == 1 && entry.Variant.Length > 0) {
                existing.Variant = entry.Variant;
            } else if ((allowBasicTs || (allowBoardview && !allowExplore)) && entry.Version == 2 && !global::System.String.Equals(existing.Layer, entry.Layer, global::System.StringComparison.Ordinal)) {
                existing.Layer = entry.Layer;
                existing.Connector = entry.Connector;
                existing.Title = entry.Title;
                existing.Region = "";
                existing.Package = "";
                existing.Index = 0;
                existing.Footprint = "";
                existing.Stackup = "";
                existing.WasOpened = false;
            }
            // Records isPowerBootSelected, which ActivateHistoryEntry restores.
            existing.IsPowerBoot = isPowerBootSelected;
            // ActivateHistoryEntry calls SaveViewState while selectedBoard is still the previous
            // entry, so that entry's view is stored before the switch.
            ActivateHistoryEntry(existing);
        }

        /// <summary>
        /// Detaches every canvas from the end back to the start and then empties the list. With no
        /// entries left, PruneHistory treats every boardCache key as stale and removes those keys
        /// from the other caches too. The page then returns to mode 0 with empty rows.
        /// </summary>
        private void ClearHistory() {
            if (pinnedModels.Count == 0)
                return;
            for (int i = pinnedModels.Count - 1; i >= 0; i--)
                DetachPanelCanvas(pinnedModels[i]);
            pinnedModels.Clear();
            selectedBoard = null;
            CloseAllPages();
            HideAllPanels();
            PruneHistory();
            pendingNet = "";
            netRows.Clear();
            netnameLabel.Text = BuildSelectionHint();
            SetMode(0);
            RebuildTabStrip();
            RebuildBoardTree();
        }

        /// <summary>
        /// An entry not in the list is ignored. Removing an entry that is not selected only prunes
        /// caches and rebuilds the tabs.
        /// </summary>
        private void RemoveHistoryEntry(global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo entry) {
            int index = pinnedModels.IndexOf(entry);
            if (index < 0)
                return;
            bool wasSelected = (entry == selectedBoard);
            DetachPanelCanvas(entry);
            pinnedModels.RemoveAt(index);
            if (!wasSelected) {
                PruneHistory();
                RebuildTabStrip();
                return;
            }
            // selectedBoard is cleared before activating a neighbour, so SaveViewState inside
            // ActivateHistoryEntry does not write into the removed entry.
            selectedBoard = null;
            PruneHistory();
            if (pinnedModels.Count == 0) {
                pendingNet = "";
                netRows.Clear();
                netnameLabel.Text = BuildSelectionHint();
                SetMode(0);
                RebuildTabStrip();
                RebuildBoardTree();
            } else {
                // The neighbour takes the removed index, or the last entry when it was at the end.
                // Example: removing index 2 of 4 activates the old index 3, now at 2; removing
                // index 3 of 4 activates index 2.
                ActivateHistoryEntry(pinnedModels[global::System.Math.Min(index, pinnedModels.Count - 1)]);
            }
        }

        /// <summary>
        /// Version 2 entries save through FillPanelState. Version 1 entries save the drawable's
        /// scale, offsets, rotation and mirror only while board data is loaded. Any other case
        /// saves nothing and leaves HasSavedView unchanged.
        /// </summary>
        private void SaveViewState() {
            if (selectedBoard == null)
                return;
            if (selectedBoard.Version == 2) {
                FillPanelState(selectedBoard);
            } else if (selectedBoard.Version == 1 && boardData != null) {
                selectedBoard.Scale = gambar.Scale;
                selectedBoard.OffsetX = gambar.OffsetX;
                selectedBoard.OffsetY = gambar.OffsetY;
                selectedBoard.Mode = gambar.Putaran;
                // Mode holds the rotation and IsMirrored the mirror flag; RestoreViewState reads
                // them back the same way. HasSavedView marks that a view was saved.
                selectedBoard.IsMirrored = gambar.Mirror;
                selectedBoard.HasSavedView = true;
            }
        }

        /// <summary>
        /// With no selection, no saved view, or a scale of 0 or less, it resets rotation and mirror
        /// and fits the whole board. Otherwise it restores the saved values and sets viewPlaced.
        /// </summary>
        private void RestoreViewState() {
            if (selectedBoard == null || !selectedBoard.HasSavedView || selectedBoard.Scale <= 0f) {
                gambar.Putaran = 0;
                gambar.Mirror = false;
                FitWholeBoardToView();
            } else {
                gambar.Putaran = selectedBoard.Mode;
                gambar.Mirror = selectedBoard.IsMirrored;
                gambar.Scale = selectedBoard.Scale;
                gambar.OffsetX = selectedBoard.OffsetX;
                gambar.OffsetY = selectedBoard.OffsetY;
                viewPlaced = true;
            }
        }

        /// <summary>
        /// Saves the previous board's view, clears the net selection and then sets selectedBoard,
        /// in that order. A null entry returns to mode 0. Version 3 entries take their own path and
        /// skip board switching. Version 2 entries open the guide page, unawaited, and return
        /// before SetMode.
        /// </summary>
        private void ActivateHistoryEntry(global::Valrorio.Lite.App.Pages.PohonRailPage.BoardInfo entry) {
            SaveViewState();
            SelectNet(null);
            selectedBoard = entry;
            if (entry == null) {
                SetMode(0);
                RebuildTabStrip();
                return;
            }
            isPowerBootSelected = entry.IsPowerBoot;
            if (entry.Version == 3) {
                RebuildTabStrip();
                SetMode(3);
                RefreshLayoutState();
                RebuildBoardTree();
                return;
            }
            // The board counts as changed when either Series or Brand differs, ignoring case, from
            // the board currently set in PilihanPapan.Kini.
            bool boardChanged = !global::System.String.Equals(entry.Series, global::Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Tipe, global::System.StringComparison.OrdinalIgnoreCase) || !global::System.String.Equals(entry.Brand, global::Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Merek, global::System.StringComparison.OrdinalIgnoreCase);
            if (boardChanged) {
                SetLoadingState(false, "");
                HideAllPanels();
                // On a board change, the entry's variant is parked in pendingNet, loaded data and
                // keys are cleared, and the new brand and series are set. EvaluateMeasurement
                // falls back to pendingNet when a row has no Berkas.
                pendingNet = entry.Variant;
                netRows.Clear();
                netnameLabel.Text = BuildSelectionHint();
                boardData = null;
                boardKey = "";
                viewPlaced = false;
                global::Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Pasang(entry.Brand, entry.Series);
                isGuideLineMode = (entry.Version == 2);
                AddBoardKeys(entry.Brand, entry.Series);
            }
            RebuildTabStrip();
            if (entry.Version == 2) {
                OpenGuidePageAsync(entry);
                return;
            }
            SetMode(entry.Version);
            RefreshLayoutState();
            // The variant file is shown here only when the board did not change. After a change,
            // the variant stays in pendingNet.
            if (!boardChanged) {
                if (entry.Variant.Length > 0)
                    ShowBoardFile(entry.Variant);
                else {
                    pendingNet = "";
                    netRows.Clear();
                    netnameLabel.Text = BuildSelectionHint();
                }
            }
            if (!boardChanged && entry.Version == 1 && boardData != null) {
                RefreshSelectedBoard();
                kanvas.Invalidate();
            }
            RebuildBoardTree();
        }

        /// <summary>
        /// Moves key to the most-recent end of filterHistory and trims the list to 10. Each trimmed
        /// key is also removed from boardCache. If the oldest key is the current boardKey, it is
        /// put back at the end and trimming stops. Example: 11 keys with boardKey oldest leaves 11.
        /// </summary>
        private void TouchRecentBoard(string key) {
            filterHistory.Remove(key);
            filterHistory.Add(key);
            while (filterHistory.Count > 10) {
                string text = filterHistory[0];
                filterHistory.RemoveAt(0);
                if (global::System.String.Equals(text, boardKey, global::System.StringComparison.OrdinalIgnoreCase)) {
                    filterHistory.Add(text);
                    break;
                }
                boardCache.Remove(text);
            }
        }

        /// <summary>
        /// boardCache keys have the form "Brand/Series". Any key with no pinned entry is removed,
        /// ignoring case, from boardCache, filterHistory and railCache. netRowCache keys starting
        /// with that key plus "|" are removed too. Example: pinning A/X keeps "a/x" and drops "B/Y"
        /// along with "B/Y|…".
        /// </summary>
        private void PruneHistory() {
            global::System.Collections.Generic.List<string> staleKeys = new global::System.Collections.Generic.List<string>();
            // Stale keys are collected first because removing from a Dictionary while enumerating
            // it throws.
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::Valrorio.Lite.App.BoardViewer.BoardData> cached in boardCache) {
                bool inHistory = false;
                for (int i = 0; i < pinnedModels.Count; i++) {
                    if (global::System.String.Equals(pinnedModels[i].Brand + "/" + pinnedModels[i].Series, cached.Key, global::System.StringComparison.OrdinalIgnoreCase))
                        inHistory = true;
                }
                if (!inHistory)
                    staleKeys.Add(cached.Key);
            }
            for (int j = 0; j < staleKeys.Count; j++) {
                boardCache.Remove(staleKeys[j]);
                filterHistory.Remove(staleKeys[j]);
                railCache.Remove(staleKeys[j]);
            }
            global::System.Collections.Generic.List<string> staleRowKeys = new global::System.Collections.Generic.List<string>();
            // Same approach: matching row-cache keys are gathered, then removed after the
            // enumeration ends.
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Collections.Generic.IList<global::Valrorio.Lite.App.Analysis.BarisNet>> cachedRows in netRowCache) {
                for (int k = 0; k < staleKeys.Count; k++) {
                    if (cachedRows.Key.StartsWith(staleKeys[k] + "|", global::System.StringComparison.OrdinalIgnoreCase))
                        staleRowKeys.Add(cachedRows.Key);
                }
            }
            for (int l = 0; l < staleRowKeys.Count; l++)
                netRowCache.Remove(staleRowKeys[l]);
        }

        /// <summary>
        /// A true select sets isSelecting, which this method never clears. A cache hit ends the
        /// call. Otherwise the board is refreshed from its source.
        /// </summary>
        private void OpenBoard(string brand, string type, bool select) {
            if (select)
                isSelecting = true;
            if (TryOpenCachedBoard(brand, type))
                return;
            // A cache miss while isPreparingRails is set opens nothing.
            if (isPreparingRails)
                return;
            RefreshBoard(brand, type);
        }

        /// <summary>
        /// Succeeds only when "brand/type" equals lastNet exactly, with case counted unlike
        /// PruneHistory, and the content service exists. The result is whatever PapanTerbuka
        /// returns for the Bitmap and Ringan package groups.
        /// </summary>
        private bool TryOpenCachedBoard(string brand, string type) {
            if (!global::System.String.Equals(brand + "/" + type, lastNet, global::System.StringComparison.Ordinal))
                return false;
            global::Valrorio.App.Konten.LayananKonten layananKonten = global::Valrorio.Lite.App.Analysis.SumberKonten.Layanan;
            if (layananKonten == null)
                return false;
            return layananKonten.PapanTerbuka(brand, type, global::Valrorio.App.Konten.KelompokPaket.Bitmap | global::Valrorio.App.Konten.KelompokPaket.Ringan);
        }
    }
}
