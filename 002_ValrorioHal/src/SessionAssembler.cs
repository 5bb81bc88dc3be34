/*
 * Turns an ordered list of Sample Blocks into one CurrentWaveData by placing each block at its
 * sample index relative to the first block. A first pass decides where each block goes, pads
 * forward gaps as skipped indices, and records a message for each irregularity. A second pass
 * copies the samples and moves each block's jitter and skip annotations to stream positions.
 * Assemble throws when any message was recorded, while TryAssemble returns both the data and the
 * joined messages as its reason.
 */
namespace Valrorio.Hal;

using System;
using System.Collections.Generic;
using System.Text;
using Valrorio.Core.Model;
using Valrorio.Hal.Protocol;

#region File overview

// Valrorio.Hal — session assembly from Sample Blocks.
//
// This is the pure step from a received block stream to the shared CurrentWaveData model: the host keeps the
// samples in order, with jitter annotations and skipped ("gap") indices intact.

#endregion
/// <summary>Assembles Sample Blocks into one acquisition, reporting irregularities in the stream rather than hiding them.</summary>
public static class SessionAssembler
{
	/// <summary>
	/// -1 turns off the start-index check; any negative value has the same effect, because only
	/// values of 0 or more are compared.
	/// </summary>
	public const long UnknownFirstSampleIndex = -1;

	/// <summary>
	/// Limit on padded gap samples summed over the whole session, not applied to each gap
	/// separately.
	/// </summary>
	public const int MaxInsertedGapSamples = 2000000;

	/// <summary>
	/// Assemble an acquisition from blocks in arrival order. An empty block list is not an error - an empty
	/// acquisition is a valid session state.
	/// </summary>
	public static CurrentWaveData Assemble(System.Collections.Generic.IList<SampleBlockMessage> blocks, CalibrationSnapshot calibration)
	{
		// -1L equals UnknownFirstSampleIndex, so no start check is made.
		return Assemble(blocks, calibration, -1L);
	}

	/// <summary>
	/// Assemble, additionally checking where the stream is anchored: expectedFirstSampleIndex is the index of
	/// the first sample a complete session should contain, or SessionAssembler.UnknownFirstSampleIndex (-1)
	/// when the caller has no such expectation. A session that starts later than expected is reported as one
	/// more reason the session is not whole.
	/// </summary>
	/// <exception cref="Valrorio.Hal.Protocol.ProtocolFormatException">When the block stream has irregularities or an implausible index span.</exception>
	public static CurrentWaveData Assemble(System.Collections.Generic.IList<SampleBlockMessage> blocks, CalibrationSnapshot calibration, long expectedFirstSampleIndex)
	{
		string lReason;
		CurrentWaveData lData = AssembleCore(blocks, calibration, expectedFirstSampleIndex, out lReason);
		// Data built in spite of irregularities is discarded here; TryAssemble keeps it.
		if (lReason != null) { throw new Valrorio.Hal.Protocol.ProtocolFormatException(lReason); }

		return lData;
	}

	/// <summary>Try-style twin of Assemble: returns false with a human-readable reason instead of throwing.</summary>
	public static bool TryAssemble(System.Collections.Generic.IList<SampleBlockMessage> blocks, CalibrationSnapshot calibration, out CurrentWaveData data, out string reason)
	{
		return SessionAssembler.TryAssemble(blocks, calibration, UnknownFirstSampleIndex, out data, out reason);
	}

	public static bool TryAssemble(System.Collections.Generic.IList<SampleBlockMessage> blocks, CalibrationSnapshot calibration, long expectedFirstSampleIndex, out CurrentWaveData data, out string reason)
	{
		data = AssembleCore(blocks, calibration, expectedFirstSampleIndex, out reason);
		// data is filled even when this returns false.
		return reason == null;
	}

