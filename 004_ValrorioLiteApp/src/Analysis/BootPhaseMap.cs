/*
 * Turns a segmented supply-current trace into an ordered boot map. The map holds numbered anchors
 * found one after another, phase spans between them, caveats about how the capture was made, and a
 * verdict on where and whether the phone stopped. Build is the public entry point and calls the
 * steps in a fixed order, because each marker search starts after the segment the previous one
 * returned, and the MTK helpers read the window arrays on the signature rather than its segments.
 * Every step writes into the one BootPhaseMap being built, appending to Anchors, Spans, Caveats
 * and NumberingNote. Phase names come from a per-platform table indexed by phase number, and
 * numbers in the texts are formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Reads a boot current trace the way a field technician reads a boot
    /// log: <b>in order</b>, against the known five or six stages of bringing
    /// a phone up — not as an unordered list of dips.
    /// </summary>
    public sealed class BootPhaseMap
    {
        /// <summary>
        /// True when the timeline reports an envelope collapse, or when a trusted baseline shows
        /// the final level fell under a fifth of the peak rise; see DetectCollapse.
        /// </summary>
        public bool Collapsed;
        /// <summary>
        /// Copied from signature.Frozen in ResolveStop; stays false when there are no spans or the
        /// last-change time is NaN.
        /// </summary>
        public bool StopIsReal;
        /// <summary>
        /// Set at the end of Build from LoadRules.RippleReaches for the recorded battery state, the
        /// same test that decides whether marker #3 can be read.
        /// </summary>
        public bool KerjaTerlihat;
        /// <summary>
        /// True once at least one phase span was built; false on the early return of Build and when
        /// neither marker #1 nor marker #2 was found.
        /// </summary>
        public bool Usable;

        /// <summary>
        /// Markers in reading order: #1, #2, #3, then on the MTK layout #3b, #4 and #5, otherwise
        /// #4 from the largest step. Entries are kept even when not found, with Evidence saying
        /// why.
        /// </summary>
        public List<PhaseAnchor> Anchors = new List<PhaseAnchor>();
        /// <summary>
        /// Phase spans in rising phase order, each covering a segment range that starts right after
        /// the previous one, with the time of its first segment's start and last segment's end.
        /// </summary>
        public List<PhaseSpan> Spans = new List<PhaseSpan>();
        /// <summary>
        /// Stays -1 until ResolveStop sets it to the phase of the last span, whether or not the
        /// phone stopped.
        /// </summary>
        public int ReachedPhase = -1;
        /// <summary>
        /// Stays -1 unless the signature says the trace froze; then it is the phase that holds the
        /// last change.
        /// </summary>
        public int StoppedAtPhase = -1;
        /// <summary>
        /// One of three kinds of text: a per-phase checklist, a refusal when the zero line is not
        /// trusted, or an explanation that the stop is not real or cannot be judged. Empty when
        /// ResolveStop returns early.
        /// </summary>
        public string WhatToCheck = "";
        /// <summary>
        /// Free-text warnings about the capture, the zero line and missing steps, added in the
        /// order the checks run.
        /// </summary>
        public List<string> Caveats = new List<string>();
        /// <summary>
        /// Explanations of which marker opened which phase, joined by AddNote with a spaced middle
        /// dot.
        /// </summary>
        public string NumberingNote = "";
        /// <summary>
        /// The platform string as recorded, or "unknown platform" when null or empty; the phase
        /// names are chosen separately by PhaseNamesFor.
        /// </summary>
        public string PlatformName = "";
        /// <summary>
        /// Cleared by AddBaselineCaveat; when false, DetectCollapse skips its own envelope test and
        /// ResolveStop gives no checklist.
        /// </summary>
        public bool BaselineTrusted = true;
        /// <summary>
        /// The full zero-line warning, kept apart from Caveats so ResolveStop can repeat it in
        /// WhatToCheck.
        /// </summary>
        public string BaselineDoubt = "";

        /// <summary>How far after the first raised level marker #1 may lie, and the shortest busy or lasting stretch.</summary>
        private const double FirstLookMilliseconds = 500.0;

        /// <summary>A window whose spread stays at or below this is quiet; also the least drop into a quiet plateau.</summary>
        private const double QuietSpreadMilliAmps = 20.0;

        /// <summary>The shortest quiet stretch that counts as a plateau.</summary>
        private const double MinimumQuietMilliseconds = 300.0;

        /// <summary>Quiet runs separated by no more than this many windows are joined.</summary>
        private const int QuietGapWindows = 1;

        /// <summary>How much higher the logo plateau must sit than the first raised plateau.</summary>
        private const double LogoLiftMilliAmps = 60.0;

        /// <summary>How long after a quiet plateau the activity is judged.</summary>
        private const double BusyLookMilliseconds = 1000.0;

        /// <summary>The share of busy windows that counts as lasting activity.</summary>
        private const double BusyFraction = 0.5;

        /// <summary>A recording shorter than this cannot reach the last phase.</summary>
        private const double MinimumRunMilliseconds = 10000.0;

        /// <summary>
        /// The phases in bringing-up order, with the names each platform
        /// itself uses. Array index equals the phase number on the map.
        /// </summary>
        private static readonly string[] DefaultNames =
        {
            "Power delivery & PMIC sequence",
            "Mask ROM",
            "Stage-1 loader + DRAM init",
            "Stage-2 bootloader",
            "Kernel",
            "Userspace / Android",
        };

        /// <summary>
        /// Each platform table keeps six entries in the same order as DefaultNames, because AddSpan
        /// reads names[phase] directly and a shorter or reordered table would mislabel a phase or
        /// throw.
        /// </summary>
        private static readonly string[] MtkNames =
        {
            "PMIC → RESETB",
            "BootROM",
            "Preloader + DRAM + ATF",
            "LK + logo",
            "Kernel",
            "Android",
        };

        private static readonly string[] QualcommNames =
        {
            "PMIC → PS_HOLD",
            "PBL (boot ROM)",
            "XBL + DDR",
            "UEFI + ABL",
            "Kernel",
            "Android",
        };

        private static readonly string[] ExynosNames =
        {
            "S2MPS",
            "iROM (BL0)",
            "BL1 + BL2",
            "S-Boot / U-Boot",
            "Kernel",
            "Android init",
        };

        private static readonly string[] UnisocNames =
        {
            "SC27xx",
            "ROM code",
            "SPL",
            "U-Boot",
            "Kernel",
            "Android init",
        };

        /// <summary>
        /// The platform's own stage names, or the generic ones.
        /// </summary>
        internal static string[] PhaseNamesFor(string platform)
        {
            // Null becomes empty, and whitespace and case are ignored, so " mtk " selects the MTK
            // names; any unmatched value gets the generic names.
            var p = (platform ?? "").Trim().ToUpperInvariant();
            if (p == "MTK") return MtkNames;
            if (p == "QCOM") return QualcommNames;
            if (p == "EXYNOS") return ExynosNames;
            if (p == "UNISOC") return UnisocNames;
            return DefaultNames;
        }

        /// <summary>
        /// Needs at least two segments, since the marker searches compare each segment with the one
        /// before it; with fewer, the map comes back with one caveat, no anchors and Usable false.
        /// The call order matters: markers #1, #2 and #3 each start from the previous result,
        /// LkStart needs the logo time from LogoPlateauOnset and inserts #3b before #4, and
        /// ResolveStop reads Collapsed, so DetectCollapse must run first.
        /// </summary>
        public static BootPhaseMap Build(
            WaveSignature signature,
            BootTimeline timeline,
            CaptureMeta meta,
            SignatureParams parameters)
        {
            // A fresh map starts with a trusted baseline and both phase fields at -1, which is
            // what the caller receives on the early return below.
            var map = new BootPhaseMap();
            if (signature == null || signature.Segments == null
                || signature.Segments.Count < 2)
            {
                map.Caveats.Add("Too few segments to map anything onto a boot sequence.");
                return map;
            }
            // A missing meta is replaced by a default object so every later field read on it
            // works.
            if (meta == null) meta = new CaptureMeta();
            // Writes the capture's LCD state into the passed signature object itself; LargestStep
            // and the display checks read it back from there.
            signature.Lcd = meta.Lcd;
            var names = PhaseNamesFor(meta.Platform);
            map.PlatformName = string.IsNullOrEmpty(meta.Platform) ? "unknown platform" : meta.Platform;

            // Context caveats come first, so the list opens with how the recording was made before
            // the zero-line warning.
            AddContextCaveats(map, signature, meta);
            AddBaselineCaveat(map, signature, parameters);

            // Each search starts past the segment found before it: marker #2 looks after marker
            // #1, and marker #3 after marker #2.
            var idleOnset = FirstStepAboveIdle(map, signature);
            var preloaderOnset = PreloaderOnset(map, signature, idleOnset, parameters);
            var rippleOnset = RippleOnset(map, signature, preloaderOnset);

            int logoOnset;
            int kernelOnset = -1;
            int lkStart = -1;
            // The window-based MTK search runs only when the platform is MTK, marker #2 was found,
            // the ripple marker lies after it, and a display is expected; every other case uses
            // the largest-step rule.
            bool mtkLayout = string.Equals((meta.Platform ?? "").Trim(), "MTK", StringComparison.OrdinalIgnoreCase)
                && preloaderOnset >= 0
                && rippleOnset > preloaderOnset
                && LoadRules.DisplayExpected(signature.Lcd);
            if (mtkLayout)
            {
                double logoAtMilliseconds;
                bool logoRunsToEnd;
                logoOnset = LogoPlateauOnset(map, signature, parameters,
                                             out kernelOnset,
                                             out logoAtMilliseconds,
                                             out logoRunsToEnd);
                // LkStart runs after the logo search because it needs the logo time to accept a
                // quiet plateau that ends before it, and because it inserts #3b ahead of the #4
                // anchor the logo search has just added.
                lkStart = LkStart(map, signature, parameters, preloaderOnset,
                                  logoAtMilliseconds);
                // A plateau that only lasts to the end is taken as the logo
                // only when an LK start comes before it.
                if (logoOnset >= 0 && logoRunsToEnd && lkStart < 0)
                {
                    logoOnset = -1;
                    WithdrawLogoAnchor(map);
                }
                // A stuck-at-logo complaint with no logo step only adds a caveat; BuildMtkSpans
                // still leaves phase 2 open to the end.
                if (logoOnset < 0
                    && string.Equals((meta.Condition ?? "").Trim(), "stuck_logo", StringComparison.OrdinalIgnoreCase))
                {
                    map.Caveats.Add("The complaint says the phone stops at the logo, but no logo step is visible in the current. Phase 2 is left open by rule; do not read it as a proven DRAM fault.");
                }
            }
            else
            {
                // Outside the MTK layout, marker #4 is the largest step up and no kernel marker is
                // searched for.
                logoOnset = LargestStep(map, signature, preloaderOnset);
            }

            BuildSpans(map, signature, names, idleOnset, preloaderOnset,
                       rippleOnset, logoOnset, kernelOnset, mtkLayout, lkStart);

            // Collapse is decided before ResolveStop, which passes it on to choose the phase-4
            // checklist.
            map.Collapsed = DetectCollapse(signature, timeline, map.BaselineTrusted);
            ResolveStop(map, signature, names);
            map.Usable = map.Spans.Count > 0;
            map.KerjaTerlihat = LoadRules.RippleReaches(signature.Battery);
            return map;
        }

        /// <summary>
        /// Leaves the map untouched when LoadRules.GarisNolDipercaya accepts the signature against
        /// IdleMaxMilliAmps. Otherwise it marks the zero line untrusted and builds one warning. The
        /// warning prefers a reason from the separate leakage measurement when one exists, and
        /// falls back to the shape of the recording.
        /// </summary>
        private static void AddBaselineCaveat(
            BootPhaseMap map,
            WaveSignature signature,
            SignatureParams parameters)
        {
            if (LoadRules.GarisNolDipercaya(signature, parameters.IdleMaxMilliAmps))
                return;
            map.BaselineTrusted = false;

            // A measured leakage gives three readings, checked in order: the level never settled,
            // the level settled but is flagged LEAK_HIGH, or else the zero read with the rail off
            // is blamed.
            if (signature.Levels != null && signature.Levels.LeakMeasured)
            {
                string why;
                if (!signature.Levels.LeakSettled)
                    why = "the board's current was still climbing when the power button was pressed ("
                        + FormatMilliAmps(signature.Levels.LeakSlopeMilliAmpsPerSecond)
                        + "/s at the end of the leakage window), so there is no settled level anywhere in this file to serve as a zero line";
                else if (signature.Levels.Has("LEAK_HIGH"))
                    why = "this board was already drawing "
                        + FormatMilliAmps(signature.Levels.LeakMilliAmps)
                        + " with the rail connected and the power button UNTOUCHED, measured against a rail that was switched off in the same recording";
                else
                    why = "the tool's own zero reads "
                        + FormatMilliAmps(signature.Levels.ZeroMilliAmps)
                        + " while the rail is switched OFF — with no path to the board, that current cannot come from the board, so it is the instrument, the leads, or a switch that never opened";
                map.BaselineDoubt = "ZERO LINE NOT TRUSTED — " + why
                    + ". The tool is using " + FormatMilliAmps(signature.IdleMilliAmps)
                    + " as zero, and every marker, every phase boundary and every level below is measured from it.";
                map.Caveats.Add(map.BaselineDoubt);
                return;
            }

            // Without leakage data, the reason comes from two checks: whether an idle prefix
            // exists, and whether the idle level exceeds IdleMaxMilliAmps, where a NaN idle never
            // counts as too high. The last text is used whenever an idle prefix exists.
            bool neverAtRest = !signature.HasIdlePrefix;
            bool idleTooHigh = !double.IsNaN(signature.IdleMilliAmps)
                && signature.IdleMilliAmps > parameters.IdleMaxMilliAmps;
            string reason = neverAtRest && idleTooHigh
                ? "the recording never shows the board at rest, AND the level the tool settled on as \"idle\" is itself high"
                : neverAtRest
                    ? "the recording never shows the board at rest, so nothing in it can serve as a zero line"
                    : "the level the tool settled on as \"idle\" is too high to be a resting board";
            map.BaselineDoubt = "ZERO LINE NOT TRUSTED — " + reason
                + ". The tool is using " + FormatMilliAmps(signature.IdleMilliAmps)
                + " as zero, and every marker, every phase boundary and every level below is measured from it. On a board that draws steadily because of a fault, that number IS the fault, and the phase map is built on top of it.";
            map.Caveats.Add(map.BaselineDoubt);
        }

        /// <summary>
        /// Adds one caveat for each capture condition that limits what can be seen. The checks are
        /// independent, so several can apply at once, and none of them changes the markers.
        /// </summary>
        private static void AddContextCaveats(
            BootPhaseMap map,
            WaveSignature signature,
            CaptureMeta meta)
        {
            // The procedure is trimmed and lower-cased before comparing, so " Power_On" matches
            // power_on.
            var procedure = (meta.Procedure ?? "").Trim().ToLowerInvariant();
            if (procedure == "power_on" || procedure == "key_combo")
                map.Caveats.Add(
                    $"Procedure \"{procedure}\": PHASE 0 already happened before t=0, "
                    + "so no inrush is expected and phase 0 cannot be seen here.");
            // At most one of the three battery caveats applies, since each compares against a
            // different BatteryPresence value.
            if (meta.Battery == BatteryPresence.BmsOnly)
                map.Caveats.Add(
                    "Cell removed but the BMS board is still fitted. The tool TREATS this as ripple-readable, "
                    + "because a BMS stores about 40 uC where a cell stores 14 billion. That assumption has NOT "
                    + "yet been tested on one phone recorded both ways — every frozen/alive verdict below rests on it.");
            if (meta.Battery == BatteryPresence.Removed)
                map.Caveats.Add("Battery removed: many phones behave differently without it, and some never get past PHASE 3.");
            if (meta.Battery == BatteryPresence.Fitted)
                map.Caveats.Add("Battery fitted: the ripple that marks \"code is executing\" does not reach the probe, so ANCHOR #3 cannot be trusted here.");
            if (meta.Lcd == LcdPresence.Disconnected)
                map.Caveats.Add(
                    "The LCD was not connected. Marker #4 cannot exist, and phase 3 therefore has no display "
                    + "step to close it — this map is built from the first three markers only.");
            if (meta.Lcd == LcdPresence.Unknown)
                map.Caveats.Add("Whether the LCD was connected is not recorded, so a missing marker #4 cannot be read either way.");
            if (meta.Setup == BoardSetup.BoardOnly)
                map.Caveats.Add("A bare board draws less than an assembled phone at every stage. Do not compare its levels against an assembled one.");
            if (string.IsNullOrEmpty(meta.Platform))
                map.Caveats.Add("Platform not recorded, so the phase names below are the generic ones rather than this chipset's own.");
            // Any clipped fraction above zero earns the clipping caveat. A sample rate of zero or
            // below gives no rate caveat, while 500 Sps gives "Sample rate only 500 Sps".
            if (signature.SaturatedFraction > 0)
                map.Caveats.Add("Part of this recording is clipped at the shunt ceiling, and no step inside a clipped run can be seen at all.");
            if (signature.SampleRateSps > 0 && signature.SampleRateSps < 1000.0)
                map.Caveats.Add(
                    "Sample rate only "
                    + Math.Round(signature.SampleRateSps).ToString("0", CultureInfo.InvariantCulture)
                    + " Sps: a stretch that looks quiet may hide faster activity.");

            // The USB text names the MTK wait only for MTK. The unlocked-bootloader text has
            // separate QCOM and MTK versions plus a general one, and both string comparisons
            // ignore case.
            var platformUp = (meta.Platform ?? "").Trim().ToUpperInvariant();
            if (string.Equals(meta.UsbPc, "pc", StringComparison.OrdinalIgnoreCase))
                map.Caveats.Add(platformUp == "MTK"
                    ? "USB cable to a PC: the MTK preloader may wait up to about 10.5 s for the PC."
                    : "USB cable to a PC: the bootloader may wait for the PC.");
            if (string.Equals(meta.Bootloader, "unlocked", StringComparison.OrdinalIgnoreCase))
                map.Caveats.Add(platformUp == "QCOM"
                    ? "Bootloader unlocked: the ORANGE screen adds 10 s before the kernel."
                    : platformUp == "MTK"
                        ? "Bootloader unlocked: the orange state adds about 5 s before the kernel."
                        : "Bootloader unlocked: a warning screen adds 5 to 10 s before the kernel.");
        }

        /// <summary>
        /// Marker #1: the lowest flat plateau in the first half second after
        /// the board starts drawing above its idle level.
        /// </summary>
        private static int FirstStepAboveIdle(BootPhaseMap map, WaveSignature signature)
        {
            // Anchor #1 is added to the map whether found or not, and its segment index, or -1, is
            // returned for the later searches.
            var anchor = new PhaseAnchor();
            anchor.Number = 1;
            anchor.Text = "lowest flat plateau after the inrush — ROM stage, DRAM still off";

            // The search begins after the first spike, taken as the inrush; with no spike it
            // begins at segment 0.
            int from = 0;
            for (int s = 0; s < signature.Segments.Count; s++)
            {
                if (signature.Segments[s].Kind == SegmentKind.Spike)
                {
                    from = s + 1;
                    break;
                }
            }

            int best = -1;
            double bestLevel = double.MaxValue;
            double firstRaisedMilliseconds = double.NaN;
            for (int s = from; s < signature.Segments.Count; s++)
            {
                WaveSegment segment = signature.Segments[s];
                // A segment counts as raised only above idle plus three sigma: with idle 5 mA and
                // sigma 2 mA, a 10 mA plateau is skipped and a 12 mA one is kept. A NaN idle makes
                // this test false, so every segment counts as raised.
                if (segment.LevelMilliAmps <= signature.IdleMilliAmps + 3.0 * signature.SigmaMilliAmps)
                    continue;
                if (double.IsNaN(firstRaisedMilliseconds))
                    firstRaisedMilliseconds = segment.StartMilliseconds;
                // The look window is anchored at the first raised segment's start: if that start
                // is 120 ms, the first segment starting after 620 ms ends the search. The break
                // relies on segments being in time order.
                if (segment.StartMilliseconds > firstRaisedMilliseconds + FirstLookMilliseconds)
                    break;
                // Only plateaus compete, and the lowest level wins; other segment kinds inside the
                // window are passed over.
                if (segment.Kind == SegmentKind.Plateau && segment.LevelMilliAmps < bestLevel)
                {
                    bestLevel = segment.LevelMilliAmps;
                    best = s;
                }
            }

            if (best >= 0)
            {
                anchor.Found = true;
                anchor.Segment = best;
                anchor.AtMilliseconds = signature.Segments[best].StartMilliseconds;
                anchor.Evidence = FormatMilliAmps(bestLevel) + " for "
                    + FormatMs(signature.Segments[best].DurationMilliseconds);
            }
            else
            {
                anchor.Evidence = "no raised plateau in the first 0.5 s after the board starts drawing";
            }
            // The anchor is added even when not found, so the anchor list always opens with #1.
            map.Anchors.Add(anchor);
            return best;
        }

        /// <summary>
        /// Marker #2: the first step of at least +50% after the ROM plateau.
        /// </summary>
        private static int PreloaderOnset(
            BootPhaseMap map,
            WaveSignature signature,
            int idleOnset,
            SignatureParams parameters)
        {
            var anchor = new PhaseAnchor();
            anchor.Number = 2;
            anchor.Text = "first meaningful step up after that — the stage-1 bootloader starts";

            // Starts one past marker #1, or at segment 1 when #1 is missing, so segment k-1 always
            // exists.
            int from = idleOnset >= 0 ? idleOnset + 1 : 1;
            int onset = -1;
            for (int k = from; k < signature.Segments.Count; k++)
            {
                WaveSegment segment = signature.Segments[k];
                if (segment.Kind == SegmentKind.Spike) continue;
                // The comparison is with the segment just before the candidate, even when that one
                // is a spike; only the candidate itself must not be a spike.
                double previous = signature.Segments[k - 1].LevelMilliAmps;
                double rise = segment.LevelMilliAmps - previous;
                // Both tests must pass: a rise of half the previous level, with the level floored
                // at 1 mA so the rise is at least 0.5 mA, and a rise of eight sigma. With previous
                // 40 mA and sigma 1.5 mA the rise must reach 20 mA: 40 to 62 mA qualifies, 40 to
                // 55 mA does not.
                if (rise < 0.5 * Math.Max(previous, 1.0) || rise < 8.0 * signature.SigmaMilliAmps)
                    continue;
                onset = k;
                anchor.Found = true;
                anchor.Segment = k;
                anchor.AtMilliseconds = segment.StartMilliseconds;
                anchor.Evidence = FormatMilliAmps(previous) + " → "
                    + FormatMilliAmps(segment.LevelMilliAmps) + " at "
                    + FormatMs(segment.StartMilliseconds);
                // The first qualifying step wins, not the largest one.
                break;
            }
            if (!anchor.Found)
                anchor.Evidence = "no step of at least +50% above the ROM plateau";
            map.Anchors.Add(anchor);
            return onset;
        }

        /// <summary>
        /// Marker #3: the ripple grows well past the quiet plateau's, which
        /// means code is executing. Unreadable when the battery absorbs it.
        /// </summary>
        private static int RippleOnset(BootPhaseMap map, WaveSignature signature, int preloaderOnset)
        {
            var anchor = new PhaseAnchor();
            anchor.Number = 3;
            anchor.Text = "ripple starts growing — code is executing, not just powered";

            // When ripple cannot reach the probe, the anchor is added as unreadable and -1 is
            // returned. This keeps both the MTK layout and the ripple-based spans from being used.
            if (!LoadRules.RippleReaches(signature.Battery))
            {
                anchor.Evidence = signature.Battery == BatteryPresence.Fitted
                    ? "unreadable — the fitted cell absorbs the ripple before the probe"
                    : "unreadable — the battery state was not recorded, so the ripple cannot be trusted";
                map.Anchors.Add(anchor);
                return -1;
            }

            int from = preloaderOnset >= 0 ? preloaderOnset + 1 : 1;
            double quietRipple = double.MaxValue;
            // The quiet reference is the smallest ripple of any plateau up to and including marker
            // #2's segment; when there is no such plateau, sigma is used instead.
            for (int k = 0; k < from && k < signature.Segments.Count; k++)
            {
                if (signature.Segments[k].Kind == SegmentKind.Plateau
                    && signature.Segments[k].RippleMilliAmps < quietRipple)
                    quietRipple = signature.Segments[k].RippleMilliAmps;
            }
            if (quietRipple == double.MaxValue)
                quietRipple = signature.SigmaMilliAmps;

            for (int k = from; k < signature.Segments.Count; k++)
            {
                WaveSegment segment = signature.Segments[k];
                // Segments shorter than 10 ms cannot open marker #3.
                if (segment.DurationMilliseconds < 10.0) continue;
                // The threshold is the larger of four times the quiet ripple and eight sigma. A
                // quiet ripple of 0.5 mA with sigma 0.3 mA gives max(2.0, 2.4) = 2.4 mA, so a
                // segment with ±3 mA ripple opens marker #3.
                if (segment.RippleMilliAmps > Math.Max(quietRipple * 4.0, 8.0 * signature.SigmaMilliAmps))
                {
                    anchor.Found = true;
                    anchor.Segment = k;
                    anchor.AtMilliseconds = segment.StartMilliseconds;
                    anchor.Evidence = "±" + FormatRipple(quietRipple) + " → ±"
                        + FormatRipple(segment.RippleMilliAmps) + " at "
                        + FormatMs(segment.StartMilliseconds);
                    break;
                }
            }
            if (!anchor.Found && anchor.Evidence.Length == 0)
                anchor.Evidence = "ripple never grows past 4× the quiet plateau";
            map.Anchors.Add(anchor);
            return anchor.Segment;
        }

        /// <summary>
        /// Marker #4 on the generic path: the largest single step up after
        /// the stage-1 bootloader starts.
        /// </summary>
        private static int LargestStep(BootPhaseMap map, WaveSignature signature, int preloaderOnset)
        {
            var anchor = new PhaseAnchor();
            anchor.Number = 4;
            anchor.Text = "largest single step up — display / backlight, IF it crosses your shunt";

            // Without an expected display no step is looked for and -1 is returned, so on the path
            // without a ripple marker phase 3 is never opened.
            if (!LoadRules.DisplayExpected(signature.Lcd))
            {
                anchor.Evidence = "not applicable — the LCD was not connected for this recording, so no display step can exist";
                map.Anchors.Add(anchor);
                return -1;
            }

            int from = preloaderOnset >= 0 ? preloaderOnset + 1 : 1;
            int best = -1;
            double bestRise = 0.0;
            for (int k = from; k < signature.Segments.Count; k++)
            {
                if (signature.Segments[k].Kind == SegmentKind.Spike) continue;
                // Each non-spike segment is measured against the one just before it. A rise
                // replaces the best only when strictly larger, so on a tie the earlier step is
                // kept, and only rises above zero count.
                double rise = signature.Segments[k].LevelMilliAmps - signature.Segments[k - 1].LevelMilliAmps;
                if (rise > bestRise)
                {
                    bestRise = rise;
                    best = k;
                }
            }

            // The largest rise is checked once against eight sigma; if even that rise is too
            // small, no marker #4 is reported.
            if (best >= 0 && bestRise > 8.0 * signature.SigmaMilliAmps)
            {
                anchor.Found = true;
                anchor.Segment = best;
                anchor.AtMilliseconds = signature.Segments[best].StartMilliseconds;
                anchor.Evidence = "+" + FormatMilliAmps(bestRise) + " at "
                    + FormatMs(signature.Segments[best].StartMilliseconds);
            }
            else
            {
                anchor.Evidence = "no large single step — the backlight rail may simply not pass through your shunt";
                best = -1;
            }
            map.Anchors.Add(anchor);
            return best;
        }

        /// <summary>
        /// Markers #4 and #5 on the MediaTek path: a quiet plateau lifted
        /// above the first raised one (the logo), ended by lasting activity
        /// (the kernel start).
        /// </summary>
        private static int LogoPlateauOnset(
            BootPhaseMap map,
            WaveSignature signature,
            SignatureParams parameters,
            out int kernelOnset,
            out double logoAtMilliseconds,
            out bool logoRunsToEnd)
        {
            // Adds two anchors, #4 then #5, and fills three outputs: the kernel start segment, the
            // logo step time, and whether the logo plateau only lasts to the end. Works on
            // fixed-length windows, where window w starts at w times JendelaMs.
            var logo = new PhaseAnchor();
            logo.Number = 4;
            logo.Text = "step up onto the logo plateau — backlight on, still in the bootloader";
            var kernel = new PhaseAnchor();
            kernel.Number = 5;
            kernel.Text = "quiet logo plateau ends in lasting activity — the kernel starts";

            kernelOnset = -1;
            logoAtMilliseconds = double.NaN;
            logoRunsToEnd = false;
            int logoSegment = -1;

            // means comes from JendelaRata and spreads from JendelaSebaran, with a missing array
            // counted as empty; only windows present in both arrays are used.
            double[] means = signature.JendelaRata ?? new double[0];
            double[] spreads = signature.JendelaSebaran ?? new double[0];
            double windowMs = signature.JendelaMs;
            int windows = Math.Min(means.Length, spreads.Length);
            // Without parameters, the idle ceiling falls back to 100 mA.
            double idleMax = parameters != null ? parameters.IdleMaxMilliAmps : 100.0;

            // A quiet run counts as raised when its median window mean is at or above the idle
            // ceiling; raised[0] is then the reference plateau the logo must sit above.
            var quietRuns = QuietRuns(spreads, windows, windowMs);
            var raised = new List<int[]>();
            for (int r = 0; r < quietRuns.Count; r++)
            {
                if (Median(means, quietRuns[r][0], quietRuns[r][1]) >= idleMax)
                    raised.Add(quietRuns[r]);
            }

            // Candidates are tried from the second raised run onward, and the first one that
            // passes the lift, look-length and busy tests is taken.
            for (int v = 1; v < raised.Count; v++)
            {
                double before = Median(means, raised[0][0], raised[0][1]);
                double level = Median(means, raised[v][0], raised[v][1]);
                // The lift must be at least 60 mA over the reference plateau: a reference of 120
                // mA needs a candidate median of 180 mA or more.
                if (level < before + LogoLiftMilliAmps) continue;

                int busyFrom = raised[v][1] + 1;
                // The busy look covers round(1000 / windowMs) windows right after the candidate
                // run, cut at the end of the data, and must span at least 500 ms. With 50 ms
                // windows that is 20 windows, and at least 10 must remain.
                int busyTo = Math.Min(windows, busyFrom + (int)Math.Round(BusyLookMilliseconds / windowMs));
                if ((busyTo - busyFrom) * windowMs < FirstLookMilliseconds) continue;

                int counted = 0;
                int busy = 0;
                int meanCount = 0;
                double meanSum = 0.0;
                for (int w = busyFrom; w < busyTo; w++)
                {
                    if (!double.IsNaN(spreads[w]))
                    {
                        counted++;
                        if (spreads[w] > QuietSpreadMilliAmps) busy++;
                    }
                    if (!double.IsNaN(means[w]))
                    {
                        meanSum += means[w];
                        meanCount++;
                    }
                }
                // Activity must be both lasting and higher. At least half the non-NaN spreads must
                // be above 20 mA, and the average of the following means must be at or above the
                // plateau level. With 20 counted windows, 10 busy ones pass and 9 fail.
                if (counted == 0 || (double)busy / counted < BusyFraction
                    || meanCount == 0 || meanSum / meanCount < level)
                    continue;

                // The step onto the logo is the last upward crossing of the
                // midpoint after which the level never falls back under it.
                double midpoint = (before + level) / 2.0;
                // Defaults to the candidate run's first window, which is kept when no crossing
                // qualifies.
                int stepWindow = raised[v][0];
                // Scans from just after the reference run to the end of the candidate, skipping
                // NaN pairs. A later crossing that stays up replaces an earlier one, so dips under
                // the midpoint before the plateau move the step later. With reference 120 mA and
                // plateau 200 mA the midpoint is 160 mA.
                for (int w = raised[0][1] + 1; w <= raised[v][1]; w++)
                {
                    if (double.IsNaN(means[w - 1]) || double.IsNaN(means[w])
                        || !(means[w - 1] < midpoint && means[w] >= midpoint))
                        continue;
                    bool staysUp = true;
                    for (int x = w; x <= raised[v][1]; x++)
                    {
                        if (!double.IsNaN(means[x]) && means[x] < midpoint)
                        {
                            staysUp = false;
                            break;
                        }
                    }
                    if (staysUp) stepWindow = w;
                }

                // Window indices become times by multiplying by the window length, so window 0 is
                // taken to start at 0 ms.
                double stepMs = stepWindow * windowMs;
                double busyMs = busyFrom * windowMs;
                logoSegment = SegmentAt(signature, stepMs);
                // The kernel segment is the first one starting no earlier than half a window
                // before the busy stretch, which allows a segment boundary up to half a window
                // early.
                kernelOnset = FirstSegmentFrom(signature, busyMs - windowMs / 2.0);

                // A logo found in the windows still counts as not found when no segment covers its
                // step time.
                logo.Found = logoSegment >= 0;
                logo.Segment = logoSegment;
                logo.AtMilliseconds = stepMs;
                logo.Evidence = FormatMilliAmps(before) + " → " + FormatMilliAmps(level) + " at " + FormatMs(stepMs);
                logo.DataranMulaiMs = raised[v][0] * windowMs;
                logo.ArasMa = level;
                logo.ArasSebelumMa = before;
                logoAtMilliseconds = stepMs;

                kernel.Found = kernelOnset >= 0;
                kernel.Segment = kernelOnset;
                kernel.AtMilliseconds = busyMs;
                kernel.Evidence = "quiet " + FormatMs((raised[v][1] - raised[v][0] + 1) * windowMs)
                    + " at " + FormatMilliAmps(level) + ", then busy "
                    + ((double)busy / counted).ToString("0%", CultureInfo.InvariantCulture)
                    + " of the next " + FormatMs((busyTo - busyFrom) * windowMs)
                    + " — at " + FormatMs(busyMs);
                break;
            }

            // No hand-over seen: a lifted plateau that lasts to the end of the
            // recording is still a logo candidate.
            if (!logo.Found && raised.Count > 1)
            {
                double before = Median(means, raised[0][0], raised[0][1]);
                // The fallback scans from the latest raised run backwards. It takes one that
                // reaches the last two windows, lasts at least 500 ms and is lifted by 60 mA. Its
                // step time is simply the run's start, and no kernel marker is given.
                for (int v = raised.Count - 1; v >= 1; v--)
                {
                    if (raised[v][1] < windows - 2
                        || (raised[v][1] - raised[v][0] + 1) * windowMs < FirstLookMilliseconds)
                        continue;
                    double level = Median(means, raised[v][0], raised[v][1]);
                    if (level < before + LogoLiftMilliAmps) continue;

                    double stepMs = raised[v][0] * windowMs;
                    logoSegment = SegmentAt(signature, stepMs);
                    // If the chosen run's start falls in no segment, the fallback gives up rather
                    // than trying earlier runs.
                    if (logoSegment < 0) break;

                    logo.Found = true;
                    logo.Segment = logoSegment;
                    logo.AtMilliseconds = stepMs;
                    logo.Evidence = FormatMilliAmps(before) + " → " + FormatMilliAmps(level) + " at "
                        + FormatMs(stepMs) + ", and the plateau lasts to the end of the recording";
                    logo.DataranMulaiMs = stepMs;
                    logo.ArasMa = level;
                    logo.ArasSebelumMa = before;
                    logoAtMilliseconds = stepMs;
                    logoRunsToEnd = true;
                    break;
                }
            }

            // Texts for missing anchors are set last, so both anchors carry evidence when they are
            // added.
            if (!logo.Found)
                logo.Evidence = "no quiet plateau lifted above the earlier one and followed by lasting activity";
            if (!kernel.Found)
                kernel.Evidence = "no hand-over from a quiet logo plateau to lasting activity — the kernel start is not visible in this recording";
            map.Anchors.Add(logo);
            map.Anchors.Add(kernel);
            return logoSegment;
        }

        /// <summary>
        /// Marker #3b on the MediaTek path: the end of the quiet plateau
        /// after the preloader, taken as the LK start only when the logo step
        /// follows it.
        /// </summary>
        private static int LkStart(
            BootPhaseMap map,
            WaveSignature signature,
            SignatureParams parameters,
            int preloaderOnset,
            double logoAtMilliseconds)
        {
            // Anchor 3b reuses number 3 with its own label; it is inserted just before #4, so the
            // anchor list reads in time order.
            var anchor = new PhaseAnchor();
            anchor.Number = 3;
            anchor.Label = "3b";
            anchor.Text = "quiet plateau after the preloader ends — LK starts";

            double[] means = signature.JendelaRata ?? new double[0];
            double[] spreads = signature.JendelaSebaran ?? new double[0];
            double windowMs = signature.JendelaMs;
            int windows = Math.Min(means.Length, spreads.Length);
            double idleMax = parameters != null ? parameters.IdleMaxMilliAmps : 100.0;
            // Quiet runs count only if they end after the preloader segment's start; without a
            // valid preloader segment that start is taken as 0 ms.
            double preloaderMs = preloaderOnset >= 0 && preloaderOnset < signature.Segments.Count
                ? signature.Segments[preloaderOnset].StartMilliseconds
                : 0.0;

            int lkSegment = -1;
            // With no windows or a zero window length, no runs are searched and the look-back is
            // zero windows.
            var quietRuns = windowMs > 0 && windows > 0
                ? QuietRuns(spreads, windows, windowMs)
                : new List<int[]>();
            // The look-back spans round(300 / windowMs) windows before a run: 6 windows with 50 ms
            // windows.
            int lookBack = windowMs > 0 ? (int)Math.Round(MinimumQuietMilliseconds / windowMs) : 0;

            for (int r = 0; r < quietRuns.Count; r++)
            {
                int first = quietRuns[r][0];
                int last = quietRuns[r][1];
                if ((last + 1) * windowMs <= preloaderMs) continue;

                double level = Median(means, first, last);
                // Runs below the idle ceiling, or with no usable mean, are skipped as not raised.
                if (double.IsNaN(level) || level < idleMax) continue;

                double sum = 0.0;
                int count = 0;
                for (int w = Math.Max(0, first - lookBack); w < first; w++)
                {
                    if (!double.IsNaN(means[w]))
                    {
                        sum += means[w];
                        count++;
                    }
                }
                if (count == 0) continue;

                // busyLevel is the plain average of the non-NaN means in the look-back, and the
                // plateau must sit at least 20 mA below it. For example, 180 mA before and 150 mA
                // on the plateau qualify, while 165 mA before does not.
                double busyLevel = sum / count;
                if (busyLevel - level < QuietSpreadMilliAmps) continue;

                // From here on every branch breaks, so only the first run that passes the level
                // tests decides marker 3b.
                double endMs = (last + 1) * windowMs;
                // A run that reaches the last two windows never ends inside the recording, so it
                // cannot mark a hand-over.
                if (last >= windows - 2)
                {
                    anchor.Evidence = "quiet plateau from " + FormatMs(first * windowMs) + " at "
                        + FormatMilliAmps(level) + " never ends — the preloader never handed over";
                    break;
                }
                // The plateau must end no later than the logo step; a NaN logo time always takes
                // this branch.
                if (double.IsNaN(logoAtMilliseconds) || endMs > logoAtMilliseconds)
                {
                    anchor.Evidence = "quiet plateau ends at " + FormatMs(endMs)
                        + ", but no logo step follows it, so it is not used as a boundary";
                    break;
                }

                // The LK segment is the first one starting no earlier than half a window before
                // the plateau's end.
                lkSegment = FirstSegmentFrom(signature, endMs - windowMs / 2.0);
                anchor.Found = lkSegment >= 0;
                anchor.Segment = lkSegment;
                anchor.AtMilliseconds = endMs;
                anchor.Evidence = FormatMilliAmps(busyLevel) + " → " + FormatMilliAmps(level)
                    + " quiet from " + FormatMs(first * windowMs) + ", ends at " + FormatMs(endMs);
                anchor.DataranMulaiMs = first * windowMs;
                anchor.ArasMa = level;
                anchor.ArasSebelumMa = busyLevel;
                break;
            }

            // Evidence is still empty here only when no run passed the level tests.
            if (anchor.Evidence.Length == 0)
                anchor.Evidence = "no quiet plateau below the preloader's busy level";

            int logoIndex = map.Anchors.FindIndex(a => a.Number == 4);
            if (logoIndex < 0)
                map.Anchors.Add(anchor);
            else
                map.Anchors.Insert(logoIndex, anchor);

            return anchor.Found ? lkSegment : -1;
        }

        /// <summary>
        /// Turns a found #4 anchor back into a not-found one and clears its times and levels to
        /// NaN. The evidence is written before AtMilliseconds is cleared, because the message
        /// quotes the old step time.
        /// </summary>
        private static void WithdrawLogoAnchor(BootPhaseMap map)
        {
            for (int i = 0; i < map.Anchors.Count; i++)
            {
                PhaseAnchor anchor = map.Anchors[i];
                if (anchor.Number != 4 || !anchor.Found) continue;
                anchor.Found = false;
                anchor.Segment = -1;
                anchor.Evidence = "a high plateau lasts to the end at " + FormatMs(anchor.AtMilliseconds)
                    + ", but no LK start comes before it, so it is not taken as the logo";
                anchor.AtMilliseconds = double.NaN;
                anchor.DataranMulaiMs = double.NaN;
                anchor.ArasMa = double.NaN;
                anchor.ArasSebelumMa = double.NaN;
            }
        }

        /// <summary>
        /// Runs of quiet windows, joined across single-window gaps, that last
        /// at least <see cref="MinimumQuietMilliseconds"/>. Each run is
        /// [first window, last window].
        /// </summary>
        private static List<int[]> QuietRuns(double[] spreads, int windows, double windowMs)
        {
            var runs = new List<int[]>();
            int start = -1;
            // The loop runs one step past the last window, so a quiet run that reaches the end is
            // closed by the non-quiet step. NaN spreads count as not quiet.
            for (int w = 0; w <= windows; w++)
            {
                bool quiet = w < windows && !double.IsNaN(spreads[w]) && spreads[w] <= QuietSpreadMilliAmps;
                if (quiet)
                {
                    if (start < 0) start = w;
                }
                else
                {
                    if (start >= 0) runs.Add(new[] { start, w - 1 });
                    start = -1;
                }
            }

            var joined = new List<int[]>();
            for (int r = 0; r < runs.Count; r++)
            {
                // The gap is the number of windows between two runs, and a gap of at most one
                // joins them. [10,15] and [17,25] become [10,25], while [10,15] and [18,25] stay
                // apart. A joined run includes the gap window itself.
                if (joined.Count > 0 && runs[r][0] - joined[joined.Count - 1][1] - 1 <= QuietGapWindows)
                    joined[joined.Count - 1][1] = runs[r][1];
                else
                    joined.Add(new[] { runs[r][0], runs[r][1] });
            }

            var lasting = new List<int[]>();
            for (int r = 0; r < joined.Count; r++)
            {
                // Length is windows times window length, so with 50 ms windows a run needs at
                // least 6 windows to reach 300 ms; a zero window length keeps no run.
                if ((joined[r][1] - joined[r][0] + 1) * windowMs >= MinimumQuietMilliseconds)
                    lasting.Add(joined[r]);
            }
            return lasting;
        }

        /// <summary>
        /// Median of the non-NaN values from first to last inclusive, stopping at the array end;
        /// NaN when none remain. An even count averages the middle pair: 1, 2, 3, 4 gives 2.5.
        /// </summary>
        private static double Median(double[] values, int first, int last)
        {
            var list = new List<double>();
            for (int i = first; i <= last && i < values.Length; i++)
            {
                if (!double.IsNaN(values[i])) list.Add(values[i]);
            }
            if (list.Count == 0) return double.NaN;
            list.Sort();
            int n = list.Count;
            if (n % 2 != 1) return 0.5 * (list[n / 2 - 1] + list[n / 2]);
            return list[n / 2];
        }

        /// <summary>
        /// Index of the first segment whose half-open interval [start, end) holds the time, or -1.
        /// A time equal to a segment's end belongs to the next segment.
        /// </summary>
        private static int SegmentAt(WaveSignature signature, double milliseconds)
        {
            for (int s = 0; s < signature.Segments.Count; s++)
            {
                if (milliseconds >= signature.Segments[s].StartMilliseconds
                    && milliseconds < signature.Segments[s].EndMilliseconds)
                    return s;
            }
            return -1;
        }

        /// <summary>
        /// Lowest-indexed segment starting at or after the time, or -1 when the time lies past
        /// every start.
        /// </summary>
        private static int FirstSegmentFrom(WaveSignature signature, double milliseconds)
        {
            for (int s = 0; s < signature.Segments.Count; s++)
            {
                if (signature.Segments[s].StartMilliseconds >= milliseconds)
                    return s;
            }
            return -1;
        }

        /// <summary>
        /// Builds spans in rising phase order from the marker indices. Each phase ends one segment
        /// before the next phase starts, and the last span built runs to the final segment. Where a
        /// marker is missing, the phase before it is stretched to the end and no later phase is
        /// opened.
        /// </summary>
        private static void BuildSpans(
            BootPhaseMap map,
            WaveSignature signature,
            string[] names,
            int idleOnset,
            int preloaderOnset,
            int rippleOnset,
            int logoOnset,
            int kernelOnset,
            bool mtkLayout,
            int lkStart)
        {
            int count = signature.Segments.Count;

            // Phase 0 is everything before marker #1, or before marker #2 when #1 is missing; with
            // marker #1 at segment 0 there is no phase 0 span.
            if (idleOnset > 0)
                AddSpan(map, signature, names, 0, 0, idleOnset - 1);
            else if (idleOnset < 0 && preloaderOnset > 0)
                AddSpan(map, signature, names, 0, 0, preloaderOnset - 1);

            // Phase 1 runs from marker #1 to just before marker #2, or to the end when #2 is
            // missing.
            if (idleOnset >= 0)
                AddSpan(map, signature, names, 1, idleOnset,
                    preloaderOnset > idleOnset ? preloaderOnset - 1 : count - 1);
            else {
                // With neither marker #1 nor #2 no span is built at all, so Usable ends false.
                if (preloaderOnset < 0) {
                    return;
                }
                AddNote(map, "marker #1 NOT FOUND — phases 0 and 1 could not be told apart and are shown merged; numbering resumes at the DRAM step");
            }
            if (preloaderOnset < 0) {
                return;
            }

            // The MTK split needs the same ripple-after-preloader condition as Build's MTK layout
            // test.
            if (rippleOnset > preloaderOnset && mtkLayout)
            {
                BuildMtkSpans(map, signature, names, preloaderOnset, lkStart,
                              logoOnset, kernelOnset, count);
                return;
            }

            // On the generic path with a found ripple, marker #3 closes phase 2 and opens phase 3;
            // the largest-step marker is not used for spans here.
            if (rippleOnset > preloaderOnset)
            {
                AddSpan(map, signature, names, 2, preloaderOnset, rippleOnset - 1);
                AddNote(map, "phase 3 opened by marker #3 (ripple)");
                if (kernelOnset > rippleOnset)
                {
                    AddSpan(map, signature, names, 3, rippleOnset, kernelOnset - 1);
                    AddSpan(map, signature, names, 4, kernelOnset, count - 1);
                    AddNote(map, "phase 4 opened by marker #5 (kernel start)");
                    if (signature.DurationMilliseconds < MinimumRunMilliseconds)
                        AddNote(map, "phase 5 cannot be reached: recording shorter than 10 s");
                    return;
                }
                AddSpan(map, signature, names, 3, rippleOnset, count - 1);
                return;
            }

            // Without a ripple marker, the largest step closes phase 2; since that step is only
            // searched after marker #2, a found one always lies after it.
            AddSpan(map, signature, names, 2, preloaderOnset,
                logoOnset > preloaderOnset ? logoOnset - 1 : count - 1);

            if (logoOnset < 0) {
                return;
            }

            AddSpan(map, signature, names, 3, logoOnset, count - 1);
            // The note tells a ripple that could not reach the probe apart from one that was
            // readable but never grew.
            AddNote(map, !LoadRules.RippleReaches(signature.Battery)
                ? "phase 3 opened by marker #4 (largest step) — marker #3 was NOT READABLE because of the battery, so the DRAM stage could not be closed where it actually ends"
                : "phase 3 opened by marker #4 (largest step) — marker #3 was NOT FOUND: the ripple never grew, which is itself a finding about this board");
        }

        /// <summary>
        /// Phase 3 opens at the LK start when that lies after marker #2 and no later than the logo
        /// step, and otherwise at the logo step. Phase 4 opens at the kernel start if it comes
        /// after phase 3. Example: preloader at segment 5, LK at 9, logo at 12 and kernel at 20
        /// give phase 2 = 5–8, phase 3 = 9–19 and phase 4 = 20 to the end.
        /// </summary>
        private static void BuildMtkSpans(
            BootPhaseMap map,
            WaveSignature signature,
            string[] names,
            int preloaderOnset,
            int lkStart,
            int logoOnset,
            int kernelOnset,
            int count)
        {
            if (logoOnset <= preloaderOnset)
            {
                AddSpan(map, signature, names, 2, preloaderOnset, count - 1);
                AddNote(map, "no logo step: phase 2 is left open to the end, the preloader to LK boundary cannot be seen");
                return;
            }

            bool lkVisible = lkStart > preloaderOnset && lkStart <= logoOnset;
            int phase3Start = lkVisible ? lkStart : logoOnset;
            AddSpan(map, signature, names, 2, preloaderOnset, phase3Start - 1);
            AddNote(map, lkVisible
                ? "phase 3 opened at the LK start, the end of the quiet plateau"
                : "phase 3 opened by the logo step, the LK start was not visible");

            if (kernelOnset > phase3Start)
            {
                AddSpan(map, signature, names, 3, phase3Start, kernelOnset - 1);
                AddSpan(map, signature, names, 4, kernelOnset, count - 1);
                AddNote(map, "phase 4 opened by marker #5 (kernel start)");
                // The short-recording note is added whenever phase 4 is open and the whole trace
                // is under 10 s.
                if (signature.DurationMilliseconds < MinimumRunMilliseconds)
                    AddNote(map, "phase 5 cannot be reached: recording shorter than 10 s");
                return;
            }
            AddSpan(map, signature, names, 3, phase3Start, count - 1);
        }

        /// <summary>
        /// Appends to NumberingNote with a spaced middle dot; an empty or null note is dropped.
        /// </summary>
        private static void AddNote(BootPhaseMap map, string note)
        {
            if (string.IsNullOrEmpty(note)) return;
            map.NumberingNote = map.NumberingNote.Length == 0
                ? note
                : map.NumberingNote + "  ·  " + note;
        }

        /// <summary>
        /// Drops a span whose start is negative, lies past the last segment, or comes after its
        /// end; an end past the last segment is clamped. names[phase] must exist in the table in
        /// use.
        /// </summary>
        private static void AddSpan(
            BootPhaseMap map,
            WaveSignature signature,
            string[] names,
            int phase,
            int firstSegment,
            int lastSegment)
        {
            if (firstSegment < 0 || lastSegment < firstSegment || firstSegment >= signature.Segments.Count)
                return;
            if (lastSegment >= signature.Segments.Count)
                lastSegment = signature.Segments.Count - 1;

            var span = new PhaseSpan();
            span.Phase = phase;
            span.Name = names[phase];
            span.FirstSegment = firstSegment;
            span.LastSegment = lastSegment;
            span.StartMilliseconds = signature.Segments[firstSegment].StartMilliseconds;
            span.EndMilliseconds = signature.Segments[lastSegment].EndMilliseconds;
            map.Spans.Add(span);
        }

        /// <summary>
        /// Sets the reached phase, where the last change happened, and what a
        /// technician should check there — but only when the phone really stopped.
        /// </summary>
        private static void ResolveStop(BootPhaseMap map, WaveSignature signature, string[] names)
        {
            // With no spans nothing is set, and ReachedPhase stays -1.
            if (map.Spans.Count == 0) return;
            map.ReachedPhase = map.Spans[map.Spans.Count - 1].Phase;

            double lastChange = signature.LastChangeMilliseconds;
            // A NaN last-change time leaves StopIsReal false, StoppedAtPhase -1 and WhatToCheck
            // empty, though ReachedPhase is already set.
            if (double.IsNaN(lastChange)) return;

            int stopPhase = -1;
            // The loop does not break, so a last change on a boundary shared by two spans goes to
            // the later phase. A time outside every span falls back to the last span's phase.
            for (int i = 0; i < map.Spans.Count; i++)
            {
                if (lastChange >= map.Spans[i].StartMilliseconds && lastChange <= map.Spans[i].EndMilliseconds)
                    stopPhase = map.Spans[i].Phase;
            }
            if (stopPhase < 0)
                stopPhase = map.Spans[map.Spans.Count - 1].Phase;

            map.StopIsReal = signature.Frozen;
            map.StoppedAtPhase = map.StopIsReal ? stopPhase : -1;
            if (map.StopIsReal)
            {
                // An untrusted zero line withholds the checklist even for a frozen phone and
                // quotes BaselineDoubt instead.
                if (!map.BaselineTrusted)
                {
                    map.WhatToCheck = "NO CHECKLIST IS GIVEN FOR THIS RECORDING. " + map.BaselineDoubt
                        + " The phase number above may still be right, but nothing here can show that it is, and a checklist for the wrong phase costs more than no checklist at all. Record this board again from a state where it is genuinely at rest, and the map will stand on something.";
                    return;
                }
                map.WhatToCheck = WhatToCheckFor(stopPhase, signature, map.Collapsed);
                return;
            }
            // A phone that did not freeze splits two ways: if judgeable, it was still working when
            // the recording ended; otherwise the signature's blocking reason, if any, is quoted.
            if (signature.FrozenJudgeable)
            {
                map.WhatToCheck = "THE PHONE HAD NOT STOPPED. The recording simply ran out while it was still working. Do not read the phase above as a stopping point, and do not run the checks for it. If you need to know where it stops, record for longer.";
                return;
            }
            map.WhatToCheck = "WHETHER IT STOPPED CANNOT BE JUDGED on this recording"
                + (signature.FrozenBlockedReason.Length > 0 ? " — " + signature.FrozenBlockedReason : ".")
                + " The phase above is where the last change happened, nothing more.";
        }

        /// <summary>
        /// True when the trace rose high and then fell back below a fifth of
        /// its highest envelope level.
        /// </summary>
        private static bool DetectCollapse(WaveSignature signature, BootTimeline timeline, bool baselineTrusted)
        {
            // A collapse anomaly from the timeline decides the answer on its own, even when the
            // baseline is not trusted.
            if (timeline != null && timeline.Anomalies != null)
            {
                for (int i = 0; i < timeline.Anomalies.Count; i++)
                {
                    if (timeline.Anomalies[i].Kind == "ENVELOPE_COLLAPSE") return true;
                }
            }
            // Otherwise the envelope test runs only on a trusted baseline, since its levels are
            // measured from idle.
            if (!baselineTrusted) return false;
            if (signature.EnvelopeLevelsMilliAmps == null || signature.EnvelopeLevelsMilliAmps.Count == 0)
                return false;

            // The peak starts at zero, so envelope levels that are all zero or below give no peak
            // and no collapse.
            double peak = 0.0;
            for (int i = 0; i < signature.EnvelopeLevelsMilliAmps.Count; i++)
            {
                if (signature.EnvelopeLevelsMilliAmps[i] > peak)
                    peak = signature.EnvelopeLevelsMilliAmps[i];
            }
            if (peak <= 0.0 || double.IsNaN(signature.FinalLevelMilliAmps)) return false;

            double peakAboveIdle = peak - signature.IdleMilliAmps;
            double finalAboveIdle = signature.FinalLevelMilliAmps - signature.IdleMilliAmps;
            if (peakAboveIdle <= 0.0) return false;
            // Collapse needs the final level above idle to be under a fifth of the peak's rise,
            // with a drop larger than three sigma. Idle 10 mA, peak 410 mA and final 60 mA give 50
            // < 80 and a 350 mA drop, so the trace collapsed. A NaN idle makes the result false.
            return finalAboveIdle < 0.2 * peakAboveIdle
                && peakAboveIdle - finalAboveIdle > 3.0 * signature.SigmaMilliAmps;
        }

        /// <summary>
        /// Chooses a checklist by phase: phases 0 to 3 each have fixed text, phase 2 splits on
        /// three or more events, and any phase from 4 up depends on whether a collapse was
        /// detected.
        /// </summary>
        private static string WhatToCheckFor(int phase, WaveSignature signature, bool collapsed)
        {
            if (phase == 0)
                return "Never left inrush or idle. Check: dead rail, PMIC not starting, no clock or reset, blown fuse.";
            if (phase == 1)
                return "Flat and low forever. Check: eMMC/UFS not answering, boot partition corrupt or erased, CPU not executing. A board sitting in download mode looks exactly like this too.";
            if (phase == 2)
            {
                if (signature.EventCount >= 3)
                    return "Steps up, then resets over and over with rising amplitude. Check: DRAM training failing into a watchdog reset.";
                return "Steps up once and then freezes. Check DRAM and its supply: reballing the CPU or DRAM, a shorted VDDQ, an open DDR trace.";
            }
            if (phase == 3)
                return "Two or three steps and then frozen. Check: partition or verified-boot failure, storage read errors, the display supply.";
            if (!collapsed)
                return "Reached the kernel stage and stayed there — the current is still alive at the end. Nothing in the boot ORDER points at a fault. If the phone still misbehaves, the cause is beyond what a supply-current trace can see: display path, radio, storage content, or software.";
            return "Rises high and then collapses. Check: kernel panic, brownout under load, thermal, a peripheral rail collapsing as its driver comes up.";
        }

        /// <summary>
        /// Under one second prints whole milliseconds, otherwise seconds with up to two decimals:
        /// 850 gives "850 ms", 1250 gives "1.25 s" and 2000 gives "2 s". NaN prints a dash, and the
        /// invariant culture keeps the decimal point a dot.
        /// </summary>
        private static string FormatMs(double milliseconds)
        {
            if (double.IsNaN(milliseconds)) return "—";
            if (milliseconds < 1000.0)
                return milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
            return (milliseconds / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// One decimal place: 12.34 gives "12.3 mA"; NaN prints a dash.
        /// </summary>
        private static string FormatMilliAmps(double milliAmps)
        {
            if (double.IsNaN(milliAmps)) return "—";
            return milliAmps.ToString("0.#", CultureInfo.InvariantCulture) + " mA";
        }

        /// <summary>
        /// Two fixed decimals for ripple: 0.5 gives "0.50 mA"; NaN prints a dash.
        /// </summary>
        private static string FormatRipple(double milliAmps)
        {
            if (double.IsNaN(milliAmps)) return "—";
            return milliAmps.ToString("0.00", CultureInfo.InvariantCulture) + " mA";
        }
    }
}
