/*
 * Writes and reads a reference profile as UTF-8 text: a header with the magic word and format
 * version, then one key=value line per field, with repeated lines for segments and board states
 * and comma lists for the three current curves. Save validates the profile and emits each field
 * through the Line overloads. Load checks the header, feeds each key=value line to ApplyKey to
 * fill a new profile, then validates it. Numbers use the invariant culture and doubles use G17, so
 * values read back equal those written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valrorio.Core.Reference;

/// <summary>
/// Viiteprofiili (.gamiprof) tekstivormingu salvestamine ja lugemine.
/// </summary>
public static class ReferenceProfileFile
{
    public const string Magic = "VALRORIO-WAVE-PROFILE";
    public const int FormatVersion = 1;
    public const string FileExtension = ".gamiprof";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Save(string path, WaveReferenceProfile profile)
    {
        if (profile == null) throw new ArgumentNullException(nameof(profile));
        // Validation runs before any text is built, so an invalid profile throws and no file is
        // written.
        profile.Validate();

        var sb = new StringBuilder(profile.PointCount * 24);
        // The header is the magic word, one space and the version, e.g. "VALRORIO-WAVE-PROFILE 1",
        // and Load splits on that space.
        sb.Append(Magic).Append(' ').Append(FormatVersion).Append('\n');
        Line(sb, "device_id", profile.DeviceId);
        Line(sb, "scenario", profile.Scenario);
        Line(sb, "probe_hw_rev_min", profile.ProbeHardwareRevisionMin);
        Line(sb, "pack_version", profile.PackVersion);
        Line(sb, "grid_rate_sps", profile.GridRateSps.ToString(Inv));
        Line(sb, "aperture_us", profile.ApertureMicroseconds.ToString(Inv));
        Line(sb, "duration_s", profile.DurationSeconds.ToString("G17", Inv));
        Line(sb, "max_jitter_p99_us", profile.MaxJitterP99Microseconds.ToString(Inv));
        Line(sb, "unit_count", profile.UnitCount.ToString(Inv));
        Line(sb, "band_floor_ma", profile.BandFloorMilliAmps.ToString("G17", Inv));
        Line(sb, "validated_at_utc", profile.ValidatedAtUtc.ToString("o", Inv));

        // A null Tolerance is written from a fresh ReferenceTolerance, and any bound that is null
        // is skipped by the nullable Line overloads, so its key is absent from the file.
        var tol = profile.Tolerance ?? new ReferenceTolerance();
        Line(sb, "tol_supply_mv_min", tol.SupplyMilliVoltsMin);
        Line(sb, "tol_supply_mv_max", tol.SupplyMilliVoltsMax);
        Line(sb, "tol_temp_c_min", tol.AmbientTempCelsiusMin);
        Line(sb, "tol_temp_c_max", tol.AmbientTempCelsiusMax);
        if (tol.RequiresBatteryConnected.HasValue)
            Line(sb, "tol_battery", tol.RequiresBatteryConnected.Value ? "1" : "0");
        // Each allowed board state gets its own line under the same key, and Load appends them in
        // order.
        if (tol.AllowedBoardStates != null)
            for (int i = 0; i < tol.AllowedBoardStates.Count; i++)
                Line(sb, "tol_board_state", tol.AllowedBoardStates[i]);

        for (int i = 0; i < profile.Segments.Count; i++)
        {
            WaveSegment s = profile.Segments[i];
            // Id and Label must not contain '|', because ParseSegment requires exactly four
            // '|'-separated parts.
            Line(sb, "segment", s.Id + "|" + s.Label + "|"
                + s.StartSeconds.ToString("G17", Inv) + "|" + s.EndSeconds.ToString("G17", Inv));
        }

        // An empty curve is written as "median_ma=", which ParseDoubleArray turns back into an
        // empty array.
        Line(sb, "median_ma", profile.MedianCurveMilliAmps);
        Line(sb, "band_low_ma", profile.BandLowMilliAmps);
        Line(sb, "band_high_ma", profile.BandHighMilliAmps);

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// A null string is written as an empty value ("key="), so on load that property becomes an
    /// empty string rather than null.
    /// </summary>
    private static void Line(StringBuilder sb, string key, string value)
    {
        sb.Append(key).Append('=').Append(value ?? string.Empty).Append('\n');
    }

    /// <summary>
    /// The nullable overloads drop the whole line when the value is null.
    /// </summary>
    private static void Line(StringBuilder sb, string key, int? value)
    {
        if (!value.HasValue) return;
        Line(sb, key, value.Value.ToString(Inv));
    }

    private static void Line(StringBuilder sb, string key, double? value)
    {
        if (!value.HasValue) return;
        Line(sb, key, value.Value.ToString("G17", Inv));
    }

    private static void Line(StringBuilder sb, string key, double[] values)
    {
        sb.Append(key).Append('=');
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0) sb.Append(',');
            // G17 keeps 17 significant digits so each double parses back to the same value.
            sb.Append(values[i].ToString("G17", Inv));
        }
        sb.Append('\n');
    }

    public static WaveReferenceProfile Load(string path)
    {
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        // Only the start of the first line is checked here; the version after the space is checked
        // next.
        if (lines.Length == 0 || !lines[0].StartsWith(Magic, StringComparison.Ordinal))
            throw new InvalidDataException("Not an Valrorio reference profile file.");

        string[] magic = lines[0].Split(' ');
        int version;
        if (magic.Length < 2 || !int.TryParse(magic[1], NumberStyles.Integer, Inv, out version))
            throw new InvalidDataException("Line 1: profile format version unreadable: \"" + lines[0] + "\".");
        // Equal or older versions are accepted and newer ones rejected: "VALRORIO-WAVE-PROFILE 2"
        // gives version 2 > 1 and throws.
        if (version > FormatVersion)
            throw new InvalidDataException("Profile format version is newer than this app supports.");

        var profile = new WaveReferenceProfile();
        for (int li = 1; li < lines.Length; li++)
        {
            string rawLine = lines[li];
            // Blank lines, lines without '=', and lines starting with '=' are skipped silently;
            // keys unknown to ApplyKey fall to its default case and are ignored too.
            if (rawLine.Length == 0) continue;
            int eq = rawLine.IndexOf('=');
            if (eq <= 0) continue;
            string key = rawLine.Substring(0, eq);
            string value = rawLine.Substring(eq + 1);
            try
            {
                ApplyKey(profile, key, value);
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException(
                    string.Format(Inv, "Line {0}: {1}", li + 1, ex.Message), ex);
            }
            catch (FormatException ex)
            {
                // DateTime.Parse reports a bad validated_at_utc with FormatException, which is
                // converted here into the same line-prefixed InvalidDataException.
                throw new InvalidDataException(
                    string.Format(Inv, "Line {0}: key \"{1}\" value cannot be parsed: \"{2}\".",
                        li + 1, key, Preview(value)), ex);
            }
        }
        // Missing keys are not detected while parsing; whatever the file left unset is judged by
        // Validate before the profile is returned.
        profile.Validate();
        return profile;
    }

    private static void ApplyKey(WaveReferenceProfile p, string key, string value)
    {
        // Scalar keys overwrite, so a repeated key keeps its last value, while segment and
        // tol_board_state lines append and accumulate.
        switch (key)
        {
            case "device_id": p.DeviceId = value; break;
            case "scenario": p.Scenario = value; break;
            case "probe_hw_rev_min": p.ProbeHardwareRevisionMin = value; break;
            case "pack_version": p.PackVersion = value; break;
            case "grid_rate_sps": p.GridRateSps = ParseInt(value, key); break;
            case "aperture_us": p.ApertureMicroseconds = ParseInt(value, key); break;
            case "duration_s": p.DurationSeconds = ParseDouble(value, key); break;
            case "max_jitter_p99_us": p.MaxJitterP99Microseconds = ParseInt(value, key); break;
            case "unit_count": p.UnitCount = ParseInt(value, key); break;
            case "band_floor_ma": p.BandFloorMilliAmps = ParseDouble(value, key); break;
            case "validated_at_utc":
                // RoundtripKind keeps the DateTimeKind written by the "o" format in Save, so a UTC
                // time loads back as UTC.
                p.ValidatedAtUtc = DateTime.Parse(value, Inv, DateTimeStyles.RoundtripKind);
                break;
            case "tol_supply_mv_min": p.Tolerance.SupplyMilliVoltsMin = ParseInt(value, key); break;
            case "tol_supply_mv_max": p.Tolerance.SupplyMilliVoltsMax = ParseInt(value, key); break;
            case "tol_temp_c_min": p.Tolerance.AmbientTempCelsiusMin = ParseDouble(value, key); break;
            case "tol_temp_c_max": p.Tolerance.AmbientTempCelsiusMax = ParseDouble(value, key); break;
            case "tol_battery": p.Tolerance.RequiresBatteryConnected = ParseBool(value, key); break;
            case "tol_board_state": p.Tolerance.AllowedBoardStates.Add(value); break;
            case "segment": p.Segments.Add(ParseSegment(value)); break;
            case "median_ma": p.MedianCurveMilliAmps = ParseDoubleArray(value, key); break;
            case "band_low_ma": p.BandLowMilliAmps = ParseDoubleArray(value, key); break;
            case "band_high_ma": p.BandHighMilliAmps = ParseDoubleArray(value, key); break;
            default: break;
        }
    }

    private static WaveSegment ParseSegment(string value)
    {
        string[] parts = value.Split('|');
        if (parts.Length != 4)
            throw new InvalidDataException("Incomplete segment line: " + value);
        return new WaveSegment
        {
            Id = parts[0],
            Label = parts[1],
            StartSeconds = ParseDouble(parts[2], "segment.start"),
            EndSeconds = ParseDouble(parts[3], "segment.end")
        };
    }

    private static double[] ParseDoubleArray(string value, string key)
    {
        // Splitting an empty string would yield one empty part that fails ParseDouble, so an empty
        // value is mapped to an empty array first.
        if (value.Length == 0) return new double[0];
        string[] parts = value.Split(',');
        var result = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            result[i] = ParseDouble(parts[i], key + "[" + i + "]");
        return result;
    }

    private static int ParseInt(string value, string key)
    {
        int parsed;
        if (!int.TryParse(value, NumberStyles.Integer, Inv, out parsed))
            throw new InvalidDataException("key \"" + key + "\" value is not a valid integer: \"" + Preview(value) + "\".");
        return parsed;
    }

    private static double ParseDouble(string value, string key)
    {
        double parsed;
        if (!double.TryParse(value, NumberStyles.Float, Inv, out parsed))
            throw new InvalidDataException("key \"" + key + "\" value is not a valid number: \"" + Preview(value) + "\".");
        return parsed;
    }

    private static bool ParseBool(string value, string key)
    {
        // Only the exact strings "1" and "0" are accepted; "true", "1 " or an empty value throw.
        if (string.Equals(value, "1", StringComparison.Ordinal)) return true;
        if (string.Equals(value, "0", StringComparison.Ordinal)) return false;
        throw new InvalidDataException("key \"" + key + "\" value must be 0 or 1, not \"" + Preview(value) + "\".");
    }

    /// <summary>
    /// Quoted values in messages are cut to 40 characters plus "...", so a long curve line does not
    /// flood the error text, and null becomes empty.
    /// </summary>
    private static string Preview(string value)
        => value == null ? string.Empty : (value.Length > 40 ? value.Substring(0, 40) + "..." : value);
}
