/*
 * Replays a fixed byte stream as if it came from a probe. Open resets all session state, feeds the
 * whole stream into a FrameParser, and dispatches every frame synchronously before it returns.
 * Sample Block frames are split into single ProbeSamples in a bounded queue that callers empty
 * with Drain, and each block is also kept whole for later assembly. Calibration, supply voltage
 * and capabilities are updated from their own frames, so a sample gets a current value only when
 * calibration came earlier in the stream.
 */
namespace Valrorio.Hal;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Valrorio.Hal.Protocol;

/// <summary>
/// Replay source: feeds a fixed frame stream through the real parser/dispatch path - recorded sessions, demos, tests.
/// </summary>
public sealed class ReplayProbeSource : Valrorio.Core.Ports.IProbeSource, System.IDisposable
{
	/// <summary>
	/// The array is kept by reference and parsed again from its start on every Open.
	/// </summary>
	public ReplayProbeSource(byte[] frameStream)
	{
		if (frameStream == null) { throw new System.ArgumentNullException("frameStream"); }
		this._stream = frameStream;
	}

	/// <summary>Replay a captured wire file verbatim.</summary>
	public static ReplayProbeSource FromFile(string path)
	{
		// The whole file is read here, so a missing or unreadable file throws from this call
		// rather than from Open.
		return new ReplayProbeSource(System.IO.File.ReadAllBytes(path));
	}

	/// <summary>Replay synthetic frames.</summary>
	public static ReplayProbeSource FromFrames(System.Collections.Generic.IEnumerable<Frame> frames)
	{
		if (frames == null) { throw new System.ArgumentNullException("frames"); }

		// Frames are joined in enumeration order; Write throws on a null frame or an oversized
		// payload, which aborts the whole build.
		System.Collections.Generic.List<byte> lBytes = new System.Collections.Generic.List<byte>();
		foreach (Frame lFrame in frames)
		{
			lBytes.AddRange(FrameLayout.Write(lFrame));
		}
		return new ReplayProbeSource(lBytes.ToArray());
	}

	#region Members

	private readonly byte[] _stream;
	private readonly FrameParser _parser = new FrameParser();
	private readonly ConcurrentQueue<Valrorio.Core.Ports.ProbeSample> _queue = new ConcurrentQueue<Valrorio.Core.Ports.ProbeSample>();
	private readonly List<SampleBlockMessage> _blocks = new List<SampleBlockMessage>();
	private bool _isConnected;
	private Valrorio.Core.Model.ProbeCapabilities _capabilities = Valrorio.Core.Model.ProbeCapabilities.None();
	private CalibrationDataMessage _calibration;
	private int _supplyMilliVolts;
	private NakMessage _lastNak;
	private int _samplesSkipped;
	/// <summary>
	/// Cap on buffered samples; once the queue holds this many, each new sample evicts the oldest
	/// one.
	/// </summary>
	private readonly int _queueLimit = 200000;
	private int _overflowDrops;
	private int _samplesWithoutCalibration;
	private int _consumeErrors;
	private System.Exception _lastConsumeError;

	public event System.EventHandler<Valrorio.Core.Ports.ProbeErrorEventArgs> Error;
	public event System.EventHandler<Valrorio.Core.Ports.ProbeStatusEventArgs> StatusChanged;
	public event System.EventHandler<Valrorio.Core.Ports.ProbeCapabilitiesEventArgs> CapabilitiesChanged;

	public bool IsConnected { get { return this._isConnected; } }

	public Valrorio.Core.Model.ProbeCapabilities Capabilities { get { return this._capabilities; } }

	public int QueuedCount { get { return this._queue.Count; } }

	public int CrcErrors { get { return this._parser.CrcErrors; } }

	public int SequenceGaps { get { return this._parser.SequenceGaps; } }

	/// <summary>Blocks parsed this session, in order - feed these to SessionAssembler when the run is complete.</summary>
	public System.Collections.Generic.IList<SampleBlockMessage> Blocks { get { return new System.Collections.Generic.List<SampleBlockMessage>(this._blocks); } }

	public int SamplesSkipped { get { return this._samplesSkipped; } }

	/// <summary>Samples dropped because the queue was full when a newer sample arrived.</summary>
	public int DroppedSamples { get { return this._overflowDrops; } }

	/// <summary>
	/// Samples that carry raw counts only because the calibration block had not arrived yet.
	/// </summary>
	public int SamplesWithoutCalibration { get { return this._samplesWithoutCalibration; } }

	/// <summary>Frames whose decoding failed this session.</summary>
	public int ConsumeErrors { get { return this._consumeErrors; } }

