using System;
using System.Collections.Generic;

namespace Valrorio.Core.Boot;

/// <summary>
/// A reusable reference of one boot stage sequence, shared across units and
/// sessions. It is built once from many normal boots. Each stage carries its
/// own median curve, band and timing.
///
/// GridRateSps records the sample rate the reference was acquired at.
/// </summary>
public sealed class BootProfile
{
    /// <summary>
    /// One stage's built reference: ordered by Ordinal, each carrying its own
    /// median curve, band, and timing.
    /// </summary>
    public List<StageSignature> Stages { get; set; }

    /// <summary>
    /// The numeric feature parameters the reference was built with.
    /// </summary>
    public List<KeyValuePair<string, double>> FeatureParameters { get; set; }

    /// <summary>Fingerprint of FeatureParameters.</summary>
    public string FeatureFingerprint { get; set; }

    /// <summary>Fingerprint of the configuration the reference was built with.</summary>
    public string ConfigFingerprint { get; set; }

    public string DeviceId { get; set; }
    public BootPlatform Platform { get; set; }
    public string Scenario { get; set; }
    public string ProbeHardwareRevisionMin { get; set; }

    /// <summary>The rate every sample was acquired at.</summary>
    public int GridRateSps { get; set; }

    public int ApertureMicroseconds { get; set; }
    public int MaxJitterP99Microseconds { get; set; }

    /// <summary>Number of normal boots this reference was built from.</summary>
    public int UnitCount { get; set; }

    /// <summary>Total span from the first stage's start to the last one's end.</summary>
    public double TotalDurationMs { get; set; }

    public const int MinimumCurveUnits = 2;

    /// <summary>
    /// Schema version of the boot state machine this reference is judged
    /// against.
    /// </summary>
    public string BootStateMachineVersion { get; set; }

    public string PackVersion { get; set; }
    public DateTime ValidatedAtUtc { get; set; }

    public BootProfile()
    {
        Stages = new List<StageSignature>();
        Platform = BootPlatform.Unknown;
        BootStateMachineVersion = "1.0";
    }

    /// <summary>
    /// The macro stages in ascending Ordinal order — the boot sequence itself.
    /// </summary>
    public List<StageSignature> MacroStages()
    {
        List<StageSignature> result = new List<StageSignature>();
        for (int i = 0; i < Stages.Count; i++)
        {
            if (Stages[i].IsMacro)
            {
                result.Add(Stages[i]);
            }
        }

        // Ordinal alone decides the order; List.Sort is unstable, so two macros sharing an Ordinal
        // may come back in either order, which is why Validate rejects duplicate macro ordinals.
        result.Sort(delegate (StageSignature a, StageSignature b) { return a.Ordinal.CompareTo(b.Ordinal); });
        return result;
    }

    /// <summary>
    /// The micro stages whose parent is <paramref name="parentKey"/>, in
    /// Ordinal order.
    /// </summary>
    public List<StageSignature> MicroStagesOf(string parentKey)
    {
        List<StageSignature> result = new List<StageSignature>();
        for (int i = 0; i < Stages.Count; i++)
        {
            // A null parentKey matches micro stages whose ParentStageKey is also null, because
            // string.Equals treats two nulls as equal.
            if (!Stages[i].IsMacro && string.Equals(Stages[i].ParentStageKey, parentKey, StringComparison.Ordinal))
            {
                result.Add(Stages[i]);
            }
        }

        result.Sort(delegate (StageSignature a, StageSignature b) { return a.Ordinal.CompareTo(b.Ordinal); });
        return result;
    }

