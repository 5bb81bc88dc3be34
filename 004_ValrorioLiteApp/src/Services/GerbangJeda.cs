using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Holds the page for a one-second pause before the analysis runs, and says
/// plainly which precondition is missing. Four steps are checked — INA226
/// configuration, link, rail and the tab's own readiness — and each must pass
/// within the pause or is marked failed. The rail is only reported, never a
/// refusal, because this tool does not control it.
/// </summary>
public sealed class GerbangJeda
{
    /// <summary>
    /// Hard end of the pause; every step still waiting at this point is settled.
    /// </summary>
    public const double DurasiMilliseconds = 1000;
    /// <summary>
    /// Steps that need evidence from the device may fail only after this much, leaving room for a
    /// late read.
    /// </summary>
    public const double BatasBuktiMilliseconds = 700;

    // Static: the pause holds every tab, not one.
    public static bool Menahan { get; private set; }
    public string NamaTab { get; private set; }

    /// <summary>
    /// Documents that the rail never blocks; the rail step only ever ends as TidakMengikat.
    /// </summary>
    public const bool RelMengikat = false;
    public const int RelNolMilliVolts = 150;

    readonly LangkahJeda langkahKonfigurasi = new() { Nama = "INA226 configuration" };
    readonly LangkahJeda langkahTautan = new() { Nama = "Link" };
    readonly LangkahJeda langkahRel = new() { Nama = "Rail" };
    readonly LangkahJeda langkahTab = new() { Nama = "Tab" };
    double msBerjalan;
    int periodeDiperlukan;
    bool sedangJeda;
    bool sudahDitulis;
    string yangDitunggu = "";
    Func<bool>? siapTab;

    public bool Sedang => sedangJeda;
    /// <summary>
    /// Reads 1 when not pausing, so a progress bar shows full once settled.
    /// </summary>
    public double Kemajuan => sedangJeda ? Math.Clamp(msBerjalan / DurasiMilliseconds, 0d, 1d) : 1d;
    public bool Terkunci
    {
        get
        {
            if (sedangJeda) return true;
            // Stays locked after the pause while any step failed; TidakMengikat never locks.
            return langkahKonfigurasi.Hasil == HasilPeriksa.Gagal || langkahTautan.Hasil == HasilPeriksa.Gagal
                || langkahRel.Hasil == HasilPeriksa.Gagal || langkahTab.Hasil == HasilPeriksa.Gagal;
        }
    }

    /// <summary>
    /// A new list each call, but holding the same step objects the gate mutates.
    /// </summary>
    public IList<LangkahJeda> Langkah => new List<LangkahJeda> { langkahKonfigurasi, langkahTautan, langkahRel, langkahTab };
    public string Teks
    {
        get
        {
            if (sedangJeda)
            {
                if (langkahKonfigurasi.Hasil == HasilPeriksa.Menunggu) return "Preparing — writing INA226 configuration";
                if (langkahTautan.Hasil == HasilPeriksa.Menunggu)   return "Preparing — confirming the link";
                if (langkahRel.Hasil == HasilPeriksa.Menunggu)   return "Preparing — reading rail voltage";
                if (langkahTab.Hasil == HasilPeriksa.Menunggu)  return yangDitunggu.Length > 0
                    ? "Preparing — " + yangDitunggu : "Preparing — waiting for this tab";
                return "Preparing — almost there";
            }
            if (langkahKonfigurasi.Hasil == HasilPeriksa.Gagal) return langkahKonfigurasi.Teks;
            if (langkahTautan.Hasil == HasilPeriksa.Gagal) return langkahTautan.Teks;
            if (langkahRel.Hasil == HasilPeriksa.Gagal) return langkahRel.Teks;
            if (langkahTab.Hasil == HasilPeriksa.Gagal) return langkahTab.Teks;
            return "Ready.";
        }
    }

    /// <summary>
    /// No tab predicate, so the tab step passes on the first tick.
    /// </summary>
    public void Mulai(string namaTab, int periodeDiperlukanMikrodetik)
        => Mulai(namaTab, periodeDiperlukanMikrodetik, null, "");

