/*
 * Holds the three weights that combine the shape, band and feature terms into a stage score, plus
 * a version label. The defaults sum to 1.0. From reads the weights from configuration and keeps
 * the default version only when all three equal the defaults exactly. Otherwise the label is
 * "custom-" plus a fingerprint of the three key/value pairs.
 */
using Valrorio.Core.Config;
using System.Collections.Generic;

namespace Valrorio.Core.Boot
{
	public sealed class StageScoreWeights
	{
		public const double DefaultShape = 0.40;
		public const double DefaultBand = 0.30;
		public const double DefaultFeature = 0.30;
		public const string DefaultVersion = "1.0-provisional";

		public double Shape { get; set; }
		public double Band { get; set; }
		public double Feature { get; set; }
		public string Version { get; set; }

		public static StageScoreWeights Default()
		{
			return new StageScoreWeights
			{
				Shape = DefaultShape,
				Band = DefaultBand,
				Feature = DefaultFeature,
				Version = DefaultVersion
			};
		}

		public static StageScoreWeights From(ValrorioConfig config)
		{
			if (config == null)
			{
				// A null config gives the default weights and version.
				return Default();
			}
			StageScoreWeights r = new StageScoreWeights();
			r.Shape = config.Get("compare.weight_shape");
			r.Band = config.Get("compare.weight_band");
			r.Feature = config.Get("compare.weight_feature");
			if (r.Shape == DefaultShape && r.Band == DefaultBand && r.Feature == DefaultFeature)
			{
				r.Version = DefaultVersion;
			}
			else
			{
				// Keys are paired with their values in a fixed order before fingerprinting.
				List<KeyValuePair<string, double>> weights = new List<KeyValuePair<string, double>>();
				weights.Add(new KeyValuePair<string, double>("compare.weight_shape", r.Shape));
				weights.Add(new KeyValuePair<string, double>("compare.weight_band", r.Band));
				weights.Add(new KeyValuePair<string, double>("compare.weight_feature", r.Feature));
				r.Version = "custom-" + ValrorioConfig.FingerprintOf(weights);
			}
			return r;
		}
	}
}
