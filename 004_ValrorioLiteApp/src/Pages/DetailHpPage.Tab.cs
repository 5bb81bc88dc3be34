/*
 * Holds the page's set of open tabs: it builds the tab-strip views, opens tabs with a cap of ten,
 * closes them, and frees each tab's resources when it goes. Each tab is a BoardEntry keyed by
 * "title/subtitle" and an optional detail. It saves and restores each tab's view, board camera and
 * highlight through the shared fields activeTab, highlightedPath, focusKey and
 * highlightKind/Text/Items. At most three entries keep a loaded board, and at most two keep their
 * schematic chips parked. It also builds the highlight script added to viewer HTML, and holds the
 * Baris row model and small UI event handlers.
 */
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
	public sealed partial class Baris : INotifyPropertyChanged
	{
		private bool hasChildren;

		public int Tingkat;

		public JenisBaris Jenis;

		private bool isOpen;

		private PropertyChangedEventHandler propertyChanged;

		/// <summary>
		/// Tanda is derived from this flag, so a change also notifies "Tanda".
		/// </summary>
		public bool PunyaAnak
		{
			get
			{
				return hasChildren;
			}
			set
			{
				if (hasChildren != value)
				{
					hasChildren = value;
					RaisePropertyChanged("PunyaAnak");
					RaisePropertyChanged("Tanda");
				}
			}
		}

		public string Teks
		{
			get
			{
				return teks;
			}
			set
			{
				// A null value is stored as "", and the event fires only on an ordinal change, so
				// setting the same text twice raises nothing.
				string text = value ?? "";
				if (!string.Equals(teks, text, StringComparison.Ordinal))
				{
					teks = text;
					RaisePropertyChanged("Teks");
				}
			}
		}

		public bool Terbuka
		{
			get
			{
				return isOpen;
			}
			set
			{
				if (isOpen != value)
				{
					isOpen = value;
					RaisePropertyChanged("Terbuka");
					RaisePropertyChanged("Tanda");
				}
			}
		}

		/// <summary>
		/// The marker depends on both flags: with PunyaAnak true and Terbuka false it is "▸", with
		/// both true it is "▾", and with no children it is "" whatever Terbuka holds.
		/// </summary>
		public string Tanda
		{
			get
			{
				if (PunyaAnak)
				{
					if (!isOpen)
					{
						return "▸";
					}
					return "▾";
				}
				return "";
			}
		}

		public string Ket
		{
			get
			{
				return ket;
			}
			set
			{
				string text = value ?? "";
				if (!string.Equals(ket, text, StringComparison.Ordinal))
				{
					ket = text;
					RaisePropertyChanged("Ket");
				}
			}
		}

		public Color Warna
		{
			get
			{
				return warna;
			}
			set
			{
				// Colors are compared through ColorsEqual, so the event fires only when that check
				// reports a different color.
				if (!ColorsEqual(warna, value))
				{
					warna = value;
					RaisePropertyChanged("Warna");
				}
			}
		}
	}

	private View BuildCloseAllButton()
	{
		Grid grid = new Grid
		{
			ColumnSpacing = 5.0,
			Padding = new Thickness(9.0, 0.0),
			ColumnDefinitions = { new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto) }
		};
		Label iconLabel = new Label
		{
			Text = "\uF367",
			FontFamily = "FluentUI",
			FontSize = 10.0,
			TextColor = Theme.Current.TextDim,
			VerticalTextAlignment = TextAlignment.Center
		};
		Label textLabel = new Label
		{
			Text = Bahasa.Translate("TUTUP SEMUA"),
			FontSize = 11.0,
			FontAttributes = FontAttributes.Bold,
			CharacterSpacing = 0.5,
			TextColor = Theme.Current.TextSecondary,
			VerticalTextAlignment = TextAlignment.Center
		};
		grid.Add(iconLabel, 0, 0);
		grid.Add(textLabel, 1, 0);
		Border border = new Border
		{
			HeightRequest = 30.0,
			Margin = new Thickness(4.0, 0.0, 2.0, 0.0),
			Padding = new Thickness(0.0),
			StrokeThickness = 1.0,
			Stroke = Theme.Current.SurfaceStroke,
			BackgroundColor = Theme.Current.ControlQuiet,
			VerticalOptions = LayoutOptions.Center,
			Content = (View)grid,
			StrokeShape = new RoundRectangle
			{
				CornerRadius = 4.0
			}
		};
		ToolTipProperties.SetText(border, Bahasa.Translate("Tutup seluruh tab yang terbuka"));
		TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
		tapGestureRecognizer.Tapped += OnCloseAllTapped;
		border.GestureRecognizers.Add(tapGestureRecognizer);
		// The border is kept in closeAllControl as well as returned. Tapping it runs CloseAllTabs
		// through OnCloseAllTapped.
		closeAllControl = border;
		return border;
	}

	private void RedrawBoard()
	{
		boardView.Invalidate();
	}

	private View BuildTabRow(BoardEntry entry)
	{
		// The handler ties this page to this entry. The close glyph routes to OnDeselected and the
		// whole border routes to OnSelected.
		ItemTapHandler handler = new ItemTapHandler();
		handler.page = this;
		handler.state = entry;
		bool isActive = handler.state == activeTab;
		Grid grid = new Grid
		{
			ColumnSpacing = 7.0,
			Padding = new Thickness(13.0, 0.0, 10.0, 0.0),
			ColumnDefinitions = { new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto) }
		};
		Label iconLabel = new Label
		{
			Text = "\uF5E1",
			FontFamily = "FluentUI",
			FontSize = 16.0,
			TextColor = (isActive ? Theme.Current.AccentText : Theme.Current.TextDim),
			VerticalTextAlignment = TextAlignment.Center
		};
		Label titleLabel = new Label
		{
			Text = ((handler.state.Detail.Length > 0) ? (handler.state.Title + " " + handler.state.Detail) : (handler.state.Title + " " + handler.state.Subtitle)),
			FontSize = 14.0,
			FontAttributes = ((!isActive) ? FontAttributes.None : FontAttributes.Bold),
			TextColor = (isActive ? Theme.Current.AccentText : Theme.Current.TextSecondary),
			LineBreakMode = LineBreakMode.TailTruncation,
			MaximumWidthRequest = 200.0,
			VerticalTextAlignment = TextAlignment.Center
		};
		ToolTipProperties.SetText(grid, titleLabel.Text);
		Label closeLabel = new Label
		{
			Text = "\uF367",
			FontFamily = "FluentUI",
			FontSize = 12.0,
			TextColor = (isActive ? Theme.Current.AccentText : Theme.Current.TextGhost),
			VerticalTextAlignment = TextAlignment.Center
		};
		TapGestureRecognizer closeTap = new TapGestureRecognizer();
		closeTap.Tapped += handler.OnDeselected;
		closeLabel.GestureRecognizers.Add(closeTap);
		grid.Add(iconLabel, 0, 0);
		grid.Add(titleLabel, 1, 0);
		grid.Add(closeLabel, 2, 0);
		Border border = new Border
		{
			HeightRequest = 34.0,
			Padding = new Thickness(0.0),
			StrokeThickness = 1.0,
			Stroke = (isActive ? Theme.Current.Accent : Theme.Current.SurfaceStroke),
			BackgroundColor = (isActive ? Theme.Current.Selected : Theme.Current.ControlQuiet),
			VerticalOptions = LayoutOptions.Center,
			Content = (View)grid,
			StrokeShape = new RoundRectangle
			{
				CornerRadius = 6.0
			}
		};
		TapGestureRecognizer tabTap = new TapGestureRecognizer();
		tabTap.Tapped += handler.OnSelected;
		border.GestureRecognizers.Add(tabTap);
		return border;
	}

	/// <summary>
	/// Keys match case-insensitively. The active tab is checked first, then the first match in
	/// openTabs is returned. Null or empty keys give null.
	/// </summary>
	private BoardEntry FindTabByKey(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}
		if (activeTab != null && string.Equals(activeTab.Code, key, StringComparison.OrdinalIgnoreCase))
		{
			return activeTab;
		}
		for (int i = 0; i < openTabs.Count; i++)
		{
			if (string.Equals(openTabs[i].Code, key, StringComparison.OrdinalIgnoreCase))
			{
				return openTabs[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Unlike FindTabByKey, this also matches Detail, so tabs with the same key but different
	/// details are distinct. It does not give activeTab priority.
	/// </summary>
	private BoardEntry FindTabByKeyAndSub(string key, string detail)
	{
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}
		for (int i = 0; i < openTabs.Count; i++)
		{
			if (string.Equals(openTabs[i].Code, key, StringComparison.OrdinalIgnoreCase) && string.Equals(openTabs[i].Detail, detail, StringComparison.OrdinalIgnoreCase))
			{
				return openTabs[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Compares by reference, so the entry itself is never counted. Used to tell whether other tabs
	/// still share caches keyed by Code.
	/// </summary>
	private bool HasDuplicateKey(BoardEntry entry)
	{
		for (int i = 0; i < openTabs.Count; i++)
		{
			if (openTabs[i] != entry && string.Equals(openTabs[i].Code, entry.Code, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}

	private void OpenTab(string title, string subtitle, string detail = "")
	{
		// Both title and subtitle must be non-empty, otherwise nothing opens. The key joins them
		// with "/", e.g. "X" and "Y" give "X/Y".
		if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(subtitle))
		{
			string key = title + "/" + subtitle;
			BoardEntry entry = FindTabByKeyAndSub(key, detail ?? "");
			if (entry == null)
			{
				// Before adding, the first non-active tab in list order is removed until fewer
				// than ten remain. If only the active tab is left to remove, the loop stops.
				while (openTabs.Count >= 10)
				{
					BoardEntry oldest = null;
					for (int i = 0; i < openTabs.Count; i++)
					{
						if (openTabs[i] != activeTab)
						{
							oldest = openTabs[i];
							break;
						}
					}
					if (oldest == null)
					{
						break;
					}
					RemoveTab(oldest);
				}
				// A new tab starts with the page's current activeMode and detailLevel.
				entry = new BoardEntry
				{
					Title = title,
					Subtitle = subtitle,
					Code = key,
					Detail = (detail ?? ""),
					activeMode = activeMode,
					detailLevel = detailLevel
				};
				openTabs.Add(entry);
			}
			// An existing matching tab is reused and simply activated.
			ActivateTab(entry);
		}
	}

	private void CloseTab(BoardEntry entry)
	{
		int index = openTabs.IndexOf(entry);
		if (index >= 0)
		{
			// Only closing the active tab picks a new one. Others just redraw the strip.
			bool wasActive = entry == activeTab;
			RemoveTab(entry);
			if (!wasActive)
			{
				RebuildTabs();
				return;
			}
			// activeTab is cleared before ResetView or ActivateTab runs, so the removed entry no
			// longer counts as active there.
			activeTab = null;
			if (openTabs.Count == 0)
			{
				ResetView();
				RebuildTabs();
			}
			else
			{
				// The tab now at the closed index is activated, or the last one. With [A,B,C] and
				// B closed, [A,C] and Min(1,1) pick C. With C closed, [A,B] and Min(2,1) pick B.
				ActivateTab(openTabs[System.Math.Min(index, openTabs.Count - 1)]);
			}
		}
	}

	private void CloseAllTabs()
	{
		// Tabs are removed one by one through RemoveTab, so each gets the same per-tab cleanup as
		// a single close.
		while (openTabs.Count > 0)
		{
			RemoveTab(openTabs[0]);
		}
		activeTab = null;
		ResetView();
		RebuildTabs();
	}

	private void RemoveTab(BoardEntry entry)
	{
		// The entry is taken out of openTabs, the board cache order and the parked list, and its
		// loaded data references are dropped.
		openTabs.Remove(entry);
		boardCacheOrder.Remove(entry);
		UnparkTab(entry);
		ReleaseMultilayer(entry);
		entry.secondaryPackage = null;
		entry.boardData = null;
		entry.sourceCatalog = null;
		entry.package = null;
		entry.PackagePath = "";
		// Caches keyed by Code are shared by tabs with the same key and different details. They
		// are purged only when no other open tab still uses the key.
		if (!HasDuplicateKey(entry))
		{
			detailCache.Remove(entry.Code);
			recentRf.Remove(entry.Code);
			// The loop walks backwards so RemoveAt does not skip the next element.
			for (int i = recentBoards.Count - 1; i >= 0; i--)
			{
				if (string.Equals(recentBoards[i], entry.Code, StringComparison.OrdinalIgnoreCase))
				{
					recentBoards.RemoveAt(i);
				}
			}
		}
	}

	private void ClearAllTabs()
	{
		// Frees each tab's loaded data and parked chips and empties the tab lists. It leaves
		// detailCache, recentRf, recentBoards and the view itself untouched, unlike CloseAllTabs.
		for (int i = 0; i < openTabs.Count; i++)
		{
			ReleaseMultilayer(openTabs[i]);
			openTabs[i].secondaryPackage = null;
			openTabs[i].boardData = null;
			openTabs[i].package = null;
			openTabs[i].PackagePath = "";
			UnparkTab(openTabs[i]);
		}
		openTabs.Clear();
		boardCacheOrder.Clear();
		parkedTabs.Clear();
		activeTab = null;
		RebuildTabs();
	}

	private void ResetView()
	{
		// Both counters change on every reset, so code holding an earlier value can see that a
		// reset happened.
		loadVersion++;
		layoutStep++;
		ClearSchematicChips();
		SetProgress(false, "");
		if (schematicTab != null)
		{
			schematicTab.IsVisible = false;
		}
		// The view returns to mode 1, highlight and focus keys are emptied, and the empty-state
		// panel and hints are shown.
		if (viewMode != 1)
		{
			SetViewMode(1);
		}
		ClearMultilayerContent();
		UpdateLayout();
		highlightedPath = "";
		highlightedGroup = "";
		highlightedItem = "";
		focusKey = "";
		lastKey = "";
		pendingPmicFile = null;
		currentPmicFile = null;
		ClearBoard();
		if (contentRoot != null)
		{
			contentRoot.IsVisible = false;
		}
		RefreshVisibility();
		emptyStatePanel.IsVisible = true;
		busyBar.IsVisible = false;
		hintLabel.IsVisible = true;
		hintLabel.Text = Bahasa.Translate("Pilih TYPE di pohon untuk membuka uraian pinnya.");
		diagramStatusLabel.Text = Bahasa.Translate("Ketuk netname di halaman kiri untuk menyalakannya di sini.");
		RebuildRows();
	}

	/// <summary>
	/// A tab counts as stale when it holds a secondaryPackage taken from a catalog object other
	/// than the current SumberKonten.Katalog, compared by reference.
	/// </summary>
	private bool HasStaleTabs()
	{
		Manifest manifest = SumberKonten.Katalog;
		for (int i = 0; i < openTabs.Count; i++)
		{
			if (openTabs[i].secondaryPackage != null && openTabs[i].sourceCatalog != manifest)
			{
				return true;
			}
		}
		return false;
	}

	private static bool IsBoardMatch(PaketPapan package, string vendor, string model)
	{
		if (package == null)
		{
			return false;
		}
		// The catalog's board id is preferred. When it yields an id, the package's BoardId must
		// match it exactly (ordinal).
		Manifest katalog = SumberKonten.Katalog;
		string boardId = ((katalog == null) ? "" : katalog.BoardId(vendor, model));
		if (!string.IsNullOrEmpty(boardId))
		{
			return string.Equals(package.BoardId, boardId, StringComparison.Ordinal);
		}
		// Without an id, a match is possible only when the content service's current package is
		// this same object. Its PapanAktif must then equal the trimmed "vendor|model", e.g. " V "
		// and "M" give "V|M".
		LayananKonten layanan = SumberKonten.Layanan;
		if (layanan != null && layanan.Paket == package)
		{
			return string.Equals(layanan.PapanAktif, (vendor ?? "").Trim() + "|" + (model ?? "").Trim(), StringComparison.Ordinal);
		}
		return false;
	}

	private PaketPapan GetTabPackage(string key)
	{
		return FindTabByKey(key)?.secondaryPackage;
	}

	private BoardData GetCachedBoard(string key)
	{
		BoardEntry entry = FindTabByKey(key);
		if (entry == null || entry.boardData == null)
		{
			return null;
		}
		// Reading a cached board moves its entry to the end of boardCacheOrder, marking it most
		// recently used.
		boardCacheOrder.Remove(entry);
		boardCacheOrder.Add(entry);
		return entry.boardData;
	}

	private void CacheBoard(string key, BoardData data)
	{
		if (data == null)
		{
			return;
		}
		BoardEntry entry = FindTabByKey(key);
		if (entry != null)
		{
			entry.boardData = data;
			boardCacheOrder.Remove(entry);
			boardCacheOrder.Add(entry);
			// At most three entries keep boardData. The oldest one that is neither the active tab
			// nor the focusKey board is dropped. Example: with [A,B,C] and A active, caching D
			// gives [A,B,C,D], B is evicted, leaving [A,C,D]. If every entry is protected, the
			// loop stops and the count can stay above three.
			while (boardCacheOrder.Count > 3)
			{
				BoardEntry oldest = null;
				for (int i = 0; i < boardCacheOrder.Count; i++)
				{
					BoardEntry candidate = boardCacheOrder[i];
					if (candidate != activeTab && !string.Equals(candidate.Code, focusKey, StringComparison.OrdinalIgnoreCase))
					{
						oldest = candidate;
						break;
					}
				}
				if (oldest == null)
				{
					break;
				}
				oldest.boardData = null;
				boardCacheOrder.Remove(oldest);
			}
		}
	}

	private void SaveActiveTabState()
	{
		BoardEntry entry = activeTab;
		// View state is saved only while the viewer shows this tab (highlightedPath matches) and
		// lastKey differs from its code.
		if (entry != null && string.Equals(highlightedPath, entry.Code, StringComparison.OrdinalIgnoreCase) && !string.Equals(lastKey, entry.Code, StringComparison.OrdinalIgnoreCase))
		{
			entry.hasViewState = true;
			entry.viewMode = viewMode;
			entry.detailLevel = detailLevel;
			entry.activeMode = activeMode;
			// Board camera and highlight are saved only when a board is loaded and it belongs to
			// this tab (focusKey matches).
			if (boardData != null && string.Equals(focusKey, entry.Code, StringComparison.OrdinalIgnoreCase))
			{
				entry.hasBoardState = true;
				// Each board view setting is saved to the entry field of its name. ApplyTabState reads
				// them back, so both methods must be changed together.
				entry.scale = boardDrawable.Scale;
				entry.offsetX = boardDrawable.OffsetX;
				entry.offsetY = boardDrawable.OffsetY;
				entry.yaw3D = boardDrawable.Yaw3D;
				entry.pitch3D = boardDrawable.Pitch3D;
				entry.xray = boardDrawable.Xray;
				entry.mirror = boardDrawable.Mirror;
				entry.showComponents = boardDrawable.ShowKomponen;
				entry.rotation = boardDrawable.Putaran;
				entry.highlightKind = highlightKind;
				entry.HighlightText = highlightText;
				entry.highlightItems = highlightItems;
				// A component highlight (kind 3) with nothing selected or flagged is saved as no
				// highlight.
				if (entry.highlightKind == 3 && !HasHighlightTarget())
				{
					entry.highlightKind = 0;
					entry.HighlightText = "";
				}
			}
		}
	}

	private void RestoreTabState(string key)
	{
		BoardEntry entry = activeTab;
		// The saved state is applied only to the active tab, and only when the key matches both
		// its code and highlightedPath.
		if (entry == null || !entry.hasViewState || !string.Equals(entry.Code, key, StringComparison.OrdinalIgnoreCase) || !string.Equals(highlightedPath, key, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		if (activeMode != entry.activeMode)
		{
			activeMode = entry.activeMode;
			RefreshVisibility();
		}
		detailLevel = entry.detailLevel;
		int mode = entry.viewMode;
		// Mode 2 needs the schematic tab to be visible. Otherwise it falls back to mode 1.
		if (mode == 2 && (schematicTab == null || !schematicTab.IsVisible))
		{
			mode = 1;
		}
		if (mode != viewMode)
		{
			SetViewMode(mode);
		}
		else if (mode == 0)
		{
			RenderDiagram();
		}
	}

	private void ApplyTabState(string key)
	{
		BoardEntry entry = activeTab;
		// Needs saved board state for the active tab and a loaded board.
		if (entry == null || !entry.hasBoardState || boardData == null || !string.Equals(entry.Code, key, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		boardDrawable.Mirror = entry.mirror;
		boardDrawable.Putaran = entry.rotation;
		boardDrawable.Yaw3D = entry.yaw3D;
		boardDrawable.Pitch3D = entry.pitch3D;
		boardDrawable.ShowKomponen = entry.showComponents;
		boardDrawable.Xray = entry.xray;
		// isApplyingHighlight is true only while the Focus calls run. The finally block puts back
		// its earlier value even if a call throws.
		bool wasApplying = isApplyingHighlight;
		isApplyingHighlight = true;
		try
		{
			if (entry.highlightKind == 1)
			{
				FocusNet(entry.HighlightText);
			}
			else if (entry.highlightKind == 2 && entry.highlightItems != null)
			{
				FocusNets(entry.HighlightText, entry.highlightItems);
			}
			else if (entry.highlightKind == 3)
			{
				FocusComponent(entry.HighlightText);
			}
		}
		finally
		{
			isApplyingHighlight = wasApplying;
		}
		// Scale and offsets are applied after the Focus calls, so the saved camera is what remains
		// if those calls move the view.
		boardDrawable.Scale = entry.scale;
		boardDrawable.OffsetX = entry.offsetX;
		boardDrawable.OffsetY = entry.offsetY;
		boardDirty = true;
		if (boardController != null)
		{
			boardController.Refresh();
		}
		UpdateCardVisibility();
		boardView.Invalidate();
	}

	private string InjectTabScript(string html)
	{
		if (string.IsNullOrEmpty(html))
		{
			return html;
		}
		// The script goes just before the last "</body>", found case-insensitively. HTML that is
		// empty or has no such tag is returned unchanged.
		int bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
		if (bodyEnd < 0)
		{
			return html;
		}
		// Each injected page gets a new, increasing number in window.__valrorioHal.
		viewerPageToken++;
		string script = "<script>window.__valrorioHal=" + viewerPageToken.ToString() + ";</script>";
		BoardEntry entry = activeTab;
		// The highlight script is added only when the viewer shows the active tab.
		if (entry != null && string.Equals(highlightedPath, entry.Code, StringComparison.OrdinalIgnoreCase))
		{
			script += BuildHighlightScript(entry);
		}
		return html.Insert(bodyEnd, script);
	}

	private string BuildHighlightScript(BoardEntry entry)
	{
		int kind;
		string text;
		List<string> list;
		// For the board in focus, the live highlight fields are used, and kind 3 without a target
		// counts as none. Other tabs use their saved values.
		if (string.Equals(focusKey, entry.Code, StringComparison.OrdinalIgnoreCase))
		{
			kind = highlightKind;
			text = highlightText;
			list = highlightItems;
			if (kind == 3 && !HasHighlightTarget())
			{
				kind = 0;
			}
		}
		else
		{
			kind = entry.highlightKind;
			text = entry.HighlightText;
			list = entry.highlightItems;
		}
		string highlightCall = "";
		if (kind == 1 && text.Length > 0)
		{
			highlightCall = "sorotLuar(" + EscapeScriptArg(text) + ",'');";
		}
		else if (kind == 2 && list != null && list.Count > 0)
		{
			highlightCall = "sorotLuar(" + EscapeScriptArg(string.Join("\u0001", list)) + ",'');";
		}
		else if (kind == 3 && text.Length > 0)
		{
			// A component highlight passes its text as the second argument instead of the first.
			highlightCall = "sorotLuar(''," + EscapeScriptArg(text) + ");";
		}
		// detailLevel is clamped to 0..2 to index the per-level position arrays.
		int level = System.Math.Clamp(detailLevel, 0, 2);
		string positionCall = "";
		if (entry.hasPosition[level])
		{
			// Invariant culture keeps '.' as the decimal separator in the script, e.g. 1.5 rather
			// than "1,5". Doubled braces are literal braces in string.Format.
			positionCall = string.Format(CultureInfo.InvariantCulture, "if(typeof terap==='function'){{Z={0};PX={1};PY={2};terap();}}", entry.zooms[level], entry.panXs[level], entry.panYs[level]);
		}
		if (highlightCall.Length == 0 && positionCall.Length == 0)
		{
			return "";
		}
		// The highlight call runs only if sorotLuar exists and its errors are caught. The position
		// call checks terap on its own.
		return "<script>try{if(typeof sorotLuar==='function'){" + highlightCall + "}}catch(e){}" + positionCall + "</script>";
	}

	private bool HasHighlightTarget()
	{
		// A target exists when Bendera is set or, failing that, when a component is selected.
		if (boardDrawable.Bendera == null)
		{
			return boardDrawable.SelectedComponent != null;
		}
		return true;
	}

	private static string EscapeScriptArg(string value)
	{
		// Replacing "<" stops text such as "</script>" inside the value from ending the inline
		// script element early.
		return QuoteJsString(value).Replace("<", "\\u003C");
	}

	private void SetHighlight(int kind, string text, IList<string> items)
	{
		highlightKind = kind;
		highlightText = text ?? "";
		// Items are copied, so later changes to the caller's list do not alter the stored
		// highlight.
		highlightItems = ((items == null) ? null : new List<string>(items));
	}

	private void ParkActiveTab()
	{
		BoardEntry entry = FindTabByKey(schematicListType);
		// With no matching tab or no chips, there is nothing to park, so the chips are just
		// cleared.
		if (entry == null || groupChips.Count == 0)
		{
			ClearSchematicChips();
			return;
		}
		// Unparking first drops any earlier parked copy, so the entry is listed once and its old
		// chips are released.
		UnparkTab(entry);
		entry.previews = new List<NetEntry>(groupChips);
		entry.selectedPreview = pendingChip;
		for (int i = 0; i < entry.previews.Count; i++)
		{
			if (entry.previews[i].webView != null)
			{
				// Parked chip web views stay alive but are hidden.
				entry.previews[i].webView.IsVisible = false;
			}
		}
		parkedTabs.Add(entry);
		// loadGeneration changes whenever the chip set is parked, so code holding the old value
		// can tell.
		loadGeneration++;
		schematicListType = "";
		pendingChip = null;
		groupChips.Clear();
		if (chipRow != null)
		{
			chipRow.Clear();
		}
		// At most two tabs stay parked. The oldest non-active one is released through UnparkTab.
		while (parkedTabs.Count > 2)
		{
			BoardEntry oldest = null;
			for (int i = 0; i < parkedTabs.Count; i++)
			{
				if (parkedTabs[i] != activeTab)
				{
					oldest = parkedTabs[i];
					break;
				}
			}
			if (oldest == null)
			{
				break;
			}
			UnparkTab(oldest);
		}
	}

	private NetEntry RestoreParkedTab(BoardEntry entry)
	{
		if (entry == null || entry.previews == null || entry.previews.Count == 0)
		{
			return null;
		}
		groupChips.Clear();
		groupChips.AddRange(entry.previews);
		if (chipRow != null)
		{
			chipRow.Clear();
			for (int i = 0; i < groupChips.Count; i++)
			{
				chipRow.Add(groupChips[i].border);
			}
		}
		// The saved selection is used if it is still among the chips, otherwise the first chip.
		NetEntry result = ((entry.selectedPreview != null && groupChips.Contains(entry.selectedPreview)) ? entry.selectedPreview : groupChips[0]);
		schematicListType = entry.Code;
		schematicListGroup = entry.Title;
		schematicListItem = entry.Subtitle;
		// Clearing previews hands the chips back to the live list, so a later UnparkTab will not
		// release chips that are now in use.
		entry.previews = null;
		entry.selectedPreview = null;
		parkedTabs.Remove(entry);
		return result;
	}

	private void UnparkTab(BoardEntry entry)
	{
		if (entry != null)
		{
			// Saved chips are handed to ReleaseChips before the reference is dropped.
			if (entry.previews != null)
			{
				ReleaseChips(entry.previews);
			}
			entry.previews = null;
			entry.selectedPreview = null;
			parkedTabs.Remove(entry);
		}
	}

	/// <summary>
	/// Each translated label is read once, when the class is initialized.
	/// </summary>
	private static readonly string VendorAllLabel = Bahasa.Translate("(semua vendor)");

	private static readonly string FamilyAllLabel = Bahasa.Translate("(semua keluarga)");

	private static readonly string ChipsetAllLabel = Bahasa.Translate("(semua chipset)");

	private Grid GetSidebarRoot()
	{
		return detailGrid;
	}

	private Grid GetSidebarHost()
	{
		return detailGrid;
	}

	private Grid GetSidebarContainer()
	{
		return detailGrid;
	}

	private void ToggleTreeRequested()
	{
		ToggleTreePanel();
	}

	private void OnTreeToggleTapped(object sender, TappedEventArgs e)
	{
		ToggleTreePanel();
	}

	private void OnVendorPickerChanged(object sender, EventArgs e)
	{
		// The guard skips rebuilding while the pickers are being filled. A vendor change refreshes
		// family, then chipset, then the rows.
		if (!isFillingPicker)
		{
			RefreshFamilyList();
			RefreshChipsetList();
			RebuildRows();
		}
	}

	private void OnFamilyPickerChanged(object sender, EventArgs e)
	{
		if (!isFillingPicker)
		{
			RefreshChipsetList();
			RebuildRows();
		}
	}

	private void OnChipsetPickerChanged(object sender, EventArgs e)
	{
		if (!isFillingPicker)
		{
			RebuildRows();
		}
	}

	internal static int ToByte(float value)
	{
		// Maps 0..1 to 0..255 with rounding and clamping, e.g. 0.5 gives 127.5, which rounds to
		// 128. 1.2 gives 306, which clamps to 255.
		return System.Math.Clamp((int)System.Math.Round(value * 255f), 0, 255);
	}

	private void OnSearchDebounceTick(object sender, EventArgs e)
	{
		// Stopping the timer makes each debounce period rebuild the rows once.
		searchDebounceTimer.Stop();
		RebuildRows();
	}

	private void AttachWheelHandler(object sender, EventArgs e)
	{
		WheelHandlerContext context = new WheelHandlerContext();
		context.page = this;
		// Takes the native element behind boardView. If there is no handler yet, the cast gives
		// null and nothing is attached.
		Microsoft.UI.Xaml.UIElement platformView = (boardView.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement);
		context.element = platformView;
		// wheelHandlerElement keeps the same native element from being subscribed twice.
		if (!(context.element == null) && wheelHandlerElement != context.element)
		{
			wheelHandlerElement = context.element;
			context.element.PointerWheelChanged += context.OnWheel;
		}
	}

	private void OnFlowAnimationTick(object sender, EventArgs e)
	{
		// The phase wraps into [0,1), e.g. 0.99 + 0.0825 = 1.0725 becomes 0.0725.
		boardDrawable.FaseAliran += 0.0825f;
		if (boardDrawable.FaseAliran >= 1f)
		{
			boardDrawable.FaseAliran -= 1f;
		}
		boardView.Invalidate();
	}

	private void OnPowerSocTabClicked(object sender, EventArgs e)
	{
		SetMode(0);
	}

	private void OnTransceiverTabClicked(object sender, EventArgs e)
	{
		SetMode(1);
	}

	private void OnUiCameraTabClicked(object sender, EventArgs e)
	{
		SetMode(2);
	}

	private void OnCloseAllTapped(object sender, TappedEventArgs e)
	{
		CloseAllTabs();
	}
}
