/*
 * Small rules about the test setup and a capture's baseline, plus the data classes that carry one
 * capture's measured results. The predicates turn battery and LCD presence into yes/no answers.
 * GarisNolDipercaya uses a WaveSignature to decide whether that capture's zero line can be relied
 * on.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis
{
    public static class LoadRules
    {
        /// <summary>
        /// True only for Removed and BmsOnly; every other presence gives false.
        /// </summary>
        public static bool RippleReaches(BatteryPresence b)
        {
            return b == BatteryPresence.Removed || b == BatteryPresence.BmsOnly;
        }

        public static bool RestsOnBmsAssumption(BatteryPresence b)
        {
            return b == BatteryPresence.BmsOnly;
        }

        /// <summary>
        /// Any state other than Disconnected counts as expecting a display.
        /// </summary>
        public static bool DisplayExpected(LcdPresence l)
        {
            return l != LcdPresence.Disconnected;
        }

        /// <summary>
        /// A null signature is never trusted. When Levels reports a leak measurement, that takes
        /// priority: the answer then depends only on the leak having settled and on neither
        /// LEAK_HIGH nor ZERO_OFFSET_HIGH being flagged, and the idle checks are skipped.
        /// </summary>
        public static bool GarisNolDipercaya(WaveSignature s, double idleMaxMilliAmps)
        {
            if (s == null)
                return false;
            if (s.Levels != null && s.Levels.LeakMeasured)
            {
                if (!s.Levels.LeakSettled)
                    return false;
                if (s.Levels.Has("LEAK_HIGH"))
                    return false;
                if (s.Levels.Has("ZERO_OFFSET_HIGH"))
                    return false;
                return true;
            }
            // Without a leak measurement the capture needs an idle prefix, and its idle current
            // must not exceed the limit; a NaN idle passes. Example: idle 1.2 mA with a limit of
            // 1.0 gives false, while 0.8 gives true.
            if (!s.HasIdlePrefix)
                return false;
            if (!double.IsNaN(s.IdleMilliAmps) && s.IdleMilliAmps > idleMaxMilliAmps)
                return false;
            return true;
        }
    }

    public sealed class InrushInfo
    {
        public double TimeMilliseconds;
        public double PeakMilliAmps;
        public double DurationMilliseconds;
        public double ChargeMicroCoulomb;

    }

    /// <summary>
    /// Measured results for one capture. Fields that default to NaN stay NaN until they are set,
    /// while IdleMilliAmps defaults to 0. GarisNolDipercaya reads Levels, HasIdlePrefix and
    /// IdleMilliAmps.
    /// </summary>
    public sealed class WaveSignature
    {
        public double SampleRateSps;
        public double DurationMilliseconds;
        public int SampleCount;

        public double IdleMilliAmps;

        public Analysis.WindowLevels Levels;
        public KeySense Key;
        public double SigmaMilliAmps;
        public double EnterMilliAmps;
        public double ExitMilliAmps;
        public bool HasIdlePrefix;
        public double TotalChargeMicroCoulomb;

        public int EventCount;
        public double DutyFraction;
        public double ActiveMilliseconds;
        public double MedianEventMilliseconds = double.NaN;
        public double MedianIntervalMilliseconds = double.NaN;
        public double IntervalCv = double.NaN;
        public List<double> EventPeaksMilliAmps = new List<double>();
        public List<double> EventSustainedMilliAmps = new List<double>();

        public InrushInfo Inrush;
        public double AmplitudeRatio = double.NaN;
        public double AmplitudeSlopeMilliAmps = double.NaN;
        public bool EndsSteady;
        public bool FrozenJudgeable;
        public SegmentKind FinalKind = SegmentKind.Unknown;
        public double FinalLevelMilliAmps = double.NaN;
        public double FinalRippleMilliAmps = double.NaN;
        public double FinalDurationMilliseconds = double.NaN;
        public double LastChangeMilliseconds = double.NaN;

        public BatteryPresence Battery;
        public LcdPresence Lcd;
        public bool Frozen;

        public int Direction;
        public double SaturatedFraction;
        public double SaturatedMilliseconds;
        public int SaturatedRunCount;
        public int GapCount;

        public int DeclaredSampleRateSps;
        public double ShuntCeilingMilliAmps;
        public double Lambda;
        public int CandidateCount;
        public int CandidateProposals;
        public bool CandidateCapped;
        public string FrozenBlockedReason = "";

        public double IdleAboveZeroMilliAmps = double.NaN;
        public double ChargeAboveZeroMicroCoulomb = double.NaN;

        public double FinalVersusIdleMilliAmps = double.NaN;

        public List<double> EnvelopeLevelsMilliAmps = new List<double>();
        /// <summary>
        /// JendelaMs starts at 50, JendelaRata and JendelaSebaran start as empty arrays, and
        /// MonotonicRise starts true.
        /// </summary>
        public double JendelaMs = 50;
        public double[] JendelaRata = new double[0];
        public double[] JendelaSebaran = new double[0];
        public bool MonotonicRise = true;

        public double LargestGapMilliseconds = double.NaN;
        public double RateMismatchFraction = double.NaN;

        public double RailSagMilliVolts = double.NaN;

        public double RailRestMilliVolts = double.NaN;
        public double PreIdleFraction = double.NaN;

        /// <summary>
        /// Flags and Segments start as empty lists, so they can be appended to without a null
        /// check.
        /// </summary>
        public List<string> Flags = new List<string>();
        public List<WaveSegment> Segments = new List<WaveSegment>();

    }
}