    public void Mulai(string namaTab, int periodeDiperlukanMikrodetik, Func<bool>? siapHalaman, string apaYangDitunggu)
    {
        NamaTab = namaTab ?? "";
        periodeDiperlukan = periodeDiperlukanMikrodetik;
        siapTab = siapHalaman;
        yangDitunggu = apaYangDitunggu ?? "";
        msBerjalan = 0; sedangJeda = true;
        sudahDitulis = false;
        // Raised for every tab until this pause ends or is cancelled.
        Menahan = true;
        Tetapkan(langkahKonfigurasi, HasilPeriksa.Menunggu, "");
        Tetapkan(langkahTautan, HasilPeriksa.Menunggu, "");
        Tetapkan(langkahRel, HasilPeriksa.Menunggu, "");
        Tetapkan(langkahTab, HasilPeriksa.Menunggu, "");
    }

    /// <summary>
    /// Clears the hold even if steps have failed, and leaves step results as they are.
    /// </summary>
    public void Batal() { sedangJeda = false; Menahan = false; }

    /// <param name="msBerlalu">Wall-clock milliseconds since the previous tick.</param>
    /// <param name="relMilliVolts">The INA226's bus reading in millivolts, or -1 when there is no link.</param>
    public void Tick(double msBerlalu, bool tersambung, int periodeTerpasangUs,
                     Func<bool> tulisKonfigurasi, bool adaKonversiBaru, int relMilliVolts)
    {
        // Ticks after the pause ends or is cancelled change nothing.
        if (!sedangJeda) return;
        // Wall-clock, so the 700 ms allowance for a late read means 700 ms.
        msBerjalan += msBerlalu;
        var bud = CultureInfo.InvariantCulture;

        // INA226 configuration: written once, then confirmed.
        if (langkahKonfigurasi.Hasil == HasilPeriksa.Menunggu)
        {
            if (!tersambung)
                Tetapkan(langkahKonfigurasi, HasilPeriksa.Gagal, "No link — INA226 configuration unknown.");
            else if (periodeTerpasangUs == periodeDiperlukan && periodeTerpasangUs > 0)
                Tetapkan(langkahKonfigurasi, HasilPeriksa.Lulus,
                    "INA226 already at " + periodeTerpasangUs.ToString(bud) +
                    " µs — not rewritten (rewriting punches a hole in the trace).");
            else
            {
                if (!sudahDitulis)
                {
                    sudahDitulis = true;                 // write once, not again while confirming
                    // A null writer is treated as a failed send.
                    if (tulisKonfigurasi == null || !tulisKonfigurasi())
                        Tetapkan(langkahKonfigurasi, HasilPeriksa.Gagal, "INA226 configuration could not be sent.");
                }
                if (langkahKonfigurasi.Hasil == HasilPeriksa.Menunggu)
                {
                    // Non-short-circuit &: both the period match and a fresh conversion are
                    // required.
                    if (periodeTerpasangUs == periodeDiperlukan & adaKonversiBaru)
                        Tetapkan(langkahKonfigurasi, HasilPeriksa.Lulus,
                            "INA226 written in full and confirmed at " +
                            periodeDiperlukan.ToString(bud) + " µs.");
                    else if (msBerjalan >= BatasBuktiMilliseconds)
                        Tetapkan(langkahKonfigurasi, HasilPeriksa.Gagal,
                            "INA226 did not confirm " + periodeDiperlukan.ToString(bud) +
                            " µs — reads " + (periodeTerpasangUs > 0
                                ? periodeTerpasangUs.ToString(bud) + " µs"
                                : "unknown") + ".");
                }
            }
        }

        // A live link is data arriving, not a port object existing.
        if (langkahTautan.Hasil == HasilPeriksa.Menunggu)
        {
            if (!tersambung)
                Tetapkan(langkahTautan, HasilPeriksa.Gagal, "Link is down.");
            else if (adaKonversiBaru)
                Tetapkan(langkahTautan, HasilPeriksa.Lulus, "Link alive — fresh data arrived.");
            else if (msBerjalan >= BatasBuktiMilliseconds)
                Tetapkan(langkahTautan, HasilPeriksa.Gagal,
                    "Port is open but no data arrived in " +
                    (BatasBuktiMilliseconds / 1000).ToString("0.#", bud) + " s.");
        }

        // The rail. This tool does not control the rail yet, so a rail
        // reading is reported, never a refusal.
        if (langkahRel.Hasil == HasilPeriksa.Menunggu)
        {
            // -1 means no reading; only reported as unread after 700 ms.
            if (relMilliVolts < 0)
            {
                if (msBerjalan >= BatasBuktiMilliseconds)
                    Tetapkan(langkahRel, HasilPeriksa.TidakMengikat, "Rail voltage not read yet.");
            }
            else
            {
                // Example: 3300 mV prints "3.30 V".
                string mv = (relMilliVolts / 1000.0).ToString("0.00", bud) + " V";
                Tetapkan(langkahRel, HasilPeriksa.TidakMengikat,
                    "Rail at " + mv +
                    " — this tool does not control the rail yet, so this is a reading, not a refusal.");
            }
        }

        // The tab's own readiness predicate, passed in — this pane must not
        // decide for another tab.
        if (langkahTab.Hasil == HasilPeriksa.Menunggu)
        {
            if (siapTab == null) Tetapkan(langkahTab, HasilPeriksa.Lulus, "This tab asks for nothing extra.");
            else
            {
                bool terpenuhi = false;
                // A throwing predicate counts as not ready, so a broken tab cannot stop the pause.
                try { terpenuhi = siapTab(); }
                catch (Exception) { terpenuhi = false; }
                if (terpenuhi)
                    Tetapkan(langkahTab, HasilPeriksa.Lulus,
                        yangDitunggu.Length > 0 ? yangDitunggu + " — ready." : "Tab ready.");
                else if (msBerjalan >= BatasBuktiMilliseconds)
                    Tetapkan(langkahTab, HasilPeriksa.Gagal,
                        yangDitunggu.Length > 0 ? "Still waiting: " + yangDitunggu + "." : "This tab is not ready.");
            }
        }

        // Runs on the tick that crosses 1000 ms, after the steps above had one last chance.
        if (msBerjalan >= DurasiMilliseconds)
        {
            // A gate has to END — a step waiting for something the app does
            // not have (this app does not control the rail) must not hold the
            // page closed forever.
            GagalkanBilaMenunggu(langkahKonfigurasi); GagalkanBilaMenunggu(langkahTautan); GagalkanBilaMenunggu(langkahTab);
            if (langkahRel.Hasil == HasilPeriksa.Menunggu)
                Tetapkan(langkahRel, HasilPeriksa.TidakMengikat, "Rail voltage not read.");
            sedangJeda = false;
            // Hold is kept only if a step failed, matching Terkunci.
            Menahan = Terkunci;
        }
    }

