namespace Valrorio.Hal;

using System;
using System.Text;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;

#region File overview

// Valrorio.Hal — TextProbeSource.
//
// GRID5Watt.txt (Assets/CalibrationData/Captures/, 6250 lines) carries no resistance code, no supply bus, no
// calibration block and no module identity — plain "microseconds_since_start,shunt_counts" lines and nothing
// else. Payload shape only, no file I/O: the host hands bytes in.

#endregion
/// <summary>
/// File-fed probe source: ASCII "microseconds_since_start,shunt_counts" (\r\n or \n) into the engineering Queue.
/// </summary>
public sealed class TextProbeSource : ProbeSourceBase
{
	/// <summary>
	/// Informative cadence only, reported as the maximum sample rate — this is not a measured acquisition rate.
	/// </summary>
	public const int NominalSampleRateSps = 200;

	// Comfortably beyond any legal line: anything longer is prose and is discarded.
	private const int _MaximumLineLength = 64;

	private bool _discardingLongLine;
	private readonly StringBuilder _line = new StringBuilder(_MaximumLineLength);

	public TextProbeSource(IByteStream stream) : base(stream)
	{
	}

	protected override void OnStreamOpened()
	{
		this._line.Length = 0;
		this._discardingLongLine = false;

		ProbeCapabilities lCapabilities = new ProbeCapabilities();
		lCapabilities.CurrentWave = true;
		lCapabilities.DiodeMode = false;
		lCapabilities.DiodeUnavailable = DiodeUnavailableReason.NotSupportedBySource;
		lCapabilities.MaxSampleRateSps = TextProbeSource.NominalSampleRateSps;
		lCapabilities.ProvidesDeviceTime = false;
		lCapabilities.ProvidesRawCounts = false;
		this.SetCapabilities(lCapabilities);
	}

	#region Incoming traffic

	protected override void Consume(byte[] buffer, int count)
	{
		for (int lIndex = 0; lIndex < count; lIndex++)
		{
			// Each byte is mapped straight to a char, which is correct for ASCII only; multi-byte
			// text is not decoded.
			char lCharacter = (char)buffer[lIndex];
			if (lCharacter == '\n')
			{
				// An over-long line is discarded wholesale rather than parsed: its head, having been truncated at
				// _MaximumLineLength, can look exactly like a real "TIME,VALUE" pair.
				if (!this._discardingLongLine) { this.CommitLine(this._line.ToString()); }
				// The discard flag always ends at a newline, so only the over-long line itself is
				// lost.
				this._discardingLongLine = false;
				this._line.Length = 0;
			}
			else if (lCharacter != '\r')
			{
				if (this._discardingLongLine) { continue; }

				// On reaching the limit the partial line is cleared and the rest up to the newline
				// is ignored.
				if (this._line.Length >= _MaximumLineLength)
				{
					this._line.Length = 0;
					this._discardingLongLine = true;
					continue;
				}

				this._line.Append(lCharacter);
			}
		}
	}

	private void CommitLine(string line)
	{
		// Blank lines, including those left after stripping a lone '\r', are ignored.
		if (string.IsNullOrEmpty(line)) { return; }

		string[] lPair = line.Split(',');
		if (lPair.Length != 2) { return; }

		int lMicroseconds;
		if (!int.TryParse(lPair[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out lMicroseconds))
		{
			return; // Header/prose lines are skipped, not fatal.
		}

		int lShuntCountsRaw;
		if (!int.TryParse(lPair[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out lShuntCountsRaw))
		{
			return;
		}

		// Time is the file's own offset, paired with host time, because the capabilities declare
		// no device time.
		this.Enqueue(ProbeSample.FromEngineeringUnits(this.HostSeconds, lMicroseconds, lShuntCountsRaw));
	}

	#endregion
}
