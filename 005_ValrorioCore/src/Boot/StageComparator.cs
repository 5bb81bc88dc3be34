/*
 * Scores on a 0–100 scale how closely one observed boot stage matches its reference signature.
 * Compare resamples the stage's samples to the signature length and aligns them with
 * ConstrainedDtw against the median curve. It also counts points inside the tolerance band and
 * folds in feature z-scores. When ApplyConfig is called first, it replaces the settings that later
 * Compare calls use.
 */
using Valrorio.Core.Config;
using System;

namespace Valrorio.Core.Boot
{
	public sealed class StageComparator
	{
		public double FeatureZScale = 4.0;
		public double DtwBandFraction = ConstrainedDtw.DefaultBandFraction;
		public StageScoreWeights Weights = StageScoreWeights.Default();

		public void ApplyConfig(ValrorioConfig config)
		{
			if (config == null)
			{
				return;
			}
			// Values are used as given; a band fraction of zero or below makes Align fall back to
			// its default.
			DtwBandFraction = config.Get("compare.dtw_band_fraction");
			FeatureZScale = config.Get("compare.feature_z_scale");
			Weights = StageScoreWeights.From(config);
		}

		public StageComparison Compare(MeasuredBootRun run, StageObservation obs, StageSignature sig, System.Collections.Generic.List<MeasuredFeature> features)
		{
			if (run == null) throw new ArgumentNullException("run");
			if (obs == null) throw new ArgumentNullException("obs");
			if (sig == null) throw new ArgumentNullException("sig");

			StageComparison r = new StageComparison();
			r.StageKey = sig.StageKey;
			r.Ordinal = sig.Ordinal;
			int n = sig.PointCount;
			// EndIndex is exclusive, hence the -1. A resample shorter than n, for example from a
			// stage with under two samples, leaves the shape and band terms at their worst values.
			double[] obsCurve = ConstrainedDtw.ResampleToLength(run.CurrentMilliAmps, obs.StartIndex, obs.EndIndex - 1, n);
			if (obsCurve.Length != n)
			{
				r.ShapeSimilarity = 0;
				r.InBandRatio = 0;
				r.WarpAmount = 1.0;
			}
			else
			{
				DtwResult dtw = ConstrainedDtw.Align(obsCurve, sig.MedianCurveMilliAmps, DtwBandFraction);
				double floor = MeanHalfBandWidth(sig);
				// The mean distance is divided by the average floored band width: 2 mA against 8
				// mA gives 0.25 and a similarity of 0.75. A zero width counts as a full mismatch.
				double nDist = floor > 0 ? dtw.MeanAbsoluteDistance / floor : 1.0;
				r.ShapeSimilarity = 1.0 - Clamp01(nDist);
				r.WarpAmount = Clamp01(dtw.WarpAmount);
				r.InBandRatio = InBandRatio(obsCurve, sig);
			}

			ComputeFeatures(r, sig, features);

			// With no compared feature, the shape and band weights are renormalised. With the
			// defaults, shape 0.75 and band 0.5 give 100 × (0.3 + 0.15) / 0.7 ≈ 64.3.
			if (r.FeatureTermAbsent)
			{
				double wSum = Weights.Shape + Weights.Band;
				r.Score = wSum > 0
					? 100.0 * (Weights.Shape * r.ShapeSimilarity + Weights.Band * r.InBandRatio) / wSum
					: 0.0;
			}
			else
			{
				r.Score = 100.0 * (
					Weights.Shape * r.ShapeSimilarity +
					Weights.Band * r.InBandRatio +
					Weights.Feature * (1.0 - Clamp01(r.FeatureDistance))
				);
			}
			// Clamping keeps custom weights that do not sum to one, or that are negative, within
			// 0–100.
			if (r.Score < 0) r.Score = 0;
			if (r.Score > 100) r.Score = 100;
			return r;
		}

		/// <summary>
		/// Averages the full per-point band width, with each width raised to at least
		/// BandFloorMilliAmps. A signature with no points returns the floor itself.
		/// </summary>
		private static double MeanHalfBandWidth(StageSignature sig)
		{
			int len = sig.PointCount;
			if (len == 0)
			{
				return sig.BandFloorMilliAmps;
			}
			double sum = 0;
			for (int i = 0; i < len; i++)
			{
				double w = sig.BandHighMilliAmps[i] - sig.BandLowMilliAmps[i];
				sum += Math.Max(w, sig.BandFloorMilliAmps);
			}
			return sum / len;
		}

		private static double InBandRatio(double[] obsCurve, StageSignature sig)
		{
			int len = sig.PointCount;
			int inside = 0;
			for (int i = 0; i < len; i++)
			{
				// The band is widened symmetrically up to the floor: low 10, high 12 and floor 4
				// give a band from 9 to 13.
				double w = Math.Max(sig.BandHighMilliAmps[i] - sig.BandLowMilliAmps[i], sig.BandFloorMilliAmps);
				double center = 0.5 * (sig.BandHighMilliAmps[i] + sig.BandLowMilliAmps[i]);
				double lo = center - 0.5 * w;
				double hi = center + 0.5 * w;
				if (obsCurve[i] >= lo && obsCurve[i] <= hi)
				{
					inside++;
				}
			}
			return len > 0 ? inside / (double)len : 0.0;
		}

		private void ComputeFeatures(StageComparison res, StageSignature sig, System.Collections.Generic.List<MeasuredFeature> features)
		{
			double sumT = 0;
			int n = 0;
			double maxAbsZ = 0;
			string maxName = null;
			if (features != null)
			{
				for (int i = 0; i < features.Count; i++)
				{
					MeasuredFeature f = features[i];
					FeatureComparison fc = new FeatureComparison();
					fc.Name = f.Name;
					fc.MeasuredValue = f.Value;
					if (!f.Available)
					{
						fc.Compared = false;
						fc.SkipReason = f.UnavailableReason ?? "unavailable";
						res.Features.Add(fc);
						continue;
					}
					FeatureReference refn = sig.FindFeature(f.Name);
					if (refn == null)
					{
						fc.Compared = false;
						fc.SkipReason = "no_reference";
						res.Features.Add(fc);
						continue;
					}
					fc.ReferenceMedian = refn.Median;
					fc.ReferenceMad = refn.EffectiveMad;
					fc.ZScore = refn.ZScore(f.Value);
					fc.Compared = true;
					res.Features.Add(fc);
					double absZ = Math.Abs(fc.ZScore);
					// Each compared feature adds |z| / FeatureZScale, capped at 1. With scale 4, z
					// = -2 adds 0.5 and z = 6 adds 1.
					sumT += Clamp01(absZ / FeatureZScale);
					n++;
					// The strict comparison keeps the first of equal maxima, and z-scores that are
					// all zero leave no named feature.
					if (absZ > maxAbsZ)
					{
						maxAbsZ = absZ;
						maxName = f.Name;
					}
				}
			}
			res.FeatureTermAbsent = n == 0;
			res.FeatureDistance = n > 0 ? sumT / n : Double.NaN;
			res.MaxAbsoluteZ = maxAbsZ;
			res.MaxAbsoluteZFeature = maxName;
		}

		private static double Clamp01(double x)
		{
			// NaN maps to 1, the worst value, so an undefined distance counts as a full mismatch.
			if (double.IsNaN(x)) return 1.0;
			if (x < 0) return 0;
			if (x > 1) return 1;
			return x;
		}
	}
}
