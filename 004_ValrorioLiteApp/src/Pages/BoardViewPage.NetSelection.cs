using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Graphics.Platform;

namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
	/// <summary>
	/// Show or hide the viewer parts for the current state, then push the display flags into the
	/// drawable.
	/// </summary>
	void ApplyViewerState()
	{
		UpdateViewVisibility();
		UpdateButtonStyle();
		if (boardDrawable == null)
		{
			return;
		}

		boardDrawable.HanyaKonektor = false;
		// Net lines always show outside mode 3; in mode 3 the checkbox decides, and a missing
		// checkbox counts as unchecked.
		boardDrawable.ShowNetLines = PilihanSolusi.Mode != 3 || (showNetLinesCheck != null && showNetLinesCheck.IsChecked);
		if (KartuBoleh)
		{
			boardDrawable.TampilSemuaKartu = isAnimating;
		}
		else
		{
			// When KartuBoleh is off, every pinned, highlighted and cursor state is cleared so
			// nothing from an earlier pick stays drawn.
			boardDrawable.KartuTerpaku = null;
			boardDrawable.KomponenSorot = null;
			boardDrawable.PosisiKursor = null;
			boardDrawable.TampilSemuaKartu = false;
			selectedComponent = null;
		}
	}

	void SetSelectedComponent(ComponentInfo? ag, double ah, double ai)
	{
		bool aj = selectedComponent != null;
		selectedComponent = ag;
		boardDrawable.KomponenSorot = ag;
		boardDrawable.PosisiKursor = ag == null ? null : new PointF((float)ah, (float)ai);
		// A redraw is queued only when something is highlighted now or was before, so clearing an
		// empty highlight costs nothing.
		if (ag != null || aj)
		{
			QueueRedraw();
		}
	}

	void SubscribeDragHandlers()
	{
		boardCanvas.HandlerChanged += AttachDragHandlers;
	}

	void SubscribePointerHandlers()
	{
		boardCanvas.HandlerChanged += AttachPointerHandlers;
	}

	void OnCanvasLayoutChanged(object? sender, EventArgs e)
	{
		// An offset of exactly 0,0 is taken to mean the board has never been fitted, so a layout
		// change fits it once and later layouts keep the user's pan.
		if (boardData != null && boardDrawable.OffsetX == 0 && boardDrawable.OffsetY == 0)
		{
			FitBoardToView();
			boardCanvas.Invalidate();
		}

		ApplyPendingInitialView();
	}

	static string JalurLatar => Path.Combine(FileSystem.AppDataDirectory, "latar-boardview.png");

	void LoadBackgroundImage()
	{
		try
		{
			if (!Preferences.Default.Get("boardview.latar", false))
			{
				return;
			}

			if (!File.Exists(JalurLatar))
			{
				return;
			}

			using FileStream ag = File.OpenRead(JalurLatar);
			boardDrawable.LatarGambar = PlatformImage.FromStream(ag);
		}
		catch (Exception)
		{
			// a picture that will not open is a picture left off the board
			boardDrawable.LatarGambar = null;
		}
	}

	void OnRotate90Clicked(object? sender, EventArgs e)
	{
		if (boardData == null)
		{
			return;
		}

		// the centre of the view, measured before the board turns under it
		float ag = (float)boardCanvas.Width;
		float ah = (float)boardCanvas.Height;
		// Below 24 units the view is too small to find a useful centre, so the board is turned
		// without recentring.
		if (ag < 24f || ah < 24f)
		{
			boardDrawable.Putaran++;
			boardCanvas.Invalidate();
			return;
		}

		(double ai, double aj) = boardDrawable.ScreenToWorld(ag / 2f, ah / 2f);
		boardDrawable.Putaran++;
		boardDrawable.CenterOn(ai, aj, ag, ah);
		Bunyi.TabBerpindah();
		boardCanvas.Invalidate();
	}

	void OnBoardTapped(object? sender, TappedEventArgs e)
	{
		AppShell.SembunyikanRelBilaTampil();
		Point? ag = e.GetPosition(boardCanvas);
		if (ag == null || boardData == null)
		{
			return;
		}

		// 22 is the hit radius around the tap, so a pad is found even when the finger lands
		// slightly beside it.
		Pad? ah = boardDrawable.HitTest((float)ag.Value.X, (float)ag.Value.Y, 22f);
		boardDrawable.KartuTerpaku = KartuBoleh ? ah : null;
		if (ah != null && isAutoFit)
		{
			isAutoFit = false;
			SetSelectedComponent(null, 0, 0);
			UpdateToggleButtons();
		}

		bool ai = IsShiftHeld() && TambahNetBoleh;
		// While the selection is locked, a tap without Shift only moves to the pad's row and
		// leaves the selected nets alone.
		if (isNetSelectionLocked && !ai)
		{
			SelectPadNetRow(ah);
			return;
		}

		if (ah == null)
		{
			InfoNet.TutupTawaran();
			if (!ai)
			{
				UpdateInfoLabel();
			}
		}
		else if (ai && ah.Net is NetInfo ak)
		{
			ToggleNetSelection(ak);
		}
		else
		{
			SelectPad(ah, false);

			NetInfo? al = ah.Net;
			if (al != null && !al.IsGround && al.Name.Length > 0)
			{
				InfoNet.TawarkanDi(boardGrid, e, null, al.Name, new Analysis.KamusNet.Konteks { Papan = boardData }, SearchComponentOrNet);
			}
		}
	}

	static bool IsShiftHeld()
	{
		// Virtual key 16 is Shift; the high bit 0x8000 of GetKeyState is set while the key is held
		// down. user32 exists only on Windows; elsewhere Shift counts as not held.
		return OperatingSystem.IsWindows() && (GetKeyState(16) & 0x8000) != 0;
	}

	static bool TambahNetBoleh => PilihanSolusi.Mode == 0;

	void ToggleNetSelection(NetInfo ag)
	{
		if (!TambahNetBoleh)
		{
			return;
		}

		// After the toggle, continued nets are rebuilt from the origins, so dropping an origin
		// also drops the nets reached through it.
		boardDrawable.JungkitNet(ag);
		RemoveSeriesNetsFromSelection();
		boardDrawable.SelectedPad = null;
		boardDrawable.SelectedComponent = null;
		// The selection counts as locked only while at least one net stays selected.
		isNetSelectionLocked = boardDrawable.NetTerpilih.Count > 0;
		UpdateButtonStyle();
		RefreshSelectionStatus();
		boardCanvas.Invalidate();
	}

	/// <summary>
	/// Selects the given nets plus every net reached from them through series parts. netPairs maps
	/// each added net to its origin net and its Dalam value.
	/// </summary>
	void SelectNetsWithSeries(List<NetInfo> ag)
	{
		netPairs.Clear();
		if (boardData == null)
		{
			SelectNetsPreservingSolo(ag);
			return;
		}

		List<NetInfo> ah = new List<NetInfo>(ag);
		foreach (NetInfo ai in ag)
		{
			foreach (global::Valrorio.Lite.App.BoardViewer.JalurSeri.Sambungan aj in global::Valrorio.Lite.App.BoardViewer.JalurSeri.Lanjutan(boardData, ai))
			{
				// A net already chosen by the user, or already reached from an earlier origin, is
				// not added again, so the first origin wins.
				if (!netPairs.ContainsKey(aj.Net) && !ah.Exists(al => al == aj.Net))
				{
					netPairs[aj.Net] = (ai, aj.Dalam);
					ah.Add(aj.Net);
				}
			}
		}

		SelectNetsPreservingSolo(ah);
		if (netPairs.Count == 0)
		{
			return;
		}

		Dictionary<NetInfo, int> ak = new Dictionary<NetInfo, int>();
		for (int al = 0; al < ag.Count; al++)
		{
			ak[ag[al]] = al;
		}

		// Each net takes the colour number of its origin's position in the input. For example,
		// with input [A, B] and C continued from B, the numbers are [0, 1, 1].
		List<int> am = new List<int>(ah.Count);
		foreach (NetInfo an in ah)
		{
			NetInfo ao = netPairs.TryGetValue(an, out (NetInfo, int) ap) ? ap.Item1 : an;
			// A net with no known origin falls back to colour 0.
			am.Add(ak.TryGetValue(ao, out int aq) ? aq : 0);
		}

		boardDrawable.PatokNomorWarna(am);
		ApplySeriesPartIndices(ah);
	}

	void ApplySeriesPartIndices(IReadOnlyList<NetInfo> ag)
	{
		List<int> ah = new List<int>(ag.Count);
		foreach (NetInfo ai in ag)
		{
			ah.Add(netPairs.TryGetValue(ai, out (NetInfo, int) aj) ? aj.Item2 : 0);
		}

		boardDrawable.PatokDalamSeri(ah);
	}

	/// <summary>
	/// Keeps only the nets the user picked and rebuilds the series continuations from them.
	/// </summary>
	void RemoveSeriesNetsFromSelection()
	{
		IReadOnlyList<NetInfo> ag = boardDrawable.NetTerpilih;
		List<NetInfo> ah = new List<NetInfo>(ag.Count);
		foreach (NetInfo ai in ag)
		{
			if (!netPairs.ContainsKey(ai))
			{
				ah.Add(ai);
			}
		}

		SelectNetsWithSeries(ah);
	}

	void SelectNetsPreservingSolo(List<NetInfo> ag)
	{
		// NetSolo is saved before PilihNet and written back afterwards, so changing the selection
		// leaves it as it was.
		int ah = boardDrawable.NetSolo;
		boardDrawable.PilihNet(ag);
		boardDrawable.NetSolo = ah;
	}

	string DescribeNetWithSeries(NetInfo ag)
	{
		if (boardData == null)
		{
			return ag.Name;
		}

		List<global::Valrorio.Lite.App.BoardViewer.JalurSeri.Sambungan> ah = global::Valrorio.Lite.App.BoardViewer.JalurSeri.Lanjutan(boardData, ag);
		return ah.Count == 0 ? ag.Name : ag.Name + " → " + ah[0].Net.Name;
	}

	void RefreshNetSummary()
	{
		if (boardData == null || boardDrawable == null)
		{
			return;
		}

		IReadOnlyList<NetInfo> ag = boardDrawable.NetTerpilih;
		if (ag.Count == 0)
		{
			boardDrawable.PatokNomorWarna(null);
			SetNetPapan.Kosongkan();
		}
		else
		{
			List<int> ah = new List<int>(ag.Count);
			Dictionary<NetInfo, int> ak = new Dictionary<NetInfo, int>();
			int al = netHistory.Count;
			for (int ai = 0; ai < ag.Count; ai++)
			{
				// Numbers come from the origin net first, then from netHistory, and otherwise from
				// the next free number after the history. With a history of 3, the first new net
				// gets 3 and the next gets 4.
				int aj = -1;
				// a net continued through a series part takes its origin net's number
				if (netPairs.TryGetValue(ag[ai], out (NetInfo, int) am) && ak.TryGetValue(am.Item1, out int an))
				{
					aj = an;
				}

				if (aj < 0)
				{
					for (int ap = 0; ap < netHistory.Count; ap++)
					{
						if (netHistory[ap].Net == ag[ai])
						{
							aj = netHistory[ap].Nomor;
							break;
						}
					}
				}

				if (aj < 0)
				{
					aj = al++;
				}

				ak[ag[ai]] = aj;
				ah.Add(aj);
			}

			boardDrawable.PatokNomorWarna(ah);
			ApplySeriesPartIndices(ag);

			List<BarisNet> ai2 = new List<BarisNet>(ag.Count);
			for (int aj = 0; aj < ag.Count; aj++)
			{
				// Continued nets share their origin's row, so they get no row of their own.
				if (!netPairs.ContainsKey(ag[aj]))
				{
					ai2.Add(BuildNetRow(ag[aj], ah[aj]));
				}
			}

			if (PilihanSolusi.Mode == 3)
			{
				// In mode 3 only the hovered history entry is listed; with no valid hover the
				// panel is emptied.
				if (hoverIndex < 0 || hoverIndex >= netHistory.Count)
				{
					SetNetPapan.Kosongkan();
					return;
				}

				HistoryEntry sorotan = netHistory[hoverIndex];
				ai2 = new List<BarisNet> { BuildNetRow(sorotan.Net, sorotan.Nomor) };
			}

			SetNetPapan.Pasang(boardData.Name, CurrentBoardBrand(), CurrentBoardType(), ComputeBoardHash(), ai2);
		}
	}

	void RefreshSelectionStatus()
	{
		RefreshNetSummary();
		HighlightSelectedNets();
		IReadOnlyList<NetInfo> ag = boardDrawable.NetTerpilih;
		if (ag.Count == 0)
		{
			UpdateInfoLabel();
			return;
		}

		int ah = 0;
		NetInfo? ai = null;
		foreach (NetInfo an in ag)
		{
			if (!netPairs.ContainsKey(an))
			{
				ah++;
				if (ai == null)
				{
					ai = an;
				}
			}
		}

		string aj = netPairs.Count > 0 ? "   |   +" + netPairs.Count + " nets continued through series parts" : "";
		if (ah == 1 && ai != null)
		{
			// Pad counts cover only the single origin net, and the continued nets are mentioned
			// only by their count.
			SetStatusText($"⚡ NET {ai.Name}: {ai.Pads.Count} pads connected." + aj + (isNetSelectionLocked ? "   |   " + GetLockedModeNote() : ""));
			return;
		}

		int al = 0;
		foreach (NetInfo aq in ag)
		{
			al += aq.Pads.Count;
		}

		SetStatusText($"⚡ {ah} nets selected, {al} pads." + aj + (isNetSelectionLocked ? "   |   " + GetLockedModeNote() : "   |   SHIFT+click again to drop one, a plain click goes back to one net."));
	}

	string GetLockedModeNote()
	{
		if (!isLockedByNetList)
		{
			return "🔒 LOCKED — a plain click and search results only move the view. SHIFT+click adds or drops a net, Clear releases everything.";
		}

		return "🔒 LOCKED from a file — a plain click only blinks the pad. SHIFT+click adds a net outside the file, Clear releases everything.";
	}

	void SetStatusText(string ag)
	{
		percentLabel.FormattedText = null;
		percentLabel.Text = ag;
	}

	string ComputeBoardHash()
	{
		// The result is kept in boardHash after the first call, so later calls skip the
		// hashing.
		if (boardHash.Length > 0)
		{
			return boardHash;
		}

		if (boardData == null || boardData.Pads.Count == 0)
		{
			return "";
		}

		List<string> ag = new List<string>(boardData.Pads.Count);
		StringBuilder ah = new StringBuilder(96);
		foreach (Pad ak in boardData.Pads)
		{
			// Coordinates are rounded to thousandths, so 12.3456 becomes 12346 and tiny float
			// noise does not change the hash.
			long al = (long)Math.Round(ak.X * 1000d);
			long am = (long)Math.Round(ak.Y * 1000d);
			ah.Clear();
			ah.Append(ak.Component.Name).Append('\u0001')
				.Append(ak.Net?.Name ?? "").Append('\u0001')
				.Append(al.ToString(CultureInfo.InvariantCulture)).Append('\u0001')
				.Append(am.ToString(CultureInfo.InvariantCulture));
			ag.Add(ah.ToString());
		}

		// sorted first, so the hash does not depend on the order of the file
		ag.Sort(StringComparer.Ordinal);

		byte[] ai = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', ag)));
		// Only the first 8 bytes of the SHA-256 digest are kept, which gives 16 hex characters.
		boardHash = Convert.ToHexString(ai, 0, 8);
		return boardHash;
	}

	string CurrentBoardBrand()
	{
		return PilihanPapan.Kini.Merek ?? "";
	}

	string CurrentBoardType()
	{
		return PilihanPapan.Kini.Tipe ?? "";
	}

	bool RebuildConditionPanel()
	{
		if (boardData == null || controlStack == null)
		{
			return false;
		}

		controlStack.Clear();
		noteLabel.Text = boardData.Name;

		KondisiPapan? o = KatalogKondisi.Untuk(CurrentBoardBrand(), CurrentBoardType());
		if (o != null)
		{
			controlStack.Add(CreateConditionRow(columnHeaders[0], o.NetnameTampil, o.NetnamePersen));
			controlStack.Add(CreateConditionRow(columnHeaders[1], o.DiodaTampil, o.DiodaPersen));
			controlStack.Add(CreateConditionRow(columnHeaders[2], o.KomponenTampil, o.KomponenPersen));
		}
		else
		{
			controlStack.Add(new Label
			{
				Text = "This board has no survey yet — its netname, diode-value and part-name coverage has never been counted.",
				TextColor = Theme.Current.TextGhost,
				FontSize = 12,
				LineBreakMode = LineBreakMode.WordWrap
			});
		}

		bool p = KatalogPapan.BerkasSkema(CurrentBoardBrand(), CurrentBoardType()).Length > 0;
		// NaN means this row has no percentage, so the percent cell is left blank.
		controlStack.Add(CreateConditionRow(columnHeaders[3], p ? TandaMutu.SkemaAda : TandaMutu.SkemaTiada, double.NaN));

		return true;
	}

	static View CreateConditionRow(string nama, string nilai, double persen)
	{
		Color q = TandaMutu.Teks(nilai);
		Grid r = new Grid { ColumnSpacing = 10 };
		r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
		r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		r.Add(new Label
		{
			Text = nama,
			FontSize = 13,
			TextColor = Theme.Current.TextGhost,
			VerticalTextAlignment = TextAlignment.Center
		}, 0, 0);
		r.Add(new Label
		{
			Text = nilai.Length > 0 ? nilai : "—",
			FontSize = 13,
			FontAttributes = FontAttributes.Bold,
			TextColor = q,
			VerticalTextAlignment = TextAlignment.Center
		}, 1, 0);
		r.Add(new Label
		{
			Text = double.IsNaN(persen) ? "" : persen.ToString("0.#", CultureInfo.InvariantCulture) + "%",
			FontSize = 13,
			FontAttributes = FontAttributes.Bold,
			TextColor = q,
			VerticalTextAlignment = TextAlignment.Center
		}, 2, 0);
		return r;
	}

	string BuildConditionSummary()
	{
		string[] ag = TandaMutu.Nama;
		string ah = CurrentBoardBrand();
		string ai = CurrentBoardType();
		bool aj = KatalogPapan.BerkasSkema(ah, ai).Length > 0;
		string ak = ag[3] + " " + (aj ? TandaMutu.SkemaAda : TandaMutu.SkemaTiada);
		KondisiPapan? al = KatalogKondisi.Untuk(ah, ai);
		if (al == null)
		{
			return "no survey yet  ·  " + ak;
		}

		return FormatConditionPart(ag[0], al.NetnameTampil, al.NetnamePersen)
			+ "  ·  " + FormatConditionPart(ag[1], al.DiodaTampil, al.DiodaPersen)
			+ "  ·  " + FormatConditionPart(ag[2], al.KomponenTampil, al.KomponenPersen)
			+ "  ·  " + ak;
	}

	static string FormatConditionPart(string nama, string nilai, double persen)
	{
		// A percentage of zero or below, or NaN, is left out of the text.
		string ag = persen > 0 ? " " + persen.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";
		return nama + " " + (nilai.Length > 0 ? nilai : "—") + ag;
	}

	void UpdateBoardNotes()
	{
		if (!isSyncing || boardData == null)
		{
			return;
		}

		isSyncing = false;
		boardDrawable.Keterangan = BuildConditionSummary();
		boardCanvas.Invalidate();
	}

	void HideInfoPanel(object? sender, EventArgs e)
	{
		infoGrid.IsVisible = false;
	}

	static string GetNetSetFolder()
	{
		string ag = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		string ah = Path.Combine(ag, "VALRORIO");
		// The older "VALRORIO Lite" folder is used only when "VALRORIO" does not exist and it does.
		// The "Net Set" folder is created when missing.
		string ai = Path.Combine(ag, "VALRORIO Lite");
		if (!Directory.Exists(ah) && Directory.Exists(ai))
		{
			ah = ai;
		}

		string aj = Path.Combine(ah, "Net Set");
		Directory.CreateDirectory(aj);
		return aj;
	}

	static string EscapeCsvField(string? teks)
	{
		string ag = teks ?? "";
		// A field holding a comma, quote or line break is wrapped in quotes with its inner quotes
		// doubled, so a"b becomes "a""b".
		return ag.IndexOfAny([',', '"', '\n', '\r']) < 0 ? ag : "\"" + ag.Replace("\"", "\"\"") + "\"";
	}

	static string ToHexColor(Color ag)
	{
		// Each channel is turned into a byte and written as two hex digits, giving a string such
		// as #FF8000.
		return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", ToColorByte(ag.Red), ToColorByte(ag.Green), ToColorByte(ag.Blue));
	}

	static string SanitizeFileName(string ag)
	{
		StringBuilder ah = new StringBuilder(ag.Length);
		foreach (char al in ag)
		{
			ah.Append(Path.GetInvalidFileNameChars().Contains(al) ? '_' : al);
		}

		string ai = ah.ToString().Trim();
		// A name that is empty after trimming falls back to "BOARD".
		return ai.Length != 0 ? ai : "BOARD";
	}

	static void OpenFileInShell(string ag)
	{
		try
		{
			ProcessStartInfo ah = new ProcessStartInfo
			{
				FileName = ag,
				UseShellExecute = true
			};
			Process.Start(ah)?.Dispose();
		}
		catch
		{
		}
	}

	void OnDeferredRefresh(object? sender, EventArgs e)
	{
		// While the page is off screen the refresh is only flagged through isTracking, not run.
		if (!isOnScreen)
		{
			isTracking = true;
			return;
		}

		try
		{
			Dispatcher.Dispatch(StartLoadAsync);
		}
		catch (Exception)
		{
		}
	}

	void ShowSolutionNets(IList<BarisNet> ag, string ah)
	{
		if (boardData == null)
		{
			return;
		}

		Dictionary<string, NetInfo> ai = new Dictionary<string, NetInfo>(StringComparer.Ordinal);
		foreach (NetInfo am in boardData.Nets.Values)
		{
			// Names are matched ordinally; when two nets share a name, the later one wins.
			ai[am.Name] = am;
		}

		lineByName.Clear();
		componentByName.Clear();
		ApplySeriesPartIndices((IReadOnlyList<Pad>?)null);
		List<NetInfo> aj = new List<NetInfo>();
		List<string> ak = new List<string>();
		for (int an = 0; an < ag.Count; an++)
		{
			BarisNet ao = ag[an];
			if (ai.TryGetValue(ao.Nama, out NetInfo? ap))
			{
				lineByName[ao.Nama] = ao;
				aj.Add(ap);
			}
			else
			{
				ak.Add(ao.Nama);
			}
		}

		UpdateNetMatchLabel(ah, aj.Count, ag.Count, ak);
		// When no listed net exists on the board, the current selection is left as it is and only
		// the panel is hidden.
		if (aj.Count == 0)
		{
			SetPanelVisible(false);
			boardCanvas.Invalidate();
			return;
		}

		ClearSelection(false);
		netHistory = new List<HistoryEntry>(aj.Count);
		for (int aq = 0; aq < aj.Count; aq++)
		{
			bool ax = lineByName.TryGetValue(aj[aq].Name, out BarisNet? ar);
			string komponen = ax ? ar!.Komponen : "";
			string dioda = ax ? ar!.Dioda : "";
			// A row with no diode value takes the first one found on the net's pads.
			if (dioda.Length == 0)
			{
				foreach (Pad av in aj[aq].Pads)
				{
					if (av.Dioda.Length > 0)
					{
						dioda = av.Dioda;
						break;
					}
				}
			}

			netHistory.Add(new HistoryEntry(DescribeNetWithSeries(aj[aq]), aj[aq], aq, BoardDrawable.WarnaNet(aq), komponen, dioda));
		}

		netList.ItemsSource = netHistory;
		hoverIndex = -1;
		UpdateResultsLabelVisibility();
		pathLabel.Text = KatalogSolusi.TanpaNomor(ah) + " · " + aj.Count + " NET";
		SetPanelVisible(true);
		searchResultsBorder.IsVisible = false;
		showLabelsCheck.IsChecked = false;
		showLabelsCheck.IsVisible = PilihanSolusi.Mode != 3;
		showNetLinesCheck.IsVisible = PilihanSolusi.Mode == 3;
		showNetLinesCheck.IsChecked = false;
		if (PilihanSolusi.Mode == 3)
		{
			MapComponentsToRows();
			ShowAllNetsOnBoard();
		}

		boardCanvas.Invalidate();
	}

	/// <summary>
	/// Fills only the empty diode, voltage and resistance fields from the pads and stops once all
	/// three are set. A row already in lineByName is updated in place.
	/// </summary>
	BarisNet BuildNetRow(NetInfo ag, int ah)
	{
		if (!lineByName.TryGetValue(ag.Name, out BarisNet? ai))
		{
			ai = new BarisNet { Nama = ag.Name };
		}

		ai.JumlahPad = ag.Pads.Count;
		foreach (Pad ak in ag.Pads)
		{
			if (ai.Dioda.Length == 0 && ak.Dioda.Length > 0)
			{
				ai.Dioda = ak.Dioda;
			}

			if (ai.Volt.Length == 0 && ak.Tegangan.Length > 0)
			{
				ai.Volt = ak.Tegangan;
			}

			if (ai.Ohm.Length == 0 && ak.Resistansi.Length > 0)
			{
				ai.Ohm = ak.Resistansi;
			}

			if (ai.Dioda.Length > 0 && ai.Volt.Length > 0 && ai.Ohm.Length > 0)
			{
				break;
			}
		}

		// The colour comes from the same number used to colour the net on the board, so the row
		// and the drawing match.
		ai.Warna = ToHexColor(BoardDrawable.WarnaNet(ah));
		return ai;
	}

	void UpdateNetMatchLabel(string ag, int ah, int ai, List<string> aj)
	{
		if (detailLabel == null || detailBorder == null)
		{
			return;
		}

		if (string.IsNullOrEmpty(ag))
		{
			detailBorder.IsVisible = false;
			return;
		}

		string ak = KatalogSolusi.TanpaNomor(ag);
		string al = ak + " — " + ah + " of " + ai + " nets exist on this board";
		if (aj.Count > 0)
		{
			al = al + "  ·  " + aj.Count + " missing";
		}

		detailLabel.Text = al;
		detailLabel.TextColor = aj.Count > 0 ? Theme.Current.WarnAccent : Theme.Current.TextGhost;
		ToolTipProperties.SetText(detailBorder, aj.Count == 0
			? ak
			: "Not on this board:\n" + string.Join(", ", aj.Take(40)) + (aj.Count > 40 ? "\n… and " + (aj.Count - 40) + " more." : ""));
		detailBorder.IsVisible = true;
	}
}
