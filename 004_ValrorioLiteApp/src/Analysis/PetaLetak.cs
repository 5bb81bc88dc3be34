/*
 * Sorts a chipset platform name into a family key, then works out the "house" (rumah) and label
 * strings for a PeranBlok role. Muat runs once, lazily, and reads a semicolon-separated file found
 * through CsvRingkas.CariBerkas into two caches keyed "family|id". Rumah looks up the
 * family-specific key first, then the wildcard "*" key, then the block's own value. Label checks
 * the same two keys, then the built-in table for that family, then the block's own value. Segarkan
 * forces a reload. A failed lookup or read leaves both caches empty and SumberBerkas empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Valrorio.Lite.App.Analysis
{
  public static class PetaLetak
  {
    public const string NamaBerkas = "peta-letak.csv";

    /// <summary>
    /// Both caches stay null until Muat runs, so every public reader calls Muat before it touches
    /// them.
    /// </summary>
    private static Dictionary<string, string>? rumahArsip; // keluarga|id -> rumah
    private static Dictionary<string, string>? labelArsip; // keluarga|id -> label
    /// <summary>
    /// Muat sets this before any I/O, so a failed lookup or read is not retried until Segarkan
    /// clears it.
    /// </summary>
    private static bool sudahDimuat;
    private static string? sumberBerkas;

    /// <summary>
    /// The property is null before the first load and empty after a failed one. It holds the file
    /// path only once the file has been read successfully.
    /// </summary>
    public static string SumberBerkas
    {
      get => sumberBerkas;
      private set => sumberBerkas = value;
    }

    // ================================================================
    //  KELUARGA PLATFORM
    //  Dari nama platform chipset. Tanpa kenalan → string kosong.
    // ================================================================
    public static string Keluarga(string? platformName)
    {
      // The checks run in order and the first match wins. The prefix tests are short, so any name
      // that starts with those letters counts: "msm8953" goes to the first group and "sc9863" to
      // the last. Null, blank or unmatched names give "".
      var p = (platformName ?? "").Trim().ToLowerInvariant();
      if (p.Length == 0)
        return "";

      if (p.Contains("qualcomm") || p.Contains("snapdragon") || p.StartsWith("sm")
        || p.StartsWith("msm") || p.StartsWith("sdm"))
        return "qualcomm";

      if (p.Contains("mediatek") || p.Contains("dimensity") || p.Contains("helio")
        || p.StartsWith("mt"))
        return "mediatek";

      if (p.Contains("exynos") || p.Contains("samsung"))
        return "exynos";

      if (p.Contains("unisoc") || p.Contains("spreadtrum") || p.StartsWith("sc")
        || p.StartsWith("ums"))
        return "unisoc";

      return "";
    }

    // ================================================================
    //  LABEL BAWAAN PER KELUARGA (KODE)
    // ================================================================
    private static readonly Dictionary<string, string> LabelBawaan = BuatLabelBawaan();

    /// <summary>
    /// Keys are lowercase "family|role id" compared ordinally. Label lowercases both parts before
    /// it looks them up, so new keys must stay lowercase.
    /// </summary>
    private static Dictionary<string, string> BuatLabelBawaan()
    {
      return new Dictionary<string, string>(StringComparer.Ordinal)
      {
        ["qualcomm|boot_rom"] = "Boot ROM (PBL / SBL1)",
        ["mediatek|boot_rom"] = "Boot ROM (BROM)",
        ["exynos|boot_rom"] = "Boot ROM (iROM / BL0)",
        ["unisoc|boot_rom"] = "Boot ROM (ROM code)",

        ["qualcomm|boot_latih_dram"] = "XBL / SBL — latih DRAM",
        ["mediatek|boot_latih_dram"] = "Preloader — latih DRAM",
        ["exynos|boot_latih_dram"] = "BL1 / BL2 (SPL) — latih DRAM",
        ["unisoc|boot_latih_dram"] = "splloader — latih DRAM",

        ["qualcomm|boot_tee"] = "TZ / TrustZone (QSEE)",
        ["mediatek|boot_tee"] = "TEE (Kinibi / TEEI)",
        ["exynos|boot_tee"] = "TZSW (TrustZone)",
        ["unisoc|boot_tee"] = "TOS (Trusty)",

        ["qualcomm|boot_abl"] = "ABL (aboot)",
        ["mediatek|boot_abl"] = "LK (Little Kernel)",
        ["exynos|boot_abl"] = "S-BOOT",
        ["unisoc|boot_abl"] = "u-boot",

        ["qualcomm|pmu_bus_spmi"] = "SPMI",
        ["mediatek|pmu_bus_spmi"] = "PWRAP (SPI)",
        ["exynos|pmu_bus_spmi"] = "SPMI / I3C",
        ["unisoc|pmu_bus_spmi"] = "ADI bus",

        ["qualcomm|soc_usb"] = "USB PHY (EDL 9008)",
        ["mediatek|soc_usb"] = "USB PHY (BROM / Preloader)",
        ["exynos|soc_usb"] = "USB PHY (Odin / Download)",
        ["unisoc|soc_usb"] = "USB PHY (SPRD diag)"
      };
    }

    // ================================================================
    //  BACA BERKAS (malas, sekali)
    // ================================================================
    private static void Muat()
    {
      if (sudahDimuat)
        return;

      sudahDimuat = true;
      rumahArsip = new Dictionary<string, string>(StringComparer.Ordinal);
      labelArsip = new Dictionary<string, string>(StringComparer.Ordinal);
      SumberBerkas = "";

      string berkas;
      try
      {
        // If the locator throws or returns an empty path, loading stops with empty caches.
        berkas = CsvRingkas.CariBerkas(NamaBerkas);
      }
      catch (Exception)
      {
        return;
      }
      if (string.IsNullOrEmpty(berkas))
        return;

      string[] baris;
      try
      {
        // A read failure also ends the load early, before SumberBerkas is set to the path.
        baris = File.ReadAllLines(berkas, new UTF8Encoding(false));
      }
      catch (Exception)
      {
        return;
      }

      SumberBerkas = berkas;

      for (int i = 0; i < baris.Length; i++)
      {
        // Each line is family;id;rumah;label. Blank lines and lines starting with '#' are skipped.
        // For example ";boot_tee;soc;TEE" has an empty family and is stored under "*|boot_tee".
        var bersih = (baris[i] ?? "").Trim();
        if (bersih.Length == 0 || bersih[0] == '#')
          continue;

        // The split has no quoting, so a label cannot contain ';'. Cells after the fourth are
        // ignored.
        var cel = bersih.Split(';');
        if (cel.Length < 2)
          continue;

        var keluarga = cel[0].Trim().ToLowerInvariant();
        var id = cel[1].Trim().ToLowerInvariant();
        if (id.Length == 0)
          continue;
        if (keluarga.Length == 0)
          keluarga = "*";

        // Baris "peran" dilewati di sini.
        if (id == "peran")
          continue;

        // The house is lowercased but the label keeps its case. Empty cells leave existing entries
        // alone, and a later line with the same key overwrites an earlier one.
        var rumah = cel.Length > 2 ? cel[2].Trim().ToLowerInvariant() : "";
        var label = cel.Length > 3 ? cel[3].Trim() : "";
        var kunci = keluarga + "|" + id;
        if (rumah.Length > 0)
          rumahArsip[kunci] = rumah;
        if (label.Length > 0)
          labelArsip[kunci] = label;
      }
    }

    /// <summary>
    /// Muat builds fresh dictionaries, so entries removed from the file disappear after a reload.
    /// </summary>
    public static void Segarkan()
    {
      sudahDimuat = false;
      Muat();
    }

    // ================================================================
    //  PENYELESAI — arsip menang atas bawaan, bawaan atas label blok
    // ================================================================
    public static string Rumah(PeranBlok p, string keluarga)
    {
      if (p is null)
        return "";

      Muat();
      // The id and family are lowercased but not trimmed. A padded id or family will not match the
      // trimmed keys read from the file.
      var id = (p.Id ?? "").ToLowerInvariant();
      var kl = (keluarga ?? "").ToLowerInvariant();

      if (kl.Length > 0 && rumahArsip.TryGetValue(kl + "|" + id, out var r))
        return r;
      if (rumahArsip.TryGetValue("*|" + id, out var rUmum))
        return rUmum;

      return p.Rumah ?? "";
    }

    public static string Label(PeranBlok p, string keluarga)
    {
      if (p is null)
        return "";

      Muat();
      var id = (p.Id ?? "").ToLowerInvariant();
      var kl = (keluarga ?? "").ToLowerInvariant();

      if (kl.Length > 0 && labelArsip.TryGetValue(kl + "|" + id, out var l))
        return l;
      if (labelArsip.TryGetValue("*|" + id, out var lUmum))
        return lUmum;

      // The built-in table is used only after both the family-specific and the wildcard file
      // entries have missed. It also needs a non-empty family.
      if (kl.Length > 0 && LabelBawaan.TryGetValue(kl + "|" + id, out var lKode))
        return lKode;

      return p.Label ?? "";
    }

    /// <summary>
    /// Apakah arsip punya penempatan khusus untuk keluarga ini?
    /// </summary>
    public static bool PunyaPenempatan(string keluarga)
    {
      // Only house entries keyed to this exact family count. Wildcard "*" rows and label-only rows
      // do not.
      Muat();
      var kl = (keluarga ?? "").ToLowerInvariant();
      if (kl.Length == 0)
        return false;

      foreach (var kunci in rumahArsip.Keys)
      {
        if (kunci.StartsWith(kl + "|", StringComparison.Ordinal))
          return true;
      }
      return false;
    }
  }
}
