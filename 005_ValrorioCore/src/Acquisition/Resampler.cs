using System;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// Conversion of a signal recorded on a non-constant clock to a uniform time grid.
    ///
    /// Piecewise-linear interpolation: deterministic and bit-identical for the same inputs.
    /// </summary>
    public static class Resampler
    {
        /// <summary>
        /// Re-samples a sampled signal onto a uniform grid at <paramref name="targetRateSps"/>.
        /// Input times are given in seconds relative to the start of the recording.
        /// </summary>
        /// <param name="sourceTimesSeconds">Time of each source sample (monotonically increasing), in seconds.</param>
        /// <param name="sourceValues">Value of each source sample, in a consistent unit (e.g. mA).</param>
        /// <param name="targetRateSps">Rate of the output grid (samples per second).</param>
        /// <param name="outputTimesSeconds">Time of each regenerated sample in seconds (start, start + 1/rate, ...).</param>
        /// <returns>The values interpolated onto that grid.</returns>
        public static double[] ToUniformGrid(double[] sourceTimesSeconds, double[] sourceValues, double targetRateSps, out double[] outputTimesSeconds)
        {
            if (sourceTimesSeconds == null) throw new ArgumentNullException(nameof(sourceTimesSeconds));
            if (sourceValues == null) throw new ArgumentNullException(nameof(sourceValues));
            if (sourceTimesSeconds.Length != sourceValues.Length) throw new ArgumentException("Time and value arrays must be the same length.");
            if (targetRateSps <= 0) throw new ArgumentOutOfRangeException(nameof(targetRateSps));

            int length = sourceTimesSeconds.Length;
            if (length == 0)
            {
                outputTimesSeconds = new double[0];
                return new double[0];
            }

            // A single sample cannot define a rate, so it is returned unchanged at its own time.
            if (length == 1)
            {
                outputTimesSeconds = new[] { sourceTimesSeconds[0] };
                return new[] { sourceValues[0] };
            }

            double start = sourceTimesSeconds[0];
            double totalSeconds = sourceTimesSeconds[length - 1] - start;
            // When the last time is not after the first, no grid can be built and only the first
            // sample comes back.
            if (totalSeconds <= 0)
            {
                outputTimesSeconds = new[] { start };
                return new[] { sourceValues[0] };
            }

            double step = 1.0 / targetRateSps;
            // Example: source from 0 to 1.005 s at 100 sps gives floor(100.5) + 1 = 101 points,
            // the last at 1.00 s, so the grid does not run past the last source time.
            int outputLength = (int)Math.Floor(totalSeconds / step) + 1;

            double[] outputTimes = new double[outputLength];
            double[] outputValues = new double[outputLength];

            int leftIndex = 0;
            for (int i = 0; i < outputLength; i++)
            {
                // Each grid time is computed from its index rather than by adding step repeatedly,
                // so rounding error does not build up along long captures.
                double targetTime = start + (i * step);

                // leftIndex only moves forward, so the search is a single pass and relies on
                // source times that increase; it stops at length - 2 so a right neighbour always
                // exists.
                while (leftIndex < length - 2 && sourceTimesSeconds[leftIndex + 1] < targetTime)
                {
                    leftIndex++;
                }

                double t0 = sourceTimesSeconds[leftIndex];
                double t1 = sourceTimesSeconds[leftIndex + 1];
                double v0 = sourceValues[leftIndex];
                double v1 = sourceValues[leftIndex + 1];

                double delta = t1 - t0;
                double interpolated;
                // Two samples with the same time give the left value instead of a division by
                // zero.
                if (delta <= 0)
                {
                    interpolated = v0;
                }
                else
                {
                    double fraction = (targetTime - t0) / delta;
                    // The fraction is clamped to the segment, so output values always stay between
                    // two neighbouring source values and are never extrapolated.
                    if (fraction < 0) fraction = 0;
                    if (fraction > 1) fraction = 1;
                    interpolated = v0 + ((v1 - v0) * fraction);
                }

                outputTimes[i] = targetTime;
                outputValues[i] = interpolated;
            }

            outputTimesSeconds = outputTimes;
            return outputValues;
        }
    }
}
