using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// One recorded segment seen from the boot point of view: which attempt it
    /// belongs to and what share of the total charge it carries.
    /// </summary>
    public sealed class TimelineEntry
    {
        public int Index;                 // position in the recording, 0-based
        public WaveSegment Segment;
        public double ChargeShare;        // fraction of the whole recording's charge
        public int Attempt;               // 1-based; 0 = outside any attempt
    }

    /// <summary>
    /// One boot try: a run of non-idle segments, ended by an idle segment or
    /// by the end of the recording.
    ///
    /// Comparing attempt N with attempt N+1 shows whether each try holds for
    /// less or more time than the one before.
    /// </summary>
    public sealed class BootAttempt
    {
        public int Number;                // 1-based
        public int FirstSegment;
        public int LastSegment;
        public double StartMilliseconds;
        public double EndMilliseconds;
        public double DurationMilliseconds;
        public double SustainedMilliAmps;
        public double PeakMilliAmps;
        public double ChargeMicroCoulomb;
        public double HoldMilliseconds;   // how long it stayed on its SUSTAINED level
    }

    /// <summary>
    /// Something in the recording that changes how the whole file must be
    /// read: a collapsed envelope, a recording that ended inside a repeating
    /// cycle, or a trend across boot attempts.
    /// </summary>
    public sealed class TimelineAnomaly
    {
        public string Kind;               // ENVELOPE_CYCLE_END, ENVELOPE_COLLAPSE, ATTEMPTS_WORSENING, ATTEMPTS_IMPROVING
        public double AtMilliseconds = double.NaN;
        public string Text;
        public bool Suspected;            // true when it is a reading, not a fact
    }

    /// <summary>
    /// The same decoded recording, rebuilt against the time the board was
    /// powered on instead of against the middle of the capture.
    ///
    /// The rest of the view answers "what happened at this instant". On a
    /// device that keeps restarting that is the wrong question: what matters
    /// is which boot attempt each of those instants belonged to, how long each
    /// attempt held for, and how the attempts compare with one another. That
    /// is a trend, and a grid of single instants never shows a trend.
    /// </summary>
    public sealed class BootTimeline
    {
        public List<TimelineEntry> Entries = new List<TimelineEntry>();
        public List<BootAttempt> Attempts = new List<BootAttempt>();
        public List<TimelineAnomaly> Anomalies = new List<TimelineAnomaly>();
        public double TotalChargeMicroCoulomb;
        public int HeaviestSegment = -1;
        public string Headline = "";

        public static BootTimeline Build(WaveSignature sig, SignatureParams p)
        {
            BootTimeline t = new BootTimeline();
            if (sig == null || sig.Segments == null || sig.Segments.Count == 0)
            {
                t.Headline = "No segments — nothing to lay out.";
                return t;
            }
            BuildEntries(t, sig);
            FindAttempts(t, sig);
            DetectEnvelopeCollapse(t, sig, p);
            DetectAttemptTrend(t, sig);
            BuildHeadline(t, sig);
            return t;
        }

        static void BuildEntries(BootTimeline t, WaveSignature s)
        {
            double total = 0; int i;
            for (i = 0; i < s.Segments.Count; i++)
                if (s.Segments[i].ChargeMicroCoulomb > 0) total += s.Segments[i].ChargeMicroCoulomb;
            t.TotalChargeMicroCoulomb = total;

            double best = double.MinValue;
            for (i = 0; i < s.Segments.Count; i++)
            {
                WaveSegment g = s.Segments[i];
                TimelineEntry e = new TimelineEntry();
                e.Index = i;
                e.Segment = g;
                // Example: segments of 30, 50 and 20 µC give shares 0.3, 0.5 and 0.2. With no
                // positive charge every share is 0 instead of a division by zero.
                e.ChargeShare = total > 0 ? g.ChargeMicroCoulomb / total : 0;
                t.Entries.Add(e);
                // Strictly greater keeps the first of equal maxima. HeaviestSegment stays -1 only
                // if no charge exceeds MinValue, for example when all charges are NaN.
                if (g.ChargeMicroCoulomb > best) { best = g.ChargeMicroCoulomb; t.HeaviestSegment = i; }
            }
        }

        static void FindAttempts(BootTimeline t, WaveSignature s)
        {
            // An attempt is a run of segments between two quiet stretches.
            // On a board that is booting repeatedly the only thing that
            // separates one attempt from the next is an idle segment, so a
            // powered-off step is not required between attempts.
            int start = -1;
            for (int i = 0; i < s.Segments.Count; i++)
            {
                bool idle = s.Segments[i].Kind == SegmentKind.Idle;
                // Only a non-idle segment opens an attempt, so leading and repeated idle segments
                // never produce an empty attempt and keep Attempt = 0 on their entries.
                if (!idle && start < 0) start = i;

                bool atEnd = i == s.Segments.Count - 1;
                if (start >= 0 && (idle || atEnd))
                {
                    // An idle segment closes the attempt but is not part of it, so the attempt
                    // ends one segment earlier. At the last segment the attempt includes it unless
                    // it is idle.
                    int last = idle ? i - 1 : i;
                    if (last >= start)
                        t.Attempts.Add(BuildAttempt(t, s, t.Attempts.Count + 1, start, last));
                    start = -1;
                }
            }

            for (int i = 0; i < t.Attempts.Count; i++)
            {
                BootAttempt a = t.Attempts[i];
                // The bound on Entries matters only if an attempt runs past the entries list; here
                // both come from the same segment list, so every attempt segment gets its number.
                for (int j = a.FirstSegment; j <= a.LastSegment && j < t.Entries.Count; j++)
                    t.Entries[j].Attempt = a.Number;
            }
        }

        static BootAttempt BuildAttempt(BootTimeline t, WaveSignature s, int number, int first, int last)
        {
            BootAttempt a = new BootAttempt();
            a.Number = number;
            a.FirstSegment = first;
            a.LastSegment = last;
            a.StartMilliseconds = s.Segments[first].StartMilliseconds;
            a.EndMilliseconds = s.Segments[last].EndMilliseconds;
            a.DurationMilliseconds = a.EndMilliseconds - a.StartMilliseconds;

            double peak = double.MinValue;
            double charge = 0;
            double sustained = 0;
            int sustainedAt = first;
            for (int i = first; i <= last; i++)
            {
                WaveSegment g = s.Segments[i];
                if (g.PeakMilliAmps > peak) peak = g.PeakMilliAmps;
                charge += g.ChargeMicroCoulomb;
                bool steady = g.Kind == SegmentKind.Plateau || g.Kind == SegmentKind.Active;
                // Strictly greater keeps the earliest of equal levels, which makes the hold the
                // longest for a tie. Levels at or below zero are never chosen because sustained
                // starts at 0.
                if (steady && g.LevelMilliAmps > sustained)
                {
                    sustained = g.LevelMilliAmps;
                    sustainedAt = i;
                }
            }
            // peak stays at MinValue only if every PeakMilliAmps is MinValue or NaN; it is then
            // reported as NaN, which the formatters print as a dash.
            a.PeakMilliAmps = peak == double.MinValue ? double.NaN : peak;
            a.ChargeMicroCoulomb = charge;
            a.SustainedMilliAmps = sustained;
            // Hold runs from the start of the highest steady segment to the end of the attempt, so
            // it includes any later lower steps. If no segment is Plateau or Active, sustainedAt
            // stays at first and the hold equals the whole duration while SustainedMilliAmps stays
            // 0.
            a.HoldMilliseconds = a.EndMilliseconds - s.Segments[sustainedAt].StartMilliseconds;
            return a;
        }

        /// <summary>
        /// Watch the plateau level segment by segment and say out loud when it
        /// drops below the envelope so far and never climbs back.
        ///
        /// A drop only counts when it is large both against the envelope and
        /// against the noise, when nothing after it comes back above halfway,
        /// and when it lasts for a minimum share of the recording. If the same
        /// low level had already been reached earlier and left again, the drop
        /// is reported as the end of a repeating cycle instead of a collapse.
        /// </summary>
        static void DetectEnvelopeCollapse(BootTimeline t, WaveSignature s, SignatureParams p)
        {
            List<int> pl = new List<int>();
            for (int i = 0; i < s.Segments.Count; i++)
            {
                SegmentKind k = s.Segments[i].Kind;
                if (k == SegmentKind.Plateau || k == SegmentKind.Active) pl.Add(i);
            }
            // Fewer than three steady segments cannot show a rise, a drop and a held low, so no
            // envelope verdict is attempted.
            if (pl.Count < 3) return;

            double dropFrac = Math.Max(p.EnvelopeDropFraction, 0.0);
            double minHold = s.DurationMilliseconds * p.EnvelopeHoldFraction;
            double envelope = s.Segments[pl[0]].LevelMilliAmps;
            int envelopeAt = pl[0];

            for (int k = 1; k < pl.Count; k++)
            {
                int si = pl[k];
                double level = s.Segments[si].LevelMilliAmps;

                if (level > envelope)
                {
                    envelope = level;
                    envelopeAt = si;
                    continue;
                }

                double drop = envelope - level;
                // Both tests must pass. Example: envelope 100 mA, fraction 0.3, sigma 2 mA: a
                // level of 65 (drop 35) counts, while 75 (drop 25) is skipped as too small against
                // the envelope.
                if (drop < dropFrac * envelope || drop < 3.0 * s.SigmaMilliAmps) continue;

                // A collapse has to look like a collapse and not like one step of
                // a cycling load: nothing after it gets anywhere near the envelope.
                bool never = true;
                // The floor sits halfway down the drop: envelope 100, level 60 gives a floor of
                // 80, and any later steady level above 80 means the rail came back.
                double floor = envelope - 0.5 * drop;
                // The scan starts at k itself, whose level is below the floor, so only later
                // plateaus can cancel the collapse.
                for (int j = k; j < pl.Count; j++)
                    if (s.Segments[pl[j]].LevelMilliAmps > floor) { never = false; break; }
                if (!never) continue;

                // And it has to be a sustained drop, not a brief reading inside one.
                double held = s.DurationMilliseconds - s.Segments[si].StartMilliseconds;
                if (held < minHold) continue;

                // If the rail had already rested at this level before and climbed
                // back above the floor afterwards, what ended here is the
                // recording in the middle of a repeating cycle, not the board.
                int repeats = CountEarlierCycles(s, pl, k, floor);
                if (repeats > 0)
                {
                    TimelineAnomaly r = new TimelineAnomaly();
                    r.Kind = "ENVELOPE_CYCLE_END";
                    r.AtMilliseconds = s.Segments[si].StartMilliseconds;
                    r.Suspected = true;
                    r.Text = "The envelope dropped at " + FormatMilliseconds(s.Segments[si].StartMilliseconds) +
                             " from " + FormatMilliAmps(envelope) + " to " + FormatMilliAmps(level) + ", but it had already dropped to that same level " +
                             repeats.ToString(CultureInfo.InvariantCulture) + " time(s) earlier and come back up each time. This is " +
                             "the tail of a repeating pattern, not a collapse: what ended here is the recording, " +
                             "not the board. Record for longer to see whether the next cycle arrives.";
                    t.Anomalies.Add(r);
                    // Only the first qualifying drop is reported; later drops in the same
                    // recording are not examined once an anomaly is added.
                    return;
                }

                TimelineAnomaly a = new TimelineAnomaly();
                a.Kind = "ENVELOPE_COLLAPSE";
                a.AtMilliseconds = s.Segments[si].StartMilliseconds;
                a.Suspected = false;
                a.Text = "Plateau envelope collapsed at " + FormatMilliseconds(s.Segments[si].StartMilliseconds) +
                         ": from " + FormatMilliAmps(envelope) + " (segment " + envelopeAt +
                         ") down to " + FormatMilliAmps(level) + ", and it never recovered for the remaining " +
                         FormatMilliseconds(held) + ". A rail that comes back up is a load changing; a rail that stays down stopped working.";
                t.Anomalies.Add(a);
                return;
            }
        }

        /// <summary>
        /// How many times, before plateau k, the level came to rest near the
        /// level at k and afterwards climbed back above the floor. Each arrival
        /// from outside the band counts at most once, so a plateau that simply
        /// stays at one level is not counted over and over.
        /// </summary>
        static int CountEarlierCycles(WaveSignature s, List<int> pl, int k, double floor)
        {
            double level = s.Segments[pl[k]].LevelMilliAmps;
            // The band is the larger of three sigma and 3% of the level: at 60 mA with sigma 0.5
            // mA it is 1.8 mA, at sigma 1 mA it is 3 mA.
            double band = Math.Max(3.0 * s.SigmaMilliAmps, 0.03 * Math.Abs(level));
            int n = 0;
            bool left = false;
            for (int j = 0; j < k; j++)
            {
                bool at = Math.Abs(s.Segments[pl[j]].LevelMilliAmps - level) <= band;
                // Leaving the band re-arms counting, so the next arrival inside the band can count
                // again.
                if (!at) { left = false; continue; }

                if (!left)
                {
                    left = true;
                    // The search runs up to k inclusive, but plateau k lies below the floor, so
                    // only a plateau before k can confirm the climb back.
                    for (int q = j + 1; q <= k; q++)
                    {
                        if (s.Segments[pl[q]].LevelMilliAmps > floor) { n++; break; }
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Whether the boot attempts hold for steadily less or steadily more
        /// time from one try to the next.
        ///
        /// Knowing the direction is worth a great deal more than a count of
        /// how many restarts there were, and nothing else on this screen says it.
        /// </summary>
        static void DetectAttemptTrend(BootTimeline t, WaveSignature s)
        {
            // Two attempts would give a single pair, too few to call a direction.
            if (t.Attempts.Count < 3) return;
            int shrinking = 0;
            int growing = 0;
            for (int i = 1; i < t.Attempts.Count; i++)
            {
                double a = t.Attempts[i - 1].HoldMilliseconds;
                double b = t.Attempts[i].HoldMilliseconds;
                // Pairs whose earlier hold is zero or negative cannot give a ratio and are
                // skipped, though they still count in pairs below, so they block any verdict.
                if (a <= 0) continue;
                // A pair counts as a step only beyond a 20% fall or a 25% rise; 1000 ms then 790
                // ms is shrinking, 1000 then 850 is neither.
                if (b < a * 0.8) shrinking++;
                else if (b > a * 1.25) growing++;
            }

            int pairs = t.Attempts.Count - 1;
            if (pairs <= 0) return;

            string direction;
            // Every pair must move the same way, so one flat or opposite step suppresses the
            // trend. Three attempts (two pairs) are the minimum.
            if (shrinking >= pairs && growing == 0) direction = "WORSENING";
            else if (growing >= pairs && shrinking == 0) direction = "IMPROVING";
            else return;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < t.Attempts.Count; i++)
            {
                if (i > 0) sb.Append(" → ");
                sb.Append(FormatMilliseconds(t.Attempts[i].HoldMilliseconds));
            }

            TimelineAnomaly x = new TimelineAnomaly();
            x.Kind = "ATTEMPTS_" + direction;
            x.AtMilliseconds = t.Attempts[0].StartMilliseconds;
            x.Suspected = true;
            x.Text = t.Attempts.Count.ToString() + " boot attempts in this recording, and how long each one held " +
                     "after its last step is " + (direction == "WORSENING" ? "shrinking" : "growing") + " every time: " +
                     sb.ToString() + ". That is a direction, not scatter — same board, same probe, same minute.";
            t.Anomalies.Add(x);
        }

        static void BuildHeadline(BootTimeline t, WaveSignature s)
        {
            StringBuilder sb = new StringBuilder();
            int active = 0;
            for (int i = 0; i < s.Segments.Count; i++)
            {
                SegmentKind k = s.Segments[i].Kind;
                // Idle and any other kind are left out of the count of power states.
                if (k == SegmentKind.Plateau || k == SegmentKind.Active || k == SegmentKind.Ramp || k == SegmentKind.Clipped) active++;
            }

            sb.Append("The board went through ").Append(active).Append(" power states");
            if (t.Attempts.Count > 1) sb.Append(" across ").Append(t.Attempts.Count).Append(" boot attempts");
            sb.Append(". ");

            WaveSegment last = s.Segments[s.Segments.Count - 1];
            sb.Append("The last one began at ").Append(FormatMilliseconds(last.StartMilliseconds)).Append(" and held for ")
              .Append(FormatMilliseconds(last.DurationMilliseconds)).Append(" at ").Append(FormatMilliAmps(last.LevelMilliAmps))
              .Append(" with ±").Append(FormatMilliAmps(last.RippleMilliAmps)).Append(" ripple.");

            if (s.Segments.Count >= 2)
            {
                WaveSegment before = s.Segments[s.Segments.Count - 2];
                // Only a neighbour with more than three times the last segment's ripple and
                // lasting over 20 ms is worth reporting as still executing.
                if (before.RippleMilliAmps > last.RippleMilliAmps * 3 && before.DurationMilliseconds > 20)
                    sb.Append(" The segment before it (")
                      .Append(FormatMilliAmps(before.LevelMilliAmps)).Append(", ").Append(FormatMilliseconds(before.DurationMilliseconds))
                      .Append(") rippled ±").Append(FormatMilliAmps(before.RippleMilliAmps))
                      .Append(", so something was still executing there.");
            }

            if (!double.IsNaN(s.LastChangeMilliseconds))
                sb.Append(" Activity last changed at ").Append(FormatMilliseconds(s.LastChangeMilliseconds)).Append('.');

            if (t.HeaviestSegment >= 0 && t.Entries.Count > t.HeaviestSegment)
            {
                TimelineEntry e = t.Entries[t.HeaviestSegment];
                // A segment carrying under 20% of the charge is not singled out in the headline.
                if (e.ChargeShare >= 0.2)
                    sb.Append(" Segment ").Append(e.Index).Append(" absorbed ")
                      .Append((e.ChargeShare * 100.0).ToString("0", CultureInfo.InvariantCulture)).Append("% of the total charge.");
            }

            t.Headline = sb.ToString();
        }

        static string FormatMilliseconds(double ms)
        {
            if (double.IsNaN(ms)) return "—";
            // Values under one second print as whole milliseconds; 1234.5 ms prints as "1.23 s".
            if (ms < 1000.0) return ms.ToString("0", CultureInfo.InvariantCulture) + " ms";
            return (ms / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }

        static string FormatMilliAmps(double mA)
        {
            if (double.IsNaN(mA)) return "—";
            return mA.ToString("0.##", CultureInfo.InvariantCulture) + " mA";
        }
    }

    /// <summary>
    /// A named span of the recording in absolute milliseconds, end exclusive.
    /// </summary>
    public sealed class CaptureWindow
    {
        public double Start;          // absolute ms
        public double End;            // absolute ms, exclusive
        public bool Known;
        public string Name = "";

        public double Duration { get { return End - Start; } }

        /// <summary>
        /// Start is inclusive and End exclusive, so adjacent windows sharing a boundary never both
        /// contain that instant.
        /// </summary>
        public bool Contains(double t) { return t >= Start && t < End; }

        public override string ToString()
        {
            return Name + " " + Start.ToString("0.000###", CultureInfo.InvariantCulture) +
                "…" + End.ToString("0.000###", CultureInfo.InvariantCulture);
        }
    }
}
