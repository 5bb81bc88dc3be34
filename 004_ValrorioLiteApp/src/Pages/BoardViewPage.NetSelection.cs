/*
 * Handles net and pad selection on the board canvas, plus the panels and status text that report
 * it. A tap goes through OnBoardTapped, which hit-tests a pad and then selects it, toggles its net
 * (Shift in mode 0) or, while the selection is locked, only picks the matching list row. Net
 * selections pass through SelectNetsWithSeries, which adds the nets reached through series parts
 * and records them in netPairs with their origin and depth. RefreshNetSummary and
 * RefreshSelectionStatus then read netPairs, together with the netHistory built by
 * ShowSolutionNets, to give out colour numbers, panel rows and status text. Board condition rows,
 * a cached board fingerprint and a few file and CSV helpers complete the part.
 */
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
	/// Refreshes visibility and button styling first, so those run even before the drawable exists;
	/// the drawable settings after that need it.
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
		// Mode 0 always shows net lines whatever the checkbox says; mode 3 shows them only when
		// the checkbox exists and is checked.
		boardDrawable.ShowNetLines = PilihanSolusi.Mode != 3 || (showNetLinesCheck != null && showNetLinesCheck.IsChecked);
		// When cards are not allowed, every hover and pin state is wiped so no stale card or
		// highlight stays drawn.
		if (KartuBoleh)
		{
			boardDrawable.TampilSemuaKartu = isAnimating;
		}
		else
		{
			boardDrawable.KartuTerpaku = null;
			boardDrawable.KomponenSorot = null;
			boardDrawable.PosisiKursor = null;
			boardDrawable.TampilSemuaKartu = false;
			selectedComponent = null;
		}
	}

	/// <summary>
	/// The cursor point is stored only with a component; a null component clears it. A redraw is
	/// queued only if a component is set now or was set before, so moving over empty board with
	/// nothing selected causes no redraw.
	/// </summary>
	void SetSelectedComponent(ComponentInfo? component, double x, double y)
	{
		bool hadComponent = selectedComponent != null;
		selectedComponent = component;
		boardDrawable.KomponenSorot = component;
		boardDrawable.PosisiKursor = component == null ? null : new PointF((float)x, (float)y);
		if (component != null || hadComponent)
		{
			QueueRedraw();
		}
	}

	void SubscribeDragHandlers()
	{
		// HandlerChanged fires when the platform handler is attached, which is when the native
		// drag hooks can be added.
		boardCanvas.HandlerChanged += AttachDragHandlers;
	}

	void SubscribePointerHandlers()
	{
		boardCanvas.HandlerChanged += AttachPointerHandlers;
	}

	/// <summary>
	/// Both offsets at zero is taken as a board that was never placed, so it is fitted once; after
	/// any pan or fit the offset is non-zero and later layout changes keep the view.
	/// </summary>
	void OnCanvasLayoutChanged(object? sender, EventArgs e)
	{
		if (boardData != null && boardDrawable.OffsetX == 0 && boardDrawable.OffsetY == 0)
		{
			FitBoardToView();
			boardCanvas.Invalidate();
		}

		// Runs on every layout change, whether or not the fit happened.
		ApplyPendingInitialView();
	}

	static string JalurLatar => Path.Combine(FileSystem.AppDataDirectory, "latar-boardview.png");

	/// <summary>
	/// The image is read only when the preference flag is on and the file exists; any read or
	/// decode error leaves no background instead of failing the page.
	/// </summary>
	void LoadBackgroundImage()
	{
		try
		{
			if (!Preferences.Default.Get(BackgroundAssetKey, false))
			{
				return;
			}

			if (!File.Exists(JalurLatar))
			{
				return;
			}

			using FileStream stream = File.OpenRead(JalurLatar);
			boardDrawable.LatarGambar = PlatformImage.FromStream(stream);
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
		float width = (float)boardCanvas.Width;
		float height = (float)boardCanvas.Height;
		// Below 24 px in either direction the centre point is not reliable, so the board turns
		// without re-centring and without the sound.
		if (width < 24f || height < 24f)
		{
			boardDrawable.Putaran++;
			boardCanvas.Invalidate();
			return;
		}

		(double centerX, double centerY) = boardDrawable.ScreenToWorld(width / 2f, height / 2f);
		boardDrawable.Putaran++;
		boardDrawable.CenterOn(centerX, centerY, width, height);
		Bunyi.TabBerpindah();
		boardCanvas.Invalidate();
	}

	void OnBoardTapped(object? sender, TappedEventArgs e)
	{
		AppShell.SembunyikanRelBilaTampil();
		Point? position = e.GetPosition(boardCanvas);
		if (position == null || boardData == null)
		{
			return;
		}

		Pad? pad = boardDrawable.HitTest((float)position.Value.X, (float)position.Value.Y, 22f);
		// A tap on empty board sets the pinned card to null, which unpins it.
		boardDrawable.KartuTerpaku = KartuBoleh ? pad : null;
		// Tapping a pad ends auto-fit, so the view stops refitting over the user's choice.
		if (pad != null && isAutoFit)
		{
			isAutoFit = false;
			SetSelectedComponent(null, 0, 0);
			UpdateToggleButtons();
		}

		// Shift only counts in solution mode 0; on other platforms IsShiftHeld is always false, so
		// this is always false there.
		bool addNet = IsShiftHeld() && TambahNetBoleh;
		// While locked, a plain tap does not change the selection; a Shift tap in mode 0 falls
		// through and toggles the net.
		if (isNetSelectionLocked && !addNet)
		{
			SelectPadNetRow(pad);
			return;
		}

		if (pad == null)
		{
			InfoNet.TutupTawaran();
			// During a Shift tap on empty board the label is left alone, so the multi-net status
			// stays.
			if (!addNet)
			{
				UpdateInfoLabel();
			}
		}
		else if (addNet && pad.Net is NetInfo padNet)
		{
			ToggleNetSelection(padNet);
		}
		else
		{
			SelectPad(pad, false);

			NetInfo? net = pad.Net;
			// Ground nets and unnamed nets get no lookup offer.
			if (net != null && !net.IsGround && net.Name.Length > 0)
			{
				InfoNet.TawarkanDi(boardGrid, e, null, net.Name, new Analysis.KamusNet.Konteks { Papan = boardData }, SearchComponentOrNet);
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

	/// <summary>
	/// After the drawable flips the net, RemoveSeriesNetsFromSelection rebuilds the continuations
	/// from the origins that remain, so the series nets of a dropped origin go with it. The lock
	/// holds as long as any net stays selected.
	/// </summary>
	void ToggleNetSelection(NetInfo net)
	{
		if (!TambahNetBoleh)
		{
			return;
		}

		boardDrawable.JungkitNet(net);
		RemoveSeriesNetsFromSelection();
		boardDrawable.SelectedPad = null;
		boardDrawable.SelectedComponent = null;
		isNetSelectionLocked = boardDrawable.NetTerpilih.Count > 0;
		UpdateButtonStyle();
		RefreshSelectionStatus();
		boardCanvas.Invalidate();
	}

	/// <summary>
	/// netPairs is rebuilt from nothing on each call. For each origin, each continuation not
	/// already selected is stored with its origin and depth; the first origin to reach a net keeps
	/// it.
	/// </summary>
	void SelectNetsWithSeries(List<NetInfo> nets)
	{
		netPairs.Clear();
		if (boardData == null)
		{
			SelectNetsPreservingSolo(nets);
			return;
		}

		List<NetInfo> all = new List<NetInfo>(nets);
		foreach (NetInfo origin in nets)
		{
			foreach (global::Valrorio.Lite.App.BoardViewer.JalurSeri.Sambungan link in global::Valrorio.Lite.App.BoardViewer.JalurSeri.Lanjutan(boardData, origin))
			{
				if (!netPairs.ContainsKey(link.Net) && !all.Exists(n => n == link.Net))
				{
					netPairs[link.Net] = (origin, link.Dalam);
					all.Add(link.Net);
				}
			}
		}

		SelectNetsPreservingSolo(all);
		if (netPairs.Count == 0)
		{
			return;
		}

		// Each net takes the position of its origin in the input list as its colour number.
		// Example: nets [A, B] where B continues into C gives all = [A, B, C] and colours [0, 1,
		// 1].
		Dictionary<NetInfo, int> positionByNet = new Dictionary<NetInfo, int>();
		for (int n = 0; n < nets.Count; n++)
		{
			positionByNet[nets[n]] = n;
		}

		List<int> colorNumbers = new List<int>(all.Count);
		foreach (NetInfo net in all)
		{
			NetInfo origin = netPairs.TryGetValue(net, out (NetInfo, int) pair) ? pair.Item1 : net;
			// A net whose origin has no position falls back to colour 0.
			colorNumbers.Add(positionByNet.TryGetValue(origin, out int position) ? position : 0);
		}

		boardDrawable.PatokNomorWarna(colorNumbers);
		ApplySeriesPartIndices(all);
	}

	/// <summary>
	/// Depths follow the order of the list given; a net that is not a continuation gets depth 0.
	/// </summary>
	void ApplySeriesPartIndices(IReadOnlyList<NetInfo> nets)
	{
		List<int> depths = new List<int>(nets.Count);
		foreach (NetInfo net in nets)
		{
			depths.Add(netPairs.TryGetValue(net, out (NetInfo, int) pair) ? pair.Item2 : 0);
		}

		boardDrawable.PatokDalamSeri(depths);
	}

	/// <summary>
	/// Keeps only the origin nets (those not in netPairs) and selects again, which recomputes every
	/// continuation.
	/// </summary>
	void RemoveSeriesNetsFromSelection()
	{
		IReadOnlyList<NetInfo> selected = boardDrawable.NetTerpilih;
		List<NetInfo> origins = new List<NetInfo>(selected.Count);
		foreach (NetInfo net in selected)
		{
			if (!netPairs.ContainsKey(net))
			{
				origins.Add(net);
			}
		}

		SelectNetsWithSeries(origins);
	}

	/// <summary>
	/// NetSolo is saved before PilihNet and restored after it, so changing the selection keeps the
	/// solo setting.
	/// </summary>
	void SelectNetsPreservingSolo(List<NetInfo> nets)
	{
		int solo = boardDrawable.NetSolo;
		boardDrawable.PilihNet(nets);
		boardDrawable.NetSolo = solo;
	}

	string DescribeNetWithSeries(NetInfo net)
	{
		if (boardData == null)
		{
			return net.Name;
		}

		List<global::Valrorio.Lite.App.BoardViewer.JalurSeri.Sambungan> continuations = global::Valrorio.Lite.App.BoardViewer.JalurSeri.Lanjutan(boardData, net);
		// Only the first continuation is named, e.g. "A → B".
		return continuations.Count == 0 ? net.Name : net.Name + " → " + continuations[0].Net.Name;
	}

	/// <summary>
	/// Colour numbers follow three rules in turn: a continuation takes its origin's number, a net
	/// already in netHistory takes that entry's number, and any other net gets a new number
	/// counting up from netHistory.Count. Example: with three history entries, [X (history 1), Y,
	/// Z] gives [1, 3, 4].
	/// </summary>
	void RefreshNetSummary()
	{
		if (boardData == null || boardDrawable == null)
		{
			return;
		}

		IReadOnlyList<NetInfo> nets = boardDrawable.NetTerpilih;
		if (nets.Count == 0)
		{
			boardDrawable.PatokNomorWarna(null);
			SetNetPapan.Kosongkan();
		}
		else
		{
			List<int> colorNumbers = new List<int>(nets.Count);
			Dictionary<NetInfo, int> numberByNet = new Dictionary<NetInfo, int>();
			int nextNumber = netHistory.Count;
			for (int i = 0; i < nets.Count; i++)
			{
				int number = -1;
				// a net continued through a series part takes its origin net's number
				if (netPairs.TryGetValue(nets[i], out (NetInfo, int) pair) && numberByNet.TryGetValue(pair.Item1, out int originNumber))
				{
					number = originNumber;
				}

				if (number < 0)
				{
					for (int k = 0; k < netHistory.Count; k++)
					{
						if (netHistory[k].Net == nets[i])
						{
							number = netHistory[k].Nomor;
							break;
						}
					}
				}

				if (number < 0)
				{
					number = nextNumber++;
				}

				numberByNet[nets[i]] = number;
				colorNumbers.Add(number);
			}

			boardDrawable.PatokNomorWarna(colorNumbers);
			ApplySeriesPartIndices(nets);

			List<BarisNet> rows = new List<BarisNet>(nets.Count);
			// Continuation nets get no row of their own; only origins are listed. The loop
			// variable is a list index.
			for (int number = 0; number < nets.Count; number++)
			{
				if (!netPairs.ContainsKey(nets[number]))
				{
					rows.Add(BuildNetRow(nets[number], colorNumbers[number]));
				}
			}

			// In mode 3 the panel shows only the hovered history entry, and is emptied when
			// nothing valid is hovered.
			if (PilihanSolusi.Mode == 3)
			{
				if (hoverIndex < 0 || hoverIndex >= netHistory.Count)
				{
					SetNetPapan.Kosongkan();
					return;
				}

				HistoryEntry sorotan = netHistory[hoverIndex];
				rows = new List<BarisNet> { BuildNetRow(sorotan.Net, sorotan.Nomor) };
			}

			SetNetPapan.Pasang(boardData.Name, CurrentBoardBrand(), CurrentBoardType(), ComputeBoardHash(), rows);
		}
	}

	void RefreshSelectionStatus()
	{
		RefreshNetSummary();
		HighlightSelectedNets();
		IReadOnlyList<NetInfo> nets = boardDrawable.NetTerpilih;
		if (nets.Count == 0)
		{
			UpdateInfoLabel();
			return;
		}

		// Origins are counted apart from continuations, so the message counts what the user
		// picked.
		int originCount = 0;
		NetInfo? firstOrigin = null;
		foreach (NetInfo net in nets)
		{
			if (!netPairs.ContainsKey(net))
			{
				originCount++;
				if (firstOrigin == null)
				{
					firstOrigin = net;
				}
			}
		}

		string seriesNote = netPairs.Count > 0 ? "   |   +" + netPairs.Count + " nets continued through series parts" : "";
		if (originCount == 1 && firstOrigin != null)
		{
			SetStatusText($"⚡ NET {firstOrigin.Name}: {firstOrigin.Pads.Count} pads connected." + seriesNote + (isNetSelectionLocked ? "   |   " + GetLockedModeNote() : ""));
			return;
		}

		// The pad total adds up every selected net, continuations included.
		int padCount = 0;
		foreach (NetInfo net in nets)
		{
			padCount += net.Pads.Count;
		}

		SetStatusText($"⚡ {originCount} nets selected, {padCount} pads." + seriesNote + (isNetSelectionLocked ? "   |   " + GetLockedModeNote() : "   |   SHIFT+click again to drop one, a plain click goes back to one net."));
	}

	string GetLockedModeNote()
	{
		if (!isLockedByNetList)
		{
			return "🔒 LOCKED — a plain click and search results only move the view. SHIFT+click adds or drops a net, Clear releases everything.";
		}

		return "🔒 LOCKED from a file — a plain click only blinks the pad. SHIFT+click adds a net outside the file, Clear releases everything.";
	}

	void SetStatusText(string text)
	{
		percentLabel.FormattedText = null;
		percentLabel.Text = text;
	}

	/// <summary>
	/// Each pad is written as component name, net name and coordinates scaled by 1000 and rounded
	/// (12.5 becomes 12500), joined by U+0001. The lines are sorted with ordinal comparison and
	/// joined with newlines. SHA-256 runs over the UTF-8 bytes, and the first 8 bytes become 16
	/// uppercase hex characters.
	/// </summary>
	string ComputeBoardHash()
	{
		// The result is kept in boardHash after the first call, so later calls skip the
		// hashing.
		if (boardHash.Length > 0)
		{
			return boardHash;
		}

		// An empty result is not cached, so a later call with pads present still hashes.
		if (boardData == null || boardData.Pads.Count == 0)
		{
			return "";
		}

		List<string> lines = new List<string>(boardData.Pads.Count);
		StringBuilder builder = new StringBuilder(96);
		foreach (Pad pad in boardData.Pads)
		{
			long x = (long)Math.Round(pad.X * 1000d);
			long y = (long)Math.Round(pad.Y * 1000d);
			builder.Clear();
			builder.Append(pad.Component.Name).Append('\u0001')
				.Append(pad.Net?.Name ?? "").Append('\u0001')
				.Append(x.ToString(CultureInfo.InvariantCulture)).Append('\u0001')
				.Append(y.ToString(CultureInfo.InvariantCulture));
			lines.Add(builder.ToString());
		}

		// sorted first, so the hash does not depend on the order of the file
		lines.Sort(StringComparer.Ordinal);

		byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines)));
		boardHash = Convert.ToHexString(digest, 0, 8);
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

	/// <summary>
	/// Returns false only when there is no board or no stack. Otherwise it shows three survey rows
	/// (or a note when the board has no survey) and always adds a schematic row.
	/// </summary>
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
		// NaN as percent leaves the percent cell of this row blank.
		controlStack.Add(CreateConditionRow(columnHeaders[3], p ? TandaMutu.SkemaAda : TandaMutu.SkemaTiada, double.NaN));

		return true;
	}

	/// <summary>
	/// Three columns: a 112-unit name, a value that takes the remaining width, and a percent sized
	/// to its text. Value and percent share the colour TandaMutu.Teks gives for the value. An empty
	/// value shows as a dash, and the percent prints like "87.4%" or "87%".
	/// </summary>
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

	/// <summary>
	/// The same data as the condition panel, on one line with " · " between parts; with no survey
	/// only the schematic part follows the note.
	/// </summary>
	string BuildConditionSummary()
	{
		string[] labels = TandaMutu.Nama;
		string brand = CurrentBoardBrand();
		string type = CurrentBoardType();
		bool hasSchematic = KatalogPapan.BerkasSkema(brand, type).Length > 0;
		string schematicPart = labels[3] + " " + (hasSchematic ? TandaMutu.SkemaAda : TandaMutu.SkemaTiada);
		KondisiPapan? condition = KatalogKondisi.Untuk(brand, type);
		if (condition == null)
		{
			return "no survey yet  ·  " + schematicPart;
		}

		return FormatConditionPart(labels[0], condition.NetnameTampil, condition.NetnamePersen)
			+ "  ·  " + FormatConditionPart(labels[1], condition.DiodaTampil, condition.DiodaPersen)
			+ "  ·  " + FormatConditionPart(labels[2], condition.KomponenTampil, condition.KomponenPersen)
			+ "  ·  " + schematicPart;
	}

	static string FormatConditionPart(string nama, string nilai, double persen)
	{
		// Zero, negative and NaN percents all fail this test, so no percent is printed.
		string percentText = persen > 0 ? " " + persen.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";
		return nama + " " + (nilai.Length > 0 ? nilai : "—") + percentText;
	}

	/// <summary>
	/// Works once for each time isSyncing is set; the flag is cleared before the caption is set.
	/// </summary>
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
		string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		string root = Path.Combine(documents, "VALRORIO");
		// The older "VALRORIO Lite" folder is used only when "VALRORIO" does not exist and it does.
		// The "Net Set" folder is created when missing.
		string liteRoot = Path.Combine(documents, "VALRORIO Lite");
		if (!Directory.Exists(root) && Directory.Exists(liteRoot))
		{
			root = liteRoot;
		}

		string folder = Path.Combine(root, "Net Set");
		Directory.CreateDirectory(folder);
		return folder;
	}

	/// <summary>
	/// A field is quoted only when it holds a comma, quote, CR or LF, and inner quotes are doubled:
	/// a"b becomes "a""b". Null writes as an empty field.
	/// </summary>
	static string EscapeCsvField(string? teks)
	{
		string text = teks ?? "";
		return text.IndexOfAny([',', '"', '\n', '\r']) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
	}

	static string ToHexColor(Color color)
	{
		// Produces "#RRGGBB" with two uppercase hex digits for each channel; alpha is dropped.
		return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", ToColorByte(color.Red), ToColorByte(color.Green), ToColorByte(color.Blue));
	}

	/// <summary>
	/// Each invalid filename character becomes '_', and the result is trimmed; if nothing is left,
	/// "BOARD" is used.
	/// </summary>
	static string SanitizeFileName(string name)
	{
		StringBuilder builder = new StringBuilder(name.Length);
		foreach (char c in name)
		{
			builder.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
		}

		string result = builder.ToString().Trim();
		return result.Length != 0 ? result : "BOARD";
	}

	/// <summary>
	/// Shell execute opens the path with the system's associated program. The process handle is
	/// disposed at once without waiting, and any launch error is ignored.
	/// </summary>
	static void OpenFileInShell(string path)
	{
		try
		{
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = path,
				UseShellExecute = true
			};
			Process.Start(startInfo)?.Dispose();
		}
		catch
		{
		}
	}

	void OnDeferredRefresh(object? sender, EventArgs e)
	{
		// Off screen, the load is not started; isTracking is set instead.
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

	/// <summary>
	/// Rows are matched to board nets by exact ordinal name; if two nets share a name, the last one
	/// in the board's net collection wins. When nothing matches, the current selection is kept and
	/// only the panel is hidden.
	/// </summary>
	void ShowSolutionNets(IList<BarisNet> rows, string solutionName)
	{
		if (boardData == null)
		{
			return;
		}

		Dictionary<string, NetInfo> netByName = new Dictionary<string, NetInfo>(StringComparer.Ordinal);
		foreach (NetInfo net in boardData.Nets.Values)
		{
			netByName[net.Name] = net;
		}

		lineByName.Clear();
		componentByName.Clear();
		ApplySeriesPartIndices((IReadOnlyList<Pad>?)null);
		List<NetInfo> found = new List<NetInfo>();
		List<string> missing = new List<string>();
		for (int i = 0; i < rows.Count; i++)
		{
			BarisNet row = rows[i];
			if (netByName.TryGetValue(row.Nama, out NetInfo? match))
			{
				lineByName[row.Nama] = row;
				found.Add(match);
			}
			else
			{
				missing.Add(row.Nama);
			}
		}

		UpdateNetMatchLabel(solutionName, found.Count, rows.Count, missing);
		if (found.Count == 0)
		{
			SetPanelVisible(false);
			boardCanvas.Invalidate();
			return;
		}

		ClearSelection(false);
		// History numbers and colours follow the order of the matched nets, which is the order of
		// the rows, with missing rows skipped.
		netHistory = new List<HistoryEntry>(found.Count);
		for (int i = 0; i < found.Count; i++)
		{
			bool hasRow = lineByName.TryGetValue(found[i].Name, out BarisNet? listedRow);
			string komponen = hasRow ? listedRow!.Komponen : "";
			string dioda = hasRow ? listedRow!.Dioda : "";
			// A row with no diode value takes the first non-empty diode from the net's pads.
			if (dioda.Length == 0)
			{
				foreach (Pad pad in found[i].Pads)
				{
					if (pad.Dioda.Length > 0)
					{
						dioda = pad.Dioda;
						break;
					}
				}
			}

			netHistory.Add(new HistoryEntry(DescribeNetWithSeries(found[i]), found[i], i, BoardDrawable.WarnaNet(i), komponen, dioda));
		}

		netList.ItemsSource = netHistory;
		// -1 means nothing is hovered, which mode 3 in RefreshNetSummary treats as an empty panel.
		hoverIndex = -1;
		UpdateResultsLabelVisibility();
		pathLabel.Text = KatalogSolusi.TanpaNomor(solutionName) + " · " + found.Count + " NET";
		SetPanelVisible(true);
		searchResultsBorder.IsVisible = false;
		showLabelsCheck.IsChecked = false;
		// Mode 3 swaps the labels checkbox for the net-lines checkbox, and both start unchecked.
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
	/// The row stored in lineByName is reused and changed in place; an unlisted net gets a new row.
	/// Values already on the row are kept, and each empty one takes the first non-empty value from
	/// the pads. The scan stops once diode, volt and ohm are all filled.
	/// </summary>
	BarisNet BuildNetRow(NetInfo net, int colorIndex)
	{
		if (!lineByName.TryGetValue(net.Name, out BarisNet? row))
		{
			row = new BarisNet { Nama = net.Name };
		}

		row.JumlahPad = net.Pads.Count;
		foreach (Pad pad in net.Pads)
		{
			if (row.Dioda.Length == 0 && pad.Dioda.Length > 0)
			{
				row.Dioda = pad.Dioda;
			}

			if (row.Volt.Length == 0 && pad.Tegangan.Length > 0)
			{
				row.Volt = pad.Tegangan;
			}

			if (row.Ohm.Length == 0 && pad.Resistansi.Length > 0)
			{
				row.Ohm = pad.Resistansi;
			}

			if (row.Dioda.Length > 0 && row.Volt.Length > 0 && row.Ohm.Length > 0)
			{
				break;
			}
		}

		row.Warna = ToHexColor(BoardDrawable.WarnaNet(colorIndex));
		return row;
	}

	/// <summary>
	/// Shows text like "title — 3 of 5 nets exist on this board · 2 missing" in the warning colour
	/// when any are missing. The tooltip names at most 40 missing nets: with 45 missing it lists 40
	/// and adds "… and 5 more."
	/// </summary>
	void UpdateNetMatchLabel(string solutionName, int foundCount, int listedCount, List<string> missing)
	{
		if (detailLabel == null || detailBorder == null)
		{
			return;
		}

		// With no solution name the detail strip is hidden instead of showing a count.
		if (string.IsNullOrEmpty(solutionName))
		{
			detailBorder.IsVisible = false;
			return;
		}

		string title = KatalogSolusi.TanpaNomor(solutionName);
		string text = title + " — " + foundCount + " of " + listedCount + " nets exist on this board";
		if (missing.Count > 0)
		{
			text = text + "  ·  " + missing.Count + " missing";
		}

		detailLabel.Text = text;
		detailLabel.TextColor = missing.Count > 0 ? Theme.Current.WarnAccent : Theme.Current.TextGhost;
		ToolTipProperties.SetText(detailBorder, missing.Count == 0
			? title
			: "Not on this board:\n" + string.Join(", ", missing.Take(40)) + (missing.Count > 40 ? "\n… and " + (missing.Count - 40) + " more." : ""));
		detailBorder.IsVisible = true;
	}
}