    /// <summary>
    /// Throws InvalidOperationException on the first broken rule and stops there, so one call
    /// reports a single fault, not all of them.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            throw new InvalidOperationException("BootProfile.DeviceId is empty.");
        }

        if (string.IsNullOrWhiteSpace(Scenario))
        {
            throw new InvalidOperationException("BootProfile.Scenario is empty.");
        }

        if (Platform == BootPlatform.Unknown)
        {
            throw new InvalidOperationException("BootProfile.Platform must not be Unknown: stage naming is tied to the platform.");
        }

        if (GridRateSps <= 0)
        {
            throw new InvalidOperationException("BootProfile.GridRateSps must be > 0.");
        }

        if (UnitCount <= 0)
        {
            throw new InvalidOperationException("BootProfile.UnitCount must be > 0.");
        }

        // Called before the loop so an empty macro set fails with its own message rather than
        // passing the monotonic check below with nothing to check.
        List<StageSignature> macros = MacroStages();
        if (macros.Count == 0)
        {
            throw new InvalidOperationException("BootProfile has no macro stage.");
        }

        HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
        HashSet<int> macroOrdinals = new HashSet<int>();
        // Negative infinity lets the first macro pass the monotonic check whatever its start.
        double previous = double.NegativeInfinity;

        for (int i = 0; i < Stages.Count; i++)
        {
            StageSignature s = Stages[i];

            if (string.IsNullOrWhiteSpace(s.StageKey))
            {
                throw new InvalidOperationException("StageSignature.StageKey is empty.");
            }

            if (!keys.Add(s.StageKey))
            {
                throw new InvalidOperationException("Duplicate StageKey: " + s.StageKey);
            }

            // Only macro ordinals must be unique; micro stages may share an Ordinal across
            // different parents, or even within one parent.
            if (s.IsMacro && !macroOrdinals.Add(s.Ordinal))
            {
                throw new InvalidOperationException("Duplicate macro ordinal at " + s.StageKey + ": the boot order is ambiguous.");
            }

            // These fields are checked for finiteness before the range checks below, because NaN
            // fails every comparison and would slip past "<= 0".
            if (IsNotFinite(s.TStartMedianMs) || IsNotFinite(s.TStartMadMs) || IsNotFinite(s.DurationMedianMs) || IsNotFinite(s.DurationMadMs) || IsNotFinite(s.BandFloorMilliAmps))
            {
                throw new InvalidOperationException("Stage " + s.StageKey + " holds a position, duration, or band floor that is not a finite number.");
            }

            if (s.DurationMedianMs <= 0)
            {
                throw new InvalidOperationException("Median duration of stage " + s.StageKey + " must be > 0.");
            }

            // A stage whose CurveUnitCount is below 2 was built on fewer than
            // two units, so there is no spread to form a band from.
            if (s.CurveUnitCount > 0 && s.CurveUnitCount < MinimumCurveUnits)
            {
                throw new InvalidOperationException("Curve of stage " + s.StageKey + " was built from only " + s.CurveUnitCount.ToString() +
                    " units (" + s.CurveSkippedUnitCount.ToString() + " units dropped because their stage window held fewer than two samples). " +
                    "A band from that few units is not a band. Fix the stage marking or add more normal units.");
            }

            if (s.BandFloorMilliAmps <= 0)
            {
                throw new InvalidOperationException("BandFloorMilliAmps of stage " + s.StageKey + " must be > 0.");
            }

            // PointCount is checked against the band arrays, but MedianCurveMilliAmps is indexed
            // up to n-1 below without its own length check.
            int n = s.PointCount;
            if (n < 2)
            {
                throw new InvalidOperationException("Median curve of stage " + s.StageKey + " is too short.");
            }

            if (s.BandLowMilliAmps == null || s.BandLowMilliAmps.Length != n || s.BandHighMilliAmps == null || s.BandHighMilliAmps.Length != n)
            {
                throw new InvalidOperationException("Band length of stage " + s.StageKey + " does not match the median curve.");
            }

            // Equal low and high is allowed; only a high below low counts as inverted.
            for (int j = 0; j < n; j++)
            {
                if (IsNotFinite(s.MedianCurveMilliAmps[j]) || IsNotFinite(s.BandLowMilliAmps[j]) || IsNotFinite(s.BandHighMilliAmps[j]))
                {
                    throw new InvalidOperationException("Curve or band of stage " + s.StageKey + " holds a value that is not a finite number at index " + j.ToString() + ".");
                }

                if (s.BandHighMilliAmps[j] < s.BandLowMilliAmps[j])
                {
                    throw new InvalidOperationException("Band inverted at stage " + s.StageKey + " index " + j.ToString() + ".");
                }
            }

            // Micro stages may carry no features; only macro stages must have at least one.
            if (s.IsMacro)
            {
                if (s.Features == null || s.Features.Count == 0)
                {
                    throw new InvalidOperationException("Stage " + s.StageKey + " has no feature reference at all" + DroppedDescription(s) +
                        ". A stage whose features cannot be checked must not be used as a reference.");
                }
            }

            if (s.Features != null)
            {
                for (int k = 0; k < s.Features.Count; k++)
                {
                    if (IsNotFinite(s.Features[k].Median) || IsNotFinite(s.Features[k].Mad) || IsNotFinite(s.Features[k].MadFloor))
                    {
                        throw new InvalidOperationException("Feature reference " + s.Features[k].Name + " on stage " + s.StageKey + " is not a finite number.");
                    }

                    if (s.Features[k].MadFloor <= 0)
                    {
                        throw new InvalidOperationException("MadFloor of feature " + s.Features[k].Name + " on stage " + s.StageKey + " must be > 0.");
                    }
                }
            }
        }

        // Ties in TStartMedianMs are allowed; only a strictly earlier start after a later one
        // fails.
        for (int i = 0; i < macros.Count; i++)
        {
            if (macros[i].TStartMedianMs < previous)
            {
                throw new InvalidOperationException("Macro stage order is not monotonic at " + macros[i].StageKey + ".");
            }

            previous = macros[i].TStartMedianMs;
        }
    }

    /// <summary>
    /// True when the value is NaN or an infinity — the two values that pass a
    /// plain range or length check and then silently poison every arithmetic
    /// step built on the reference.
    /// </summary>
    private static bool IsNotFinite(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value);
    }

    /// <summary>
    /// The parenthetical a Validate message appends naming the features a
    /// stage builder dropped — empty when nothing was dropped, which is the
    /// normal case and must not decorate an ordinary message.
    /// </summary>
    private static string DroppedDescription(StageSignature s)
    {
        // Returning an empty string keeps the message unchanged in the common case of no dropped
        // features.
        if (s.DroppedFeatures == null || s.DroppedFeatures.Count == 0)
        {
            return string.Empty;
        }

        return " (dropped during build: " + string.Join(", ", s.DroppedFeatures.ToArray()) + ")";
    }
}
