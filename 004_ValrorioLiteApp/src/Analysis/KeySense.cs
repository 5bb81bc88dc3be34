using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Reads the key-sense column of a capture: its level with the rail off, at rest,
    /// and during the confirmed key press.
    /// </summary>
    public sealed class KeySense
    {
        /// <summary>The capture's sidecar says the column was recorded.</summary>
        public bool Recorded;
        /// <summary>The column could be read.</summary>
        public bool Usable;

        // The levels read, in volts. NaN until they have been.
        public double RailOffVolts = double.NaN;
        /// <summary>
        /// After a measurement this is the robust spread of the rail-off window, never below the
        /// noise floor parameter.
        /// </summary>
        public double NoiseVolts = double.NaN;
        /// <summary>
        /// RestVolts and PressVolts are offsets from the rail-off level, not absolute readings.
        /// </summary>
        public double RestVolts = double.NaN;
        public double PressVolts = double.NaN;

        // Sample counts in each window.
        public int RailOffSamples;
        public int RestSamples;
        public int PressSamples;

        /// <summary>The rest level rose clearly above the rail-off level.</summary>
        public bool PadRose;
        /// <summary>The press pulled the level down from rest by at least the rise threshold.</summary>
        public bool PressReachedPad;

        /// <summary>Seconds into the capture where the press started.</summary>
        public double PressStartSeconds = double.NaN;
        /// <summary>Where it ended.</summary>
        public double PressEndSeconds = double.NaN;

        public List<string> Flags = new List<string>();

        public const string FlagNotRecorded = "KEY_NOT_RECORDED";
        public const string FlagNoColumn = "KEY_COLUMN_MISSING";
        public const string FlagNoWindows = "KEY_NO_WINDOWS";
        public const string FlagFewSamples = "KEY_TOO_FEW_SAMPLES";
        public const string FlagZeroHigh = "KEY_ZERO_AT_FULL_SCALE";
        /// <summary>Informational only.</summary>
        public const string FlagPadNeverRose = "KEY_PAD_NEVER_ROSE";
        /// <summary>Informational only.</summary>
        public const string FlagPressNotSeen = "KEY_PRESS_NOT_SEEN";
        public const string FlagNoPressTime = "KEY_PRESS_TIME_MISSING";

        public bool Has(string flag)
        {
            return Flags.Contains(flag);
        }

        /// <summary>
        /// The flags that count as warnings.
        /// </summary>
        public List<string> Warnings
        {
            get
            {
                List<string> list = new List<string>();
                for (int i = 0; i < Flags.Count; i++)
                {
                    if (IsWarning(Flags[i]))
                    {
                        list.Add(Flags[i]);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Any flag not listed here counts as a warning, including ones added later.
        /// </summary>
        public static bool IsWarning(string flag)
        {
            return flag != FlagNotRecorded
                && flag != FlagPadNeverRose
                && flag != FlagPressNotSeen;
        }

        /// <summary>
        /// Read the three windows off.
        /// </summary>
        /// <param name="meta">The capture's sidecar, or null.</param>
        /// <param name="t">Sample times in seconds.</param>
        /// <param name="v">Sample levels in volts.</param>
        /// <param name="p">The parameters, or null for the defaults.</param>
        public static KeySense Measure(
            CaptureMeta meta,
            double[] t,
            double[] v,
            SignatureParams p)
        {
            KeySense k = new KeySense();

            if (p == null)
            {
                p = new SignatureParams();
            }

            if (meta == null || !meta.KeySenseRecorded)
            {
                k.Flags.Add(FlagNotRecorded);
                return k;
            }

            k.Recorded = true;

            if (t == null || v == null || t.Length < 2)
            {
                k.Flags.Add(FlagNoColumn);
                return k;
            }

            CaptureWindow railWin = meta.FindWindow("rail_off");
            CaptureWindow restWin = meta.FindWindow("leak");
            if (railWin == null || restWin == null)
            {
                k.Flags.Add(FlagNoWindows);
                return k;
            }

            // Only rows present in both arrays are read, so arrays of different lengths cannot
            // index past either one.
            int rows = Math.Min(t.Length, v.Length);

            // --- The rail-off window first; every later level is taken relative to it.
            List<double> railV = FoldWindow(t, v, rows, railWin.Start, railWin.End);
            k.RailOffSamples = railV.Count;
            if (railV.Count < p.KeySenseMinSamples)
            {
                k.Flags.Add(FlagFewSamples);
                return k;
            }

            // The median is used so short spikes in the rail-off window do not move the zero.
            double railLevel = NearestMany(railV);
            // 1.4826 scales the median absolute deviation to a standard deviation.
            double railDisp = Math.Max(1.4826 * DisparateMany(railV, railLevel), p.KeySenseNoiseFloorVolts);

            k.RailOffVolts = railLevel;
            k.NoiseVolts = railDisp;

            // A zero above full scale leaves no room to see a rise, so the reading stops here and
            // is left unusable.
            if (railLevel > p.KeySenseFullScaleVolts)
            {
                k.Flags.Add(FlagZeroHigh);
                return k;
            }

            // --- The pad at rest, against the rail-off level.
            List<double> restV = FoldWindow(t, v, rows, restWin.Start, restWin.End);
            k.RestSamples = restV.Count;
            if (restV.Count < p.KeySenseMinSamples)
            {
                k.Flags.Add(FlagFewSamples);
                return k;
            }

            k.RestVolts = NearestMany(restV) - railLevel;

            // The threshold never drops below the fixed floor; with a rise sigma of 5, a spread of
            // 2 mV and a floor of 20 mV, the threshold is 20 mV.
            double riseThreshold = Math.Max(
                p.KeySenseRiseSigma * railDisp,
                p.KeySenseFloorVolts);

            k.PadRose = k.RestVolts >= riseThreshold;
            if (!k.PadRose)
            {
                k.Flags.Add(FlagPadNeverRose);
            }

            // With no confirmed press the rest result still stands, so the reading is marked
            // usable without a press level.
            if (double.IsNaN(meta.KeyPressSeconds) || meta.KeyHoldMillis <= 0)
            {
                k.Flags.Add(FlagNoPressTime);
                k.Usable = true;
                return k;
            }

            // --- The press, over the window the sidecar confirmed.
            double holdStart = meta.KeyPressSeconds;
            // KeyHoldMillis is in milliseconds; a press at 3.2 s held for 500 ms covers 3.2 to 3.7
            // s.
            double holdEnd = holdStart + (meta.KeyHoldMillis / 1000.0);

            k.PressStartSeconds = holdStart;
            k.PressEndSeconds = holdEnd;

            List<double> pressV = FoldWindow(t, v, rows, holdStart, holdEnd);
            k.PressSamples = pressV.Count;
            if (pressV.Count < p.KeySenseMinSamples)
            {
                k.Flags.Add(FlagFewSamples);
                k.Usable = true;
                return k;
            }

            k.PressVolts = NearestMany(pressV) - railLevel;

            // The press must drop the level by the same threshold the rise used; if the pad never
            // rose, no press can count as reaching it.
            k.PressReachedPad = k.PadRose && k.RestVolts - k.PressVolts >= riseThreshold;
            if (k.PadRose && !k.PressReachedPad)
            {
                k.Flags.Add(FlagPressNotSeen);
            }

            k.Usable = true;
            return k;
        }

        public override string ToString()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;

            if (!Recorded)
            {
                return "key=not recorded";
            }

            return "key zero=" + V(RailOffVolts, ci)
                + " rest=" + V(RestVolts, ci)
                + " press=" + V(PressVolts, ci)
                + " rose=" + (PadRose ? "yes" : "no")
                + " reached=" + (PressReachedPad ? "yes" : "no")
                + " flags=" + string.Join(",", Flags.ToArray());
        }

        private static string V(double d, CultureInfo ci)
        {
            if (!double.IsNaN(d))
            {
                return d.ToString("0.000", ci);
            }

            return "n/a";
        }

        // --- fold and statistics.

        private static List<double> FoldWindow(double[] t, double[] v, int rows, double start, double end)
        {
            List<double> list = new List<double>();
            for (int i = 0; i < rows; i++)
            {
                // The window is half-open, so a sample on a shared edge falls into only one
                // window.
                if (t[i] >= start && t[i] < end)
                {
                    list.Add(v[i]);
                }
            }

            return list;
        }

        // Median; NaN for an empty list.
        private static double NearestMany(List<double> v)
        {
            int n = v.Count;

            if (n <= 0)
            {
                return double.NaN;
            }

            double[] s = v.ToArray();
            Array.Sort(s);

            // For an even count this averages the two middle values: for 4 sorted values, indexes
            // 1 and 2.
            if ((n & 1) != 1)
            {
                double upper = (n / 2) - 1;
                return 0.5 * (s[(int)upper] + s[(int)upper + 1]);
            }

            return s[n / 2];
        }

        // Median absolute deviation from the given centre; NaN for an empty list.
        private static double DisparateMany(List<double> right, double distance)
        {
            int n = right.Count;

            if (n <= 0)
            {
                return double.NaN;
            }

            double[] s = new double[n];
            for (int i = 0; i < n; i++)
            {
                s[i] = Math.Abs(right[i] - distance);
            }

            Array.Sort(s);

            if ((n & 1) != 1)
            {
                double upper = (n / 2) - 1;
                return 0.5 * (s[(int)upper] + s[(int)upper + 1]);
            }

            return s[n / 2];
        }
    }
}