	/// <summary>
	/// The exception from the most recent decode failure this session, kept for diagnostics.
	/// </summary>
	public System.Exception LastConsumeError { get { return this._lastConsumeError; } }

	public CalibrationDataMessage Calibration { get { return this._calibration; } }

	public NakMessage LastNak { get { return this._lastNak; } }

	#endregion

	#region Commands

	public void Open()
	{
		// Close runs first, so a second Open replays from a clean parser, an empty queue and
		// zeroed counters instead of adding duplicates.
		this.Close();
		this._isConnected = true;

		// The whole stream is appended at once, and the loop then takes frames until the parser
		// reports that none are left.
		this._parser.Append(this._stream, 0, this._stream.Length);
		Frame lFrame;
		while (this._parser.TryReadFrame(out lFrame))
		{
			try
			{
				this.Dispatch(lFrame);
			}
			catch (System.Exception lException)
			{
				// A bad frame is counted and kept as the last error, and the loop moves on to the
				// next frame; exceptions thrown by event subscribers also land here.
				this._consumeErrors++;
				this._lastConsumeError = lException;
			}
		}
	}

	public void Close()
	{
		// Resets everything Open builds up; Capabilities are left at their last value.
		this._isConnected = false;
		this._parser.Reset();
		this._blocks.Clear();
		this._calibration = null;
		this._lastNak = null;
		this._supplyMilliVolts = 0;
		this._samplesSkipped = 0;
		this._overflowDrops = 0;
		this._samplesWithoutCalibration = 0;
		this._consumeErrors = 0;
		this._lastConsumeError = null;

		Valrorio.Core.Ports.ProbeSample lDiscard;
		// Empties the queue one sample at a time, discarding each.
		while (this._queue.TryDequeue(out lDiscard)) { }
	}

	public int Drain(System.Collections.Generic.IList<Valrorio.Core.Ports.ProbeSample> destination, int maxCount)
	{
		if (destination == null) { throw new System.ArgumentNullException("destination"); }

		int lMoved = 0;
		Valrorio.Core.Ports.ProbeSample lSample;
		// Stops at maxCount or when the queue is empty; a maxCount of zero or less moves nothing,
		// and the return value is the number of samples appended.
		while (lMoved < maxCount && this._queue.TryDequeue(out lSample))
		{
			destination.Add(lSample);
			lMoved++;
		}
		return lMoved;
	}

	#endregion

	#region Incoming traffic

