/*
 * Builds the fixed English prompt text that is sent along with measurement data when the user asks
 * an AI for an explanation. The text has four parts: a constant warning line, an instrument-limits
 * section built from the caller's numbers, a fixed request for the answer's structure, and a list
 * of complaint labels. InstrumentLimits adds a line only when its input makes it meaningful: the
 * voltage note needs a positive voltage rate, the timing note needs a positive sample rate, and
 * the baseline warning appears only when there is no reference profile.
 */
using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Teks yang mendampingi data ukur ketika pengguna meminta
/// penjelasan dari AI: kalimat pengaman, batas instrumen,
/// dan bentuk jawaban yang diminta.
/// </summary>
public static class AiText
{
    /// <summary>
    /// Kalimat pengaman: jawaban AI adalah tebakan yang harus
    /// dibuktikan dengan pengukuran.
    /// </summary>
    public const string Disclaimer =
        "IMPORTANT: an AI answer is a GUESS, not a verdict. Verify every guess by measurement before replacing any component.";

    /// <summary>
    /// Bagian &quot;Instrumen dan Batasnya&quot;.
    /// </summary>
    public static string InstrumentLimits(
        double ceilingMilliAmps,
        double voltRateHz,
        int sampleRateSps,
        bool haveReference)
    {
        // Invariant culture keeps the decimal separator a period on every user locale, so the
        // model sees "0.02" and never "0,02".
        var d = CultureInfo.InvariantCulture;
        var b = new StringBuilder();

        // The shunt resistance is 81.92 divided by the full-scale current. For example, 4096 mA
        // gives 0.02 and 8192 mA gives 0.01. A zero or negative ceiling yields 0, which avoids
        // dividing by zero.
        double bcp = ceilingMilliAmps > 0
            ? 81.92 / ceilingMilliAmps
            : 0;

        b.Append("=== INSTRUMENT AND ITS LIMITS (read first, it governs the reading) ===\n");
        b.Append("- Current = current drawn by the phone, measured across a ")
            .Append(bcp.ToString("0.###", d))
            .Append(" ohm shunt in the supply line.\n");
        // The "0" format rounds the full scale to whole milliamps, so the model is told to compare
        // flat peaks against that printed integer.
        b.Append("- CURRENT FULL SCALE ")
            .Append(ceilingMilliAmps.ToString("0", d))
            .Append(" mA. A peak that is flat exactly at that number is\n");
        b.Append("  INSTRUMENT SATURATION, NOT a current levelling off. Do not read it as a steady load.\n");

        // The voltage line is left out when the voltage rate is zero or negative.
        if (voltRateHz > 0)
        {
            b.Append("- Voltage = rail voltage at the phone, but only ~")
                .Append(voltRateHz.ToString("0", d))
                .Append(" times per second. DO NOT\n")
                .Append("  infer fast voltage transients from Voltage.\n");
        }

        if (sampleRateSps > 0)
        {
            // For example, 100000 samples per second gives 10 microseconds per point. The next
            // lines then print "~30 microseconds" as the shortest event whose shape can be
            // trusted.
            double usPerPoint = 1_000_000.0 / sampleRateSps;
            b.Append("- Current sample rate ")
                .Append(sampleRateSps.ToString(d))
                .Append(" per second (1 point = ")
                .Append(usPerPoint.ToString("0", d))
                .Append(" microseconds). Events shorter\n");
            b.Append("  than ~").Append((usPerPoint * 3).ToString("0", d))
                .Append(" microseconds show up as 3 points: that they happened and\n");
            b.Append("  how high they went is right, their shape is not.\n");
        }

        b.Append("- This instrument ONLY MEASURES. It does not supply power, does not limit current,\n");
        b.Append("  and cannot cut power. Do not suggest steps that require that.\n");

        // The no-baseline warning is added only when the caller says no healthy reference profile
        // exists.
        if (!haveReference)
        {
            b.Append("- NO REFERENCE PROFILE from a healthy device. You have no baseline for\n");
            b.Append("  \"normal\" on this model - say so if that limits your conclusion.\n");
        }

        // The trailing blank line separates this section from whatever text the caller appends
        // after it.
        b.Append('\n');
        return b.ToString();
    }

    /// <summary>
    /// Bagian &quot;Yang saya butuhkan&quot;,
    /// permintaan jawaban terstruktur.
    /// </summary>
    public static string WhatINeed()
    {
        // WhatINeed takes no input, so every call returns the same text.
        var b = new StringBuilder();
        b.Append("=== WHAT I NEED ===\n");
        b.Append("Answer in English, in this order:\n\n");
        b.Append("1. LIKELY CAUSES - 3 at most, most likely first. State a confidence level\n");
        b.Append("   (high/medium/low) for each.\n");
        b.Append("2. REASONING - for each cause, point to the number or the shape it\n");
        b.Append("   rests on. Do not cite numbers that are not above.\n");
        b.Append("3. CHECK STEPS - THE CHEAPEST AND LEAST DESTRUCTIVE\n");
        b.Append("   first (check connectors, measure voltages), only then the ones that need\n");
        b.Append("   teardown or soldering. Name the tools each step takes.\n");
        b.Append("4. FURTHER MEASUREMENTS - what other capture would confirm cause\n");
        b.Append("   number 1, and what settings to use on this instrument.\n");
        b.Append("5. WHAT CANNOT YET BE CONCLUDED from this data.\n\n");
        b.Append("Do not suggest replacing parts before the measurement steps in\n");
        b.Append("item 3 have been done.\n");
        return b.ToString();
    }

    /// <summary>
    /// Kategori keluhan yang bisa dipilih pengguna.
    /// </summary>
    public static readonly string[] Complaints = new[]
    {
        "Phone completely dead",
        "Phone stuck on logo",
        "Phone boot loop",
        "Phone fake charging",
        "Phone not charging",
        "Display does not light up",
        "Display lines or ghosting",
        "Touchscreen not responding",
        "(complaint not stated)"
    };
}