    static void GagalkanBilaMenunggu(LangkahJeda langkah)
    {
        if (langkah.Hasil == HasilPeriksa.Menunggu)
            Tetapkan(langkah, HasilPeriksa.Gagal, langkah.Nama + " did not answer within the pause.");
    }

    static void Tetapkan(LangkahJeda langkah, HasilPeriksa hasil, string teks)
    {
        langkah.Hasil = hasil;
        langkah.Teks = teks;
    }

    /// <summary>One line per precondition, for the exported trace and the
    /// "what did the app check and conclude" record.</summary>
    public string Rincian()
    {
        var hasil = new StringBuilder(256);
        var s = Langkah;
        for (int i = 0; i < s.Count; i++)
        {
            var j = s[i];
            hasil.Append(Tanda(j.Hasil)).Append(' ').Append(j.Nama);
            if (j.Teks.Length > 0) hasil.Append(" — ").Append(j.Teks);
            // No trailing newline after the last step.
            if (i < s.Count - 1) hasil.Append(Environment.NewLine);
        }
        return hasil.ToString();
    }

    static string Tanda(HasilPeriksa hasil)
    {
        if (hasil == HasilPeriksa.Lulus) return "✓";
        if (hasil == HasilPeriksa.Gagal) return "✗";
        if (hasil == HasilPeriksa.TidakMengikat) return "·";
        return "…";
    }
}
