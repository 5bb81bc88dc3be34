/*
 * Turns a time-stamped current trace into a WaveSignature through a fixed pipeline.
 * InitialiseContext measures the sample period, saturation runs, time gaps and rate mismatch.
 * ComputeData estimates the idle level, the noise sigma and the hysteresis thresholds.
 * GatherCandidates proposes change points, FitSegmentation chooses the lowest-cost subset of them,
 * and BuildSegments plus two merge passes turn that subset into classified segments.
 * BuildSignature, ComputeJendela and ApplyFrozenVerdict then derive events, the final state, the
 * windowed envelope and the frozen verdict. Every stage reads and writes one private
 * AnalysisState, so each depends on fields the earlier stages have already filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Lite.App.Analysis;

/// <summary>Turns an uploaded current trace into a WaveSignature.</summary>
public static class SignatureEngine
{
    // ========================================================================================
    // Jendela envelope
    //
    // Slices the recording into fixed windows so the averaged shape can be
    // followed over time. The per-window number is the window MEDIAN of the
    // current, and the spread is the 20th-80th percentile range. Windows with
    // too few samples are reported as NaN. A recording whose span holds more
    // windows than it has samples gets no envelope.
    private static void ComputeJendela(AnalysisState state, WaveSignature e, SignatureParams p)
    {
        double ms    = p.JendelaMilliseconds;
        int    min   = p.JendelaMinSamples;
        // Total span in milliseconds, first to last timestamp. The negated comparisons also reject
        // a NaN span or window length, so in those cases the Jendela fields are left unset.
        double total = (state.TimeSeconds[state.SampleCount - 1] - state.TimeSeconds[0]) * 1000.0;
        if (!(total > 0d) || !(ms > 0d)) return;

        // The extra window holds the last sample, whose offset equals the total exactly. Example:
        // a 1000 ms span with 100 ms windows gives floor(10)+1 = 11 windows, and the last one
        // covers 1000–1100 ms.
        double windows = Math.Floor(total / ms) + 1d;
        // If the span needs more windows than there are samples, the whole envelope is dropped
        // rather than filled mostly with NaN.
        if (!(windows <= state.SampleCount)) return;

        int count = (int)windows;
        var rate  = new double[count];
        var spr   = new double[count];
        // k carries over from one window to the next, so the windows are consecutive ranges [from,
        // k) of the sample array and each sample is scanned once in total.
        int k     = 0;
        for (int i = 0; i < count; i++)
        {
            double windowEnd = (i + 1) * ms;
            // A window that a timestamp gap skips entirely ends with k == from; the minimum-sample
            // test below then turns it into NaN.
            int from = k;
            while (k < state.SampleCount && (state.TimeSeconds[k] - state.TimeSeconds[0]) * 1000.0 < windowEnd) k++;

            if (k - from < min) { rate[i] = double.NaN; spr[i] = double.NaN; continue; }

            rate[i] = Median(state.CurrentMilliAmps, from, k);
            // Percentile interpolates linearly between ranks. Example: for samples 1..5, P80 sits
            // at position 3.2 and gives 4.2, and P20 sits at 0.8 and gives 1.8, so the spread is
            // 2.4.
            spr[i]  = Percentile(state.CurrentMilliAmps, from, k, 0.8) - Percentile(state.CurrentMilliAmps, from, k, 0.2);
        }

        // Written only when the envelope was actually computed; the early returns above leave
        // these signature fields as they were.
        e.JendelaMs    = ms;
        e.JendelaRata  = rate;
        e.JendelaSebaran = spr;
    }
    // ========================================================================================
    public static WaveSignature Analyse(double[] timeSeconds, double[] currentMilliAmps, SignatureParams p)
        => Analyse(timeSeconds, currentMilliAmps, p, double.NaN, null, null);

    /// <summary>
    /// A simple synthetic recording segmented without a separate battery argument defaults to
    /// <see cref="BatteryPresence.Unknown"/>, and a frozen verdict is then withheld. Callers with
    /// a known state should pass it so the verdict can be reached honestly.
    /// </summary>
    public static WaveSignature Analyse(double[] timeSeconds, double[] currentMilliAmps, SignatureParams p, double ceilingFromFile, double[] voltTimeSeconds, double[] voltVolts)
        => Analyse(timeSeconds, currentMilliAmps, p, ceilingFromFile, voltTimeSeconds, voltVolts, BatteryPresence.Unknown);

    /// <summary>
    /// Each shorter overload fills its next argument with a neutral default and delegates, so every
    /// path ends in the ten-argument version below.
    /// </summary>
    public static WaveSignature Analyse(double[] timeSeconds, double[] currentMilliAmps, SignatureParams p, double ceilingFromFile, double[] voltTimeSeconds, double[] voltVolts, BatteryPresence battery)
        => Analyse(timeSeconds, currentMilliAmps, p, ceilingFromFile, voltTimeSeconds, voltVolts, battery, 0);

    /// <summary>
    /// A declared rate of 0 turns off the rate-mismatch check in InitialiseContext.
    /// </summary>
    public static WaveSignature Analyse(double[] timeSeconds, double[] currentMilliAmps, SignatureParams p, double ceilingFromFile, double[] voltTimeSeconds, double[] voltVolts, BatteryPresence battery, int declaredSampleRateSps)
        => Analyse(timeSeconds, currentMilliAmps, p, ceilingFromFile, voltTimeSeconds, voltVolts, battery, declaredSampleRateSps, null);

    /// <summary>
    /// <para>The engineering levels are carried into the signature, and their warnings are
    /// copied into its flags. When zero has been measured, idle and charge are also reported
    /// relative to that zero.</para>
    /// <para>Null <paramref name="levels"/> is not an error.</para>
    /// </summary>
    public static WaveSignature Analyse(double[] timeSeconds, double[] currentMilliAmps,
        SignatureParams p, double ceilingFromFile, double[] voltTimeSeconds, double[] voltVolts,
        BatteryPresence battery, int declaredSampleRateSps, WindowLevels levels)
        => Analyse(timeSeconds, currentMilliAmps, p, ceilingFromFile, voltTimeSeconds, voltVolts, battery, declaredSampleRateSps, levels, null);

    /// <summary>
    /// <para>The key-response sense point is carried into the signature like the levels; its
    /// warnings join the flags.</para>
    /// </summary>
    public static WaveSignature Analyse(double[] timeSeconds, double[] currentMilliAmps,
        SignatureParams p, double ceilingFromFile, double[] voltTimeSeconds, double[] voltVolts,
        BatteryPresence battery, int declaredSampleRateSps, WindowLevels levels, KeySense key)
    {
        // Only the trace arrays and the parameters are required; the voltage arrays, levels and
        // key may be null.
        if (timeSeconds == null) throw new ArgumentNullException(nameof(timeSeconds));
        if (currentMilliAmps == null) throw new ArgumentNullException(nameof(currentMilliAmps));
        if (p == null) throw new ArgumentNullException(nameof(p));

        // With fewer than two samples, InitialiseContext returns before measuring anything, so
        // SamplePeriodMs stays 0.
        var ctx = InitialiseContext(timeSeconds, currentMilliAmps, p, ceilingFromFile, declaredSampleRateSps);
        ctx.Levels = levels;
        ctx.Key = key;
        // SamplePeriodMs is 0 when no positive time step exists, for example when all timestamps
        // are equal. The returned signature carries only this single flag, not the flags the
        // context may already have gathered.
        if (ctx.SampleCount < 2 || !(ctx.SamplePeriodMs > 0.0))
            // Levels and key are carried even on the early return.

            return new WaveSignature
            {
                Flags = { ctx.SampleCount < 2 ? "EMPTY" : "TIME_NOT_INCREASING" },
                SampleCount = ctx.SampleCount, Levels = levels, Key = key
            };

        // Order matters: ComputeData sets the sigma and the enter/exit thresholds, and
        // GatherCandidates uses them both for score scaling and for hysteresis anchors.
        ComputeData(ctx, p);
        var candidates = GatherCandidates(ctx, p);
        // FitSegmentation writes Boundaries, which BuildSegments and both merge passes then read
        // and edit.
        FitSegmentation(ctx, p, candidates);
        BuildSegments(ctx, p);
        // Each merge removes one boundary at a time and rebuilds every segment, so segment kinds
        // can change between passes.
        MergeTransitions(ctx, p);
        MergeIdenticalNeighbours(ctx, p);
        // Flags gathered in the context so far are handed to the signature here, and later stages
        // keep adding to the signature's flags.
        var signature = BuildSignature(ctx, p, voltTimeSeconds, voltVolts);
        // Runs after BuildSignature because it writes its envelope into the finished signature.
        ComputeJendela(ctx, signature, p);
        // Must come last: it reads EndsSteady, FinalKind and FinalDurationMilliseconds, which only
        // BuildSignature sets.
        ApplyFrozenVerdict(signature, p, battery);
        return signature;
    }

    private static AnalysisState InitialiseContext(double[] timeSeconds, double[] currentMilliAmps, SignatureParams p, double ceilingFromFile, int declaredSampleRateSps)
    {
        // SampleCount is the shorter of the two array lengths, so any surplus entries in the
        // longer array are ignored by every stage.
        var state = new AnalysisState
        {
            TimeSeconds = timeSeconds,
            CurrentMilliAmps = currentMilliAmps,
            SampleCount = Math.Min(timeSeconds.Length, currentMilliAmps.Length)
        };
        int n = state.SampleCount;
        if (n < 2) return state;

        var steps = new double[n - 1];
        for (int i = 0; i < n - 1; i++) steps[i] = timeSeconds[i + 1] - timeSeconds[i];
        // Repeated or backward timestamps are left out of the median step, so they cannot drive
        // the period to zero. Example: timestamps 0, 1, 2, 2, 3 ms give steps 1, 1, 0, 1; the
        // positive median is 1 ms, so the rate is 1000 Sps.
        double[] positiveSteps = PositiveOnly(steps);
        double medianStep = positiveSteps.Length != 0 ? Median(positiveSteps) : 0d;
        state.SamplePeriodMs = medianStep * 1000d;
        state.SampleRateSps = medianStep > 0d ? 1d / medianStep : 0d;
        state.DurationMilliseconds = (timeSeconds[n - 1] - timeSeconds[0]) * 1000d;
        // The file's ceiling is used only when it is positive; otherwise the parameter default
        // applies. NaN already fails the first test.
        state.ShuntCeilingMilliAmps = ceilingFromFile > 0d && !double.IsNaN(ceilingFromFile) ? ceilingFromFile : p.ShuntCeilingMilliAmps;

        // Samples at or above the ceiling minus the guard count as saturated. Example: a 400 mA
        // ceiling with a 5 mA guard marks 395 mA and above.
        double saturationLevel = state.ShuntCeilingMilliAmps - p.SaturationGuardMilliAmps;
        int saturatedSamples = 0;
        int k = 0;
        // Run-length scan: each saturated run is stored as [start, endExclusive], and
        // GatherCandidates later uses both ends as anchor boundaries.
        while (k < n)
        {
            if (currentMilliAmps[k] < saturationLevel) { k++; continue; }
            int runStart = k;
            while (k < n && currentMilliAmps[k] >= saturationLevel) { k++; saturatedSamples++; }
            state.SaturatedRuns.Add(new[] { runStart, k });
        }
        state.SaturatedFraction = (double)saturatedSamples / n;
        // Assumes uniform spacing at the median period, so gaps in the time axis are not counted
        // in this duration.
        state.SaturatedMilliseconds = saturatedSamples * state.SamplePeriodMs;

        double largestGap = 0d;
        foreach (double step in steps)
        {
            // A step counts as a gap when it exceeds GapFactor times the median step. Example:
            // with GapFactor 3 and a 1 ms median, a 4 ms step counts.
            if (step > p.GapFactor * medianStep)
            {
                state.GapCount++;
                if (step > largestGap) largestGap = step;
            }
        }
        // LargestGapMilliseconds stays NaN unless at least one gap was found.
        if (state.GapCount > 0) state.LargestGapMilliseconds = largestGap * 1000d;

        state.DeclaredSampleRateSps = declaredSampleRateSps;
        if (declaredSampleRateSps > 0 && state.SampleRateSps > 0d)
        {
            // Relative mismatch against the declared rate. Example: 950 Sps measured against 1000
            // declared gives 0.05.
            state.RateMismatchFraction = Math.Abs(state.SampleRateSps - declaredSampleRateSps) / declaredSampleRateSps;
            if (state.RateMismatchFraction > p.RateMismatchWarn) state.Flags.Add("RATE_MISMATCH");
        }
        if (state.SaturatedFraction > 0d) state.Flags.Add("SATURATED");
        if (state.SaturatedFraction > 0.3) state.Flags.Add("SATURATED_HEAVY");
        if (state.DurationMilliseconds < p.ShortRecordMilliseconds) state.Flags.Add("SHORT_RECORD");
        if (state.GapCount > 0) state.Flags.Add("GAPS");
        return state;
    }

    private static void ComputeData(AnalysisState state, SignatureParams p)
    {
        double[] current = state.CurrentMilliAmps;
        int n = state.SampleCount;
        // Histogram bins are never narrower than 0.5 mA, even when the quantization step is finer.
        double binWidth = Math.Max(p.QuantizationMilliAmps, 0.5);
        double lowest = double.MaxValue;
        double highest = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            if (current[i] < lowest) lowest = current[i];
            if (current[i] > highest) highest = current[i];
        }

        // For a nearly flat trace spanning less than one bin, idle is the plain median. Sigma is
        // 1.4826 × MAD, the normal-consistent scale, floored at the quantization step.
        if (highest - lowest < binWidth)
        {
            state.IdleMilliAmps = Median(current, 0, n);
            state.SigmaMilliAmps = Math.Max(1.4826 * MedianAbsoluteDeviation(current, 0, n, state.IdleMilliAmps), p.QuantizationMilliAmps);
        }
        else
        {
            // Example: a 100 mA range in 0.5 mA bins needs 201 bins. Beyond the 20000 cap, the
            // highest currents are clamped into the last bin.
            int binCount = (int)Math.Ceiling((highest - lowest) / binWidth) + 1;
            if (binCount > 20000) binCount = 20000;
            var histogram = new int[binCount];
            for (int i = 0; i < n; i++)
            {
                int bin = (int)((current[i] - lowest) / binWidth);
                if (bin < 0) bin = 0;
                if (bin >= binCount) bin = binCount - 1;
                histogram[bin]++;
            }

            // Three-bin box smoothing; each edge bin sums only itself and its single neighbour.
            var smoothed = new double[binCount];
            for (int b = 0; b < binCount; b++)
            {
                double sum = histogram[b];
                if (b > 0) sum += histogram[b - 1];
                if (b < binCount - 1) sum += histogram[b + 1];
                smoothed[b] = sum;
            }

            // A mode must hold at least 0.2% of the samples, and never fewer than 5, so that stray
            // noise bins are ignored.
            double minimumCount = Math.Max(0.002 * n, 5d);
            int idleBin = -1;
            // Scanning from the lowest current upward, the first qualifying local maximum becomes
            // idle, not the tallest one. Edge bins compare against −1 on their open side.
            for (int b = 0; b < binCount; b++)
            {
                if (smoothed[b] < minimumCount) continue;
                double left = b > 0 ? smoothed[b - 1] : -1d;
                double right = b < binCount - 1 ? smoothed[b + 1] : -1d;
                if (smoothed[b] >= left && smoothed[b] >= right) { idleBin = b; break; }
            }

            // If no bin qualifies, the 10th percentile of all samples stands in for idle.
            if (idleBin < 0)
            {
                state.IdleMilliAmps = Percentile(current, 0, n, 0.1);
                state.Flags.Add("NO_IDLE_MODE");
            }
            else
            {
                // Idle is the centre of its bin. Example: lowest 2.0 mA, width 0.5, idleBin 3
                // gives 3.75 mA.
                state.IdleMilliAmps = lowest + binWidth * (idleBin + 0.5);
            }
            if (state.IdleMilliAmps > p.IdleMaxMilliAmps) state.Flags.Add("IDLE_LEVEL_HIGH");

            // Noise is measured only on samples within three bin widths of idle, so load activity
            // does not inflate sigma. With fewer than five such samples, the MAD of the whole
            // trace about its median is used instead.
            var nearIdle = new List<double>();
            for (int i = 0; i < n; i++)
                if (Math.Abs(current[i] - state.IdleMilliAmps) <= 3d * binWidth) nearIdle.Add(current[i]);
            double sigma = nearIdle.Count >= 5
                ? 1.4826 * MedianAbsoluteDeviation(nearIdle.ToArray(), 0, nearIdle.Count, state.IdleMilliAmps)
                : 1.4826 * MedianAbsoluteDeviation(current, 0, n, Median(current, 0, n));
            state.SigmaMilliAmps = Math.Max(sigma, p.QuantizationMilliAmps);
        }

        // Hysteresis pair. Example: idle 2, sigma 0.3, EnterSigma 5, floor 1 gives enter 3.5 mA;
        // ExitSigma 3 with the halved floor 0.5 gives exit 2.9 mA.
        state.EnterMilliAmps = state.IdleMilliAmps + Math.Max(p.EnterSigma * state.SigmaMilliAmps, p.FloorMilliAmps);
        state.ExitMilliAmps = state.IdleMilliAmps + Math.Max(p.ExitSigma * state.SigmaMilliAmps, p.FloorMilliAmps / 2d);
        // The prefix length is the idle window converted to samples, at least one. Example: 50 ms
        // at a 1 ms period gives 50 samples.
        int prefix = Math.Max(1, (int)Math.Round(p.IdleWindowMilliseconds / state.SamplePeriodMs));
        // An idle prefix needs a trace longer than twice the prefix and a prefix median below idle
        // + EnterSigma·sigma; the floor is not applied in this test.
        state.HasIdlePrefix = n > 2 * prefix && Median(current, 0, prefix) <= state.IdleMilliAmps + p.EnterSigma * state.SigmaMilliAmps;
        if (!state.HasIdlePrefix) state.Flags.Add("NO_IDLE_PREFIX");
    }

    private static List<int> GatherCandidates(AnalysisState state, SignatureParams p)
    {
        double[] current = state.CurrentMilliAmps;
        int n = state.SampleCount;
        var perScale = new List<List<Candidate>>();
        var scaleWidths = new List<int>();

        foreach (double scaleMs in p.ScalesMilliseconds)
        {
            // Each scale becomes a window width in samples. Example: 20 ms at 1 ms gives width 20
            // and stride 5, and it is used only when n ≥ 80.
            int width = (int)Math.Round(scaleMs / state.SamplePeriodMs);
            if (width < 2 || n < 4 * width) continue;
            int stride = Math.Max(1, width / 4);
            int positions = 0;
            // Positions run from width up to n − width, so both flanking windows of each position
            // lie inside the trace.
            for (int at = width; at < n - width; at += stride) positions++;
            if (positions < 3) continue;

            var index = new int[positions];
            var stepScore = new double[positions];
            var spreadScore = new double[positions];
            var slopeScore = new double[positions];

            double indexSum = 0d;
            // The index mean and variance depend only on the width, so every position at this
            // scale shares them. Example: width 4 gives mean 1.5 and variance 5.
            for (int i = 0; i < width; i++) indexSum += i;
            double indexMean = indexSum / width;
            double indexVariance = 0d;
            for (int i = 0; i < width; i++)
            {
                double dx = i - indexMean;
                indexVariance += dx * dx;
            }
            double slopeNorm = Math.Sqrt(24d / width);
            // A floor added to both MADs so that the spread ratio of two near-silent windows
            // cannot blow up.
            double spreadFloor = Math.Max(Math.Max(state.SigmaMilliAmps * 0.5, p.QuantizationMilliAmps), 1e-09);

            int slot = 0;
            for (int at = width; at < n - width; at += stride, slot++)
            {
                index[slot] = at;
                double leftMedian = Median(current, at - width, at);
                double rightMedian = Median(current, at, at + width);
                double leftMad = MedianAbsoluteDeviation(current, at - width, at, leftMedian);
                double rightMad = MedianAbsoluteDeviation(current, at, at + width, rightMedian);
                // Steps are measured in noise units: the larger robust sigma of the two sides, but
                // never below the global sigma. The tiny floor avoids division by zero.
                double scale = Math.Max(Math.Max(1.4826 * Math.Max(leftMad, rightMad), state.SigmaMilliAmps), 1e-09);
                // Example: flanking medians 2 and 12 mA with a scale of 0.5 give a step score of
                // 20.
                stepScore[slot] = Math.Abs(rightMedian - leftMedian) / scale;
                // The absolute log ratio of the right MAD to the left MAD, floored, divided by
                // VarK. That is why AddPeaks below uses threshold 1 for this score.
                spreadScore[slot] = Math.Abs(Math.Log((rightMad + spreadFloor) / (leftMad + spreadFloor))) / Math.Max(p.VarK, 1e-09);

                double leftSlope = 0d;
                double rightSlope = 0d;
                double leftMean = Mean(current, at - width, at);
                double rightMean = Mean(current, at, at + width);
                // Least-squares slopes of each flanking window over the shared centred index.
                // Multiplying the change in slope by width gives the change in mA across one
                // window.
                for (int i = 0; i < width; i++)
                {
                    double dx = i - indexMean;
                    leftSlope += dx * (current[at - width + i] - leftMean);
                    rightSlope += dx * (current[at + i] - rightMean);
                }
                leftSlope /= indexVariance;
                rightSlope /= indexVariance;
                double slopeChange = Math.Abs(rightSlope - leftSlope) * width;
                slopeScore[slot] = slopeChange / Math.Max(scale * slopeNorm, 1e-12);
            }

            var found = new List<Candidate>();
            // Each score contributes its own local maxima at or above its threshold; a position
            // may be proposed more than once.
            AddPeaks(found, index, stepScore, p.StepK, false);
            AddPeaks(found, index, spreadScore, 1d, false);
            AddPeaks(found, index, slopeScore, p.SlopeK, false);
            perScale.Add(found);
            scaleWidths.Add(width);
        }

        // A candidate survives only when another scale proposes a nearby position.
        var confirmed = new List<Candidate>();
        // Cross-scale confirmation. Tolerance is half the wider width plus one; widths 20 and 80
        // give 41 samples. If only one scale is usable, no score-based candidate survives.
        for (int s = 0; s < perScale.Count; s++)
        {
            foreach (var candidate in perScale[s])
            {
                bool seenElsewhere = false;
                for (int other = 0; other < perScale.Count && !seenElsewhere; other++)
                {
                    if (other == s) continue;
                    int tolerance = Math.Max(scaleWidths[s], scaleWidths[other]) / 2 + 1;
                    foreach (var nearby in perScale[other])
                    {
                        if (Math.Abs(nearby.Index - candidate.Index) <= tolerance) { seenElsewhere = true; break; }
                    }
                }
                if (seenElsewhere) confirmed.Add(candidate);
            }
        }

        // Hysteresis crossings and the edges of saturated runs become anchors. They skip
        // confirmation, ranking, the cap and separation among themselves.
        foreach (int crossing in HysteresisCrossings(state))
            confirmed.Add(new Candidate { Index = crossing, Score = double.MaxValue, IsAnchor = true });
        foreach (int[] run in state.SaturatedRuns)
        {
            confirmed.Add(new Candidate { Index = run[0], Score = double.MaxValue, IsAnchor = true });
            confirmed.Add(new Candidate { Index = run[1], Score = double.MaxValue, IsAnchor = true });
        }

        // Minimum spacing between ranked candidates, in samples, never below 2.
        int separation = Math.Max(2, (int)Math.Round(p.NmsMilliseconds / state.SamplePeriodMs));
        var taken = new List<int>();
        var chosen = new List<int>();
        foreach (var candidate in confirmed)
        {
            // Indices 0 and n are excluded because FitSegmentation adds both trace ends itself. A
            // saturated run ending at n therefore adds no anchor.
            if (candidate.IsAnchor && candidate.Index > 0 && candidate.Index < n)
            {
                taken.Add(candidate.Index);
                chosen.Add(candidate.Index);
            }
        }

        var ranked = new List<Candidate>();
        foreach (var candidate in confirmed)
            if (!candidate.IsAnchor) ranked.Add(candidate);
        ranked.Sort((x, y) => y.Score.CompareTo(x.Score));

        // The budget is CandidatesPerSecond times the trace length, capped at MaxCandidates, then
        // raised to 32, so the 32 floor wins over a lower MaxCandidates. Example: 2 s at 20 per
        // second gives 40.
        double seconds = state.SampleCount > 1 ? (state.SampleCount - 1) * state.SamplePeriodMs / 1000d : 0d;
        int limit = (int)Math.Ceiling(p.CandidatesPerSecond * seconds);
        if (limit > p.MaxCandidates) limit = p.MaxCandidates;
        if (limit < 32) limit = 32;
        state.CandidateLimit = limit;
        state.CandidateProposals = ranked.Count + chosen.Count;

        // Anchors use up the budget first. If they already exceed it, room is negative and the
        // first ranked candidate sets capped.
        int room = limit - chosen.Count;
        bool capped = false;
        foreach (var candidate in ranked)
        {
            if (room <= 0) { capped = true; break; }
            int at = candidate.Index;
            if (at <= 0 || at >= n) continue;
            bool tooClose = false;
            // Greedy suppression: a ranked candidate must keep the separation from every anchor
            // and from every earlier, higher-scoring pick.
            foreach (int existing in taken)
            {
                if (Math.Abs(at - existing) < separation) { tooClose = true; break; }
            }
            if (tooClose) continue;
            taken.Add(at);
            chosen.Add(at);
            room--;
        }

        // The result is sorted but may still repeat an index, for example a crossing that
        // coincides with a saturation edge. CandidateCount counts distinct values, and
        // FitSegmentation skips adjacent repeats.
        chosen.Sort();
        int distinct = 0;
        for (int i = 0; i < chosen.Count; i++)
            if (i == 0 || chosen[i] != chosen[i - 1]) distinct++;
        state.CandidateCount = distinct;
        state.CandidateCapped = capped;
        return chosen;
    }

    /// <summary>
    /// Keeps every local maximum of score that meets the threshold. Equal neighbours both qualify,
    /// so a flat run of equal scores yields several peaks. Every call here passes anchor as false.
    /// </summary>
    private static void AddPeaks(List<Candidate> into, int[] index, double[] score, double threshold, bool anchor)
    {
        int count = score.Length;
        for (int i = 0; i < count; i++)
        {
            if (score[i] < threshold) continue;
            double left = i > 0 ? score[i - 1] : double.NegativeInfinity;
            double right = i < count - 1 ? score[i + 1] : double.NegativeInfinity;
            if (score[i] >= left && score[i] >= right)
                into.Add(new Candidate { Index = index[i], Score = score[i], IsAnchor = anchor });
        }
    }

    /// <summary>
    /// Uses the same enter/exit hysteresis as DetectEvents and records rises and falls alternately:
    /// each entry is the first sample above enter or the first sample below exit.
    /// </summary>
    private static List<int> HysteresisCrossings(AnalysisState state)
    {
        var crossings = new List<int>();
        bool active = false;
        for (int i = 0; i < state.SampleCount; i++)
        {
            if (!active && state.CurrentMilliAmps[i] > state.EnterMilliAmps)
            {
                active = true;
                crossings.Add(i);
            }
            else if (active && state.CurrentMilliAmps[i] < state.ExitMilliAmps)
            {
                active = false;
                crossings.Add(i);
            }
        }
        return crossings;
    }

    /// <summary>
    /// Cost of a segment: length × log of the residual variance after a least-squares line fit,
    /// computed in constant time from prefix sums. Example: a perfectly linear stretch has zero
    /// residual and is charged at the floor.
    /// </summary>
    private static double SegmentCost(PrefixSums sums, int start, int end, double varianceFloor)
    {
        int length = end - start;
        // Segments of three samples or fewer are charged at the floor variance without fitting.
        if (length <= 3) return length * Math.Log(varianceFloor);

        double sumX = sums.SumIndex[end] - sums.SumIndex[start];
        double sumXX = sums.SumIndexSquared[end] - sums.SumIndexSquared[start];
        double sumY = sums.SumCurrent[end] - sums.SumCurrent[start];
        double sumYY = sums.SumCurrentSquared[end] - sums.SumCurrentSquared[start];
        double sumXY = sums.SumIndexCurrent[end] - sums.SumIndexCurrent[start];
        double spreadX = sumXX - sumX * sumX / length;
        double spreadY = sumYY - sumY * sumY / length;
        double covariance = sumXY - sumX * sumY / length;
        // Residual per sample is (Syy − Sxy²/Sxx)/L. The line term is skipped when Sxx is 0.
        double residual = (spreadY - (spreadX > 0d ? covariance * covariance / spreadX : 0d)) / length;
        // The negated comparison also catches NaN and small negative values from rounding.
        if (!(residual > varianceFloor)) residual = varianceFloor;
        return length * Math.Log(residual);
    }

    /// <summary>
    /// Optimal partition restricted to the candidate points: best[to] = min over from of best[from]
    /// + cost + Lambda. This is quadratic in the number of points, and Lambda is charged once per
    /// segment.
    /// </summary>
    private static void FitSegmentation(AnalysisState state, SignatureParams p, List<int> candidates)
    {
        int n = state.SampleCount;
        var points = new List<int> { 0 };
        foreach (int candidate in candidates)
            if (candidate > 0 && candidate < n && candidate != points[points.Count - 1]) points.Add(candidate);
        if (points[points.Count - 1] != n) points.Add(n);

        int count = points.Count;
        double varianceFloor = Math.Max(p.QuantizationMilliAmps * p.QuantizationMilliAmps, 1e-12);
        // The per-segment penalty grows with ln n. Example: n = 1000 gives ln n ≈ 6.91, multiplied
        // by both lambda parameters.
        state.Lambda = p.SegmentLambda * p.LambdaK * Math.Log(Math.Max(n, 2));
        var sums = new PrefixSums(state.CurrentMilliAmps, n);
        var best = new double[count];
        var previous = new int[count];
        // best[0] stays 0 as the start of every path; every other point starts unreachable.
        for (int i = 1; i < count; i++) best[i] = double.PositiveInfinity;

        for (int to = 1; to < count; to++)
        {
            double bestCost = double.PositiveInfinity;
            int bestFrom = 0;
            for (int from = 0; from < to; from++)
            {
                if (double.IsPositiveInfinity(best[from])) continue;
                double cost = best[from] + SegmentCost(sums, points[from], points[to], varianceFloor) + state.Lambda;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestFrom = from;
                }
            }
            best[to] = bestCost;
            previous[to] = bestFrom;
        }

        var boundaries = new List<int>();
        // Backtracks from the point at n through previous to 0, so Boundaries always starts at 0
        // and ends at n.
        for (int at = count - 1; at > 0; at = previous[at]) boundaries.Add(points[at]);
        boundaries.Add(0);
        boundaries.Reverse();
        state.Boundaries = boundaries;
    }

    /// <summary>
    /// Rebuilds the whole segment list from Boundaries on each call; both merge passes call it
    /// again after every boundary removal.
    /// </summary>
    private static void BuildSegments(AnalysisState state, SignatureParams p)
    {
        double[] current = state.CurrentMilliAmps;
        var segments = new List<WaveSegment>();
        for (int b = 0; b < state.Boundaries.Count - 1; b++)
        {
            int start = state.Boundaries[b];
            int end = state.Boundaries[b + 1];
            if (end <= start) continue;

            // The end index may be n, so the end time is clamped to the last timestamp.
            var segment = new WaveSegment
            {
                StartIndex = start,
                EndIndex = end,
                SampleCount = end - start,
                StartMilliseconds = (state.TimeSeconds[start] - state.TimeSeconds[0]) * 1000d,
                EndMilliseconds = (state.TimeSeconds[Math.Min(end, state.SampleCount - 1)] - state.TimeSeconds[0]) * 1000d
            };
            // Duration comes from sample count × period, not from timestamps, so it ignores gaps
            // and can differ from End − Start by one period.
            segment.DurationMilliseconds = segment.SampleCount * state.SamplePeriodMs;
            segment.LevelMilliAmps = Median(current, start, end);
            segment.MeanMilliAmps = Mean(current, start, end);
            // Ripple is the unscaled MAD about the segment median, unlike the 1.4826-scaled sigma.
            segment.RippleMilliAmps = MedianAbsoluteDeviation(current, start, end, segment.LevelMilliAmps);

            double peak = double.MinValue;
            double low = double.MaxValue;
            double excess = 0d;
            int saturated = 0;
            double saturationLevel = state.ShuntCeilingMilliAmps - p.SaturationGuardMilliAmps;
            for (int i = start; i < end; i++)
            {
                if (current[i] > peak) peak = current[i];
                if (current[i] < low) low = current[i];
                excess += current[i] - state.IdleMilliAmps;
                if (current[i] >= saturationLevel) saturated++;
            }
            segment.PeakMilliAmps = peak;
            segment.MinMilliAmps = low;
            // Summing mA over samples and multiplying by a period in ms gives µC, because 1 mA × 1
            // ms = 1 µC. Samples below idle reduce the total.
            segment.ChargeMicroCoulomb = excess * state.SamplePeriodMs;
            segment.SaturatedFraction = (double)saturated / segment.SampleCount;
            segment.Saturated = saturated > 0;

            // Least-squares slope over the centred index, converted to mA per ms. Segments with
            // fewer than three samples skip the fit.
            if (segment.SampleCount >= 3)
            {
                double centre = (segment.SampleCount - 1) / 2d;
                double covariance = 0d;
                double variance = 0d;
                for (int i = 0; i < segment.SampleCount; i++)
                {
                    double dx = i - centre;
                    covariance += dx * (current[start + i] - segment.MeanMilliAmps);
                    variance += dx * dx;
                }
                segment.SlopeMilliAmpsPerMillisecond = (variance > 0d ? covariance / variance : 0d) / state.SamplePeriodMs;
            }
            segment.ChangeMilliAmps = segment.SlopeMilliAmpsPerMillisecond * segment.DurationMilliseconds;

            double plateauRipple = Math.Max(p.PlateauRippleSigma * state.SigmaMilliAmps, 2d * p.QuantizationMilliAmps);
            double rampChange = Math.Max(p.RampMinChangeSigma * state.SigmaMilliAmps, p.RampMinChangeFraction * Math.Abs(segment.LevelMilliAmps));
            // The first matching rule wins, in order: clipped, idle, ramp, spike, plateau, active.
            // Example: a 5 ms segment that rises far enough is a Ramp, even when it would also
            // pass the spike test.
            if (segment.SaturatedFraction > 0.5)
                segment.Kind = SegmentKind.Clipped;
            else if (Math.Abs(segment.LevelMilliAmps - state.IdleMilliAmps) <= 3d * state.SigmaMilliAmps
                     && segment.LevelMilliAmps <= p.IdleMaxMilliAmps
                     && segment.PeakMilliAmps < state.EnterMilliAmps)
                segment.Kind = SegmentKind.Idle;
            else if (Math.Abs(segment.ChangeMilliAmps) > rampChange)
                segment.Kind = SegmentKind.Ramp;
            else if (segment.DurationMilliseconds <= p.SpikeMaxMilliseconds && segment.PeakMilliAmps > state.EnterMilliAmps)
                segment.Kind = SegmentKind.Spike;
            else if (segment.RippleMilliAmps <= plateauRipple)
                segment.Kind = SegmentKind.Plateau;
            else
                segment.Kind = SegmentKind.Active;

            segments.Add(segment);
        }
        state.Segments = segments;
    }

    /// <summary>
    /// Absorbs short middle segments whose level lies between their neighbours' levels, within a 3σ
    /// margin. After each removal the list is rebuilt and the scan restarts; passes are capped at
    /// the starting boundary count plus one. The first and last segments are never absorbed.
    /// </summary>
    private static void MergeTransitions(AnalysisState state, SignatureParams p)
    {
        bool changed = true;
        int passes = 0;
        int maxPasses = state.Boundaries.Count + 1;
        while (changed && passes < maxPasses)
        {
            changed = false;
            passes++;
            for (int i = 1; i < state.Segments.Count - 1; i++)
            {
                WaveSegment segment = state.Segments[i];
                if (segment.DurationMilliseconds >= p.MinTransitionMilliseconds) continue;

                double before = state.Segments[i - 1].LevelMilliAmps;
                double after = state.Segments[i + 1].LevelMilliAmps;
                double margin = 3d * state.SigmaMilliAmps;
                if (segment.LevelMilliAmps < Math.Min(before, after) - margin) continue;
                if (segment.LevelMilliAmps > Math.Max(before, after) + margin) continue;

                // The boundary on the side of the nearer neighbour level is dropped. Example:
                // neighbours at 2 and 50 with a segment at 10 give distances 8 and 40, so the
                // segment joins the previous one.
                int drop = Math.Abs(segment.LevelMilliAmps - before) <= Math.Abs(segment.LevelMilliAmps - after)
                    ? segment.StartIndex
                    : segment.EndIndex;
                state.Boundaries.Remove(drop);
                BuildSegments(state, p);
                changed = true;
                break;
            }
        }
    }

    /// <summary>
    /// Joins adjacent segments of the same kind whose levels differ by less than minStep. Ramps and
    /// spikes are never joined, and the merged segment is reclassified by the rebuild.
    /// </summary>
    private static void MergeIdenticalNeighbours(AnalysisState state, SignatureParams p)
    {
        double minStep = Math.Max(p.MinStepSigma * state.SigmaMilliAmps, p.MinStepQuanta * p.QuantizationMilliAmps);
        bool changed = true;
        int passes = 0;
        int maxPasses = state.Boundaries.Count + 1;
        while (changed && passes < maxPasses)
        {
            changed = false;
            passes++;
            for (int i = 1; i < state.Segments.Count; i++)
            {
                WaveSegment previous = state.Segments[i - 1];
                WaveSegment segment = state.Segments[i];
                if (previous.Kind != segment.Kind || segment.Kind == SegmentKind.Ramp || segment.Kind == SegmentKind.Spike) continue;
                if (Math.Abs(segment.LevelMilliAmps - previous.LevelMilliAmps) >= minStep) continue;

                state.Boundaries.Remove(segment.StartIndex);
                BuildSegments(state, p);
                changed = true;
                break;
            }
        }
    }

    /// <summary>
    /// Resets every verdict field first, so only the checks below decide the outcome. Frozen
    /// becomes true only when every check passes.
    /// </summary>
    private static void ApplyFrozenVerdict(WaveSignature signature, SignatureParams p, BatteryPresence battery)
    {
        signature.Battery = battery;
        signature.Frozen = false;
        signature.FrozenJudgeable = false;
        signature.FrozenBlockedReason = "";

        if (!signature.EndsSteady)
        {
            // A trace that does not end steady is never frozen. It is only marked judgeable when
            // it ends Active and LoadRules.RippleReaches returns true for this battery state.
            signature.FrozenJudgeable = signature.FinalKind == SegmentKind.Active && LoadRules.RippleReaches(battery);
            return;
        }

        // When LoadRules.RippleReaches returns false, Fitted gets its own reason and flag; every
        // other state falls through to the not-recorded reason.
        if (!LoadRules.RippleReaches(battery))
        {
            if (battery == BatteryPresence.Fitted)
            {
                signature.FrozenBlockedReason = "battery fitted — the ripple never reaches the probe";
                signature.Flags.Add("BATTERY_BUFFERED");
                return;
            }
            signature.FrozenBlockedReason = "battery state not recorded in the file";
            signature.Flags.Add("BATTERY_UNKNOWN");
            return;
        }

        // BmsOnly has passed the ripple check here, and the flag records that.
        if (battery == BatteryPresence.BmsOnly) signature.Flags.Add("BMS_ONLY_ASSUMED_READABLE");

        if (signature.FinalKind == SegmentKind.Clipped)
        {
            signature.FrozenBlockedReason = "final segment clipped at the shunt ceiling — ripple cannot be read";
            return;
        }

        if (signature.FinalDurationMilliseconds < p.FrozenMinSteadyMilliseconds)
        {
            // The duration is rounded to whole ms with invariant formatting; for example 312.6 is
            // shown as "313".
            signature.FrozenBlockedReason = "final plateau only " + signature.FinalDurationMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
            return;
        }

        signature.FrozenJudgeable = true;
        signature.Frozen = true;
    }

    private static WaveSignature BuildSignature(AnalysisState state, SignatureParams p, double[] voltTimeSeconds, double[] voltVolts)
    {
        double[] current = state.CurrentMilliAmps;
        var signature = new WaveSignature
        {
            SampleRateSps = state.SampleRateSps,
            DurationMilliseconds = state.DurationMilliseconds,
            SampleCount = state.SampleCount,
            IdleMilliAmps = state.IdleMilliAmps,
            SigmaMilliAmps = state.SigmaMilliAmps,
            EnterMilliAmps = state.EnterMilliAmps,
            ExitMilliAmps = state.ExitMilliAmps,
            HasIdlePrefix = state.HasIdlePrefix,
            ShuntCeilingMilliAmps = state.ShuntCeilingMilliAmps,
            Lambda = state.Lambda,
            CandidateCount = state.CandidateCount,
            CandidateProposals = state.CandidateProposals,
            CandidateCapped = state.CandidateCapped,
            Flags = state.Flags
        };
        // The budget itself goes into the flag text, for example "CANDIDATE_CAP 32".
        if (state.CandidateCapped)
            signature.Flags.Add("CANDIDATE_CAP " + state.CandidateLimit.ToString(CultureInfo.InvariantCulture));
        signature.Segments = state.Segments;

        // Charge over the whole trace relative to idle, in µC as for segments.
        double excess = 0d;
        for (int i = 0; i < state.SampleCount; i++) excess += current[i] - state.IdleMilliAmps;
        signature.TotalChargeMicroCoulomb = excess * state.SamplePeriodMs;

        signature.Levels = state.Levels;
        // Zero-referenced figures are computed only when the levels report a measured zero;
        // otherwise those fields are left unset.
        if (state.Levels != null && state.Levels.ZeroMeasured)
        {
            double zero = state.Levels.ZeroMilliAmps;
            signature.IdleAboveZeroMilliAmps = state.IdleMilliAmps - zero;
            double aboveZero = 0d;
            for (int i = 0; i < state.SampleCount; i++) aboveZero += current[i] - zero;
            signature.ChargeAboveZeroMicroCoulomb = aboveZero * state.SamplePeriodMs;
        }
        if (state.Levels != null)
        {
            // Warnings are added only if the same text is not already present, so they never
            // duplicate existing flags.
            foreach (string warning in state.Levels.Warnings)
                if (!signature.Flags.Contains(warning)) signature.Flags.Add(warning);
        }

        signature.Key = state.Key;
        if (state.Key != null)
        {
            foreach (string warning in state.Key.Warnings)
                if (!signature.Flags.Contains(warning)) signature.Flags.Add(warning);
        }

        List<int[]> events = DetectEvents(state, p);
        signature.EventCount = events.Count;
        var startsMs = new List<double>();
        var durationsMs = new List<double>();
        double activeMs = 0d;
        foreach (int[] loadEvent in events)
        {
            int eventStart = loadEvent[0];
            int eventEnd = loadEvent[1];
            signature.EventPeaksMilliAmps.Add(Maximum(current, eventStart, eventEnd));
            signature.EventSustainedMilliAmps.Add(Median(current, eventStart, eventEnd));
            startsMs.Add((state.TimeSeconds[eventStart] - state.TimeSeconds[0]) * 1000d);
            // Event durations, like segment durations, use sample count × period.
            double duration = (eventEnd - eventStart) * state.SamplePeriodMs;
            durationsMs.Add(duration);
            activeMs += duration;
        }
        signature.ActiveMilliseconds = activeMs;
        signature.DutyFraction = state.DurationMilliseconds > 0d ? activeMs / state.DurationMilliseconds : 0d;
        if (durationsMs.Count > 0) signature.MedianEventMilliseconds = Median(durationsMs.ToArray());

        if (startsMs.Count >= 2)
        {
            var intervals = new double[startsMs.Count - 1];
            for (int i = 1; i < startsMs.Count; i++) intervals[i - 1] = startsMs[i] - startsMs[i - 1];
            double medianInterval = Median(intervals);
            signature.MedianIntervalMilliseconds = medianInterval;
            // Robust spread of event starts: unscaled MAD over median. It needs at least three
            // events. Example: intervals 100, 100, 130 give median 100 and MAD 0, so IntervalCv is
            // 0.
            if (medianInterval > 0d && intervals.Length >= 2)
                signature.IntervalCv = MedianAbsoluteDeviation(intervals, 0, intervals.Length, medianInterval) / medianInterval;
        }

        List<double> sustained = signature.EventSustainedMilliAmps;
        // Needs at least three events and a positive first sustained level. The Theil–Sen slope is
        // in mA per event index, not per ms.
        if (sustained.Count >= 3 && sustained[0] > 0d)
        {
            signature.AmplitudeRatio = sustained[sustained.Count - 1] / sustained[0];
            signature.AmplitudeSlopeMilliAmps = TheilSenSlope(sustained);
        }

        // Only the first event can be inrush: it must follow an idle prefix, start within the
        // inrush window plus the transition allowance, and be short enough.
        if (events.Count > 0 && state.HasIdlePrefix
            && startsMs[0] <= p.InrushWindowMilliseconds + p.MinTransitionMilliseconds
            && durationsMs[0] <= p.InrushMaxMilliseconds)
        {
            int inrushStart = events[0][0];
            int inrushEnd = events[0][1];
            double inrushExcess = 0d;
            for (int i = inrushStart; i < inrushEnd; i++) inrushExcess += current[i] - state.IdleMilliAmps;
            signature.Inrush = new InrushInfo
            {
                TimeMilliseconds = startsMs[0],
                PeakMilliAmps = Maximum(current, inrushStart, inrushEnd),
                DurationMilliseconds = durationsMs[0],
                ChargeMicroCoulomb = inrushExcess * state.SamplePeriodMs
            };
        }

        if (state.Segments.Count > 0)
        {
            WaveSegment last = state.Segments[state.Segments.Count - 1];
            int settledFrom = state.Segments.Count - 1;
            if (last.Kind == SegmentKind.Idle)
            {
                // Walk back over idle stretches and small twitches to find when the trace settled.
                double highestPeak = double.MinValue;
                foreach (var segment in state.Segments)
                    if (segment.PeakMilliAmps > highestPeak) highestPeak = segment.PeakMilliAmps;
                // The twitch ceiling is a fraction of the way from idle to the highest peak.
                // Example: idle 2, peak 102 and fraction 0.1 give 12 mA.
                double twitchCeiling = state.IdleMilliAmps + p.TailTwitchFraction * (highestPeak - state.IdleMilliAmps);
                while (settledFrom - 1 >= 0)
                {
                    WaveSegment before = state.Segments[settledFrom - 1];
                    bool twitch = before.DurationMilliseconds <= p.SpikeMaxMilliseconds && before.PeakMilliAmps <= twitchCeiling;
                    if (!(before.Kind == SegmentKind.Idle || twitch)) break;
                    settledFrom--;
                }
            }
            WaveSegment settled = state.Segments[settledFrom];
            signature.FinalKind = last.Kind;
            signature.FinalLevelMilliAmps = last.LevelMilliAmps;
            signature.FinalRippleMilliAmps = last.RippleMilliAmps;
            // For a trace ending idle, this spans from the earliest settled segment to the end.
            // Otherwise it is the last segment's timestamp span.
            signature.FinalDurationMilliseconds = last.EndMilliseconds - settled.StartMilliseconds;
            signature.LastChangeMilliseconds = settled.StartMilliseconds;
            signature.EndsSteady = last.Kind == SegmentKind.Plateau || last.Kind == SegmentKind.Idle || last.Kind == SegmentKind.Clipped;
            signature.FinalVersusIdleMilliAmps = last.LevelMilliAmps - state.IdleMilliAmps;
            // Direction is 1 when the end sits above idle by more than 3σ, and −1 when the first
            // segment sits above the end by more than 3σ. Otherwise it is left unchanged.
            if (signature.FinalVersusIdleMilliAmps > 3d * state.SigmaMilliAmps)
                signature.Direction = 1;
            else if (state.Segments[0].LevelMilliAmps - last.LevelMilliAmps > 3d * state.SigmaMilliAmps)
                signature.Direction = -1;
        }

        foreach (var segment in state.Segments)
        {
            if (segment.Kind == SegmentKind.Plateau || segment.Kind == SegmentKind.Active || segment.Kind == SegmentKind.Clipped)
                signature.EnvelopeLevelsMilliAmps.Add(segment.LevelMilliAmps);
        }
        // Only clears MonotonicRise, on any drop larger than 3σ between consecutive envelope
        // levels; it is never set to true here.
        for (int i = 0; i + 1 < signature.EnvelopeLevelsMilliAmps.Count; i++)
        {
            if (signature.EnvelopeLevelsMilliAmps[i] > signature.EnvelopeLevelsMilliAmps[i + 1] + 3d * state.SigmaMilliAmps)
            {
                signature.MonotonicRise = false;
                break;
            }
        }

        signature.SaturatedFraction = state.SaturatedFraction;
        signature.SaturatedMilliseconds = state.SaturatedMilliseconds;
        signature.SaturatedRunCount = state.SaturatedRuns.Count;
        signature.GapCount = state.GapCount;
        signature.LargestGapMilliseconds = state.LargestGapMilliseconds;
        signature.DeclaredSampleRateSps = state.DeclaredSampleRateSps;
        signature.RateMismatchFraction = state.RateMismatchFraction;
        // Events are passed in so that RailSag can take the rest voltage from outside load
        // activity.
        signature.RailSagMilliVolts = RailSag(state, events, voltTimeSeconds, voltVolts, out double restMilliVolts);
        signature.RailRestMilliVolts = restMilliVolts;
        signature.PreIdleFraction = PreIdleFraction(state, p);
        return signature;
    }

    /// <summary>
    /// Raw events use the hysteresis rule, and an event still open at the end closes at n. Short
    /// events are dropped before joining. Example at 1 ms: MinEvent 5 ms gives 5 samples, and
    /// EventJoin 10 ms joins an event that starts within 10 samples of the previous end.
    /// </summary>
    private static List<int[]> DetectEvents(AnalysisState state, SignatureParams p)
    {
        var raw = new List<int[]>();
        bool active = false;
        int start = 0;
        for (int i = 0; i < state.SampleCount; i++)
        {
            if (!active && state.CurrentMilliAmps[i] > state.EnterMilliAmps)
            {
                active = true;
                start = i;
            }
            else if (active && state.CurrentMilliAmps[i] < state.ExitMilliAmps)
            {
                active = false;
                raw.Add(new[] { start, i });
            }
        }
        if (active) raw.Add(new[] { start, state.SampleCount });

        int minLength = Math.Max(1, (int)Math.Round(p.MinEventMilliseconds / state.SamplePeriodMs));
        int joinGap = Math.Max(1, (int)Math.Round(p.EventJoinMilliseconds / state.SamplePeriodMs));
        var events = new List<int[]>();
        foreach (int[] candidate in raw)
        {
            if (candidate[1] - candidate[0] < minLength) continue;
            if (events.Count > 0 && candidate[0] - events[events.Count - 1][1] <= joinGap)
                events[events.Count - 1][1] = candidate[1];
            else
                events.Add(new[] { candidate[0], candidate[1] });
        }
        return events;
    }

    /// <summary>
    /// Voltage samples inside any event's time span, ends included, are excluded from the rest
    /// level. The sag is the median rest minus the lowest voltage in the whole record, in mV.
    /// </summary>
    private static double RailSag(AnalysisState state, List<int[]> events, double[] voltTimeSeconds, double[] voltVolts, out double restMilliVolts)
    {
        restMilliVolts = double.NaN;
        // Returns NaN for sag and rest when no voltage trace is given or it has fewer than three
        // samples.
        if (voltTimeSeconds == null || voltVolts == null || voltVolts.Length < 3) return double.NaN;

        int count = Math.Min(voltTimeSeconds.Length, voltVolts.Length);
        var resting = new List<double>();
        double lowest = double.MaxValue;
        for (int i = 0; i < count; i++)
        {
            if (voltVolts[i] < lowest) lowest = voltVolts[i];
            bool duringEvent = false;
            for (int e = 0; e < events.Count && !duringEvent; e++)
            {
                double from = state.TimeSeconds[events[e][0]];
                // An event ending at n is clamped to the last timestamp.
                double to = state.TimeSeconds[Math.Min(events[e][1], state.SampleCount - 1)];
                if (voltTimeSeconds[i] >= from && voltTimeSeconds[i] <= to) duringEvent = true;
            }
            if (!duringEvent) resting.Add(voltVolts[i]);
        }
        if (resting.Count == 0) return double.NaN;

        double rest = Median(resting.ToArray());
        restMilliVolts = rest * 1000d;
        // With no events the rest level is still reported, but the sag is NaN. Example: rest 5.00
        // V and minimum 4.82 V would give 180 mV.
        if (events.Count == 0) return double.NaN;
        return (rest - lowest) * 1000d;
    }

    /// <summary>
    /// Fraction of samples in the first PreIdleWindowMilliseconds that lie below the absolute
    /// IdleMaxMilliAmps, not below the measured idle. The window end is inclusive.
    /// </summary>
    private static double PreIdleFraction(AnalysisState state, SignatureParams p)
    {
        if (state.SampleCount < 2) return double.NaN;

        double windowEnd = state.TimeSeconds[0] + p.PreIdleWindowMilliseconds / 1000d;
        int idle = 0;
        int total = 0;
        for (int i = 0; i < state.SampleCount; i++)
        {
            if (state.TimeSeconds[i] > windowEnd) break;
            total++;
            if (state.CurrentMilliAmps[i] < p.IdleMaxMilliAmps) idle++;
        }
        if (total <= 0) return double.NaN;
        return (double)idle / total;
    }

    /// <summary>
    /// Two passes, so the result array is sized exactly.
    /// </summary>
    private static double[] PositiveOnly(double[] values)
    {
        int count = 0;
        foreach (double value in values)
            if (value > 0d) count++;
        var result = new double[count];
        int at = 0;
        foreach (double value in values)
            if (value > 0d) result[at++] = value;
        return result;
    }

    private static double Median(double[] values) => Median(values, 0, values.Length);

    /// <summary>
    /// An empty range returns 0, not NaN. The range is copied before sorting, so the input order is
    /// untouched. Example: 4, 1, 3, 2 gives 2.5.
    /// </summary>
    private static double Median(double[] values, int from, int to)
    {
        int count = to - from;
        if (count <= 0) return 0d;
        if (count == 1) return values[from];
        var sorted = new double[count];
        Array.Copy(values, from, sorted, 0, count);
        Array.Sort(sorted);
        return count % 2 == 1 ? sorted[count / 2] : 0.5 * (sorted[count / 2 - 1] + sorted[count / 2]);
    }

    /// <summary>
    /// Deviations are taken about the caller's centre, which may differ from the range median, and
    /// are not scaled. Example: 1, 2, 9 about 2 gives 1.
    /// </summary>
    private static double MedianAbsoluteDeviation(double[] values, int from, int to, double centre)
    {
        int count = to - from;
        if (count <= 0) return 0d;
        var deviations = new double[count];
        for (int i = 0; i < count; i++) deviations[i] = Math.Abs(values[from + i] - centre);
        Array.Sort(deviations);
        return count % 2 == 1 ? deviations[count / 2] : 0.5 * (deviations[count / 2 - 1] + deviations[count / 2]);
    }

    /// <summary>
    /// Linear interpolation between neighbouring ranks, with fraction from 0 to 1. An empty range
    /// returns 0.
    /// </summary>
    private static double Percentile(double[] values, int from, int to, double fraction)
    {
        int count = to - from;
        if (count <= 0) return 0d;
        var sorted = new double[count];
        Array.Copy(values, from, sorted, 0, count);
        Array.Sort(sorted);
        double position = fraction * (count - 1);
        int below = (int)Math.Floor(position);
        int above = (int)Math.Ceiling(position);
        if (below == above) return sorted[below];
        return sorted[below] + (position - below) * (sorted[above] - sorted[below]);
    }

    private static double Mean(double[] values, int from, int to)
    {
        int count = to - from;
        if (count <= 0) return 0d;
        double sum = 0d;
        for (int i = from; i < to; i++) sum += values[i];
        return sum / count;
    }

    /// <summary>
    /// Returns double.MinValue for an empty range. Event callers always pass at least one sample,
    /// because events shorter than one sample are dropped.
    /// </summary>
    private static double Maximum(double[] values, int from, int to)
    {
        double highest = double.MinValue;
        for (int i = from; i < to; i++)
            if (values[i] > highest) highest = values[i];
        return highest;
    }

    /// <summary>
    /// Median of all pairwise slopes, quadratic in count. Example: 10, 12, 15 give slopes 2, 2.5
    /// and 3, so the result is 2.5.
    /// </summary>
    private static double TheilSenSlope(List<double> values)
    {
        int count = values.Count;
        if (count < 2) return double.NaN;
        var slopes = new List<double>();
        for (int i = 0; i < count; i++)
            for (int j = i + 1; j < count; j++)
                slopes.Add((values[j] - values[i]) / (j - i));
        return Median(slopes.ToArray());
    }

    /// <summary>
    /// Working state shared by every pipeline stage. It is filled stage by stage, so a field is
    /// only meaningful after the stage that writes it has run.
    /// </summary>
    private sealed class AnalysisState
    {
        public double[] TimeSeconds;
        public double[] CurrentMilliAmps;
        public int SampleCount;
        public double SamplePeriodMs;
        public double SampleRateSps;
        public double DurationMilliseconds;
        public double ShuntCeilingMilliAmps;
        public double SaturatedFraction;
        public double SaturatedMilliseconds;
        public int GapCount;
        public int DeclaredSampleRateSps;
        public double IdleMilliAmps;
        public double SigmaMilliAmps;
        public double EnterMilliAmps;
        public double ExitMilliAmps;
        public bool HasIdlePrefix;
        /// <summary>
        /// Per-segment penalty used by FitSegmentation and copied into the signature.
        /// </summary>
        public double Lambda;
        public int CandidateCount;
        /// <summary>
        /// CandidateLimit is the budget, CandidateProposals counts ranked plus anchor candidates
        /// before suppression, and CandidateCount is the distinct indices kept.
        /// </summary>
        public int CandidateLimit;
        public int CandidateProposals;
        public bool CandidateCapped;
        public WindowLevels Levels;
        public KeySense Key;
        /// <summary>
        /// Each run is [start, endExclusive] in sample indices.
        /// </summary>
        public List<int[]> SaturatedRuns = new List<int[]>();
        /// <summary>
        /// NaN means no gap was found.
        /// </summary>
        public double LargestGapMilliseconds = double.NaN;
        /// <summary>
        /// NaN unless both the declared rate and the measured rate are positive.
        /// </summary>
        public double RateMismatchFraction = double.NaN;
        /// <summary>
        /// Sorted sample indices from 0 to n once fitted; segment i covers [Boundaries[i],
        /// Boundaries[i+1]).
        /// </summary>
        public List<int> Boundaries = new List<int>();
        public List<WaveSegment> Segments = new List<WaveSegment>();
        public List<string> Flags = new List<string>();
    }

    /// <summary>
    /// Cumulative sums with a leading zero, so the sum over [start, end) is S[end] − S[start]. The
    /// index is the absolute sample index, which is harmless because SegmentCost uses only
    /// shift-invariant centred terms.
    /// </summary>
    private sealed class PrefixSums
    {
        public double[] SumIndex;
        public double[] SumIndexSquared;
        public double[] SumCurrent;
        public double[] SumCurrentSquared;
        public double[] SumIndexCurrent;

        public PrefixSums(double[] current, int count)
        {
            SumIndex = new double[count + 1];
            SumIndexSquared = new double[count + 1];
            SumCurrent = new double[count + 1];
            SumCurrentSquared = new double[count + 1];
            SumIndexCurrent = new double[count + 1];
            for (int i = 0; i < count; i++)
            {
                double x = i;
                SumIndex[i + 1] = SumIndex[i] + x;
                SumIndexSquared[i + 1] = SumIndexSquared[i] + x * x;
                SumCurrent[i + 1] = SumCurrent[i] + current[i];
                SumCurrentSquared[i + 1] = SumCurrentSquared[i] + current[i] * current[i];
                SumIndexCurrent[i + 1] = SumIndexCurrent[i] + x * current[i];
            }
        }
    }

    /// <summary>
    /// Score orders ranked candidates. Anchors carry double.MaxValue and are always kept.
    /// </summary>
    private struct Candidate
    {
        public int Index;
        public double Score;
        public bool IsAnchor;
    }
}
