/*
 * Records where each detected boot stage lies in the sampled trace and whether the boot stopped,
 * and groups these per run. Stage positions are kept both as times and as sample indices, with
 * EndIndex exclusive. StageDetectionResult starts with an empty stage list and a halt record that
 * is not halted. Find returns the first stage with an ordinally equal key, or null.
 */
using System;

namespace Valrorio.Core.Boot
{
	public sealed class StageObservation
	{
		public string StageKey { get; set; }
		public int Ordinal { get; set; }
		public StageStatus Status { get; set; }
		public string Reason { get; set; }
		public double TStartMs { get; set; }
		public double TEndMs { get; set; }
		public double DurationMs { get { return TEndMs - TStartMs; } }
		public int StartIndex { get; set; }
		public int EndIndex { get; set; }
		public int BoundaryCandidates { get; set; }
		public double DetectionConfidence { get; set; }
		public double TStartOffsetMs { get; set; }
		public bool TStartIsAnchor { get; set; }

		public bool HasSamples
		{
			// A stage whose EndIndex equals its StartIndex has no samples.
			get { return EndIndex > StartIndex; }
		}
	}

	public sealed class BootHaltObservation
	{
		public bool Halted { get; set; }
		public double TMs { get; set; }
		public double LevelMilliAmps { get; set; }
		public string LastObservedStageKey { get; set; }
	}

	public sealed class StageDetectionResult
	{
		public StageDetectionResult()
		{
			Stages = new System.Collections.Generic.List<StageObservation>();
			Halt = new BootHaltObservation();
		}

		public System.Collections.Generic.List<StageObservation> Stages { get; set; }
		public BootHaltObservation Halt { get; set; }

		public StageObservation Find(string stageKey)
		{
			for (int i = 0; i < Stages.Count; i++)
			{
				if (string.Equals(Stages[i].StageKey, stageKey, StringComparison.Ordinal))
				{
					return Stages[i];
				}
			}
			return null;
		}
	}
}
