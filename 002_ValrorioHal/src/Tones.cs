namespace Valrorio.Hal;

using ToneStep = Valrorio.Hal.Protocol.Payloads.ToneStep;

#region File overview

// Valrorio.Hal — tones as data.
//
// Every tone is a fixed small list of (frequency, duration) segments; a zero frequency is a silent gap.
//
// Kept deliberately free of Unity types so the Hardware project stays host-agnostic; Assets\Scripts\Audio\
// CasterTones.cs maps the engine's semantic events onto these segments.

#endregion
/// <summary>
/// The probe's canned tone library as data - plain segment lists, no Unity dependency; Assets/Scripts/Audio/CasterTones.cs maps engine-semantic events onto these.
/// </summary>
public static class Tones
{
	private static ToneStep _Step(ushort pFrequencyHertz, ushort pDurationMilliseconds)
	{
		return new ToneStep(pFrequencyHertz, pDurationMilliseconds);
	}

	/// <summary>Short UI blip for tab changes (1200 Hz, 25 ms).</summary>
	public static ToneStep[] TabChanged()
	{
		return new ToneStep[] { _Step(1200, 25) };
	}

	/// <summary>Open-risk-window warning - two segments, frequency stepped down (2200 Hz for 90 ms then 1600 Hz for 120 ms).</summary>
	public static ToneStep[] Warning()
	{
		return new ToneStep[]
		{
			_Step(2200, 90),
			_Step(1600, 120),
		};
	}

	/// <summary>Sweep/grid-discharge start blip - arming, not the dangerous event (1400 Hz, 35 ms).</summary>
	public static ToneStep[] SweepStarted()
	{
		return new ToneStep[] { _Step(1400, 35) };
	}

	/// <summary>Hull/point contact chirp - reversible "found it", not danger (900 Hz, 55 ms).</summary>
	public static ToneStep[] Contact()
	{
		return new ToneStep[] { _Step(900, 55) };
	}

	/// <summary>Rail on (700 Hz, 45 ms).</summary>
	public static ToneStep[] RailOn()
	{
		return new ToneStep[] { _Step(700, 45) };
	}

	/// <summary>Power-key tone at 2000 Hz whose length is the hold time, clamped to 1..65535 ms.</summary>
	public static ToneStep[] PowerKey(double tahanMilidetik)
	{
		// NaN becomes 1 ms. The clamp runs before the ushort cast so out-of-range values saturate
		// instead of wrapping; fractions are truncated, so 12.9 gives 12 ms.
		double lDuration = double.IsNaN(tahanMilidetik) ? 1d : tahanMilidetik;
		if (lDuration < 1d) { lDuration = 1d; }
		if (lDuration > 65535d) { lDuration = 65535d; }

		return new ToneStep[] { _Step(2000, (ushort)lDuration) };
	}

	/// <summary>A point was stored (1800 Hz/45 ms, then 2400 Hz/70 ms).</summary>
	public static ToneStep[] Stored()
	{
		return new ToneStep[]
		{
			_Step(1800, 45),
			_Step(2400, 70),
		};
	}

	/// <summary>Short-circuit alarm - three 3200 Hz/45 ms bursts separated by 35 ms of silence.</summary>
	public static ToneStep[] ShortCircuit()
	{
		return new ToneStep[]
		{
			_Step(3200, 45),
			_Step(0, 35),
			_Step(3200, 45),
			_Step(0, 35),
			_Step(3200, 45),
		};
	}

	/// <summary>Storage refused / no free slot (1800 Hz/45 ms, 2200 Hz/45 ms, then 2700 Hz/110 ms).</summary>
	public static ToneStep[] MemoryFull()
	{
		return new ToneStep[]
		{
			_Step(1800, 45),
			_Step(2200, 45),
			_Step(2700, 110),
		};
	}
}