	/// <summary>
	/// A frame type with no case here changes nothing.
	/// </summary>
	private void Dispatch(Frame frame)
	{
		switch (frame.Type)
		{
			case FrameType.Identity:
				IdentityMessage lIdentity = Payloads.DecodeIdentity(frame);
				this._capabilities = lIdentity.Capabilities;
				// The delegate is copied to a local before the null check, so a subscriber leaving
				// between the check and the call cannot cause a null invocation.
				System.EventHandler<Valrorio.Core.Ports.ProbeCapabilitiesEventArgs> lCapabilitiesChanged = this.CapabilitiesChanged;
				if (lCapabilitiesChanged != null)
				{
					lCapabilitiesChanged(this, new Valrorio.Core.Ports.ProbeCapabilitiesEventArgs(this._capabilities));
				}
				break;

			case FrameType.SampleBlock:
				SampleBlockMessage lBlock = Payloads.DecodeSampleBlock(frame);
				this._blocks.Add(lBlock);

				// Skipped positions still take up a time slot, because the loop index, not a count
				// of kept samples, sets each sample's device time.
				System.Collections.Generic.HashSet<int> lSkipped = new System.Collections.Generic.HashSet<int>(lBlock.SkippedIndices);
				for (int lIndex = 0; lIndex < lBlock.RawShunt.Length; lIndex++)
				{
					if (lSkipped.Contains(lIndex)) { this._samplesSkipped++; continue; }

					Valrorio.Core.Ports.ProbeSample lSample = default(Valrorio.Core.Ports.ProbeSample);
					lSample.HasDeviceTime = true;
					// For example, a block start of 1000 us and a period of 5 us give index 3 a
					// time of 1015 us.
					lSample.DeviceTimeMicroseconds = lBlock.BlockStartTimeMicroseconds + (long)lIndex * lBlock.ReadPeriodMicroseconds;
					lSample.HasRawCounts = true;
					lSample.RawShuntCounts = lBlock.RawShunt[lIndex];
					// This is whatever the last usable Conditions frame set, and it stays 0 until
					// a valid bus reading arrives after calibration.
					lSample.SupplyMilliVolts = this._supplyMilliVolts;

					CalibrationDataMessage lCalibration = this._calibration;
					if (lCalibration != null)
					{
						// Current is (raw - offset) * scale: raw 520, offset 20 and 0.5 mA per
						// count give 250.0. Math.Round rounds half to even, so 2.5 mA becomes 2.
						double lCurrent = (lBlock.RawShunt[lIndex] - lCalibration.ShuntOffsetCounts) * lCalibration.ShuntScaleMilliAmpsPerCount;
						lSample.CurrentMilliAmpsExact = lCurrent;
						lSample.CurrentMilliAmps = (int)System.Math.Round(lCurrent);
						lSample.HasCurrent = true;
					}
					else
					{
						lSample.HasCurrent = false;
						this._samplesWithoutCalibration++;
					}
					this.Enqueue(lSample);
				}
				break;

			case FrameType.CalibrationData:
				// Replaces any earlier calibration; only samples decoded after this frame use it.
				this._calibration = Payloads.DecodeCalibrationData(frame);
				break;

			case FrameType.Conditions:
				ConditionsMessage lConditions = Payloads.DecodeConditions(frame);
				// An invalid bus reading, or one that arrives before calibration, is ignored, and
				// the previous supply voltage stays in place.
				if (lConditions.BusValid && this._calibration != null)
				{
					this._supplyMilliVolts = (int)System.Math.Round(
						(double)((lConditions.RawBus - this._calibration.BusOffsetCounts) * this._calibration.BusScaleMilliVoltsPerCount));
				}
				break;

			case FrameType.ModuleEvent:
				ModuleEventMessage lModuleEvent = Payloads.DecodeModuleEvent(frame);
				// Capabilities are rebuilt: the four wave and timing fields are carried over from
				// the prior value, and the diode and module fields are taken from this event.
				Valrorio.Core.Model.ProbeCapabilities lPrior = this._capabilities ?? Valrorio.Core.Model.ProbeCapabilities.None();
				// Diode mode is on only when the module is present with reason None; in every
				// other case the event's reason is reported as the unavailability reason.
				this._capabilities = new Valrorio.Core.Model.ProbeCapabilities
				{
					CurrentWave = lPrior.CurrentWave,
					MaxSampleRateSps = lPrior.MaxSampleRateSps,
					ProvidesDeviceTime = lPrior.ProvidesDeviceTime,
					ProvidesRawCounts = lPrior.ProvidesRawCounts,
					DiodeMode = lModuleEvent.Present && lModuleEvent.Reason == Valrorio.Core.Model.DiodeUnavailableReason.None,
					DiodeUnavailable = lModuleEvent.Present && lModuleEvent.Reason == Valrorio.Core.Model.DiodeUnavailableReason.None
						? Valrorio.Core.Model.DiodeUnavailableReason.None : lModuleEvent.Reason,
					ModuleHardwareRevision = lModuleEvent.ModuleHardwareRevision,
					ModuleSerial = lModuleEvent.ModuleSerial,
				};
				System.EventHandler<Valrorio.Core.Ports.ProbeCapabilitiesEventArgs> lModuleCapsChanged = this.CapabilitiesChanged;
				if (lModuleCapsChanged != null)
				{
					lModuleCapsChanged(this, new Valrorio.Core.Ports.ProbeCapabilitiesEventArgs(this._capabilities));
				}
				break;

			case FrameType.Ack:
				// An Ack clears the last recorded Nak, so LastNak shows only a refusal that no
				// acknowledgement has followed yet.
				this._lastNak = null;
				break;

			case FrameType.Nak:
				this._lastNak = Payloads.DecodeNak(frame);
				break;

			case FrameType.Status:
				System.EventHandler<Valrorio.Core.Ports.ProbeStatusEventArgs> lStatusChanged = this.StatusChanged;
				if (lStatusChanged != null)
				{
					lStatusChanged(this, new Valrorio.Core.Ports.ProbeStatusEventArgs(Payloads.DecodeStatus(frame)));
				}
				break;
		}
	}

	/// <summary>Bounded enqueue - on overflow the oldest sample is dropped and counted.</summary>
	private void Enqueue(Valrorio.Core.Ports.ProbeSample sample)
	{
		Valrorio.Core.Ports.ProbeSample lDiscard;
		// The count is checked before the dequeue; if the queue was drained in between, TryDequeue
		// fails and nothing is counted as dropped.
		if (this._queue.Count >= this._queueLimit && this._queue.TryDequeue(out lDiscard))
		{
			this._overflowDrops++;
		}
		this._queue.Enqueue(sample);
	}

	#endregion

	#region Dispose

	public void Dispose()
	{
		// Disposing performs the same reset as Close.
		this.Close();
		System.GC.KeepAlive(this.Error);
	}

	#endregion
}
