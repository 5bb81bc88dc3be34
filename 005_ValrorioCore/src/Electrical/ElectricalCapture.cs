using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Core.Electrical;

/// <summary>
/// Target current, one value per ADC conversion, in the order the samples were
/// taken.
/// </summary>
public sealed class ElectricalCapture
{
    /// <summary>
    /// Fewest samples an electrical state classification accepts.
    /// </summary>
    public const int MinimumSamples = 4;

    /// <summary>Target current per conversion, milliamperes, signed.</summary>
    public double[] CurrentMilliAmps { get; set; }

    /// <summary>Samples per second.</summary>
    public double SampleRateSps { get; set; }

    /// <summary>Microseconds per conversion.</summary>
    public double ApertureMicroseconds { get; set; }

    /// <summary>Creates an empty capture; assign the sample arrays before use.</summary>
    public ElectricalCapture()
    {
        // Starts non-null so SampleCount and Validate work before any assignment; the setter still
        // accepts null.
        CurrentMilliAmps = new double[0];
    }

    /// <summary>Number of recorded samples.</summary>
    public int SampleCount =>
        CurrentMilliAmps != null ? CurrentMilliAmps.Length : 0;

    /// <summary>Sampled duration in milliseconds, from count and rate.</summary>
    public double DurationMilliseconds =>
        SampleRateSps > 0 ? SampleCount * 1000.0 / SampleRateSps : 0.0;

    /// <summary>
    /// Fraction of the read period the ADC actually integrates, from the aperture
    /// and the rate, capped at 1.0. Anything below 1.0 means a fast event can fall
    /// between two conversions.
    /// </summary>
    public double ObservedTimeFraction
    {
        get
        {
            // Zero means "unknown", not "nothing observed"; callers cannot tell the two apart from
            // this value.
            if (ApertureMicroseconds <= 0.0 || SampleRateSps <= 0.0)
                return 0.0;

            double periodUs = 1000000.0 / SampleRateSps;
            if (periodUs <= 0.0)
                return 0.0;

            // Example: 100 µs aperture at 1000 SPS (period 1000 µs) gives 0.1, so 90% of each
            // period goes unobserved.
            double fraction = ApertureMicroseconds / periodUs;
            return fraction > 1.0 ? 1.0 : fraction;
        }
    }

    /// <summary>
    /// Checks that a capture can support an electrical state classification.
    ///
    /// Empty result means no concerns raised. Each entry is a problem with how the
    /// capture was made.
    /// </summary>
    public List<string> Validate()
    {
        var issues = new List<string>();

        // Returns early: with no samples, no other check means anything.
        if (CurrentMilliAmps == null || CurrentMilliAmps.Length == 0)
        {
            issues.Add("Capture is empty.");
            return issues;
        }

        // Returns early too, so a short capture reports only this issue even if its rate is also
        // missing.
        if (CurrentMilliAmps.Length < MinimumSamples)
        {
            issues.Add(
                "Capture holds only "
                + CurrentMilliAmps.Length.ToString(CultureInfo.InvariantCulture)
                + " samples; electrical state classification needs at least "
                + MinimumSamples.ToString(CultureInfo.InvariantCulture) + ".");
            return issues;
        }

        // Issues from here on accumulate; a single capture can report several.
        if (SampleRateSps <= 0.0)
            issues.Add("Sample rate not recorded.");

        if (ApertureMicroseconds > 0.0 && SampleRateSps > 0.0)
        {
            double periodUs = 1000000.0 / SampleRateSps;
            // An aperture longer than the period is reported but still clamped to 1.0 by
            // ObservedTimeFraction.
            if (ApertureMicroseconds > periodUs)
            {
                issues.Add(
                    "Aperture recorded as longer than the read period — one of "
                    + "the two is logged wrong.");
            }
        }

        for (int i = 0; i < CurrentMilliAmps.Length; i++)
        {
            double v = CurrentMilliAmps[i];
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                issues.Add("Capture holds a current value that is not a number.");
                // One message covers any count of bad values; the loop stops at the first.
                break;
            }
        }

        return issues;
    }

    /// <summary>
    /// Builds a capture from a series in amperes. Converting to milliamperes is done
    /// once, at this boundary, so nothing downstream has to know which unit a source
    /// returns.
    /// </summary>
    public static ElectricalCapture FromAmpereSeries(
        IList<double> currentAmperes,
        double sampleRateSps,
        double apertureMicroseconds)
    {
        if (currentAmperes == null)
            throw new System.ArgumentNullException(nameof(currentAmperes));

        // The count is read on every pass, so the list must not change during the call.
        var mA = new double[currentAmperes.Count];
        for (int i = 0; i < currentAmperes.Count; i++)
            mA[i] = currentAmperes[i] * 1000.0;

        return new ElectricalCapture
        {
            CurrentMilliAmps = mA,
            SampleRateSps = sampleRateSps,
            ApertureMicroseconds = apertureMicroseconds,
        };
    }
}
