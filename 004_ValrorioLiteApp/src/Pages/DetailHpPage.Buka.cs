/*
 * Loads and shows the detail for a selected board type: a PMIC pin description, RF data and a
 * board layout, read from a downloaded package and parsed off the UI thread. The methods share
 * version counters (loadVersion, itemLoadVersion, layoutStep/reloadStep). Each async call keeps
 * its own copy and checks it again after every await, so results from an older selection are
 * dropped. OpenReferenceAsync is the main path: it serves from detailCache when it can, and
 * otherwise downloads, parses, caches and shows the result. ReloadBoardAsync redraws only the
 * board, and LoadItemAsync fills the PMIC detail for a tab entry. LoadSchematicChipAsync gives
 * each chip its own lazily created WebView, and ResolveRefAsync sends net searches into the
 * selected chip's view.
 */
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
	/// <summary>
	/// The selection key is "group/item", compared ignoring case; for example group "A" and item
	/// "B" give "A/B".
	/// </summary>
	private async void OpenReferenceAsync(string? group, string? item)
	{
		if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(item))
		{
			return;
		}
		string path = group + "/" + item;
		// Only a change to a different path resets the view: the active tab is parked, progress is
		// cleared and mode 1 is restored when a block diagram tab exists.
		if (!string.Equals(path, highlightedPath, StringComparison.OrdinalIgnoreCase))
		{
			ParkActiveTab();
			SetProgress(false, "");
			if (viewMode != 1 && blockDiagramTab != null)
			{
				SetViewMode(1);
			}
			pendingPmicFile = null;
			currentTypeName = null;
		}
		// On a cache hit, bumping loadVersion makes any load still running stop at its next check.
		// The board is reloaded only when focusKey does not already show this path.
		if (detailCache.TryGetValue(path, out var cached))
		{
			highlightedGroup = group;
			highlightedItem = item;
			loadVersion++;
			lastKey = "";
			highlightedPath = path;
			RememberRecentBoard(path);
			RebuildRows();
			LoadPmicFile(cached);
			UpdateSchematicAvailability(path, GetTabPackage(path));
			if (!string.Equals(focusKey, path, StringComparison.OrdinalIgnoreCase))
			{
				ReloadBoardAsync(group, item, path);
			}
			RestoreTabState(path);
			return;
		}
		// lastKey holds the path whose download is in progress, so a repeated tap on the same type
		// returns while that load runs.
		if (string.Equals(path, lastKey, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		lastKey = path;
		highlightedPath = path;
		highlightedGroup = group;
		highlightedItem = item;
		RebuildRows();
		// Each new load bumps loadVersion and keeps its own copy in version; after every await, a
		// mismatch means a newer selection has started and this one must stop touching the UI.
		int version = (loadVersion = loadVersion + 1);
		layoutStep++;
		BerkasPmic.BoardDocument? pmicDocument = null;
		BerkasRf.Isi? rfFile = null;
		BoardData? board = null;
		bool hasNoDetail = false;
		try
		{
			// Content is hidden behind the empty-state hint, with the progress bar reset to 0
			// before the download starts.
			if (contentRoot != null)
			{
				contentRoot.IsVisible = false;
			}
			RefreshVisibility();
			emptyStatePanel.IsVisible = true;
			hintLabel.IsVisible = true;
			hintLabel.Text = Bahasa.Translate("Menyiapkan uraian pin…");
			busyBar.Progress = 0.0;
			busyBar.IsVisible = true;
			PaketPapan paketPapan = await LoadPackageAsync(group, item);
			if (version != loadVersion)
			{
				return;
			}
			UpdateSchematicAvailability(group + "/" + item, paketPapan);
			// A null package shows KatalogPapan.Masalah when it is non-empty, or else a generic
			// retry message. The selection is then cleared and layoutStep is bumped so a running
			// board reload stops.
			if (paketPapan == null)
			{
				hintLabel.IsVisible = true;
				string k = KatalogPapan.Masalah;
				hintLabel.Text = ((k.Length > 0) ? (Bahasa.Translate("Papan ini tidak dapat diunduh: ") + k) : Bahasa.Translate("Papan ini tidak dapat diunduh. Periksa sambungan, lalu ketuk tipenya sekali lagi."));
				busyBar.IsVisible = false;
				highlightedPath = "";
				highlightedGroup = "";
				highlightedItem = "";
				layoutStep++;
				focusKey = "";
				ClearBoard();
				RebuildRows();
				return;
			}
			string pmicText = SumberKonten.TeksPmic(paketPapan);
			// Empty PMIC text is treated as a type without detail, not as an error.
			if (string.IsNullOrEmpty(pmicText))
			{
				hasNoDetail = true;
			}
			else
			{
				string pmicEditText = SumberKonten.TeksPmicSunting(paketPapan);
				string rfText = SumberKonten.TeksRf(paketPapan);
				var jsonPapan = SumberKonten.BoardJson(paketPapan);
				hintLabel.Text = Bahasa.Translate("Menyusun halaman…");
				busyBar.Progress = 0.75;
				string idPapan = group + " " + item;
				// The PMIC, board and RF parsing runs on a thread-pool thread and returns null
				// when the PMIC parse gives null. Results come back in the fixed order PMIC,
				// board, RF, which the casts below rely on.
				object[]? parts = await Task.Run(() =>
				{
					BerkasPmic.BoardDocument isi = BerkasPmic.Proses(pmicText, pmicEditText);
					if (isi == null)
					{
						return null;
					}
					BoardData boardData = BoardData.Parse(jsonPapan, idPapan);
					boardData.BagikanKeBoardView(idPapan);
					return new object[3]
					{
						isi,
						boardData,
						BerkasRf.Proses(rfText)
					};
				}).ConfigureAwait(continueOnCapturedContext: true);
				if (parts == null)
				{
					hasNoDetail = true;
				}
				else
				{
					pmicDocument = (BerkasPmic.BoardDocument)parts[0];
					board = (BoardData)parts[1];
					rfFile = (BerkasRf.Isi)parts[2];
					if (pmicDocument == null)
					{
						hasNoDetail = true;
					}
				}
			}
		}
		catch (Exception ex)
		{
			// An exception from a superseded load is dropped silently; only the newest load
			// reports its message.
			if (version != loadVersion)
			{
				return;
			}
			hintLabel.Text = Bahasa.Translate("Uraian pin tidak dapat dibuka: ") + ex.Message;
			busyBar.IsVisible = false;
			return;
		}
		finally
		{
			// lastKey is released only if it still names this path, so the key of a newer load is
			// not cleared.
			if (string.Equals(path, lastKey, StringComparison.OrdinalIgnoreCase))
			{
				lastKey = "";
			}
		}
		// This runs before the version check, so even a superseded load records missing detail or
		// fills the caches. Results are cached only while a tab with this key still exists.
		if (hasNoDetail)
		{
			typesWithoutDetail.Add(path);
		}
		else if (pmicDocument != null && FindTabByKey(path) != null)
		{
			detailCache[path] = pmicDocument;
			recentRf[path] = rfFile;
			RememberRecentBoard(path);
			CacheBoard(path, board);
		}
		if (version != loadVersion)
		{
			return;
		}
		busyBar.IsVisible = false;
		// The row for a type without detail is dropped from the list by Refresh after the
		// selection is cleared.
		if (hasNoDetail)
		{
			hintLabel.IsVisible = true;
			hintLabel.Text = Bahasa.Translate("Papan ini belum punya uraian pin — barisnya dilepas dari daftar.");
			highlightedPath = "";
			highlightedGroup = "";
			highlightedItem = "";
			layoutStep++;
			focusKey = "";
			ClearBoard();
			Refresh();
			return;
		}
		// Bumping layoutStep here makes any running ReloadBoardAsync discard its board; tab state
		// is applied before it is restored.
		LoadPmicFile(pmicDocument);
		layoutStep++;
		focusKey = path;
		ShowBoard(board);
		ApplyTabState(path);
		RestoreTabState(path);
	}

	/// <summary>
	/// The chip must still be in groupChips. pendingChip marks the chip most recently asked for,
	/// and later checks compare against it.
	/// </summary>
	private async Task LoadSchematicChipAsync(NetEntry entry)
	{
		if (entry == null || !groupChips.Contains(entry))
		{
			return;
		}
		string key = schematicListGroup + "/" + schematicListItem;
		pendingChip = entry;
		RefreshSchematicChipStyles();
		// Each chip gets one WebView, created on first use; its Navigated event marks the chip
		// loaded.
		if (entry.webView == null)
		{
			entry.webView = new WebView();
			entry.webView.Navigated += delegate
			{
				entry.isLoaded = true;
				SetProgress(false, "");
			};
			entry.webView.Navigating += OnWebNavigating;
			leftGrid.Add(entry.webView);
		}
		// Only the requested chip's WebView is shown.
		for (int i = 0; i < groupChips.Count; i++)
		{
			if (groupChips[i].webView != null)
			{
				groupChips[i].webView.IsVisible = groupChips[i] == entry;
			}
		}
		if (entry.isLoaded)
		{
			SetProgress(false, "");
			return;
		}
		try
		{
			SetProgress(true, Bahasa.Translate("Menyiapkan skema…"));
			diagramStatusLabel.Text = Bahasa.Translate("Menyiapkan skema…");
			// When either schematic list name is empty, the current SumberKonten.Paket is used
			// instead of a download.
			PaketPapan paket = ((schematicListGroup.Length <= 0 || schematicListItem.Length <= 0) ? SumberKonten.Paket : (await LoadPackageAsync(schematicListGroup, schematicListItem).ConfigureAwait(continueOnCapturedContext: true)));
			// The check after the await drops the result when another chip has been picked
			// meanwhile, or when this chip has been released.
			if (entry.isReleased || entry != pendingChip)
			{
				return;
			}
			if (paket == null)
			{
				SetProgress(false, "");
				diagramStatusLabel.Text = Bahasa.Translate("Berkas skema ini tidak dapat dibuka.");
				return;
			}
			string address = "";
			// The content is registered under "key|url". An empty registration, a false
			// SiapkanAsync or a WebView that is not ready leaves address empty.
			byte[] content = SumberKonten.IsiSkema(paket, entry.url);
			string registration = PenampilSkema.Daftarkan(key + "|" + entry.url, content);
			bool ready = registration.Length > 0 && await PenampilSkema.SiapkanAsync().ConfigureAwait(continueOnCapturedContext: true);
			if (ready)
			{
				ready = await EnsureWebViewReadyAsync(entry).ConfigureAwait(continueOnCapturedContext: true);
			}
			if (ready)
			{
				// The second argument is true when the short file name contains "schem".
				address = PenampilSkema.Alamat(registration, ShortFileName(entry.url).IndexOf("schem", StringComparison.OrdinalIgnoreCase) >= 0, infoApp: false);
			}
			// A released chip stops here. A chip that is no longer current still gets its source
			// and loaded flag, but the status label is left to the current chip.
			if (entry.isReleased)
			{
				return;
			}
			bool isCurrent = entry == pendingChip;
			if (address.Length == 0)
			{
				if (isCurrent)
				{
					SetProgress(false, "");
					diagramStatusLabel.Text = Bahasa.Translate("Berkas skema ini tidak dapat dibuka.");
				}
				return;
			}
			entry.webView.Source = new UrlWebViewSource
			{
				Url = address
			};
			entry.isLoaded = true;
			if (isCurrent)
			{
				diagramStatusLabel.Text = "";
			}
		}
		catch (Exception ex)
		{
			// Errors are shown only for the current chip.
			if (entry == pendingChip)
			{
				SetProgress(false, "");
				diagramStatusLabel.Text = Bahasa.Translate("Skema tidak dapat dibuka: ") + ex.Message;
			}
		}
	}

	/// <summary>
	/// This acts only outside link handling, in view mode 2, with a chip selected. For "board.pdf"
	/// with name "U1" and fallback "VCC", the search is "U1" with no component. For "schem_a.pdf",
	/// the search is "VCC" with component "U1".
	/// </summary>
	private async void ResolveRefAsync(string? fallback, string? name)
	{
		if (!isHandlingLink && viewMode == 2 && pendingChip != null)
		{
			// notSchematic is true for files whose short name does not contain "schem". For those, the
			// name is searched and no component is passed. For schematics, fallback is searched
			// and name is passed as the component.
			bool notSchematic = ShortFileName(pendingChip.url).IndexOf("schem", StringComparison.OrdinalIgnoreCase) < 0;
			string searchName = ((notSchematic && name.Length > 0) ? name : ((fallback.Length > 0) ? fallback : name));
			string componentName = (notSchematic ? "" : name);
			if (searchName.Length != 0 && pendingChip.webView != null)
			{
				try
				{
					// The script calls cariNet when it is defined, or else stores the request in
					// globalThis.__netTertunda; script errors are ignored.
					await pendingChip.webView.EvaluateJavaScriptAsync("(function(n,k){if(typeof cariNet==='function')cariNet(n,k);else globalThis.__netTertunda={net:n,komp:k};})(" + QuoteJsString(searchName) + "," + QuoteJsString(componentName) + ")");
				}
				catch (Exception)
				{
				}
			}
		}
	}

	/// <summary>
	/// Entries with empty Detail are skipped. On a cache hit under "Title/Subtitle", the document
	/// is shown only when the entry is the active tab.
	/// </summary>
	private async void LoadItemAsync(BoardEntry item)
	{
		if (item == null || item.Detail.Length == 0)
		{
			return;
		}
		string pPmic = item.Title + "/" + item.Subtitle;
		if (detailCache.TryGetValue(pPmic, out var cached) && cached != null)
		{
			if (activeTab == item)
			{
				LoadPmicFile(cached);
			}
			return;
		}
		LayananKonten layanan = SumberKonten.Layanan;
		if (layanan == null)
		{
			return;
		}
		// itemLoadVersion works as a request counter here: a newer call, or a change of active tab,
		// makes this one discard its result after each await.
		int version = ++itemLoadVersion;
		PaketPapan paket;
		try
		{
			// The light package is fetched with progress reported to OnProgressChanged; a failed
			// fetch ends silently.
			paket = await layanan.AmbilPaketLepasAsync(item.Title, item.Subtitle, KelompokPaket.Ringan, CancellationToken.None, OnProgressChanged).ConfigureAwait(continueOnCapturedContext: true);
		}
		catch (Exception)
		{
			return;
		}
		if (version != itemLoadVersion || item != activeTab || paket == null)
		{
			return;
		}
		string tPmic = SumberKonten.TeksPmic(paket);
		if (string.IsNullOrEmpty(tPmic))
		{
			return;
		}
		string tPmicSunting = SumberKonten.TeksPmicSunting(paket);
		string tRf = SumberKonten.TeksRf(paket);
		// PMIC and RF are parsed off the UI thread, and the result is null when the PMIC parse
		// fails.
		object[]? parts = await Task.Run(() =>
		{
			BerkasPmic.BoardDocument isi = BerkasPmic.Proses(tPmic, tPmicSunting);
			return (isi != null) ? new object[2]
			{
				isi,
				BerkasRf.Proses(tRf)
			} : null;
		}).ConfigureAwait(continueOnCapturedContext: true);
		if (version != itemLoadVersion || item != activeTab || parts == null)
		{
			return;
		}
		BerkasPmic.BoardDocument pmicDocument = (BerkasPmic.BoardDocument)parts[0];
		BerkasRf.Isi rfFile = (BerkasRf.Isi)parts[1];
		detailCache[pPmic] = pmicDocument;
		// recentRf is updated only for a non-null RF result.
		if (rfFile != null)
		{
			recentRf[pPmic] = rfFile;
		}
		LoadPmicFile(pmicDocument);
	}

	/// <summary>
	/// The check skips a reload for the same board that is still the newest running one.
	/// </summary>
	private async void ReloadBoardAsync(string group, string item, string boardKey)
	{
		// A reload for the same board that is already running is skipped; reloadStep matches
		// layoutStep only while that reload is still the newest.
		if (reloadStep == layoutStep && string.Equals(boardKey, reloadBoardKey, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		// Any later bump of layoutStep, by a new selection or reload, makes this reload stop at
		// its next check.
		int step = ++layoutStep;
		try
		{
			reloadBoardKey = boardKey;
			reloadStep = step;
			focusKey = "";
			ClearBoard();
			// A cached board skips the download and parsing.
			BoardData board = GetCachedBoard(boardKey);
			if (board != null)
			{
				UpdateSchematicAvailability(boardKey, GetTabPackage(boardKey));
			}
			else
			{
				diagramStatusLabel.Text = Bahasa.Translate("Mengambil papan…");
				PaketPapan paket = await LoadPackageAsync(group, item);
				if (step != layoutStep)
				{
					return;
				}
				UpdateSchematicAvailability(group + "/" + item, paket);
				if (paket == null)
				{
					diagramStatusLabel.Text = Bahasa.Translate("Papan tidak dapat diunduh. Ketuk tipenya sekali lagi.");
					return;
				}
				var boardBytes = SumberKonten.BoardJson(paket);
				string boardName = group + " " + item;
				board = await Task.Run(() => ParseBoardBytes(boardBytes, boardName)).ConfigureAwait(continueOnCapturedContext: true);
				// The parsed board is cached before the step check, so a superseded reload still
				// fills the cache.
				CacheBoard(boardKey, board);
				if (step != layoutStep)
				{
					return;
				}
			}
			focusKey = boardKey;
			ShowBoard(board);
			ApplyTabState(boardKey);
		}
		catch (Exception ex)
		{
			if (step == layoutStep)
			{
				diagramStatusLabel.Text = Bahasa.Translate("Papan tidak dapat dibaca: ") + ex.Message;
			}
		}
		finally
		{
			// Only the newest reload clears the markers, so a later reload for the same key is not
			// skipped.
			if (step == layoutStep)
			{
				reloadBoardKey = "";
				reloadStep = -1;
			}
		}
	}
}
