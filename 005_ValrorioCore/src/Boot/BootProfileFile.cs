/*
 * Writes a BootProfile to a line-oriented text file and reads it back. Serialize emits a header
 * line holding the magic string and format number, then key=value header fields and feature
 * parameters. For each stage it writes a stage line followed by its three curves, curve unit
 * counts, dropped features and feature references, all pipe-separated. Parse reverses this line by
 * line through ParseLine, keeping a map from stage key to stage so that curve and feature lines
 * attach to the stage line that came before them. Save and Parse both call Validate, so a profile
 * is checked on the way out and on the way in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Valrorio.Core.Acquisition;

namespace Valrorio.Core.Boot
{
    /// <summary>
    /// On-disk format of a boot profile, kept as line-oriented text rather than
    /// XML or JSON so a reference can be read and diffed by eye.
    ///
    /// Every number is written with invariant formatting and the round-trip
    /// representation G17, so save/load is exact and a file edited on a machine
    /// set to a comma-decimal locale still parses.
    /// </summary>
    public static class BootProfileFile
    {
        /// <summary>
        /// Parse only requires the first line to start with this string, followed by a space and
        /// the format number.
        /// </summary>
        public const string Magic = "VALRORIO-BOOT-PROFILE";

        /// <summary>
        /// Format 2 adds the per-stage unit counts and dropped-feature names.
        /// A format-1 file loads unchanged with both left empty.
        /// </summary>
        public const int FormatVersion = 2;

        public const string FileExtension = ".gamiboot";

        /// <summary>
        /// Used for every number written and parsed, so the text is the same on any machine locale.
        /// </summary>
        static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Validation runs before any file is opened, so a profile that fails it leaves no file
        /// behind. The text is written as UTF-8 without a byte-order mark.
        /// </summary>
        public static void Save(BootProfile profile, string path)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            profile.Validate();

            File.WriteAllText(path, Serialize(profile), new UTF8Encoding(false));
        }

        public static string Serialize(BootProfile profile)
        {
            var sb = new StringBuilder();

            // The header line is the magic, one space and the version, for example
            // VALRORIO-BOOT-PROFILE 2.
            sb.Append(Magic).Append(' ').Append(FormatVersion).Append('\n');
            Field(sb, "device_id", profile.DeviceId);
            Field(sb, "platform", profile.Platform.ToString());
            Field(sb, "scenario", profile.Scenario);
            Field(sb, "probe_hw_rev_min", profile.ProbeHardwareRevisionMin);
            Field(sb, "pack_version", profile.PackVersion);
            Field(sb, "bsm_version", profile.BootStateMachineVersion);
            Field(sb, "grid_rate_sps", profile.GridRateSps.ToString(Culture));
            Field(sb, "aperture_us", profile.ApertureMicroseconds.ToString(Culture));
            Field(sb, "max_jitter_p99_us", profile.MaxJitterP99Microseconds.ToString(Culture));
            Field(sb, "unit_count", profile.UnitCount.ToString(Culture));
            Field(sb, "total_duration_ms", Inv(profile.TotalDurationMs));
            // The timestamp is marked UTC before formatting with the round-trip pattern, so it is
            // written with a trailing Z and Parse restores it with UTC kind.
            Field(sb, "validated_at_utc", DateTime.SpecifyKind(profile.ValidatedAtUtc, DateTimeKind.Utc).ToString("o", Culture));
            Field(sb, "config_fingerprint", profile.ConfigFingerprint);
            Field(sb, "feature_fingerprint", profile.FeatureFingerprint);

            // Feature parameters are written in list order; the builder sorts them by key, which
            // keeps the file stable between builds with the same settings.
            if (profile.FeatureParameters != null)
            {
                for (int i = 0; i < profile.FeatureParameters.Count; i++)
                {
                    var parameter = profile.FeatureParameters[i];
                    sb.Append("feature_param=").Append(parameter.Key)
                      .Append('|').Append(Inv(parameter.Value)).Append('\n');
                }
            }

            for (int s = 0; s < profile.Stages.Count; s++)
            {
                var stage = profile.Stages[s];

                // ParseStageLine reads these sixteen pipe-separated fields back by position,
                // indices 0 to 15. Adding, removing or reordering one requires the same change
                // there. A null display name or parent key is written as an empty field.
                sb.Append("stage=").Append(stage.StageKey)
                  .Append('|').Append(stage.Ordinal.ToString(Culture))
                  .Append('|').Append(stage.DisplayNameId ?? string.Empty)
                  .Append('|').Append(stage.IsMacro ? "1" : "0")
                  .Append('|').Append(stage.ParentStageKey ?? string.Empty)
                  .Append('|').Append(stage.BoundaryKind.ToString())
                  .Append('|').Append(Inv(stage.BoundaryThresholdMilliAmps))
                  .Append('|').Append(Inv(stage.BoundarySlopeMilliAmpsPerMs))
                  .Append('|').Append(Inv(stage.BoundaryMinHoldMs))
                  .Append('|').Append(stage.AbsenceDiscriminable ? "1" : "0")
                  .Append('|').Append(stage.UnitCount.ToString(Culture))
                  .Append('|').Append(Inv(stage.TStartMedianMs))
                  .Append('|').Append(Inv(stage.TStartMadMs))
                  .Append('|').Append(Inv(stage.DurationMedianMs))
                  .Append('|').Append(Inv(stage.DurationMadMs))
                  .Append('|').Append(Inv(stage.BandFloorMilliAmps))
                  .Append('\n');

                // Each curve is one line of comma-separated values tagged with the stage key, so
                // an array of n points becomes a single line of n numbers.
                Curve(sb, "median_ma", stage.StageKey, stage.MedianCurveMilliAmps);
                Curve(sb, "band_low_ma", stage.StageKey, stage.BandLowMilliAmps);
                Curve(sb, "band_high_ma", stage.StageKey, stage.BandHighMilliAmps);

                // How the curve was built, and what was left out of it.
                if (stage.CurveUnitCount > 0)
                {
                    // Written only when CurveUnitCount is positive. Without it, no stage_units
                    // line is produced and the stage loads with both counts left at the values
                    // StageSignature starts with.
                    sb.Append("stage_units=").Append(stage.StageKey)
                      .Append('|').Append(stage.CurveUnitCount.ToString(Culture))
                      .Append('|').Append(stage.CurveSkippedUnitCount.ToString(Culture))
                      .Append('\n');
                }
                // Each entry is written verbatim after the stage key, in the builder's
                // name|count/total form.
                if (stage.DroppedFeatures != null)
                {
                    for (int d = 0; d < stage.DroppedFeatures.Count; d++)
                        sb.Append("feature_dropped=").Append(stage.StageKey)
                          .Append('|').Append(stage.DroppedFeatures[d]).Append('\n');
                }

                // Feature lines come last for the stage; each holds the name, median, MAD and MAD
                // floor.
                for (int f = 0; f < stage.Features.Count; f++)
                {
                    var feature = stage.Features[f];
                    sb.Append("feature=").Append(stage.StageKey)
                      .Append('|').Append(feature.Name)
                      .Append('|').Append(Inv(feature.Median))
                      .Append('|').Append(Inv(feature.Mad))
                      .Append('|').Append(Inv(feature.MadFloor))
                      .Append('\n');
                }
            }

            return sb.ToString();
        }

        static void Field(StringBuilder sb, string key, string value)
        {
            // Null values are written as empty text, so they load back as empty strings rather
            // than null.
            sb.Append(key).Append('=').Append(value ?? string.Empty).Append('\n');
        }

        static void Curve(StringBuilder sb, string tag, string stageKey, double[] values)
        {
            // Values are joined by commas, with none trailing.
            sb.Append(tag).Append('=').Append(stageKey).Append('|');
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Inv(values[i]));
            }
            sb.Append('\n');
        }

        static string Inv(double value)
        {
            // Invariant-culture G17 is an exact round-trip representation.
            return value.ToString("G17", Culture);
        }

        /// <summary>
        /// File.ReadAllText drops any byte-order mark before the text reaches Parse.
        /// </summary>
        public static BootProfile Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static BootProfile Parse(string text)
        {
            if (text == null) throw new InvalidDataException("File is empty.");

            // CRLF and lone CR line endings are normalised to LF first, so a file re-saved by an
            // editor with other line endings still splits into the same lines.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith(Magic, StringComparison.Ordinal))
                throw new InvalidDataException("This is not an Valrorio boot profile file.");

            // An older or equal version number is accepted, so a format-1 file loads with no
            // stage_units or feature_dropped lines. A header with no space, or a number above
            // FormatVersion, throws.
            string[] header = lines[0].Split(' ');
            if (header.Length < 2 || ParseInt(header[1]) > FormatVersion)
                throw new InvalidDataException("Profile format version is newer than this app recognizes.");

            var profile = new BootProfile();
            var stagesByKey = new Dictionary<string, StageSignature>(StringComparer.Ordinal);

            // Blank lines, # comments and lines whose '=' is missing or comes first are skipped.
            // Keys that ParseLine does not recognise are ignored, so unknown fields do not stop a
            // load.
            for (int n = 1; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line[0] == '#') continue;

                int eq = line.IndexOf('=');
                if (eq <= 0) continue;

                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1);

                try
                {
                    ParseLine(profile, stagesByKey, key, value);
                }
                catch (InvalidDataException e)
                {
                    throw new InvalidDataException("Line " + (n + 1) + ": " + e.Message, e);
                }
            }

            // Validation runs only after every line is read, since curves and features arrive on
            // lines after their stage.
            profile.Validate();
            return profile;
        }

        static void ParseLine(BootProfile profile,
                              Dictionary<string, StageSignature> stagesByKey,
                              string key, string value)
        {
            // Stage-dependent keys look their stage up in stagesByKey, so a stage line must come
            // before its curve, feature, stage_units and feature_dropped lines. Header fields may
            // appear in any order.
            switch (key)
            {
                case "device_id": profile.DeviceId = value; return;
                case "scenario": profile.Scenario = value; return;
                case "probe_hw_rev_min": profile.ProbeHardwareRevisionMin = value; return;
                case "pack_version": profile.PackVersion = value; return;
                case "bsm_version": profile.BootStateMachineVersion = value; return;
                case "config_fingerprint": profile.ConfigFingerprint = value; return;
                case "feature_fingerprint": profile.FeatureFingerprint = value; return;
                // Splits at the first '|' only. A line with nothing before the pipe is skipped
                // rather than rejected.
                case "feature_param":
                    int parameterAt = value.IndexOf('|');
                    if (parameterAt <= 0) return;
                    if (profile.FeatureParameters == null)
                        profile.FeatureParameters = new List<KeyValuePair<string, double>>();
                    profile.FeatureParameters.Add(new KeyValuePair<string, double>(
                        value.Substring(0, parameterAt),
                        ParseDouble(value.Substring(parameterAt + 1))));
                    return;
                case "platform": profile.Platform = ParsePlatform(value); return;
                case "grid_rate_sps": profile.GridRateSps = ParseInt(value); return;
                case "aperture_us": profile.ApertureMicroseconds = ParseInt(value); return;
                case "max_jitter_p99_us": profile.MaxJitterP99Microseconds = ParseInt(value); return;
                case "unit_count": profile.UnitCount = ParseInt(value); return;
                case "total_duration_ms": profile.TotalDurationMs = ParseDouble(value); return;
                case "validated_at_utc":
                    // RoundtripKind turns the Z suffix written by Serialize back into UTC kind.
                    profile.ValidatedAtUtc = DateTime.Parse(value, Culture, DateTimeStyles.RoundtripKind);
                    return;

                // A repeated stage key adds a second stage to the list, and the map then points
                // later lines at the newer one.
                case "stage":
                    var stage = ParseStageLine(value);
                    stagesByKey[stage.StageKey] = stage;
                    profile.Stages.Add(stage);
                    return;

                case "median_ma":
                    Curve(stagesByKey, value, 0);
                    return;
                case "band_low_ma":
                    Curve(stagesByKey, value, 1);
                    return;
                case "band_high_ma":
                    Curve(stagesByKey, value, 2);
                    return;
                case "feature":
                    ParseFeatureLine(stagesByKey, value);
                    return;
                case "stage_units":
                    ParseStageUnitsLine(stagesByKey, value);
                    return;
                case "feature_dropped":
                    ParseFeatureDroppedLine(stagesByKey, value);
                    return;
            }
        }

        static void ParseStageUnitsLine(Dictionary<string, StageSignature> stagesByKey,
                                        string value)
        {
            // Fewer than three fields throws; fields beyond the third are ignored.
            string[] parts = value.Split('|');
            if (parts.Length < 3) throw new InvalidDataException("stage_units line is incomplete: " + value);

            StageSignature stage;
            if (!stagesByKey.TryGetValue(parts[0], out stage))
                throw new InvalidDataException("stage_units refers to a stage that is not defined yet: " + parts[0]);

            stage.CurveUnitCount = ParseInt(parts[1]);
            stage.CurveSkippedUnitCount = ParseInt(parts[2]);
        }

        static void ParseFeatureDroppedLine(Dictionary<string, StageSignature> stagesByKey,
                                            string value)
        {
            int split = value.IndexOf('|');
            if (split <= 0) throw new InvalidDataException("feature_dropped line has no stage key.");

            string stageKey = value.Substring(0, split);
            StageSignature stage;
            if (!stagesByKey.TryGetValue(stageKey, out stage))
                throw new InvalidDataException("feature_dropped refers to a stage that is not defined yet: " + stageKey);

            // The list is created here only if the stage has none yet.
            if (stage.DroppedFeatures == null) stage.DroppedFeatures = new List<string>();
            // Everything after the first pipe is kept as one string, so the builder's
            // name|count/total entry comes back intact.
            stage.DroppedFeatures.Add(value.Substring(split + 1));
        }

        static StageSignature ParseStageLine(string value)
        {
            string[] parts = value.Split('|');
            // Fewer than sixteen fields throws and extra fields are ignored, so the indices below
            // must match the order written by Serialize.
            if (parts.Length < 16) throw new InvalidDataException("stage line is incomplete: " + value);

            return new StageSignature
            {
                StageKey = parts[0],
                Ordinal = ParseInt(parts[1]),
                DisplayNameId = parts[2],
                IsMacro = parts[3] == "1",
                ParentStageKey = string.IsNullOrEmpty(parts[4]) ? null : parts[4],
                BoundaryKind = ParseBoundary(parts[5]),
                BoundaryThresholdMilliAmps = ParseDouble(parts[6]),
                BoundarySlopeMilliAmpsPerMs = ParseDouble(parts[7]),
                BoundaryMinHoldMs = ParseDouble(parts[8]),
                AbsenceDiscriminable = parts[9] == "1",
                UnitCount = ParseInt(parts[10]),
                TStartMedianMs = ParseDouble(parts[11]),
                TStartMadMs = ParseDouble(parts[12]),
                DurationMedianMs = ParseDouble(parts[13]),
                DurationMadMs = ParseDouble(parts[14]),
                BandFloorMilliAmps = ParseDouble(parts[15]),
            };
        }

        /// <summary>
        /// which selects the target array: 0 for the median, 1 for the low band, 2 for the high
        /// band. A later line with the same tag and stage replaces the earlier array.
        /// </summary>
        static void Curve(Dictionary<string, StageSignature> stagesByKey, string value, int which)
        {
            int split = value.IndexOf('|');
            if (split <= 0) throw new InvalidDataException("Curve line has no stage key.");

            string stageKey = value.Substring(0, split);
            StageSignature stage;
            if (!stagesByKey.TryGetValue(stageKey, out stage))
                throw new InvalidDataException("Curve refers to a stage that is not defined yet: " + stageKey);

            double[] values = ParseCurve(value.Substring(split + 1));
            if (which == 0) stage.MedianCurveMilliAmps = values;
            else if (which == 1) stage.BandLowMilliAmps = values;
            else stage.BandHighMilliAmps = values;
        }

        static void ParseFeatureLine(Dictionary<string, StageSignature> stagesByKey, string value)
        {
            string[] parts = value.Split('|');
            // Fewer than five fields throws. The reference is appended, so a repeated feature line
            // adds a second entry with the same name.
            if (parts.Length < 5) throw new InvalidDataException("feature line is incomplete: " + value);

            StageSignature stage;
            if (!stagesByKey.TryGetValue(parts[0], out stage))
                throw new InvalidDataException("Feature refers to a stage that is not defined yet: " + parts[0]);

            stage.Features.Add(new FeatureReference
            {
                Name = parts[1],
                Median = ParseDouble(parts[2]),
                Mad = ParseDouble(parts[3]),
                MadFloor = ParseDouble(parts[4]),
            });
        }

        static double[] ParseCurve(string value)
        {
            // Each comma-separated value goes through ParseDouble, so one non-finite entry rejects
            // the whole line.
            string[] parts = value.Split(',');
            var values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++) values[i] = ParseDouble(parts[i]);
            return values;
        }

        static BootPlatform ParsePlatform(string value)
        {
            // Trimmed and lower-cased, so both the enum name written by Serialize and the short
            // forms mtk and qcom are accepted. Any other text loads as Unknown instead of failing.
            switch (value.Trim().ToLowerInvariant())
            {
                case "mediatek": case "mtk": return BootPlatform.MediaTek;
                case "qualcomm": case "qcom": return BootPlatform.Qualcomm;
                case "exynos": return BootPlatform.Exynos;
                case "unisoc": return BootPlatform.Unisoc;
                default: return BootPlatform.Unknown;
            }
        }

        static BoundaryKind ParseBoundary(string value)
        {
            // Unlike the platform, the text must match the enum member names exactly as Serialize
            // writes them, and an unrecognised name throws.
            switch (value.Trim())
            {
                case "RisingEdge": return BoundaryKind.RisingEdge;
                case "FallingEdge": return BoundaryKind.FallingEdge;
                case "PlateauOnset": return BoundaryKind.PlateauOnset;
                case "Trough": return BoundaryKind.Trough;
                case "Spike": return BoundaryKind.Spike;
                default: throw new InvalidDataException("Unrecognized boundary kind: " + value);
            }
        }

        static int ParseInt(string value)
        {
            return int.Parse(value.Trim(), NumberStyles.Integer, Culture);
        }

        static double ParseDouble(string value)
        {
            // Invariant culture means a comma is never read as a decimal point. NaN and infinity
            // parse but are then rejected, so such a value in a file fails the load with its line
            // number.
            double result = double.Parse(value.Trim(), NumberStyles.Float, Culture);
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw new InvalidDataException("Value is not a finite number: " + value.Trim());
            return result;
        }
    }
}
