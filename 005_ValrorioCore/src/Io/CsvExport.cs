using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Valrorio.Core.Model;

namespace Valrorio.Core.Io;

/// <summary>
/// Save and load capture data as CSV (Time,Voltage,Current).
///
/// Values are invariant-culture, round-trip format ("R"), with explicit commas.
/// Nothing here depends on the host locale.
///
/// Load is forgiving about the two things a real exported file gets: an optional
/// header row, and a ';' delimiter alongside ','.
/// </summary>
public static class CsvExport
{
    /// <summary>Header row written by <see cref="Save(string,IList{SampleData})"/>.</summary>
    public const string Header = "Time,Voltage,Current";

    /// <summary>Writes the samples to a CSV file with the fixed header.</summary>
    public static void Save(string fileName, IList<SampleData> samples)
    {
        if (fileName == null)
            throw new ArgumentNullException(nameof(fileName));

        // append: false truncates an existing file, so a save always replaces the whole capture
        // rather than adding to it.
        using var writer = new StreamWriter(fileName, append: false);
        Write(writer, samples);
    }

    /// <summary>Writes the samples to any <see cref="TextWriter"/>, header first.</summary>
    public static void Write(TextWriter writer, IList<SampleData> samples)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));

        writer.WriteLine(Header);
        // A null list still yields a header-only file, which Read loads back as zero samples and
        // zero skipped lines.
        if (samples == null)
            return;

        for (int i = 0; i < samples.Count; i++)
        {
            var s = samples[i];
            // Null entries are dropped silently, so the written row count can be lower than
            // samples.Count.
            if (s == null)
                continue;
            // "R" with invariant culture keeps full double precision and a '.' decimal mark, so
            // Save then Load returns the same values.
            writer.WriteLine(
                s.Time.ToString("R", CultureInfo.InvariantCulture) + "," +
                s.Voltage.ToString("R", CultureInfo.InvariantCulture) + "," +
                s.Current.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Loads a CSV file. See the type remarks for what is tolerated.</summary>
    public static CsvLoadResult Load(string fileName)
    {
        if (fileName == null)
            throw new ArgumentNullException(nameof(fileName));

        using var reader = new StreamReader(fileName);
        return Read(reader);
    }

    /// <summary>Loads from any <see cref="TextReader"/>. See the type remarks for what is tolerated.</summary>
    public static CsvLoadResult Read(TextReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        var result = new CsvLoadResult();

        string? line;
        bool delimiterResolved = false;
        char delimiter = ',';

        while ((line = reader.ReadLine()) != null)
        {
            // Blank and whitespace-only lines are neither samples nor skipped lines.
            if (string.IsNullOrEmpty(line) || line.Trim().Length == 0)
                continue;

            // Deciding once keeps one delimiter for the whole file; a later line with ';' in a
            // ','-file splits wrongly and counts as skipped.
            if (!delimiterResolved)
            {
                // The first non-empty line decides the delimiter: ';' if it holds
                // one, ',' otherwise.
                delimiter = line.IndexOf(';') >= 0 ? ';' : ',';
                delimiterResolved = true;
            }

            string[] parts = line.Split(delimiter);
            // Example: "1,2" or "1,2,3,4" under ',' gives 2 or 4 parts and is skipped, unless its
            // first field contains "time".
            if (parts.Length != 3)
            {
                // A header row ("Time,Voltage,Current") lands here too. Only count it
                // as skipped when it is not recognizably that.
                if (!LooksLikeHeader(parts[0]))
                    result.SkippedLines++;
                continue;
            }

            // A single bad field rejects the whole row, so no sample is ever built from partial
            // values.
            if (!TryParse(parts[0], delimiter == ';', out double time) ||
                !TryParse(parts[1], delimiter == ';', out double voltage) ||
                !TryParse(parts[2], delimiter == ';', out double current))
            {
                // Any first field containing "time" (case-insensitive) is excused from the count,
                // even if it is not the first row.
                if (!LooksLikeHeader(parts[0]))
                    result.SkippedLines++;
                continue;
            }

            result.Samples.Add(new SampleData(time, voltage, current));
        }

        return result;
    }

    /// <summary>
    /// Split never yields null elements, so the null check only guards direct callers.
    /// </summary>
    private static bool LooksLikeHeader(string first)
    {
        return first != null &&
               first.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Invariant culture first. Only when the file used ';' as its delimiter is ','
    /// free to be the decimal mark; in a ','-delimited file that would be genuinely
    /// ambiguous and the file is wrong, so it is rejected rather than guessed at.
    /// </summary>
    private static bool TryParse(string text, bool allowCommaDecimal, out double value)
    {
        if (text == null)
        {
            value = 0;
            return false;
        }

        // Trimming lets "1.5 ; 2" style padding around ';' parse.
        text = text.Trim();

        if (double.TryParse(text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
        {
            // NaN and infinity are rejected even though invariant parsing accepts "NaN" and
            // "Infinity", so every loaded sample is finite.
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        // Example: "0,25" under ';' fails invariant parsing and then reads as 0.25. A value with a
        // thousands separator like "1.234,5" becomes "1.234.5" and is rejected.
        if (allowCommaDecimal &&
            double.TryParse(text.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
        {
            return !(double.IsNaN(value) || double.IsInfinity(value));
        }

        value = 0;
        return false;
    }
}
