/*
 * Holds the figures the classifier derives from one current capture, in milliamps, milliseconds or
 * unitless fractions and ratios. It has no logic and is filled in by the classifier's metric step.
 */
namespace Valrorio.Core.Electrical
{
    public sealed class ElectricalMetrics
    {
        public double BaselineMilliAmps { get; set; }
        public double MedianMilliAmps { get; set; }
        public double PeakMilliAmps { get; set; }
        public double RelativeVariation { get; set; }
        public double DetrendedVariation { get; set; }
        public double BaselineNoiseMilliAmps { get; set; }
        public double ExcursionThresholdMilliAmps { get; set; }
        public int ExcursionCount { get; set; }
        public double MedianExcursionMilliseconds { get; set; }
        public double MedianIntervalMilliseconds { get; set; }
        public double IntervalVariation { get; set; }
        public double ExcursionDutyFraction { get; set; }
        public double HighDrawOnsetMilliseconds { get; set; }
        public double FlatDrawOnsetMilliseconds { get; set; }
        public double HighDrawFraction { get; set; }
        public double ActiveMilliseconds { get; set; }
        public double EarlyMedianMilliAmps { get; set; }
        public double LateMedianMilliAmps { get; set; }
        public double RoughnessRatio { get; set; }

        /// <summary>
        /// NaN marks a figure that could not be measured: no excursion, too few excursion starts,
        /// or a threshold never reached. The rules test for NaN and reject, while every other field
        /// starts at zero.
        /// </summary>
        public ElectricalMetrics()
        {
            MedianExcursionMilliseconds = double.NaN;
            MedianIntervalMilliseconds = double.NaN;
            IntervalVariation = double.NaN;
            HighDrawOnsetMilliseconds = double.NaN;
            FlatDrawOnsetMilliseconds = double.NaN;
        }
    }
}
