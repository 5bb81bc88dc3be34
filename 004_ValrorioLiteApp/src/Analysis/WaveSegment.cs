/*
 * One run of samples within a capture, holding its sample range, times and current statistics. Two
 * helpers format a fixed-width header and row for text output.
 */
using System;
namespace Valrorio.Lite.App.Analysis
{
    public sealed class WaveSegment
    {
        public SegmentKind Kind;
        public int StartIndex;
        public int EndIndex;
        public int SampleCount;

        public double StartMilliseconds;
        public double EndMilliseconds;
        public double DurationMilliseconds;

        public double LevelMilliAmps;
        public double MeanMilliAmps;
        public double PeakMilliAmps;
        public double MinMilliAmps;
        public double RippleMilliAmps;

        public double ChargeMicroCoulomb;
        public double SlopeMilliAmpsPerMillisecond;
        public double ChangeMilliAmps;

        public bool Saturated;
        public double SaturatedFraction;

        /// <summary>
        /// Uses the same pad widths as Describe: 8 for the kind, 9 for the times and the level, 8
        /// for ripple and 11 for charge.
        /// </summary>
        public static string DescribeHeader()
        {
            return "JENIS".PadRight(8) + "MULAI".PadLeft(9) + Bahasa.Translate("   SELESAI").PadLeft(9) + "      " + "ARAS".PadLeft(9) +
                   "           " + "RIAK".PadLeft(8) + "   " + "MUATAN".PadLeft(11) + "   ";
        }

        /// <summary>
        /// Uses the invariant culture, so decimals always print with a dot. Padding never
        /// truncates, so a longer value pushes the later columns to the right.
        /// </summary>
        public string Describe()
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            return Kind.ToString().ToUpperInvariant().PadRight(8) +
                   StartMilliseconds.ToString("0.0", ci).PadLeft(9) + " – " + EndMilliseconds.ToString("0.0", ci).PadLeft(9) + " ms   " +
                   LevelMilliAmps.ToString("0.00", ci).PadLeft(9) + " mA   riak " +
                   RippleMilliAmps.ToString("0.000", ci).PadLeft(8) + "   " +
                   ChargeMicroCoulomb.ToString("0.0", ci).PadLeft(11) + " µC";
        }
    }
}
