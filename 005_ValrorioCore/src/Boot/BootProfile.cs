using System;
using System.Collections.Generic;
using Valrorio.Core.Acquisition;

namespace Valrorio.Core.Boot
{
    /// <summary>
    /// A feature's reference distribution under one stage. Kept as median plus
    /// MAD rather than mean plus standard deviation, so that outlier units
    /// cannot move the reference they are supposed to define.
    /// </summary>
    public sealed class FeatureReference
    {
        public string Name { get; set; }

        public double Median { get; set; }

        /// <summary>Raw median absolute deviation across the reference units.</summary>
        public double Mad { get; set; }

        /// <summary>
        /// Floor for the effective MAD. Without it a feature that was identical
        /// across references would divide by zero and report infinite distance
        /// for the first run that differed in the least.
        /// </summary>
        public double MadFloor { get; set; }

        public double EffectiveMad
        {
            // Without a positive floor the MAD is still held at 1e-9, so a feature identical
            // across all references gives a huge but finite z rather than a division by zero.
            get { return Math.Max(Mad, MadFloor > 0 ? MadFloor : 1e-9); }
        }

        /// <summary>Robust z-score: how many “normal” standard deviations away.</summary>
        public double ZScore(double value)
        {
            // 1.4826 scales MAD to a normal standard deviation; with median 100, MAD 2 and value
            // 106, z = 6 / 2.9652 ≈ 2.02.
            return (value - Median) / (1.4826 * EffectiveMad);
        }
    }

    /// <summary>
    /// The reference distribution of one stage, aggregated from unit
    /// signatures. Curve points and feature distributions are both
    /// present because a stage can deviate by changing its shape while every
    /// scalar looks normal.
    /// </summary>
    public sealed class StageSignature
    {
        public string StageKey { get; set; }

        public int Ordinal { get; set; }

        public string DisplayNameId { get; set; }

        public bool IsMacro { get; set; }

        public string ParentStageKey { get; set; }

        public double TStartMedianMs { get; set; }

        public double TStartMadMs { get; set; }

        public double DurationMedianMs { get; set; }

        public double DurationMadMs { get; set; }

        public BoundaryKind BoundaryKind { get; set; }

        /// <summary>
        /// Detection target taught from the reference.
        /// </summary>
        public double BoundaryThresholdMilliAmps { get; set; }
        public double BoundarySlopeMilliAmpsPerMs { get; set; }
        /// <summary>Minimum dwell at the boundary, in ms.</summary>
        public double BoundaryMinHoldMs { get; set; }

        /// <summary>Per point-cluster within the stage.</summary>
        public double[] MedianCurveMilliAmps { get; set; }

        public double[] BandLowMilliAmps { get; set; }

        public double[] BandHighMilliAmps { get; set; }

        /// <summary>
        /// Floor under the width of the tolerance band, in mA.
        /// </summary>
        public double BandFloorMilliAmps { get; set; }

        public List<FeatureReference> Features { get; set; }

        /// <summary>
        /// Whether the profile can tell this stage's absence from its presence.
        /// </summary>
        public bool AbsenceDiscriminable { get; set; }

        /// <summary>Units the boundary and duration medians rest on — for
        /// diagnosing why a profile’s numbers stand where they do.</summary>
        public int UnitCount { get; set; }

        /// <summary>Units that contributed to the per-index median curve and band,
        /// and units that were left out of it.</summary>
        public int CurveUnitCount { get; set; }
        public int CurveSkippedUnitCount { get; set; }

        /// <summary>Features dropped because the reference units disagreed on
        /// the extraction parameters behind them.</summary>
        public List<string> DroppedFeatures { get; set; }

        public StageSignature()
        {
            Features = new List<FeatureReference>();
            DroppedFeatures = new List<string>();
            // A new signature starts as unable to tell absence from presence until the profile
            // sets otherwise.
            AbsenceDiscriminable = false;
        }

        /// <summary>Index points per unit, assuming uniform spacing.</summary>
        public int PointCount
        {
            // Zero when no median curve was built, so a stage without a curve reports no points
            // instead of throwing.
            get { return MedianCurveMilliAmps != null ? MedianCurveMilliAmps.Length : 0; }
        }

        public FeatureReference FindFeature(string name)
        {
            if (Features == null) return null;
            for (int i = 0; i < Features.Count; i++)
            {
                // Matching is ordinal and case-sensitive, so feature names must be spelt exactly
                // as the extractor writes them.
                if (string.Equals(Features[i].Name, name, StringComparison.Ordinal)) return Features[i];
            }
            return null;
        }
    }
}
