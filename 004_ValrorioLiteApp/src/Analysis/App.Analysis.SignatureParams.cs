/*
 * Holds one set of tuning values as public mutable fields with preset defaults. Nothing in this
 * type reads, checks or combines them, so their meaning and valid ranges are decided by whatever
 * code receives an instance. Each new instance starts from the same defaults.
 */
namespace Valrorio.Lite.App.Analysis
{
	/// <summary>
	/// Has no constructor logic or validation, so a caller can assign any value, including zero or
	/// negative, and the object accepts it unchanged.
	/// </summary>
	public sealed class SignatureParams
	{
		/// <summary>
		/// Has no initializer, so it starts at 0.0; it is the only field here without an explicit
		/// default.
		/// </summary>
		public double DiffMatchFloor;

		public double ShuntCeilingMilliAmps = 1638.4;

		public double QuantizationMilliAmps = 0.05;

		public double SaturationGuardMilliAmps = 0.5;

		public double SegmentLambda = 1.0;

		public double EnterSigma = 8.0;

		public double ExitSigma = 4.0;

		public double FloorMilliAmps = 5.0;

		public double MinEventMilliseconds = 0.6;

		public double IdleMaxMilliAmps = 100.0;

		public double PlateauRippleSigma = 8.0;

		public double RampMinChangeSigma = 4.0;

		public double RampMinChangeFraction = 0.1;

		public double SpikeMaxMilliseconds = 5.0;

		public double MinTransitionMilliseconds = 10.0;

		public double MinStepSigma = 1.5;

		public double MinStepQuanta = 6.0;

		public double FrozenMinSteadyMilliseconds = 1000.0;

		public double TailTwitchFraction = 0.1;

		public double PreIdleWindowMilliseconds = 250.0;

		public double IdleWindowMilliseconds = 50.0;

		public double JendelaMilliseconds = 50.0;

		/// <summary>
		/// An int, unlike the surrounding double settings, so only whole sample counts can be set
		/// here.
		/// </summary>
		public int JendelaMinSamples = 5;

		public double InrushWindowMilliseconds = 5.0;

		public double InrushMaxMilliseconds = 20.0;

		public double EventJoinMilliseconds = 20.0;

		/// <summary>
		/// Each instance allocates its own four-element array, so changing an element on one
		/// instance leaves others alone. The field itself can still be replaced, or pointed at an
		/// array that is shared.
		/// </summary>
		public double[] ScalesMilliseconds = new double[4] { 1.0, 5.0, 20.0, 100.0 };

		public double StepK = 4.0;

		public double SlopeK = 4.0;

		public double VarK = 0.7;

		public double LambdaK = 14.0;

		public double NmsMilliseconds = 4.0;

		public double CandidatesPerSecond = 250.0;

		/// <summary>
		/// An int cap, set apart from the per-second rate stored above it.
		/// </summary>
		public int MaxCandidates = 6000;

		public double EnvelopeDropFraction = 0.25;

		public double EnvelopeHoldFraction = 0.2;

		public double DiffGapPenalty = -0.45;

		public double DiffLevelGateRatio = 4.0;

		public double DiffLevelGateFloorMilliAmps = 2.0;

		public double DiffSameFraction = 0.08;

		public double DiffChargeRatioFlag = 2.0;

		public double GapFactor = 3.0;

		public double ShortRecordMilliseconds = 200.0;

		public double RateMismatchWarn = 0.05;

		public double ZeroWindowMinMilliseconds = 100.0;

		public double ZeroNoiseMaxQuanta = 20.0;

		public double ZeroOffsetWarnMilliAmps = 2.0;

		public double LeakWindowMinMilliseconds = 100.0;

		public double LeakSettleTailFraction = 0.5;

		public double LeakSettleMaxSlopeMilliAmpsPerSecond = 10.0;

		public double LeakPresentMilliAmps = 1.0;

		public double LeakHighMilliAmps = 20.0;

		public double KeySenseRiseSigma = 8.0;

		public double KeySenseFloorVolts = 0.05;

		public double KeySenseNoiseFloorVolts = 0.005;

		public double KeySenseFullScaleVolts = 1.0;

		/// <summary>
		/// Another whole-number count, kept as an int like JendelaMinSamples.
		/// </summary>
		public int KeySenseMinSamples = 3;
	}
}
