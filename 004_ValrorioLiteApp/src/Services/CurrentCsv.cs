/*
 * Reads comma-separated time series exports into paired time/current, time/voltage and numbered
 * auxiliary series. Read scans lines, skipping blanks and '#' lines. The first non-numeric row
 * goes to ColumnMap.FromHeader; if the first usable row is numeric instead, ColumnMap.Positional
 * supplies a fixed four-column layout. Every later row is parsed with TryNumber at the map's
 * column indices, and the map's scales convert times to seconds, current to mA and voltage to V.
 * Each series is capped at maxPoints. Ok is set only when current or voltage has at least two
 * points, and Origin is the earlier first time stamp of those two series.
 */
using System.Globalization;

namespace Valrorio.Lite.App.Services;

public static class CurrentCsv
{
    /// <summary>
    /// Outcome of one Read call. Ok is true only on success; on failure Error holds a message, and
    /// the lists may still hold whatever rows were parsed.
    /// </summary>
    public sealed class Result
    {
        public bool Ok;
        
        public string Error;
        /// <summary>
        /// Earliest first time stamp of the current and voltage series, in seconds; auxiliary
        /// series are not considered.
        /// </summary>
        public double Origin;
        /// <summary>
        /// Copy of ColumnMap.Description, so the caller can show how the columns were interpreted.
        /// </summary>
        public string Layout = string.Empty;

        /// <summary>
        /// Paired lists: TimeCurrent[i] belongs to Current[i], and TimeVolt[i] to Volt[i]; Read
        /// always adds to both lists of a pair together, so their counts match.
        /// </summary>
        public List<double> TimeCurrent = new();
        public List<double> Current = new();
        public List<double> TimeVolt = new();
        public List<double> Volt = new();

        /// <summary>
        /// One AuxSeries per channel number, in the order in which each channel's first value was
        /// parsed.
        /// </summary>
        public List<AuxSeries> Aux = new();

