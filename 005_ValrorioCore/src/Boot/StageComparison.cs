/*
 * Holds the outcome of comparing one stage to its signature: the component terms, the final 0–100
 * score and a per-feature breakdown. Features that were not compared keep a skip reason. Find
 * returns the first feature whose name matches ordinally, or null.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Core.Boot
{
	public sealed class FeatureComparison
	{
		public string Name { get; set; }
		public double MeasuredValue { get; set; }
		public double ReferenceMedian { get; set; }
		public double ReferenceMad { get; set; }
		public double ZScore { get; set; }
		public bool Compared { get; set; }
		public string SkipReason { get; set; }
	}

	public sealed class StageComparison
	{
		public StageComparison()
		{
			// Starting with an empty list lets callers add features without a null check.
			Features = new List<FeatureComparison>();
		}

		public string StageKey { get; set; }
		public int Ordinal { get; set; }
		public double Score { get; set; }
		public double ShapeSimilarity { get; set; }
		public double InBandRatio { get; set; }
		public double FeatureDistance { get; set; }
		public bool FeatureTermAbsent { get; set; }
		public double WarpAmount { get; set; }
		public List<FeatureComparison> Features { get; set; }
		public double MaxAbsoluteZ { get; set; }
		public string MaxAbsoluteZFeature { get; set; }

		public FeatureComparison Find(string name)
		{
			for (int i = 0; i < Features.Count; i++)
			{
				if (string.Equals(Features[i].Name, name, StringComparison.Ordinal))
				{
					return Features[i];
				}
			}
			return null;
		}
	}
}
