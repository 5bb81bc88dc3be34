using System;

namespace Valrorio.Reference
{
    /// <summary>
    /// The one deviation rule, named in one place
    /// </summary>
    /// <remarks>
    /// The rule is deviation = |measured - reference| / reference.
    /// 
    /// The denominator floors at DenominatorFloorVolts rather than dividing by the reference directly, because a
    /// near-zero reference — a power rail that is expected to be off, or to measure 0.000 V — would otherwise hand the
    /// verdict a number with no meaning behind it.
    /// </remarks>
    public static class VerdictRule
    {
        /// <summary>Below this denominator, measured and reference are compared as if the reference were this value.</summary>
        public const double DenominatorFloorVolts = 0.01;

        /// <summary>
        /// Relative deviation of a measured voltage from its reference. Returns NaN when either operand is NaN, which
        /// lets the caller show "not compared" for unloaded cells or unanchored points.
        /// </summary>
        public static double Deviation(double measuredVolts, double referenceVolts)
        {
            // NaN on either side passes through, and Classify turns it into NotCompared.
            if (Double.IsNaN(measuredVolts) || Double.IsNaN(referenceVolts)) return Double.NaN;
            double den = Math.Abs(referenceVolts);
            // Example: a reference of 0.000 V and a reading of 0.005 V gives 0.005 / 0.01 = 0.5,
            // not a division by zero. Against 1.8 V, a reading of 1.71 V gives 0.09 / 1.8 = 0.05.
            if (den < DenominatorFloorVolts) den = DenominatorFloorVolts;
            return Math.Abs(measuredVolts - referenceVolts) / den;
        }

        /// <summary>
        /// Verdict for one point. A deviation up to withinFraction is Within, up to outsideFraction is Deviating,
        /// above outsideFraction is Outside, and NaN is NotCompared.
        /// </summary>
        public static PointVerdict Classify(double measuredVolts, double referenceVolts,
                                            double withinFraction, double outsideFraction)
        {
            double dev = Deviation(measuredVolts, referenceVolts);
            if (Double.IsNaN(dev)) return PointVerdict.NotCompared;
            // The bounds are inclusive, so a deviation exactly equal to withinFraction is still
            // Within. This assumes withinFraction is no larger than outsideFraction; otherwise
            // Deviating can never be returned.
            if (dev <= withinFraction) return PointVerdict.Within;
            if (dev <= outsideFraction) return PointVerdict.Deviating;
            return PointVerdict.Outside;
        }
    }
}
