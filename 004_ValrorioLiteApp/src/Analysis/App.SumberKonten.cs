/*
 * Gives the app one static access point to the currently installed content service, which Pasang
 * installs and Lepas clears under a single lock, and exposes that service's packages. Readers pick
 * entries out of a package by path prefix (DiagnosaFiles/, BannerFiles/, BoardSolutionFiles/,
 * SchematicsFiles/, PmicFiles/, PinICFiles/) and decode them as UTF-8 text or return raw bytes.
 * Packages that are not loaded yet are requested through fire-and-forget async fetches, so callers
 * read again later. Banner slides are parsed once per package instance and cached. UmumkanKatalog
 * clears two other caches and then raises KatalogBerubah. When the service or package is missing,
 * lookups return "", an empty list or null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Konten;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Analysis
{
	public static class SumberKonten
	{
		/// <summary>
		/// One parsed banner slide. Link stays "" unless SaringLink accepted an absolute http or
		/// https address.
		/// </summary>
		public sealed class SlideBanner
		{
			public byte[] Gambar;

			public string Link = "";
		}

		private static LayananKonten layananAktif;

		/// <summary>
		/// Holds the banner package that the cached slides were parsed from. It is compared by
		/// reference, so a new package object triggers a re-parse even when its content is
		/// identical.
		/// </summary>
		private static PaketPapan paketBannerTerakhir;

		/// <summary>
		/// Starts as an empty list with 6 seconds, the same result BacaSlideBanner gives for a null
		/// package. A first read with no service therefore matches null against null and returns
		/// these values without parsing.
		/// </summary>
		private static IList<SlideBanner> slideBanner = new List<SlideBanner>();

		private static int detikBanner = 6;

		/// <summary>
		/// Backing delegate for KatalogBerubah. It is updated without the lock, through
		/// compare-and-swap in the event accessors.
		/// </summary>
		private static EventHandler katalogBerubah;

		public const string PohonPmic = "PmicFiles/";

		public const string FolderPinIc = "PinICFiles";

		/// <summary>
		/// Guards layananAktif, paketBannerTerakhir, slideBanner and detikBanner.
		/// </summary>
		private static readonly object kunci = new object();

		/// <summary>
		/// Callers copy this value into a local once, so every later check in that method sees the
		/// same service even if Pasang swaps it meanwhile.
		/// </summary>
		public static LayananKonten Layanan
		{
			get
			{
				lock (kunci)
				{
					return layananAktif;
				}
			}
		}

		public static Manifest Katalog => Layanan?.Katalog;

		/// <summary>
		/// True only when a catalog exists and reports more than zero entries.
		/// </summary>
		public static bool Ada
		{
			get
			{
				Manifest katalog = Katalog;
				if (katalog != null)
				{
					return katalog.Jumlah > 0;
				}
				return false;
			}
		}

		public static PaketPapan Paket => Layanan?.Paket;

		public static PaketPapan PaketKamus => Layanan?.Kamus;

		/// <summary>
		/// Starts a dictionary fetch only when a service exists and has no dictionary yet. The task
		/// is discarded, so the result shows up later through PaketKamus instead of being awaited
		/// here.
		/// </summary>
		public static void MintaKamus()
		{
			LayananKonten layanan = Layanan;
			if (layanan != null && layanan.Kamus == null)
			{
				_ = layanan.AmbilKamusAsync();
			}
		}

		public static PaketPapan PaketDiagnosa => Layanan?.Diagnosa;

		public static void MintaDiagnosa()
		{
			LayananKonten layanan = Layanan;
			if (layanan != null && layanan.Diagnosa == null)
			{
				_ = layanan.AmbilDiagnosaAsync();
			}
		}

		public static PaketPapan PaketGuide => Layanan?.Guide;

		public static void MintaGuide()
		{
			LayananKonten layanan = Layanan;
			if (layanan != null && layanan.Guide == null)
			{
				_ = layanan.AmbilGuideAsync();
			}
		}

		/// <summary>
		/// Builds "brand|type" keys from diagnosis files exactly one folder below DiagnosaFiles/.
		/// For example, "DiagnosaFiles/m/t.json" gives "m|t". "DiagnosaFiles/diagnosa.json" (no
		/// subfolder) and "DiagnosaFiles/a/b/c.json" (two levels) are skipped. The set compares
		/// ordinally, so keys that differ only in case are kept as separate entries.
		/// </summary>
		public static HashSet<string> TipeDiagnosaServer()
		{
			HashSet<string> hasil = new HashSet<string>(StringComparer.Ordinal);
			PaketPapan paketDiagnosa = PaketDiagnosa;
			if (paketDiagnosa == null)
			{
				return hasil;
			}
			string awalan = "DiagnosaFiles/";
			IList<string> daftar = paketDiagnosa.Nama();
			for (int i = 0; i < daftar.Count; i++)
			{
				string jalur = daftar[i].Replace('\\', '/');
				if (!jalur.StartsWith(awalan, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string sisa = jalur.Substring(awalan.Length);
				int garis = sisa.IndexOf('/');
				// garis > 0 rejects a remainder that starts with '/', which would leave an empty
				// brand.
				if (garis > 0)
				{
					string merek = sisa.Substring(0, garis);
					string berkas = sisa.Substring(garis + 1);
					if (berkas.IndexOf('/') < 0 && berkas.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
					{
						// Removes the five characters of ".json".
						string tipe = berkas.Substring(0, berkas.Length - 5);
						if (merek.Length > 0 && tipe.Length > 0)
						{
							hasil.Add(merek + "|" + tipe);
						}
					}
				}
			}
			return hasil;
		}

		public static PaketPapan Bersama => Layanan?.Bersama;

		/// <summary>
		/// Reads the banner package outside the lock, then parses it under the lock only when it
		/// differs from the last one parsed. Every caller gets the same cached list instance.
		/// </summary>
		public static IList<SlideBanner> SlideBannerServer()
		{
			LayananKonten layanan = Layanan;
			PaketPapan paketPapan = ((layanan != null) ? layanan.Banner : null);
			lock (kunci)
			{
				if (paketPapan == paketBannerTerakhir)
				{
					return slideBanner;
				}
				paketBannerTerakhir = paketPapan;
				slideBanner = BacaSlideBanner(paketPapan, out detikBanner);
				return slideBanner;
			}
		}

		public static int DetikBanner
		{
			get
			{
				// Refreshes the cache first, so the seconds value belongs to the current banner
				// package.
				SlideBannerServer();
				lock (kunci)
				{
					return detikBanner;
				}
			}
		}

		/// <summary>
		/// Parses BannerFiles/banner.json. "detik" is clamped to 2..60, so 90 becomes 60 and 1
		/// becomes 2. A slide is kept only when its image entry exists in the package. A
		/// non-integer "detik" (such as 5.5) makes GetInt32 throw; the catch then returns an empty
		/// list with detik still 6. A later failure returns the slides gathered so far.
		/// </summary>
		private static IList<SlideBanner> BacaSlideBanner(PaketPapan paket, out int detik)
		{
			List<SlideBanner> list = new List<SlideBanner>();
			detik = 6;
			byte[] isi = ((paket == null) ? null : paket.Ambil("BannerFiles/banner.json"));
			if (isi == null)
			{
				return list;
			}
			try
			{
				using JsonDocument jsonDocument = JsonDocument.Parse(isi);
				JsonElement rootElement = jsonDocument.RootElement;
				if (rootElement.TryGetProperty("detik", out var value) && value.ValueKind == JsonValueKind.Number)
				{
					detik = Math.Clamp(value.GetInt32(), 2, 60);
				}
				if (!rootElement.TryGetProperty("slide", out value) || value.ValueKind != JsonValueKind.Array)
				{
					return list;
				}
				foreach (JsonElement item in value.EnumerateArray())
				{
					string namaGambar = AmbilTeks(item, "gambar");
					// Image names are relative to BannerFiles/. An empty name skips the lookup.
					byte[] gambar = ((namaGambar.Length == 0) ? null : paket.Ambil("BannerFiles/" + namaGambar));
					if (gambar != null)
					{
						SlideBanner slide = new SlideBanner
						{
							Gambar = gambar,
							Link = SaringLink(AmbilTeks(item, "link"))
						};
						list.Add(slide);
					}
				}
				return list;
			}
			catch (Exception)
			{
				return list;
			}
		}

		/// <summary>
		/// Returns "" when the property is missing or is not a JSON string; otherwise returns the
		/// value trimmed.
		/// </summary>
		private static string AmbilTeks(JsonElement elemen, string properti)
		{
			if (!elemen.TryGetProperty(properti, out var value) || value.ValueKind != JsonValueKind.String)
			{
				return "";
			}
			return (value.GetString() ?? "").Trim();
		}

		/// <summary>
		/// Accepts only absolute http or https URIs and returns them in normalized AbsoluteUri
		/// form. A relative path like "/x", or any other scheme, yields "".
		/// </summary>
		private static string SaringLink(string link)
		{
			if (!Uri.TryCreate(link, UriKind.Absolute, out Uri result) || (result.Scheme != Uri.UriSchemeHttps && result.Scheme != Uri.UriSchemeHttp))
			{
				return "";
			}
			return result.AbsoluteUri;
		}

		public static string TeksBersama(string nama)
		{
			return TeksDari(Bersama, nama);
		}

		/// <summary>
		/// Matches on file name alone, ignoring folders and case. The first match in Nama() order
		/// wins, and if that entry reads back null the result is "" without trying later matches.
		/// </summary>
		public static string TeksDari(PaketPapan p, string nama)
		{
			if (p == null || string.IsNullOrEmpty(nama))
			{
				return "";
			}
			IList<string> list = p.Nama();
			for (int i = 0; i < list.Count; i++)
			{
				if (string.Equals(Path.GetFileName(list[i]), nama.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					byte[] isi = p.Ambil(list[i]);
					if (isi != null)
					{
						return Encoding.UTF8.GetString(isi);
					}
					return "";
				}
			}
			return "";
		}

		/// <summary>
		/// Matches the whole normalized path, or a suffix preceded by '/'.
		/// "DiagnosaFiles/diagnosa.json" therefore matches "x/DiagnosaFiles/diagnosa.json" but not
		/// "x/DiagnosaFiles/mydiagnosa.json".
		/// </summary>
		private static string TeksJalur(PaketPapan paket, string jalur)
		{
			if (paket == null || string.IsNullOrEmpty(jalur))
			{
				return "";
			}
			string dicari = jalur.Replace('\\', '/').Trim();
			IList<string> list = paket.Nama();
			for (int i = 0; i < list.Count; i++)
			{
				string entri = list[i].Replace('\\', '/');
				if (string.Equals(entri, dicari, StringComparison.OrdinalIgnoreCase) || entri.EndsWith("/" + dicari, StringComparison.OrdinalIgnoreCase))
				{
					byte[] isi = paket.Ambil(list[i]);
					if (isi != null)
					{
						return Encoding.UTF8.GetString(isi);
					}
					return "";
				}
			}
			return "";
		}

		/// <summary>
		/// Swapping the service needs no banner reset: the cache is keyed by package reference, so
		/// it re-parses on the next read. This does not raise KatalogBerubah; UmumkanKatalog does
		/// that.
		/// </summary>
		public static void Pasang(LayananKonten l)
		{
			lock (kunci)
			{
				layananAktif = l;
			}
		}

		public static void Lepas()
		{
			lock (kunci)
			{
				layananAktif = null;
			}
		}

		/// <summary>
		/// Add and remove retry until CompareExchange finds the delegate value they started from,
		/// so concurrent subscribe and unsubscribe calls do not overwrite each other.
		/// </summary>
		public static event EventHandler KatalogBerubah
		{
			add
			{
				EventHandler eventHandler = katalogBerubah;
				EventHandler sebelumnya;
				do
				{
					sebelumnya = eventHandler;
					EventHandler gabungan = (EventHandler)Delegate.Combine(sebelumnya, value);
					eventHandler = Interlocked.CompareExchange(ref katalogBerubah, gabungan, sebelumnya);
				}
				while ((object)eventHandler != sebelumnya);
			}
			remove
			{
				EventHandler eventHandler = katalogBerubah;
				EventHandler sebelumnya;
				do
				{
					sebelumnya = eventHandler;
					EventHandler sisa = (EventHandler)Delegate.Remove(sebelumnya, value);
					eventHandler = Interlocked.CompareExchange(ref katalogBerubah, sisa, sebelumnya);
				}
				while ((object)eventHandler != sebelumnya);
			}
		}

		/// <summary>
		/// Clears the solution-list and diagnosis caches before notifying, so handlers that read
		/// them see fresh data. Handlers are read once into a local and invoked with a null sender.
		/// </summary>
		public static void UmumkanKatalog()
		{
			KatalogSolusi.LupakanDaftar();
			BerkasDiagnosa.Lupakan();
			EventHandler eventHandler = katalogBerubah;
			eventHandler?.Invoke(null, EventArgs.Empty);
		}

		public static byte[] BoardJson()
		{
			return BoardJson(Paket);
		}

		/// <summary>
		/// Returns the first .json entry under BitmapBoardFiles/, in the order Dibawah gives.
		/// </summary>
		public static byte[] BoardJson(PaketPapan p)
		{
			if (p == null)
			{
				return null;
			}
			IList<string> list = p.Dibawah("BitmapBoardFiles/");
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					return p.Ambil(list[i]);
				}
			}
			return null;
		}

		/// <summary>
		/// True when the entry lies under BoardSolutionFiles/ and contains "/category/" at any
		/// depth. For example, "BoardSolutionFiles/x/Power/a.txt" belongs to "Power".
		/// </summary>
		private static bool DiKategoriSolusi(string entri, string kategori)
		{
			if (string.IsNullOrEmpty(entri) || string.IsNullOrEmpty(kategori))
			{
				return false;
			}
			return entri.StartsWith("BoardSolutionFiles/", StringComparison.OrdinalIgnoreCase) && !(entri.IndexOf("/" + kategori.Trim() + "/", StringComparison.OrdinalIgnoreCase) < 0);
		}

		/// <summary>
		/// Lists the .txt names of one category without their extension, dropping duplicates that
		/// differ only in case (the first spelling is kept), and sorts them ignoring case.
		/// </summary>
		public static IList<string> BerkasSolusi(string kategori)
		{
			List<string> list = new List<string>();
			PaketPapan paket = Paket;
			if (paket == null || string.IsNullOrEmpty(kategori))
			{
				return list;
			}
			IList<string> semua = paket.Nama();
			HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < semua.Count; i++)
			{
				if (!DiKategoriSolusi(semua[i], kategori) || !semua[i].EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(semua[i]);
				if (!string.IsNullOrEmpty(fileNameWithoutExtension) && hashSet.Add(fileNameWithoutExtension))
				{
					list.Add(fileNameWithoutExtension);
				}
			}
			list.Sort(StringComparer.OrdinalIgnoreCase);
			return list;
		}

		/// <summary>
		/// Unlike BerkasSolusi, this accepts any extension whose base name matches. CRLF becomes LF
		/// before splitting, so a trailing newline produces a final empty element.
		/// </summary>
		public static string[] BarisSolusi(string kategori, string nama)
		{
			PaketPapan paket = Paket;
			if (paket == null || string.IsNullOrEmpty(kategori) || string.IsNullOrEmpty(nama))
			{
				return null;
			}
			IList<string> list = paket.Nama();
			string dicari = nama.Trim();
			for (int i = 0; i < list.Count; i++)
			{
				if (!DiKategoriSolusi(list[i], kategori))
				{
					continue;
				}
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(list[i]);
				if (string.Equals(fileNameWithoutExtension, dicari, StringComparison.OrdinalIgnoreCase))
				{
					byte[] isi = paket.Ambil(list[i]);
					if (isi == null)
					{
						return null;
					}
					return Encoding.UTF8.GetString(isi).Replace("\r\n", "\n").Split('\n');
				}
			}
			return null;
		}

		/// <summary>
		/// Builds the full sorted list just to test whether it is non-empty.
		/// </summary>
		public static bool PunyaKategori(string kategori)
		{
			return BerkasSolusi(kategori).Count > 0;
		}

		public static string TeksIndeksSkema()
		{
			return TeksIndeksSkema(Paket);
		}

		/// <summary>
		/// Returns the text of the first .txt entry under SchematicsIndex/, or "" if there is none.
		/// </summary>
		public static string TeksIndeksSkema(PaketPapan p)
		{
			if (p == null)
			{
				return "";
			}
			IList<string> list = p.Dibawah("SchematicsIndex/");
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
				{
					byte[] isi = p.Ambil(list[i]);
					if (isi == null)
					{
						return "";
					}
					return Encoding.UTF8.GetString(isi);
				}
			}
			return "";
		}

		/// <summary>
		/// Looks only at .pdf names. The first one containing "schem" returns at once; otherwise
		/// the first containing "diagram" wins; otherwise the first PDF; otherwise "". For
		/// ["a.pdf", "b-diagram.pdf", "c-schematic.pdf"] the result is "c-schematic.pdf".
		/// </summary>
		public static string PilihSkema(IList<string> nama)
		{
			string diagram = "";
			string pertama = "";
			for (int i = 0; i < nama.Count; i++)
			{
				if (!nama[i].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				if (nama[i].IndexOf("schem", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return nama[i];
				}
				if (diagram.Length == 0 && nama[i].IndexOf("diagram", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					diagram = nama[i];
				}
				if (pertama.Length == 0)
				{
					pertama = nama[i];
				}
			}
			if (diagram.Length <= 0)
			{
				return pertama;
			}
			return diagram;
		}

		public static string JalurSkema()
		{
			PaketPapan paket = Paket;
			if (paket == null)
			{
				return "";
			}
			return PilihSkema(paket.Dibawah("SchematicsFiles/"));
		}

		public static byte[] IsiSkema(string entri)
		{
			return IsiSkema(Paket, entri);
		}

		/// <summary>
		/// Any exception from reading the entry is turned into null.
		/// </summary>
		public static byte[] IsiSkema(PaketPapan p, string entri)
		{
			if (p == null || string.IsNullOrEmpty(entri))
			{
				return null;
			}
			try
			{
				return p.Ambil(entri);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Deletes three cache subfolders inside one try block. If one deletion throws, the folders
		/// after it are not attempted, and the error is swallowed.
		/// </summary>
		public static void BersihkanSkemaDiCakram()
		{
			try
			{
				string path = Path.Combine(FileSystem.CacheDirectory, "konten-skema");
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
				}
				string pdfCacheDir = Path.Combine(FileSystem.CacheDirectory, "pdfcache");
				if (Directory.Exists(pdfCacheDir))
				{
					Directory.Delete(pdfCacheDir, true);
				}
				string pdfViewerDir = Path.Combine(FileSystem.CacheDirectory, "pdfviewer");
				if (Directory.Exists(pdfViewerDir))
				{
					Directory.Delete(pdfViewerDir, true);
				}
			}
			catch (Exception)
			{
			}
		}

		public static IList<string> DaftarSkema()
		{
			return DaftarSkema(Paket);
		}

		/// <summary>
		/// Returns every .pdf under SchematicsFiles/, sorted ignoring case.
		/// </summary>
		public static IList<string> DaftarSkema(PaketPapan p)
		{
			List<string> list = new List<string>();
			if (p == null)
			{
				return list;
			}
			IList<string> semua = p.Dibawah("SchematicsFiles/");
			for (int i = 0; i < semua.Count; i++)
			{
				if (semua[i].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
				{
					list.Add(semua[i]);
				}
			}
			list.Sort(StringComparer.OrdinalIgnoreCase);
			return list;
		}

		public static string TeksPmic()
		{
			return TeksPmic(Paket);
		}

		/// <summary>
		/// Prefers the .pmic.json whose base name equals the board JSON's name, and falls back to
		/// the first .pmic.json found.
		/// </summary>
		public static string TeksPmic(PaketPapan p)
		{
			return TeksPmicDari(p, ".pmic.json", pakaiCadangan: true, NamaPapanBoard(p));
		}

		public static string TeksPmicSunting()
		{
			return TeksPmicSunting(Paket);
		}

		/// <summary>
		/// Returns "" when the main PMIC JSON has a top-level "mesin" beginning with "lapis".
		/// Otherwise it looks for the .pmic.edit.json named after the chosen PMIC file, with no
		/// fallback.
		/// </summary>
		public static string TeksPmicSunting(PaketPapan p)
		{
			if (MesinLapis(TeksPmic(p)))
			{
				return "";
			}
			return TeksPmicDari(p, ".pmic.edit.json", pakaiCadangan: false, NamaPapanPmic(p));
		}

		public static string TeksRf()
		{
			return TeksRf(Paket);
		}

		/// <summary>
		/// Finds the .rf.json named after the chosen PMIC file, with no fallback to another file.
		/// </summary>
		public static string TeksRf(PaketPapan p)
		{
			return TeksPmicDari(p, ".rf.json", pakaiCadangan: false, NamaPapanPmic(p));
		}

		/// <summary>
		/// Streams the tokens and stops at the first root-level property named "mesin" (name
		/// compared ignoring case). Every other property's value is skipped whole. The value must
		/// be a string and start with "lapis", compared case-sensitively. A non-string value or
		/// malformed JSON gives false.
		/// </summary>
		private static bool MesinLapis(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return false;
			}
			try
			{
				Utf8JsonReader utf8JsonReader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json), new JsonReaderOptions
				{
					AllowTrailingCommas = true,
					CommentHandling = JsonCommentHandling.Skip
				});
				while (utf8JsonReader.Read())
				{
					if (utf8JsonReader.TokenType != JsonTokenType.PropertyName)
					{
						continue;
					}
					if (utf8JsonReader.CurrentDepth != 1 || !string.Equals(utf8JsonReader.GetString(), "mesin", StringComparison.OrdinalIgnoreCase))
					{
						_ = utf8JsonReader.Read();
						utf8JsonReader.Skip();
						continue;
					}
					if (!utf8JsonReader.Read() || utf8JsonReader.TokenType != JsonTokenType.String)
					{
						break;
					}
					return (utf8JsonReader.GetString() ?? "").StartsWith("lapis", StringComparison.Ordinal);
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		public static string TeksDaftarSoc()
		{
			return TeksBersama("VALRORIO-SOC-LIST.json");
		}

		public static string TeksKamusNet()
		{
			return TeksDari(PaketKamus, "kamus-netname.json");
		}

		/// <summary>
		/// Tries the per-brand/type file first, then DiagnosaFiles/diagnosa.json; sumber reports
		/// which one ("tipe-server" or "global-server"). Without a loaded diagnosis package it
		/// requests one and returns "" with sumber "", so the caller should ask again later.
		/// </summary>
		public static string TeksDiagnosa(string merek, string tipe, out string sumber)
		{
			sumber = "";
			string folder = "DiagnosaFiles";
			bool adaTipe = !string.IsNullOrEmpty(merek) && !string.IsNullOrEmpty(tipe);
			string jalurTipe = (adaTipe ? (folder + "/" + BerkasDiagnosa.Slug(merek) + "/" + BerkasDiagnosa.Slug(tipe) + ".json") : "");
			string jalurGlobal = folder + "/diagnosa.json";
			PaketPapan paketDiagnosa = PaketDiagnosa;
			if (paketDiagnosa != null)
			{
				if (adaTipe)
				{
					string teksTipe = TeksJalur(paketDiagnosa, jalurTipe);
					if (teksTipe.Length > 0)
					{
						sumber = "tipe-server";
						return teksTipe;
					}
				}
				string teksGlobal = TeksJalur(paketDiagnosa, jalurGlobal);
				if (teksGlobal.Length > 0)
				{
					sumber = "global-server";
					return teksGlobal;
				}
			}
			else
			{
				MintaDiagnosa();
			}
			return "";
		}

		/// <summary>
		/// Looks in the full pin package first, then in the per-category package chosen by
		/// KategoriPinIc. Both use the path "PinICFiles/" plus the name with backslashes changed to
		/// '/'.
		/// </summary>
		public static byte[] BerkasPinIc(string nama)
		{
			LayananKonten layanan = Layanan;
			if (layanan == null || string.IsNullOrEmpty(nama))
			{
				return null;
			}
			string entri = "PinICFiles/" + nama.Replace('\\', '/');
			byte[] isi = ((layanan.PinIc == null) ? null : layanan.PinIc.Ambil(entri));
			if (isi != null)
			{
				return isi;
			}
			PaketPapan paketPapan = layanan.PinIcKategori(KategoriPinIc(nama));
			if (paketPapan != null)
			{
				return paketPapan.Ambil(entri);
			}
			return null;
		}

		/// <summary>
		/// Upper-cases the base name and replaces anything that is not an ASCII letter or digit
		/// with '_', then trims '_' from the ends. For example, "sub/tps-65.pdf" becomes "TPS_65",
		/// and null becomes "".
		/// </summary>
		public static string KategoriPinIc(string nama)
		{
			string dasar = Path.GetFileNameWithoutExtension(nama ?? "").ToUpperInvariant();
			StringBuilder stringBuilder = new StringBuilder();
			foreach (char c in dasar)
			{
				stringBuilder.Append((char.IsLetterOrDigit(c) && c < 128) ? c : '_');
			}
			return stringBuilder.ToString().Trim('_');
		}

		/// <summary>
		/// Returns true at once if the file is already available. Otherwise it awaits the category
		/// fetch and checks again. With ConfigureAwait(false), the code after the await may run off
		/// the caller's thread.
		/// </summary>
		public static async Task<bool> SiapkanPinIcKategoriAsync(string nama)
		{
			if (BerkasPinIc(nama) != null)
			{
				return true;
			}
			LayananKonten layanan = Layanan;
			if (layanan == null)
			{
				return false;
			}
			await layanan.AmbilPinIcKategoriAsync(KategoriPinIc(nama)).ConfigureAwait(continueOnCapturedContext: false);
			return BerkasPinIc(nama) != null;
		}

		public static bool AdaPinIc
		{
			get
			{
				LayananKonten layanan = Layanan;
				return layanan?.PinIc != null;
			}
		}

		/// <summary>
		/// True when the fetch returns a package; false when no service is installed.
		/// </summary>
		public static async Task<bool> SiapkanPinIcAsync()
		{
			LayananKonten layanan = Layanan;
			if (layanan == null)
			{
				return false;
			}
			return (await layanan.AmbilPinIcAsync().ConfigureAwait(continueOnCapturedContext: false)) != null;
		}

		private static string TeksPmicDari(PaketPapan paket, string akhiran, bool pakaiCadangan, string namaPapan)
		{
			string entri = CariEntriPmic(paket, akhiran, pakaiCadangan, namaPapan);
			if (entri.Length != 0)
			{
				return BacaTeks(paket, entri);
			}
			return "";
		}

		/// <summary>
		/// An exact base-name match returns immediately. Otherwise, if fallback is allowed, the
		/// first entry with the suffix is returned. With name "B1" and entries A.pmic.json and
		/// B1.pmic.json, the result is B1.pmic.json; without a name it is A.pmic.json, or "" when
		/// fallback is off.
		/// </summary>
		private static string CariEntriPmic(PaketPapan paket, string akhiran, bool pakaiCadangan, string namaPapan)
		{
			if (paket == null || string.IsNullOrEmpty(akhiran))
			{
				return "";
			}
			IList<string> list = paket.Dibawah(PohonPmic);
			string papan = namaPapan ?? "";
			string cadangan = "";
			for (int i = 0; i < list.Count; i++)
			{
				if (!list[i].EndsWith(akhiran, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				if (papan.Length > 0 && string.Equals(NamaTanpaAkhiran(list[i], akhiran), papan, StringComparison.OrdinalIgnoreCase))
				{
					return list[i];
				}
				if (pakaiCadangan && cadangan.Length == 0)
				{
					cadangan = list[i];
				}
			}
			return cadangan;
		}

		/// <summary>
		/// A missing or zero-length entry gives "".
		/// </summary>
		private static string BacaTeks(PaketPapan paket, string entri)
		{
			byte[] isi = paket.Ambil(entri);
			if (isi == null || isi.Length == 0)
			{
				return "";
			}
			try
			{
				return Encoding.UTF8.GetString(isi);
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// Base name of the PMIC file that TeksPmic would pick, or "" if there is none.
		/// </summary>
		private static string NamaPapanPmic(PaketPapan paket)
		{
			string entri = CariEntriPmic(paket, ".pmic.json", pakaiCadangan: true, NamaPapanBoard(paket));
			if (entri.Length != 0)
			{
				return NamaTanpaAkhiran(entri, ".pmic.json");
			}
			return "";
		}

		/// <summary>
		/// Base name of the first board JSON, which is used to match PMIC files by name.
		/// </summary>
		private static string NamaPapanBoard(PaketPapan paket)
		{
			if (paket == null)
			{
				return "";
			}
			IList<string> list = paket.Dibawah("BitmapBoardFiles/");
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					return NamaTanpaAkhiran(list[i], ".json");
				}
			}
			return "";
		}

		/// <summary>
		/// "PmicFiles/x/B1.pmic.json" with ".pmic.json" gives "B1". A path ending in '/' is kept
		/// whole, since nothing follows the last slash.
		/// </summary>
		private static string NamaTanpaAkhiran(string jalur, string akhiran)
		{
			if (string.IsNullOrEmpty(jalur))
			{
				return "";
			}
			int garis = jalur.LastIndexOf('/');
			string nama = ((garis >= 0 && garis + 1 < jalur.Length) ? jalur.Substring(garis + 1) : jalur);
			if (!string.IsNullOrEmpty(akhiran) && nama.EndsWith(akhiran, StringComparison.OrdinalIgnoreCase))
			{
				nama = nama.Substring(0, nama.Length - akhiran.Length);
			}
			return nama;
		}

		public static string JalurSkema(string entri)
		{
			return "";
		}
	}
}