	private static CurrentWaveData AssembleCore(System.Collections.Generic.IList<SampleBlockMessage> blocks, CalibrationSnapshot calibration, long expectedFirstSampleIndex, out string reason)
	{
		if (blocks == null) { throw new System.ArgumentNullException("blocks"); }

		reason = null;
		CurrentWaveData lData = new CurrentWaveData();
		lData.Calibration = calibration;

		// With no blocks, only calibration is set on the result and the reason stays null.
		if (blocks.Count == 0) { return lData; }

		SampleBlockMessage lFirst = blocks[0];
		lData.ReadPeriodMicroseconds = lFirst.ReadPeriodMicroseconds;
		lData.ConversionTimeMicroseconds = lFirst.ConversionTimeMicroseconds;
		lData.ApertureMicroseconds = lFirst.ApertureMicroseconds;
		lData.PhaseLockTimeMicroseconds = lFirst.PhaseLockTimeMicroseconds;
		lData.MeasuredConversionPeriodNanoseconds = lFirst.MeasuredConversionPeriodNanoseconds;
		lData.FirstReadTimeMicroseconds = lFirst.BlockStartTimeMicroseconds;
		// For example, a 500 us period gives 2000 sps; a period of zero or less leaves the rate
		// unset.
		if (lFirst.ReadPeriodMicroseconds > 0) { lData.SampleRateSps = (int)System.Math.Round(1000000.0 / lFirst.ReadPeriodMicroseconds); }

		System.Collections.Generic.List<string> lIrregularities = new System.Collections.Generic.List<string>();
		// A wrong start is recorded, but assembly still continues from the first block's actual
		// index.
		if (expectedFirstSampleIndex >= 0L && lFirst.FirstSampleIndex != expectedFirstSampleIndex)
		{
			lIrregularities.Add("Session starts at index " + lFirst.FirstSampleIndex + " (expected " + expectedFirstSampleIndex + ") — the FRONT of the session is gone.");
		}

		long lFirstIndex = lFirst.FirstSampleIndex;
		// lRunningEnd is the index just past the last placed sample; the first block always starts
		// exactly there, so it is always placed.
		long lRunningEnd = lFirstIndex;
		long lSamplesHeld = 0;
		long lGapSamples = 0;
		// Each block's placement from this pass is stored so the copy pass does not repeat the gap
		// logic.
		long[] lBlockPlacement = new long[blocks.Count];
		bool[] lBlockPlaced = new bool[blocks.Count];
		System.Collections.Generic.List<int> lSkipped = new System.Collections.Generic.List<int>();
		bool lParameterDrift = false;

		for (int lBlockIndex = 0; lBlockIndex < blocks.Count; lBlockIndex++)
		{
			SampleBlockMessage lBlock = blocks[lBlockIndex];
			short[] lSamples = lBlock.RawShunt ?? new short[0];
			long lStart = lBlock.FirstSampleIndex;

			// Only the first change against the first block's parameters is reported; later blocks
			// are still placed as usual.
			if (!lParameterDrift && (lBlock.ReadPeriodMicroseconds != lFirst.ReadPeriodMicroseconds
				|| lBlock.ConversionTimeMicroseconds != lFirst.ConversionTimeMicroseconds
				|| lBlock.ApertureMicroseconds != lFirst.ApertureMicroseconds))
			{
				lParameterDrift = true;
				lIrregularities.Add("Acquisition parameters changed mid-session at index " + lStart
					+ " (read period " + lBlock.ReadPeriodMicroseconds + " us, conversion " + lBlock.ConversionTimeMicroseconds
					+ " us, aperture " + lBlock.ApertureMicroseconds + " us; first block "
					+ lFirst.ReadPeriodMicroseconds + "/" + lFirst.ConversionTimeMicroseconds + "/" + lFirst.ApertureMicroseconds + " us).");
			}

			// A block that starts before the running end is left out entirely, with no partial
			// copy of the part that does not overlap.
			if (lStart < lRunningEnd)
			{
				lBlockPlaced[lBlockIndex] = false;
				lIrregularities.Add("Block at index " + lStart + " goes backwards or repeats (expected " + lRunningEnd + ") — " + lSamples.Length + " samples not used.");
				continue;
			}

			if (lStart > lRunningEnd)
			{
				long lGap = lStart - lRunningEnd;
				// The gap is checked against the budget still left: with 1,999,990 samples already
				// padded, a gap of 20 is too large.
				if (lGap > MaxInsertedGapSamples - lGapSamples)
				{
					lIrregularities.Add("Gap of " + lGap + " samples at index " + lStart + " is too large to pad — the samples after it were closed up and their absolute positions are no longer correct.");
					// The block is placed right after the previous one, so its samples land the
					// size of the gap earlier than their real indices.
					lStart = lRunningEnd; // Overwrite to force contiguous placement!
				}
				else
				{
					lIrregularities.Add("Sample blocks are not contiguous at index " + lStart + " (expected " + lRunningEnd + ") — " + lGap + " samples lost, padded as a gap.");
					// Gap indices are relative to the first sample: a first index of 100, a
					// running end of 150 and a start of 153 add 50, 51 and 52.
					for (long lMissing = lRunningEnd; lMissing < lStart; lMissing++) { lSkipped.Add((int)(lMissing - lFirstIndex)); }
					lGapSamples += lGap;
				}
			}

			lBlockPlaced[lBlockIndex] = true;
			lBlockPlacement[lBlockIndex] = lStart - lFirstIndex;
			lSamplesHeld += lSamples.Length;
			// Advances the running end to just past this block's last sample.
			lRunningEnd = lStart + lSamples.Length;
		}

		long lSpan = lRunningEnd - lFirstIndex;
		// The span counts padding as well as received samples; a span beyond int range cannot size
		// the short array.
		if (lSpan < 0 || lSpan > int.MaxValue)
		{
			throw new Valrorio.Hal.Protocol.ProtocolFormatException(
				"Session index span is implausible (" + lSpan + " samples from " + lSamplesHeld + " samples actually received).");
		}

		// Padded gap positions keep the array's default value of 0.
		short[] lRawShunt = new short[(int)lSpan];
		System.Collections.Generic.List<JitterException> lJitter = new System.Collections.Generic.List<JitterException>();
		// Gap indices come first, followed by each block's own skips in block order, so the list
		// is not sorted.
		System.Collections.Generic.List<int> lSkippedStream = new System.Collections.Generic.List<int>(lSkipped);

		for (int lBlockIndex = 0; lBlockIndex < blocks.Count; lBlockIndex++)
		{
			if (!lBlockPlaced[lBlockIndex]) { continue; }

			SampleBlockMessage lBlock = blocks[lBlockIndex];
			short[] lSamples = lBlock.RawShunt ?? new short[0];
			int lBlockOffset = (int)lBlockPlacement[lBlockIndex];
			System.Array.Copy(lSamples, 0, lRawShunt, lBlockOffset, lSamples.Length);

			if (lBlock.JitterExceptions != null)
			{
				for (int lException = 0; lException < lBlock.JitterExceptions.Count; lException++)
				{
					JitterException lItem = lBlock.JitterExceptions[lException];
					// Jitter entries that fall outside their block are dropped; kept ones are
					// shifted by the block offset, so index 4 in a block at offset 300 becomes
					// 304.
					if (lItem.SampleIndex >= 0 && lItem.SampleIndex < lSamples.Length)
					{
						lJitter.Add(new JitterException(lItem.SampleIndex + lBlockOffset, lItem.DeltaMicroseconds));
					}
				}
			}

			if (lBlock.SkippedIndices != null)
			{
				for (int lSkippedAt = 0; lSkippedAt < lBlock.SkippedIndices.Count; lSkippedAt++)
				{
					int lAt = lBlock.SkippedIndices[lSkippedAt];
					// Block skips follow the same range check and offset shift as the jitter
					// entries.
					if (lAt >= 0 && lAt < lSamples.Length) { lSkippedStream.Add(lAt + lBlockOffset); }
				}
			}
		}

		lData.RawShunt = lRawShunt;
		lData.JitterExceptions = lJitter;
		lData.SkippedIndices = lSkippedStream;

		// A null reason here means the session had no irregularities.
		reason = JoinIrregularities(lIrregularities);
		return lData;
	}

	private static string JoinIrregularities(System.Collections.Generic.List<string> irregularities)
	{
		if (irregularities.Count == 0) { return null; }

		System.Text.StringBuilder lBuilder = new System.Text.StringBuilder();
		// At most 8 messages are joined with spaces; with 11, the text ends with "(+3 more
		// problems in the same session.)".
		int lShown = irregularities.Count < 8 ? irregularities.Count : 8;
		for (int lLine = 0; lLine < lShown; lLine++)
		{
			if (lLine > 0) { lBuilder.Append(" "); }
			lBuilder.Append(irregularities[lLine]);
		}
		if (irregularities.Count > lShown) { lBuilder.Append(" (+" + (irregularities.Count - lShown) + " more problems in the same session.)"); }

		return lBuilder.ToString();
	}
}
