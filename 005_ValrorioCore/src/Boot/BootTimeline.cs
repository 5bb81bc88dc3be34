/*
 * Turns a BootAnalysisResult into display rows and renders them as fixed-width diagnostic text.
 * Build walks the stages in order and converts each one with BuildStageRow. It places a single
 * halt row in front of the first stage whose status is Indeterminate or NotObserved, or at the end
 * if no such stage exists. ToDiagnosticText calls Build, so the text keeps the same row order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valrorio.Core.Boot
{
	public static class BootTimeline
	{
		/// <summary>
		/// A null result gives an empty list. Example: stages Observed, Deviating, NotObserved,
		/// NotObserved with a halt give rows ok, deviating, halt, absent, absent.
		/// </summary>
		public static List<BootTimelineRow> Build(BootAnalysisResult result)
		{
			List<BootTimelineRow> list = new List<BootTimelineRow>();
			if (result == null)
			{
				return list;
			}

			// This flag keeps the halt row to at most one, even when several later stages are also
			// out of synchronisation.
			bool inserted = false;
			for (int i = 0; i < result.Stages.Count; i++)
			{
				BootStageResult s = result.Stages[i];
				if (!inserted && result.Halt != null && result.Halt.Halted && IsOutOfSynchronization(s.Status))
				{
					list.Add(BuildHaltRow(result.Halt));
					inserted = true;
				}
				list.Add(BuildStageRow(s));
			}

			if (!inserted && result.Halt != null && result.Halt.Halted)
			{
				list.Add(BuildHaltRow(result.Halt));
			}
			return list;
		}

		private static bool IsOutOfSynchronization(StageStatus status)
		{
			return status == StageStatus.Indeterminate || status == StageStatus.NotObserved;
		}

		private static BootTimelineRow BuildStageRow(BootStageResult s)
		{
			BootTimelineRow r = new BootTimelineRow();
			r.StageKey = s.StageKey;
			r.DisplayNameId = s.DisplayNameId;
			r.DownstreamOfFirstDeviation = s.DownstreamOfFirstDeviation;
			switch (s.Status)
			{
				case StageStatus.Observed: r.Marker = "ok"; break;
				case StageStatus.Deviating: r.Marker = "deviating"; break;
				case StageStatus.NotObserved: r.Marker = "absent"; break;
				default: r.Marker = "unknown"; break;
			}
			// Only Observed and Deviating stages carry times, a score and a feature note. Every
			// other status shows its Reason as the note instead.
			if (s.Status == StageStatus.Observed || s.Status == StageStatus.Deviating)
			{
				r.TStartMs = s.TStartMs;
				r.TEndMs = s.TEndMs;
				if (s.Comparison != null)
				{
					// Rounded to one decimal, so 87.46 becomes 87.5.
					r.Score = Math.Round(s.Comparison.Score, 1);
				}
				PopulateNote(r, s);
			}
			else
			{
				r.NoteId = s.Reason;
			}
			return r;
		}

		private static void PopulateNote(BootTimelineRow row, BootStageResult s)
		{
			if (s.Comparison == null)
			{
				return;
			}
			// Only a Deviating stage gets a feature note, and it names the feature with the
			// largest absolute z-score. A negative z marks the measured value as below the
			// reference median.
			if (!string.IsNullOrEmpty(s.Comparison.MaxAbsoluteZFeature) && s.Status == StageStatus.Deviating)
			{
				FeatureComparison f = s.Comparison.Find(s.Comparison.MaxAbsoluteZFeature);
				if (f != null && f.Compared)
				{
					row.NoteId = f.ZScore < 0 ? "FEATURE_BELOW_REFERENCE" : "FEATURE_ABOVE_REFERENCE";
					row.NoteValue = f.MeasuredValue;
					row.NoteReference = f.ReferenceMedian;
				}
			}
		}

		private static BootTimelineRow BuildHaltRow(BootHaltObservation halt)
		{
			return new BootTimelineRow
			{
				IsHaltRow = true,
				Marker = "halt",
				NoteId = "BOOT_ACTIVITY_CEASED",
				TStartMs = halt.TMs,
				NoteValue = halt.LevelMilliAmps,
				StageKey = halt.LastObservedStageKey
			};
		}

		public static string ToDiagnosticText(BootAnalysisResult result)
		{
			StringBuilder sb = new StringBuilder();
			List<BootTimelineRow> rows = Build(result);
			for (int i = 0; i < rows.Count; i++)
			{
				BootTimelineRow r = rows[i];
				if (r.IsHaltRow)
				{
					sb.Append("  [halt] boot stopped at ").Append(Fmt(r.TStartMs)).Append(" ms, current flat at ").Append(Fmt(r.NoteValue)).AppendLine(" mA");
					continue;
				}
				// A width of 9 fits the longest marker, "deviating", so the stage key column lines
				// up.
				string marker = r.Marker.PadRight(9);
				sb.Append("  [").Append(marker).Append("] ");
				sb.Append((r.StageKey ?? "?").PadRight(16));
				// A missing score prints as a dash padded to the same six-character width.
				sb.Append(r.Score.HasValue ? r.Score.Value.ToString("F1", CultureInfo.InvariantCulture).PadLeft(6) : "     -");
				if (r.TStartMs.HasValue && r.TEndMs.HasValue)
				{
					sb.Append("   ").Append(Fmt(r.TStartMs)).Append(" - ").Append(Fmt(r.TEndMs)).Append(" ms");
				}
				if (!string.IsNullOrEmpty(r.NoteId))
				{
					sb.Append("   ").Append(r.NoteId);
				}
				if (r.DownstreamOfFirstDeviation)
				{
					sb.Append("   (downstream)");
				}
				sb.AppendLine();
			}
			if (result != null && !string.IsNullOrEmpty(result.FirstDeviatingStageKey))
			{
				sb.Append("  first deviating stage : ").AppendLine(result.FirstDeviatingStageKey);
			}
			return sb.ToString();
		}

		private static string Fmt(double? v)
		{
			if (!v.HasValue)
			{
				return "-";
			}
			return v.Value.ToString("F1", CultureInfo.InvariantCulture);
		}
	}
}