        /// <summary>
        /// Linear search by channel number. Returns null when no series with that number exists
        /// yet, which lets Read create series lazily.
        /// </summary>
        public AuxSeries Channel(int number)
        {
            for (int i = 0; i < Aux.Count; i++)
            {
                if (Aux[i].Number == number)
                {
                    return Aux[i];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Readings of one auxiliary channel numbered 3 or higher. Time and Value are paired by index;
    /// Unit comes from the header ("mA" when it contains "_ma", otherwise "V").
    /// </summary>
    public sealed class AuxSeries
    {
        public int Number;
        public string Header = string.Empty;
        public string Unit = string.Empty;
        public List<double> Time = new();
        public List<double> Value = new();
    }

    /// <summary>
    /// Position of an auxiliary channel in a row: ValueIndex is its own column and TimeIndex is the
    /// time column it is read against. FromHeader always leaves Scale at 1.0.
    /// </summary>
    public sealed class AuxColumn
    {
        public int Number;
        public int TimeIndex = -1;
        public int ValueIndex = -1;
        public double Scale = 1.0;
        public string Header = string.Empty;
        public string Unit = string.Empty;
    }

    /// <summary>
    /// Maps CSV column indices to series, with -1 meaning the column is absent. CurrentScale and
    /// VoltScale are applied to each value as it is read.
    /// </summary>
    public sealed class ColumnMap
    {
        public int TimeCurrent = -1;
        public int ValueCurrent = -1;
        public double CurrentScale = 1.0;
        public int TimeVolt = -1;
        public int ValueVolt = -1;
        public double VoltScale = 1.0;
        public List<AuxColumn> Aux = new();
        public string Description = string.Empty;

        /// <summary>
        /// Per-column time multipliers indexed like the header cells. It stays null unless some
        /// time header names ms or us.
        /// </summary>
        public double[] TimeScales;

        /// <summary>
        /// Returns 1.0 when there is no table or the index lies outside it, so seconds columns and
        /// Positional maps need no table.
        /// </summary>
        public double TimeScaleAt(int index)
        {
            if (TimeScales == null || index < 0 || index >= TimeScales.Length)
            {
                return 1.0;
            }
            return TimeScales[index];
        }

        /// <summary>
        /// Walks the headers left to right and pairs each value column with the nearest time column
        /// to its left. For "t_ch1_s,ch1_mA,t_ch2_s,ch2_V,t_ch3_s,ch3_V", current is column 1 timed
        /// by column 0 (scale 1, because of "ma"), voltage is column 3 timed by 2, and channel 3 is
        /// column 5 timed by 4. Returns null when there is no time column, or no current or voltage
        /// column.
        /// </summary>
        public static ColumnMap FromHeader(string[] cell)
        {
            ColumnMap map = new ColumnMap();
            int firstTime = -1;
            int lastTime = -1;
            System.Text.StringBuilder desc = new System.Text.StringBuilder();
            for (int i = 0; i < cell.Length; i++)
            {
                string name = Normalize(cell[i]);
                if (name.Length == 0)
                {
                    continue;
                }
                if (IsTimeHeader(name))
                {
                    // Example: "Time (ms)" normalizes to "time (ms)", loses its ")" in
                    // TimeUnitScale and ends in "ms", so 0.001 is stored for this column.
                    double scale = TimeUnitScale(name);
                    if (scale != 1.0)
                    {
                        if (map.TimeScales == null)
                        {
                            // The table is created at full header width and filled with 1.0, so
                            // only unit-marked time columns rescale.
                            map.TimeScales = new double[cell.Length];
                            for (int k = 0; k < map.TimeScales.Length; k++)
                            {
                                map.TimeScales[k] = 1.0;
                            }
                        }
                        map.TimeScales[i] = scale;
                        if (desc.Length > 0)
                        {
                            desc.Append(", ");
                        }
                        // Only 0.001 and 1e-06 can reach this line, so any value other than the ms
                        // one gets the us label.
                        desc.Append("time=").Append(cell[i].Trim()).Append(scale == 0.001 ? " (ms->s, /1000)" : " (us->s, /1000000)");
                    }
                    // lastTime follows the latest time column, so later value columns bind to it;
                    // firstTime is kept as the fallback.
                    lastTime = i;
                    if (firstTime < 0)
                    {
                        firstTime = i;
                    }
                    continue;
                }
                // The auxiliary-channel test runs before the current and voltage tests, so
                // "ch3_..." headers never become current or voltage, even when they contain "_v"
                // or "_ma".
                int channel = ChannelNumber(name);
                if (channel >= 3)
                {
                    AuxColumn col = new AuxColumn
                    {
                        Number = channel,
                        ValueIndex = i,
                        TimeIndex = lastTime,
                        Header = cell[i].Trim(),
                        Unit = name.Contains("_ma") ? "mA" : "V",
                        Scale = 1.0
                    };
                    map.Aux.Add(col);
                    if (desc.Length > 0)
                    {
                        desc.Append(", ");
                    }
                    desc.Append("ch").Append(channel.ToString(CultureInfo.InvariantCulture)).Append("=").Append(col.Header);
                }
                else if (map.ValueCurrent < 0 && IsCurrentHeader(name))
                {
                    map.ValueCurrent = i;
                    map.TimeCurrent = lastTime;
                    map.CurrentScale = CurrentUnitScale(name);
                    if (desc.Length > 0)
                    {
                        desc.Append(", ");
                    }
                    desc.Append("current=").Append(cell[i].Trim());
                    if (map.CurrentScale != 1.0)
                    {
                        desc.Append(" (A->mA, x1000)");
                    }
                }
                else if (map.ValueVolt < 0 && IsVoltHeader(name))
                {
                    map.ValueVolt = i;
                    map.TimeVolt = lastTime;
                    map.VoltScale = VoltUnitScale(name);
                    if (desc.Length > 0)
                    {
                        desc.Append(", ");
                    }
                    desc.Append("voltage=").Append(cell[i].Trim());
                    if (map.VoltScale != 1.0)
                    {
                        desc.Append(" (mV->V, /1000)");
                    }
                }
            }
            // Without any time column no value can be paired, so the header is rejected.
            if (firstTime < 0)
            {
                return null;
            }
            // A value column that sits left of every time column falls back to the first time
            // column.
            if (map.ValueCurrent >= 0 && map.TimeCurrent < 0)
            {
                map.TimeCurrent = firstTime;
            }
            if (map.ValueVolt >= 0 && map.TimeVolt < 0)
            {
                map.TimeVolt = firstTime;
            }
            for (int i = 0; i < map.Aux.Count; i++)
            {
                if (map.Aux[i].TimeIndex < 0)
                {
                    map.Aux[i].TimeIndex = firstTime;
                }
            }
            // Auxiliary channels alone do not make a usable map.
            if (map.ValueCurrent < 0 && map.ValueVolt < 0)
            {
                return null;
            }
            // Collects headers that are none of time, current, voltage or auxiliary, so the
            // description can list them after "diabaikan: ".
            System.Text.StringBuilder ignored = new System.Text.StringBuilder();
            for (int i = 0; i < cell.Length; i++)
            {
                if (i == map.TimeCurrent || i == map.ValueCurrent || i == map.TimeVolt || i == map.ValueVolt)
                {
                    continue;
                }
                string name = Normalize(cell[i]);
                if (IsTimeHeader(name) || name.Length == 0)
                {
                    continue;
                }
                bool isAux = false;
                for (int k = 0; k < map.Aux.Count; k++)
                {
                    if (map.Aux[k].ValueIndex == i)
                    {
                        isAux = true;
                        break;
                    }
                }
                if (isAux)
                {
                    continue;
                }
                if (ignored.Length > 0)
                {
                    ignored.Append(" ");
                }
                ignored.Append(cell[i].Trim());
            }
            if (ignored.Length > 0)
            {
                if (desc.Length > 0)
                {
                    desc.Append(", ");
                }
                desc.Append("diabaikan: ").Append(ignored);
            }
            map.Description = desc.ToString();
            return map;
        }

        /// <summary>
        /// Headerless fallback: columns 0 to 3 are read as time, current, time, voltage with no
        /// unit conversion. Fewer than four cells gives null.
        /// </summary>
        public static ColumnMap Positional(int columns)
        {
            if (columns < 4)
            {
                return null;
            }
            return new ColumnMap
            {
                TimeCurrent = 0,
                ValueCurrent = 1,
                TimeVolt = 2,
                ValueVolt = 3,
                Description = "no header, assumed CurrentScope 4-column"
            };
        }

        /// <summary>
        /// Trims, strips one pair of surrounding double quotes and lowercases with the invariant
        /// culture, so the matchers below compare fixed lowercase text.
        /// </summary>
        static string Normalize(string header)
        {
            if (header == null)
            {
                return string.Empty;
            }
            string text = header.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                text = text.Substring(1, text.Length - 2).Trim();
            }
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Matches exact names plus the prefixes "t_", "time" and "waktu"; "timestamp" and "time
        /// (ms)" therefore count as time columns.
        /// </summary>
        static bool IsTimeHeader(string name)
        {
            return name == "t" || name == "time" || name == "waktu" || name == "detik" || name == "s" || name == "sec" || name == "secs" || name == "second" || name == "seconds"
                || name.StartsWith("t_", StringComparison.Ordinal) || name.StartsWith("time", StringComparison.Ordinal) || name.StartsWith("waktu", StringComparison.Ordinal);
        }

        static bool IsCurrentHeader(string name)
        {
            // Substring tests are loose: any header containing "amp" (but not "sample") or "ch1"
            // counts as current, including ones like "timestamp" that never reach here because
            // they are time headers first.
            return name == "i" || name == "ma" || name == "a" || name.Contains("current") || name.Contains("arus") || (name.Contains("amp") && !name.Contains("sample")) || name.Contains("ch1") || name.Contains("_ma");
        }

        /// <summary>
        /// The "_v" substring test accepts headers such as "ch2_v" as well as any other name
        /// containing "_v".
        /// </summary>
        static bool IsVoltHeader(string name)
        {
            return name == "v" || name == "mv" || name.Contains("volt") || name.Contains("tegangan") || name.Contains("ch2") || name.Contains("_v");
        }

        /// <summary>
        /// Accepts "ch", one or more digits and then an underscore, with a number of at least 3.
        /// Examples: "ch3_v" gives 3, "ch12_ma" gives 12, "ch2_v" gives -1 (below 3), "ch3" gives
        /// -1 (too short) and "chx_v" gives -1 (no digits).
        /// </summary>
        internal static int ChannelNumber(string name)
        {
            if (name == null || name.Length < 4)
            {
                return -1;
            }
            if (name[0] != 'c' || name[1] != 'h')
            {
                return -1;
            }
            int pos = 2;
            int number = 0;
            while (pos < name.Length && name[pos] >= '0' && name[pos] <= '9')
            {
                number = number * 10 + (name[pos] - '0');
                pos++;
            }
            if (pos == 2 || pos >= name.Length || name[pos] != '_' || number < 3)
            {
                return -1;
            }
            return number;
        }

        /// <summary>
        /// "ma" anywhere in the name keeps the values as mA; otherwise they are treated as amps and
        /// multiplied by 1000.
        /// </summary>
        static double CurrentUnitScale(string name)
        {
            return name.Contains("ma") ? 1.0 : 1000.0;
        }

        /// <summary>
        /// Trailing ")", "]" and spaces are removed first, so "time [us]" and "time (ms)" still end
        /// in their unit. Both "us" and "µs" give 1e-06.
        /// </summary>
        static double TimeUnitScale(string name)
        {
            string unit = name.TrimEnd(')', ']', ' ');
            if (unit.EndsWith("ms", StringComparison.Ordinal))
            {
                return 0.001;
            }
            if (unit.EndsWith("us", StringComparison.Ordinal) || unit.EndsWith("µs", StringComparison.Ordinal))
            {
                return 1e-06;
            }
            return 1.0;
        }

        /// <summary>
        /// "mv" anywhere in the name means millivolts, which are scaled to volts by 0.001.
        /// </summary>
        static double VoltUnitScale(string name)
        {
            return name.Contains("mv") ? 0.001 : 1.0;
        }
    }

    /// <summary>
    /// The caller keeps ownership of the stream. maxPoints caps each series separately, so one full
    /// series does not stop the others from filling.
    /// </summary>
    public static Result Read(Stream data, int maxPoints)
    {
        Result result = new Result(); ColumnMap map = null;
        bool headerSeen = false; string recognized = null;
        
        // leaveOpen leaves the caller's stream undisposed; a byte order mark, when present,
        // overrides the UTF-8 default.
        using (StreamReader reader = new StreamReader(data, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // Plain comma split. Quotes around cells are removed later by Normalize and
                // TryNumber.
                string[] cells = line.Split(',');
                if (cells.Length < 2)
                {
                    continue;
                }
                if (map == null)
                {
                    // Only the first non-numeric row is tried as a header. If FromHeader rejects
                    // it, reading stops and the error path quotes that row.
                    if (!headerSeen && !HasNumericCell(cells))
                    {
                        headerSeen = true; recognized = line.Trim();
                        map = ColumnMap.FromHeader(cells);
                        if (map != null)
                        {
                            continue;
                        }
                        break;
                    }
                    // The first usable row is numeric, so the positional layout is used and this
                    // same row is then read as data, since there is no continue.
                    map = ColumnMap.Positional(cells.Length);
                    if (map == null)
                    {
                        break;
                    }
                }
                // Both cells must exist and parse as numbers; a short row or text cell skips only
                // this series for that row.
                if (map.ValueCurrent >= 0 && result.TimeCurrent.Count < maxPoints && map.TimeCurrent < cells.Length && map.ValueCurrent < cells.Length && TryNumber(cells[map.TimeCurrent], out var v) && TryNumber(cells[map.ValueCurrent], out var v2))
                {
                    result.TimeCurrent.Add(v * map.TimeScaleAt(map.TimeCurrent));
                    result.Current.Add(v2 * map.CurrentScale);
                }
                if (map.ValueVolt >= 0 && result.TimeVolt.Count < maxPoints && map.TimeVolt < cells.Length && map.ValueVolt < cells.Length && TryNumber(cells[map.TimeVolt], out v) && TryNumber(cells[map.ValueVolt], out v2))
                {
                    result.TimeVolt.Add(v * map.TimeScaleAt(map.TimeVolt));
                    result.Volt.Add(v2 * map.VoltScale);
                }
                // Each auxiliary column is parsed on its own; a failure skips only that channel
                // for this row.
                for (int i = 0; i < map.Aux.Count; i++)
                {
                    AuxColumn col = map.Aux[i];
                    if (col.TimeIndex >= cells.Length || col.ValueIndex >= cells.Length || !TryNumber(cells[col.TimeIndex], out v) || !TryNumber(cells[col.ValueIndex], out v2))
                    {
                        continue;
                    }
                    AuxSeries auxSeries = result.Channel(col.Number);
                    if (auxSeries == null)
                    {
                        auxSeries = new AuxSeries
                        {
                            Number = col.Number,
                            Header = col.Header,
                            Unit = col.Unit
                        };
                        result.Aux.Add(auxSeries);
                    }
                    if (auxSeries.Time.Count < maxPoints)
                    {
                        auxSeries.Time.Add(v * map.TimeScaleAt(col.TimeIndex));
                        auxSeries.Value.Add(v2 * col.Scale);
                    }
                }
            }
        }
        // Failure means fewer than two points in both current and voltage, even if auxiliary data
        // was read. recognized tells whether a header row was seen.
        if (result.TimeCurrent.Count < 2 && result.TimeVolt.Count < 2)
        {
            if (recognized != null)
            {
                result.Error = "COLUMN HEADERS NOT RECOGNIZED: \"" + recognized + "\". Needs a time column (Time / t_ch1_s) plus a current column (Current / ch1_mA) or a voltage column (Voltage / ch2_V).";
            }
            else
            {
                result.Error = "NO DATA READ — the file has no header row, and a headerless layout is recognized only for the 4-column CurrentScope form.";
            }
            return result;
        }
        // Indexing is in range here because at least one of the two lists has two points. Example:
        // current starts at 0.5 s and voltage at 0.2 s, so Origin is 0.2.
        double origin = ((result.TimeCurrent.Count > 0) ? result.TimeCurrent[0] : result.TimeVolt[0]);
        if (result.TimeVolt.Count > 0 && result.TimeVolt[0] < origin)
        {
            origin = result.TimeVolt[0];
        }
        result.Origin = origin;
        result.Layout = map.Description;
        result.Ok = true;
        return result;
    }

    /// <summary>
    /// Opens the file read-only and disposes it after Read, because Read leaves the stream open.
    /// </summary>
    public static Result ReadFile(string path, int maxPoints)
    {
        using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            return Read(fileStream, maxPoints);
        }
    }

    /// <summary>
    /// A row counts as data if any single cell parses, so a header row with one numeric cell is
    /// treated as data.
    /// </summary>
    internal static bool HasNumericCell(string[] cell)
    {
        double value;
        for (int i = 0; i < cell.Length; i++)
        {
            if (TryNumber(cell[i], out value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Trims whitespace and one pair of quotes, then parses with the invariant culture (dot
    /// decimal, sign and exponent allowed). NaN and infinities are rejected. Null or empty text
    /// returns false with value 0.
    /// </summary>
    public static bool TryNumber(string text, out double value)
    {
        value = 0.0;
        if (text == null)
        {
            return false;
        }
        string trimmed = text.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
        {
            trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
        }
        if (trimmed.Length == 0)
        {
            return false;
        }
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
