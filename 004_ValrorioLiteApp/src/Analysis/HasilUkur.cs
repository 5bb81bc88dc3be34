/*
 * Keeps voltage and diode readings per file and net for one selected brand and type pair, holding
 * them in memory and mirroring them to a tab-separated text file under the app data directory.
 * Buka switches pairs: it saves pending changes for the old pair, clears memory and loads the new
 * pair's file. Each recording merges into the existing entry, raises Cap, marks the data dirty and
 * rewrites the whole file straight away. The summaries count nets that have any reading and,
 * through AcuanRail, voltages outside the rail range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Hasil ukur per-paket terpilih, per-net.
///
/// Volt dan dioda dicatat terpisah dan di-KUMULATIF: mencatat dioda tidak menimpa
/// volt yang sudah ada, jadi bisa diukur dalam beberapa kunjungan. Disimpan di
/// AppDataDirectory per-paket terpilih, agar bertahan lintas sesi.
/// </summary>
public static class HasilUkur
{
    /// <summary>Baris per berkas dan net untuk paket yang terpilih.</summary>
    private static readonly Dictionary<string, Catatan> rak = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set by Beri and cleared only after a successful write, or when Buka or Kosongkan discard the
    /// data; if a write fails it stays true, so the next Simpan retries.
    /// </summary>
    private static bool kotor;

    public static string Merek { get; private set; } = "";

    public static string Tipe { get; private set; } = "";

    /// <summary>Penghitung naik setiap isi berubah.</summary>
    public static int Cap { get; private set; }

    /// <summary>Pilih paket yang sedang dipakai. Hasil paket lama disimpan dulu, lalu
    /// hasil paket baru dimuat.</summary>
    public static void Buka(string merekBaru, string tipeBaru)
    {
        // Null becomes empty, and the comparison ignores case, so reopening the same pair (for
        // example "abc" after "ABC") keeps memory as is with no reload or save.
        var m = merekBaru?.Trim() ?? "";
        var t = tipeBaru?.Trim() ?? "";
        if (string.Equals(m, Merek, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t, Tipe, StringComparison.OrdinalIgnoreCase))
            return;

        // Must run before Merek and Tipe change, because BerkasItu builds the path from them;
        // saving afterwards would write old results into the new pair's file.
        Simpan();
        rak.Clear();
        Merek = m;
        Tipe = t;
        kotor = false;
        Cap++;
        // With no brand or type there is no file path: readings can still be recorded but Simpan
        // cannot write them, and they are dropped on the next switch.
        if (Merek.Length == 0 || Tipe.Length == 0)
            return;
        Muat();
    }

    /// <summary>
    /// The other reading is passed as NaN so Beri keeps its earlier value; passing NaN here changes
    /// only the timestamp.
    /// </summary>
    public static void CatatVolt(string berkas, string net, double nilai)
        => Beri(berkas, net, volt: nilai, dioda: double.NaN);

    public static void CatatDioda(string berkas, string net, double nilai)
        => Beri(berkas, net, volt: double.NaN, dioda: nilai);

    /// <summary>
    /// Returns the live stored object, not a copy, so edits to it skip the dirty flag and the save.
    /// </summary>
    public static Catatan? Ambil(string berkas, string net)
        => rak.TryGetValue(Kunci(berkas, net), out var c) ? c : null;

    /// <summary>Ringkasan per-item untuk item layanan: berapa net-nya sudah diukur dan
    /// berapa yang menyimpang.</summary>
    public static Ringkas RingkasItem(string berkas, IEnumerable<string> net)
    {
        var hr = new Ringkas();
        if (net is null)
            return hr;
        // Names that appear twice in net are counted twice, and nets with neither reading are
        // skipped.
        foreach (var n in net)
        {
            var c = Ambil(berkas, n);
            if (c is null)
                continue;
            var adaUkuran = false;
            if (!double.IsNaN(c.Volt))
            {
                // Hanya volt yang dinilai terhadap rentang rail.
                adaUkuran = true;
                // Example: a net with only a diode reading counts toward Diukur but never toward
                // Menyimpang.
                if (AcuanRail.NilaiVolt(n, c.Volt) == AcuanRail.Nilai.Menyimpang)
                    hr.Menyimpang++;
            }
            if (!double.IsNaN(c.Dioda)) adaUkuran = true;
            if (adaUkuran) hr.Diukur++;
        }
        return hr;
    }

    /// <summary>Ringkasan satu berkas di paket terpilih.</summary>
    public static Ringkas RingkasBerkas(string berkas)
    {
        var hr = new Ringkas();
        if (string.IsNullOrEmpty(berkas))
            return hr;
        // Scans every entry and filters by file name, ignoring case.
        foreach (var kv in rak)
        {
            var c = kv.Value;
            if (!string.Equals(c.Berkas, berkas, StringComparison.OrdinalIgnoreCase))
                continue;
            var adaUkuran = false;
            if (!double.IsNaN(c.Volt))
            {
                adaUkuran = true;
                if (AcuanRail.NilaiVolt(c.Net, c.Volt) == AcuanRail.Nilai.Menyimpang)
                    hr.Menyimpang++;
            }
            if (!double.IsNaN(c.Dioda)) adaUkuran = true;
            if (adaUkuran) hr.Diukur++;
        }
        return hr;
    }

    /// <summary>Hapus semua hasil ukur paket terpilih, dan berkasnya.</summary>
    public static void Kosongkan()
    {
        rak.Clear();
        Cap++;
        kotor = false;
        try
        {
            var p = BerkasItu();
            // Memory is already cleared even if the delete throws; the error is swallowed.
            if (p.Length > 0 && File.Exists(p)) File.Delete(p);
        }
        catch { }
    }

    /// <summary>Tulis ke cakram bila ada perubahan. Dipanggil setelah setiap perubahan
    /// dan saat berpindah paket.</summary>
    public static void Simpan()
    {
        if (!kotor) return;
        var p = BerkasItu();
        if (p.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var sb = new StringBuilder();
            sb.Append("# VALRORIO hasil ukur\n");
            sb.Append("# berkas\tnet\tvolt\tdioda\twaktu\n");
            // Brand and type line: it has only two fields, so Muat skips it as too short.
            sb.Append(Merek).Append('\t').Append(Tipe).Append('\n');
            foreach (var kv in rak)
            {
                var c = kv.Value;
                sb.Append(c.Berkas).Append('\t')
                  .Append(c.Net).Append('\t')
                  .Append(Nilai(c.Volt)).Append('\t')
                  .Append(Nilai(c.Dioda)).Append('\t')
                  .Append(c.Waktu.ToString("s", CultureInfo.InvariantCulture)).Append('\n');
            }
            // Writing to a temporary file and then moving it over the target leaves the previous
            // file in place if writing fails.
            var tmp = p + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            File.Move(tmp, p, overwrite: true);
            kotor = false;
        }
        catch { }
    }

    private static void Beri(string berkas, string net, double volt, double dioda)
    {
        if (string.IsNullOrEmpty(net)) return;
        var kunci = Kunci(berkas, net);
        // The key ignores case, so file and net names that differ only in case share one entry.
        if (!rak.TryGetValue(kunci, out var c))
        {
            c = new Catatan { Berkas = berkas ?? "", Net = net };
            rak[kunci] = c;
        }
        // Only the reading that was passed is set, so volt and diode accumulate over separate
        // visits.
        if (!double.IsNaN(volt)) c.Volt = volt;
        if (!double.IsNaN(dioda)) c.Dioda = dioda;
        c.Waktu = DateTime.Now;
        kotor = true;
        Cap++;
        Simpan();
    }

    private static void Muat()
    {
        var p = BerkasItu();
        if (p.Length == 0 || !File.Exists(p)) return;
        try
        {
            foreach (var baris in File.ReadAllLines(p))
            {
                if (baris.Length == 0 || baris[0] == '#') continue; // § judul
                var f = baris.Split('\t');
                // Lines with fewer than four fields are skipped.
                if (f.Length < 4) continue;                          // § buram
                var c = new Catatan
                {
                    Berkas = f[0],
                    Net = f[1],
                    Volt = Nilai(f[2]),
                    Dioda = Nilai(f[3]),
                };
                // A missing or unparsable time leaves Waktu at its default value.
                if (f.Length > 4 && DateTime.TryParse(f[4], CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var w))
                {
                    c.Waktu = w;
                }
                if (c.Net.Length == 0) continue;                     // § buram
                // A later line with the same key replaces an earlier one.
                rak[Kunci(c.Berkas, c.Net)] = c;
            }
            // If reading throws partway, the entries parsed so far stay loaded and Cap is not
            // raised.
            Cap++;
        }
        catch { }
    }

    private static string BerkasItu()
    {
        if (Merek.Length == 0 || Tipe.Length == 0)
            return "";
        try
        {
            // Path is AppDataDirectory/HasilUkur/<brand>/<type>.txt; any exception yields "",
            // which turns saving and loading off.
            return Path.Combine(FileSystem.AppDataDirectory,
                "HasilUkur", SanitasiBerkas(Merek), SanitasiBerkas(Tipe) + ".txt");
        }
        catch { return ""; }
    }

    /// <summary>Merek dan tipe dipakai sebagai nama folder dan berkas. Karakter terlarang
    /// diganti '_'.</summary>
    private static string SanitasiBerkas(string s)
    {
        // Each invalid character becomes '_' one for one, so length is kept; the invalid set
        // depends on the platform.
        var cs = s.ToCharArray();
        var td = Path.GetInvalidFileNameChars();
        for (var i = 0; i < cs.Length; i++)
            for (var j = 0; j < td.Length; j++)
                if (cs[i] == td[j]) { cs[i] = '_'; break; }
        return new string(cs);
    }

    private static string Kunci(string berkas, string net)
        => (berkas ?? "") + "|" + (net ?? "");

    private static string Nilai(double d) => double.IsNaN(d) ? "" : d.ToString("0.###", CultureInfo.InvariantCulture);

    private static double Nilai(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;

    public sealed class Catatan
    {
        public string Berkas = "";
        public string Net = "";
        public double Volt = double.NaN;   // NaN = belum diukur
        public double Dioda = double.NaN;  // NaN = belum diukur
        public DateTime Waktu;
    }

    public sealed class Ringkas
    {
        public int Diukur;     // jumlah net yang ada hasilnya
        public int Menyimpang; // dari itu, volt-nya di luar rentang rail
    }
}
