using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// The boot-trace library, scored by measurable predicates.
///
/// Every pattern carries a WEIGHT per measurable; the score is the weighted
/// fraction of the available conditions that matched.
///
/// An absent measurement is not counted as a mismatch: it is written next to the
/// predicate with its reason and left out of the denominator, so a pattern is only
/// ever scored on what the file could actually measure.
///
/// Thresholds are read from PatternWeights, so the library and the Workbench
/// cannot drift apart (code.med.md).
/// </summary>
public static class PatternTable
{
    /// <summary>The three tables. The table is named plainly on the page, because
    /// a match against the wrong one is not "uncertain" — it is the wrong answer
    /// stated with confidence.</summary>
    public const string TableBoot = "BOOT";
    public const string TableBootNoInrush = "BOOT_NO_INRUSH";
    public const string TableIdle = "IDLE";

    /// <summary>
    /// A boot recording that CONTAINS a run — its own mode-dependent table.
    ///
    /// Not plain BOOT, because plain BOOT's hypothesis is "power arrives at t=0", and a
    /// power-key boot does not say that: the run window before BOOT is charging, and
    /// its rail connects a window BEFORE any edge is drawn here. Matching it against
    /// BOOT would make P7 chase a "Supply-inrush edge" that exists, three windows away,
    /// as the PMIC's 1.6 A turn-on surge — which is firmware-sequenced, not something
    /// the supply does to a board it is not powering (field report, 1.10.1).
    ///
    /// The sub-hypotheses are the pad's and the PMIC's own behaviour, not the supply's,
    /// so the predicates that test them survive.
    /// </summary>
    public const string TableRunBoot = "RUN_BOOT";

    /// <summary>The single extension point. A new pattern is one entry
    /// this method picks up and one row in the scenario manifest — no confirmation
    /// panels, no new queries.</summary>
    public static PatternResult Match(
        WaveSignature sig, BootTimeline tl, CaptureMeta meta, PatternWeights w)
    {
        var result = new PatternResult();
        // P3, P8 and the separators index Segments[0] and the last segment. Every later step
        // relies on at least one segment existing.
        if (sig == null || sig.Segments == null || sig.Segments.Count == 0)
        {
            result.NoMatchNote = "No segments — nothing to match.";
            return result;
        }
        // Defaults are filled in only after the early return, so a result with no segments never
        // reads weights or meta.
        w ??= new PatternWeights();
        meta ??= new CaptureMeta();

        ChooseTable(result, meta);
        // BOOT expects a supply inrush and RUN_BOOT expects the PMIC surge. BOOT_NO_INRUSH and
        // IDLE both map to NotApplicable, so their edge rows are unmeasured rather than failed.
        var table = result.TableName == TableBoot ? EdgeKind.Inrush
                  : result.TableName == TableRunBoot ? EdgeKind.PmicSurge
                  : EdgeKind.NotApplicable;
        // True for every table but IDLE: a recording with no boot in it gets no boot patterns.
        bool expectEdge = result.TableName != TableIdle;

        // The two branches exclude each other. A file gets either plain P1 or the P1A/P1B/P1C
        // family, never both, so the two cannot compete in one ranking.
        if (sig.Key != null && sig.Key.Usable)       // one list decides whether the pad rose
        {
            Add(result, P1A(sig, w));     // nothing held the pad up
            Add(result, P1B(sig, w));     // the pad shows the instrument did not press
            Add(result, P1C(sig, w));     // the PMIC answers no key
        }
        else
        {
            // Without a pad channel nothing measured whether the key was pressed, so
            // P1 keeps its original shape (no comparison is a plain miss —
            // "if the pad never rose, we don't know", not "the board is dead").
            Add(result, P1(sig, w));
        }
        Add(result, P2(sig, w));                 // shorted parts — not mode-dependent
        Add(result, P3(sig, w, table));          // was boot-only, so a battery recording matched nothing at all
        Add(result, P11(sig, w));                // dead-short regulator — not mode-dependent

        // Under IDLE none of P4 to P8 is added at all. They are not shown as failing; they are
        // simply absent from Ranked.
        if (expectEdge)
        {
            Add(result, P4(sig, w));             // protection cycling
            Add(result, P5(sig, w));             // boot loop
            Add(result, P6(sig, w, table));      // booted, then stopped
            Add(result, P7(sig, w, table));      // boot completed
            Add(result, P8(sig, w));             // negated: power-down
        }

        Add(result, P9(sig, w, table));          // negated: no boot in this file
        Add(result, P10(sig, w));                // unreadable measurement

        // The prior must land before Rank, because Rank sorts on the primed Score and sets twins
        // and separators from that order.
        ApplyPrior(result, meta, w);
        Rank(result, w);
        return result;
    }

    /// <summary>
    /// Which inrush a recording should contain is decided by the PROTOCOL, not by
    /// the photograph. An "idle" recording has no boot in it at all, and scoring it
    /// against a boot sequence is how it used to land on P6 "Boot stopped" (the
    /// wave's own index baseline read as "starts at idle") while its top reason
    /// cited "after-settle tail 10 mA". A skipped test is said out loud, not hidden.
    /// </summary>
    private static void ChooseTable(PatternResult result, CaptureMeta meta)
    {
        // TRIGGER is tested first and overrides both the file's own windows and the recorded
        // procedure.
        if (meta.IsTrigger)
        {
            result.TableName = TableBootNoInrush;
            result.TableReason =
                "Mode TRIGGER: the sweep started BECAUSE current crossed the threshold, so an edge at t=0 is guaranteed by the instrument, not observed on the board. Inrush predicates are switched off.";
            return;
        }

        // A file may carry windows of its own (the generator's run.json does) that say
        // what it really shows. The procedure string records what the PROTOCOL did, and
        // a protocol that ran two power-ons looks exactly like one that ran one.
        if (meta.HasWindows)
        {
            // A run that reached boot: the analysed array is the BOOT window, which
            // opens when the power key was PRESSED — so its own record (windows[phase]
            // == "run") is the only honest placement of that press. The edge observed
            // near the array's start is the PMIC's turn-on surge, not a supply inrush:
            // the supply arrived one window earlier and rose in charging. Matching this
            // file against plain BOOT made P7 complain about an edge "three windows
            // earlier", on a board the label said had updated its firmware in this very
            // run (field report, 1.10.1).
            if (meta.HasWindow("boot"))
            {
                result.TableName = TableRunBoot;
                result.TableReason =
                    "This file records a RUN with its own windows. The analysed array is the BOOT window, which opens at the moment the power key was pressed — not when supply arrived, which happened one window earlier and is recorded there. So the edge expected at t=0 is the PMIC TURN-ON SURGE, and its absence means the PMIC did not answer the key. Supply-inrush predicates are switched off: that event is outside this array by construction.";
                return;
            }

            // A run that ended before the key was ever pressed. There is nothing to
            // match against a boot list — every P7 predicate would fail on a board
            // that was never asked to boot, and P9 "not a boot recording" would carry
            // the audit hint (found on C1754, which was saved under this name).
            result.TableName = TableIdle;
            result.TableReason =
                "This file records a RUN that ended before the power key was ever pressed — its window list has no BOOT window. There is no boot here to match, so boot patterns are switched off. What was recorded is the leakage window, and it is read as a steady load, not as a failed start.";
            return;
        }

        // A null procedure becomes an empty string. That falls through every named case to
        // BOOT_NO_INRUSH with the "not recorded" reason.
        string p = (meta.Procedure ?? "").Trim().ToLowerInvariant();
        if (p == "psu_on" || p == "charge_insert")
        {
            result.TableName = TableBoot;
            result.TableReason =
                "Procedure \"" + p + "\" means power arrives at t=0, so an inrush must be there — its absence is a finding.";
            return;
        }
        if (p == "idle")
        {
            result.TableName = TableIdle;
            result.TableReason =
                "Procedure \"idle\" means nothing was done to the board, so this is not a boot recording. Boot patterns are switched off.";
            return;
        }

        // BOOT_NO_INRUSH is the table for power_on, key_combo and any unrecognised procedure
        // alike. Only the reason text differs.
        result.TableName = TableBootNoInrush;
        if (p == "power_on" || p == "key_combo")
            result.TableReason =
                "Procedure \"" + p + "\" means power was already present before t=0, so there is no inrush and that is normal.";
        else
            result.TableReason =
                "Procedure not recorded, so inrush predicates are switched off. A full table would accuse this file of missing an inrush that may never have been expected.";
    }

    // ── predicate helpers ────────────────────────────────────────────────

    private static PatternHit P1(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P1", "No current", "Power is not reaching the board — fuse or rail open.");
        Pred(h, "idle_low", w.P1IdleLow, "idle below " + Fmt(w.DeadIdleMilliAmps) + " mA",
            sig.IdleMilliAmps < w.DeadIdleMilliAmps, Fmt(sig.IdleMilliAmps) + " mA");
        Pred(h, "no_events", w.P1NoEvents, "no events at all", sig.EventCount == 0,
            sig.EventCount + " events");
        Pred(h, "final_at_idle", w.P1FinalAtIdle, "final level at idle",
            Math.Abs(sig.FinalVersusIdleMilliAmps) < 3 * sig.SigmaMilliAmps,
            Fmt(sig.FinalVersusIdleMilliAmps) + " mA above idle");
        return h;
    }

    /// <summary>THE KEY-SENSE LEVER as a pattern. The key sense is the one channel that
    /// states what the instrument ASKED for — so a file whose finding is "the key
    /// press never reached the pad" carries its own maker on P1, and the retest list
    /// stops reading as a list of suspected parts (field report, 1.10.1).</summary>
    private static void PressPredicate(PatternHit h, WaveSignature sig, double weight, bool pressWasSeen)
    {
        string id = pressWasSeen ? "press_seen" : "press_not_seen";
        string text = pressWasSeen
            ? "the pad went DOWN while the key was held"
            : "the pad did NOT go down while the key was held";

        var k = sig.Key;
        // A NaN press voltage makes the row unmeasured instead of a miss. The reason text
        // separates a key that was never pressed from one pressed with too few samples.
        if (k == null || double.IsNaN(k.PressVolts))
        {
            Unmeasured(h, id, weight, text,
                k != null && k.Has("KEY_PRESS_TIME_MISSING")
                    ? "the key was never pressed in this recording"
                    : "too few key-sense samples inside the key-hold interval");
            return;
        }

        // Only the "not seen" variant turns unmeasured when the pad never rose. The "seen" variant
        // stays measured and simply fails, because there is no press to credit.
        if (!pressWasSeen && !k.PadRose)
        {
            Unmeasured(h, id, weight, text, "the pad never rose, so it had nothing to fall from");
            return;
        }

        Pred(h, id, weight, text, pressWasSeen
            ? k.PressReachedPad
            : !k.PressReachedPad, Volts(k.RestVolts) + " at rest -> " + Volts(k.PressVolts) + " while held");
    }

    /// <summary>Did the pad rise once the rail was connected?</summary>
    private static void PadRosePredicate(PatternHit h, WaveSignature sig, double weight, bool rose)
    {
        var k = sig.Key;
        string id = rose ? "pad_rose" : "pad_never_rose";
        string text = rose ? "the power-key pad rose once the rail was connected"
                           : "the power-key pad NEVER rose after the rail was connected";
        // Only a missing key object is unmeasured here. P1A to P1C are reached only when Key is
        // usable, so k is normally present.
        if (k == null)
        {
            Unmeasured(h, id, weight, text, "this file does not record the power-key sense channel");
            return;
        }
        // A single PadRose flag serves both variants, so a given file fires exactly one of
        // pad_rose and pad_never_rose.
        Pred(h, id, weight, text, rose ? k.PadRose : !k.PadRose,
            Volts(k.RestVolts) + " above its own rail-off level");
    }

    /// <summary>P1 with the pad's word in it: the rail is connected and everything
    /// downstream of it is missing, INCLUDING the thing that holds the pad up.
    /// This is the tool's own tree — not a reading of the board's ROM. The
    /// pad is what separates it from P1, which says nothing about whether the
    /// always-on domain woke.</summary>
    private static PatternHit P1A(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P1A", "Always-on domain dead", "The rail is connected but nothing holds the power-key pad up.");
        PadRosePredicate(h, sig, w.P1aPadNeverRose, rose: false);
        Pred(h, "idle_low", w.P1aIdleLow, "idle below " + Fmt(w.DeadIdleMilliAmps) + " mA",
            sig.IdleMilliAmps < w.DeadIdleMilliAmps, Fmt(sig.IdleMilliAmps) + " mA");
        Pred(h, "no_events", w.P1aNoEvents, "no events at all", sig.EventCount == 0,
            sig.EventCount + " events");
        return h;
    }

    /// <summary>"The instrument did not press". The
    /// channels disagree about the hold, so the hold belongs to the instrument.
    /// The antecedent is live even when it is true of the instrument — a tool
    /// reading nothing is not a board reading nothing, and the finding that
    /// produces (a bad test connector) is found with a continuity meter, not a
    /// bootloader map. P1A is the other case.</summary>
    private static PatternHit P1B(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P1B", "Key press never reached the pad",
            "The tool asked for a press and the pad did not move — check the instrument before the board.");
        PadRosePredicate(h, sig, w.P1bPadRose, rose: true);
        PressPredicate(h, sig, w.P1bPressNotSeen, pressWasSeen: false);
        Pred(h, "no_events", w.P1bNoEvents, "no events at all", sig.EventCount == 0,
            sig.EventCount + " events");
        return h;
    }

    /// <summary>
    /// The pad rose and the supply connected, and nothing happened (found on :C1741,
    /// 1.11.2). The only live hit one list earlier was P1B — and that one AGREES that
    /// the pad moved, so it said "the key press never reached the pad" on a board that
    /// visibly held the keypad backlight on. P1C is antecedent disjoint from both P1
    /// and P1B ON THE PAD: here only the PMIC remains to blame, and the finding is that
    /// a firmware update has silently moved the key GPIO off what the PMIC listens to.
    /// </summary>
    private static PatternHit P1C(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P1C", "PMIC did not answer the key",
            "The press reached the PMIC and nothing started.");
        PadRosePredicate(h, sig, w.P1cPadRose, rose: true);
        PressPredicate(h, sig, w.P1cPressSeen, pressWasSeen: true);
        Pred(h, "no_events", w.P1cNoEvents, "no events at all", sig.EventCount == 0,
            sig.EventCount + " events");
        Pred(h, "final_at_idle", w.P1cFinalAtIdle, "final level at idle",
            Math.Abs(sig.FinalVersusIdleMilliAmps) < 3 * sig.SigmaMilliAmps,
            Fmt(sig.FinalVersusIdleMilliAmps) + " mA above idle");
        return h;
    }

    private static PatternHit P2(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P2", "Rail short", "Short on the main VBAT/VPH rail — the input rail itself is pulled down.");
        Pred(h, "high_draw", w.P2HighDraw, "idle draw above " + Fmt(w.HighLevelMilliAmps) + " mA",
            sig.IdleMilliAmps > w.HighLevelMilliAmps, Fmt(sig.IdleMilliAmps) + " mA idle");
        if (double.IsNaN(sig.RailSagMilliVolts))
            Unmeasured(h, "rail_sag", w.P2RailSag, "battery voltage drops more than " + Fmt(w.RailSagMilliVolts) + " mV",
                "no voltage channel in this file");
        else
            Pred(h, "rail_sag", w.P2RailSag, "battery voltage drops more than " + Fmt(w.RailSagMilliVolts) + " mV",
                sig.RailSagMilliVolts > w.RailSagMilliVolts, Fmt(sig.RailSagMilliVolts) + " mV");
        return h;
    }

    /// <summary>
    /// Dead-short REGULATED rail (short on VDD_SYS) — Section C
    /// of Diagnose Power Issues on iPhone/iPad.
    ///
    /// This is the mirror of P2. P2 says the main RAIL sagged: the battery voltage
    /// window moved. A short behind a regulator does NOT move it — the regulator
    /// current-limits and short-protects, and the input rail holds. What the sensor
    /// sees instead is a burst and then nothing: "Over-current protection triggered",
    /// switching off in tens of milliseconds at roughly 4 A. That is what BootFail.csv
    /// held before the bootability tests existed.
    ///
    /// The signature is the short-protection shape — the same one MatchResult.Shape
    /// calls hard/shortbreath: a saturated spike whose median stays low — combined
    /// with a rail that did NOT sag and a final level that did not settle high.
    /// </summary>
    private static PatternHit P11(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P11", "Regulated short",
            "Short on a regulated rail (SMPS/LDO) — the regulator current-limits and short-protect shuts it down.");

        // A cycle that spiked and then stayed far below its own level. The spike is
        // the attempt; the collapse is the protection switching off. Peak vs the
        // cycle's OWN sustained level rather than an absolute threshold, so it does
        // not depend on the capture current.
        double spike = 0;
        // The loop runs over the shorter of the two lists, so mismatched counts never index past
        // either one.
        for (int i = 0; i < sig.EventPeaksMilliAmps.Count && i < sig.EventSustainedMilliAmps.Count; i++)
        {
            double sus = sig.EventSustainedMilliAmps[i];
            // A sustained level of zero or below is skipped, which avoids a division by zero.
            // Example: a peak of 4000 mA over a sustained 200 mA gives a ratio of 20×.
            if (sus <= 0) continue;
            double ratio = sig.EventPeaksMilliAmps[i] / sus;
            if (ratio > spike) spike = ratio;
        }
        Pred(h, "spike_not_held", w.P11SpikeNotHeld,
            "an attempt spikes but never holds (peak >= " + Fmt(w.RegulatedShortSpikeRatio) + "x its own level)",
            spike >= w.RegulatedShortSpikeRatio, spike > 0 ? Fmt(spike) + "x" : "no events");

        // No rail sag — that is what separates this from P2.
        if (double.IsNaN(sig.RailSagMilliVolts))
            Unmeasured(h, "no_rail_sag", w.P11NoRailSag,
                "battery voltage holds (drop below " + Fmt(w.RailSagMilliVolts) + " mV)",
                "no voltage channel in this file");
        else
            Pred(h, "no_rail_sag", w.P11NoRailSag,
                "battery voltage holds (drop below " + Fmt(w.RailSagMilliVolts) + " mV)",
                sig.RailSagMilliVolts < w.RailSagMilliVolts,
                Fmt(sig.RailSagMilliVolts) + " mV");

        Pred(h, "low_final", w.P11LowFinal,
            "never settles into a high load (final below " + Fmt(w.HighLevelMilliAmps) + " mA above idle)",
            sig.FinalVersusIdleMilliAmps < w.HighLevelMilliAmps,
            Fmt(sig.FinalVersusIdleMilliAmps) + " mA above idle");

        Pred(h, "has_attempt", w.P11HasAttempt, "at least one power-on attempt",
            sig.EventCount >= 1, sig.EventCount + " events");

        return h;
    }

    /// <summary>
    /// The supply inrush that ought to be at t=0 given the table. A recording that
    /// expects no edge at all (BOOT_NO_INRUSH, IDLE) does not get a predicate it could
    /// not honestly pass — it gets a "not applicable" row, which still shows the reader
    /// the check existed. Under RUN_BOOT the edge is the PMIC surge instead, because
    /// that is what actually draws it there.
    /// </summary>
    private static void EdgePredicate(PatternHit h, EdgeKind table, bool present, WaveSignature sig, double wI, double wS)
    {
        if (table == EdgeKind.NotApplicable)
        {
            // The inrush weight is attached to the not-applicable row. Because the row is
            // unmeasured, that weight stays out of the denominator.
            Unmeasured(h, "edge_not_applicable", wI, "inrush / PMIC turn-on surge",
                "no edge in this recording — power was already connected before it started");
            return;
        }
        // Presence is judged from the same Inrush object under both edge kinds. Under RUN_BOOT
        // that object is what stands for the PMIC surge.
        bool seen = sig.Inrush != null;
        string actual = seen ? Fmt(sig.Inrush!.PeakMilliAmps) + " mA" : "none";
        if (table == EdgeKind.Inrush)
            Pred(h, present ? "inrush_present" : "no_inrush", wI,
                present ? "inrush present" : "no inrush",
                present ? seen : !seen, actual);
        else  // EdgeKind.PmicSurge
            Pred(h, present ? "pmic_surge_present" : "no_pmic_surge", wS,
                present ? "PMIC turn-on surge present at the key press" : "no PMIC turn-on surge at the key press",
                present ? seen : !seen, actual);
    }

    private static PatternHit P3(WaveSignature sig, PatternWeights w, EdgeKind table)
    {
        var h = NewHit("P3", "Leakage / soft short", "Leaky capacitor or IC. The magnitude points at the rail.");
        // In a recording of one thing a boot cannot have happened, so the absence of
        // an inrush is the norm and asserting it as a fail would cost every P3 its
        // score — and a Soft/LTSpice cell is defined as at least 0.50.
        Pred(h, "flat_single", w.P3FlatSingle, "one flat draw, no structure",
            sig.Segments.Count <= 2, sig.Segments.Count + " segments");
        // The second branch lets a raised idle alone pass, with no final offset, once idle exceeds
        // five times the dead-idle threshold.
        Pred(h, "above_idle", w.P3AboveIdle, "raised above idle",
            sig.FinalVersusIdleMilliAmps > 3 * sig.SigmaMilliAmps ||
                // A leak so small the run never draws something machine-wide high,
                // but this is a prolonged charging recording: its idle IS the draw,
                // and never reaching the idle plateau is the finding.
                sig.IdleMilliAmps > w.DeadIdleMilliAmps * 5,
            Fmt(sig.IdleMilliAmps) + " mA idle");
        // The drift tolerance is a fraction of the first level, with a floor of 1 mA. Example: a
        // first level of 100 mA at a fraction of 0.1 allows 10 mA of drift. A first level near 0
        // still allows 1 mA × the fraction.
        Pred(h, "ends_flat", w.P3EndsFlat, "ends where it started",
            Math.Abs(sig.Segments[sig.Segments.Count - 1].LevelMilliAmps - sig.Segments[0].LevelMilliAmps)
                <= w.FlatLevelToleranceFraction * Math.Max(Math.Abs(sig.Segments[0].LevelMilliAmps), 1),
            Fmt(sig.Segments[sig.Segments.Count - 1].LevelMilliAmps - sig.Segments[0].LevelMilliAmps) + " mA drift");
        EdgePredicate(h, table, false, sig, w.P3NoInrush, w.P3NoPmicSurge);
        return h;
    }

    /// <summary>
    /// P4, "Protection cycling": a regulator retrying at a fixed amplitude — enough
    /// events, regular spacing, a flat amplitude trend and a low duty.
    /// </summary>
    private static PatternHit P4(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P4", "Protection cycling",
            "A regulator is retrying at a FIXED amplitude.");
        Pred(h, "min_events", w.P4MinEvents, "at least " + w.MinPeriodicEvents + " events",
            sig.EventCount >= w.MinPeriodicEvents, sig.EventCount + " events");
        // A NaN spacing statistic counts as a measured miss here, not as unmeasured. Too few
        // events therefore lowers P4's score.
        Pred(h, "regular_spacing", w.P4RegularSpacing, "regular spacing, CV below " + F2(w.PeriodicIntervalCv),
            !double.IsNaN(sig.IntervalCv) && sig.IntervalCv < w.PeriodicIntervalCv,
            double.IsNaN(sig.IntervalCv) ? "not enough events" : F2(sig.IntervalCv));
        Pred(h, "amp_flat", w.P4AmpFlat, "amplitude trend flat (≈1.0)",
            !double.IsNaN(sig.AmplitudeRatio) && Math.Abs(sig.AmplitudeRatio - 1) <= w.AmplitudeFlatTolerance,
            double.IsNaN(sig.AmplitudeRatio) ? "not enough events" : F2(sig.AmplitudeRatio) + "×");
        Pred(h, "duty_low", w.P4DutyLow, "duty below " + Pct(w.ProtectionDutyMax),
            sig.DutyFraction < w.ProtectionDutyMax, Pct(sig.DutyFraction));
        return h;
    }

    private static PatternHit P5(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P5", "Boot loop", "The board keeps trying to boot and resetting.");
        Pred(h, "min_events", w.P5MinEvents, "at least " + w.MinPeriodicEvents + " events",
            sig.EventCount >= w.MinPeriodicEvents, sig.EventCount + " events");
        Pred(h, "amp_rising", w.P5AmpRising, "amplitude trend rising above " + F2(w.AmplitudeTrendRatio) + "×",
            !double.IsNaN(sig.AmplitudeRatio) && sig.AmplitudeRatio > w.AmplitudeTrendRatio,
            double.IsNaN(sig.AmplitudeRatio) ? "not enough events" : F2(sig.AmplitudeRatio) + "×");
        // A retry is not in the buffer unless boot survived to guard it. This does not
        // require an inrush: survival depends on the guard alone, so a file whose clock
        // never caught the onset still carries the retries — requiring
        // the surge again would tell the maintainer to do exactly what already happened.
        Pred(h, "attempt_structure", w.P5AttemptStructure, "each attempt has internal structure",
            sig.Segments.Count >= sig.EventCount * 3 && sig.EventCount > 0,
            sig.Segments.Count + " segments over " + sig.EventCount + " events");
        return h;
    }

    private static PatternHit P6(WaveSignature sig, PatternWeights w, EdgeKind table)
    {
        var h = NewHit("P6", "Booted, then stopped", "Boot reached a stage and stopped there.");
        EdgePredicate(h, table, true, sig, w.P6InrushPresent, w.P6PmicSurgePresent);
        Pred(h, "many_states", w.P6ManyStates, "several power states", sig.Segments.Count >= 4,
            sig.Segments.Count + " segments");
        // Example: with a fraction of 0.5 and a duration of 10000 ms, the last change must fall
        // before 5000 ms. NaN and a zero duration both fail.
        Pred(h, "last_change_early", w.P6LastChangeEarly, "last change well before the end",
            !double.IsNaN(sig.LastChangeMilliseconds) && sig.DurationMilliseconds > 0 &&
                sig.LastChangeMilliseconds < w.LastChangeEarlyFraction * sig.DurationMilliseconds,
            double.IsNaN(sig.LastChangeMilliseconds) ? "—"
                : Fmt(sig.LastChangeMilliseconds) + " of " + Fmt(sig.DurationMilliseconds) + " ms");
        // Each predicate still RESOLVES its own name, measured or not.
        if (LoadRules.RippleReaches(sig.Battery))
            Pred(h, "final_quiet", w.P6FinalQuiet, "final plateau is dead quiet",
                sig.FinalRippleMilliAmps < w.FinalActivityRippleMilliAmps,
                "±" + F2(sig.FinalRippleMilliAmps) + " mA");
        else
            // Without the current channel the ripple was never fit at all — a real
            // value here would be a default wearing a measurement's name. Said as one,
            // in the same words the pattern's own predicate uses.
            Unmeasured(h, "final_quiet", w.P6FinalQuiet, "final plateau is dead quiet",
                "ripple unreadable — battery " + sig.Battery.ToString().ToLowerInvariant());
        return h;
    }

    private static PatternHit P7(WaveSignature sig, PatternWeights w, EdgeKind table)
    {
        var h = NewHit("P7", "Boot completed", "Boot succeeded; there is a live load.");
        EdgePredicate(h, table, true, sig, w.P7InrushPresent, w.P7PmicSurgePresent);
        Pred(h, "many_states", w.P7ManyStates, "several power states", sig.Segments.Count >= 4,
            sig.Segments.Count + " segments");
        Pred(h, "ends_high", w.P7EndsHigh, "ends well above idle",
            sig.FinalVersusIdleMilliAmps > w.HighLevelMilliAmps, Fmt(sig.FinalVersusIdleMilliAmps) + " mA above idle");
        if (LoadRules.RippleReaches(sig.Battery))
            Pred(h, "final_active", w.P7FinalActive, "final state still active",
                sig.FinalRippleMilliAmps >= w.FinalActivityRippleMilliAmps, "±" + F2(sig.FinalRippleMilliAmps) + " mA");
        else
            // High draw, but proof that it is LIVE was refused by the meter — saying
            // "yes" from the amplitude alone would reconstruct the very thing this batch
            // took out of the schema.
            Unmeasured(h, "final_active", w.P7FinalActive, "final state still active",
                "ripple unreadable — battery " + sig.Battery.ToString().ToLowerInvariant());
        return h;
    }

    private static PatternHit P8(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P8", "Powering down", "Time direction — this is not a boot recording.");
        // A flat direction, 0, fails this row just like an ascending one.
        Pred(h, "down_trend", w.P8DownTrend, "starts high, ends at idle", sig.Direction < 0,
            sig.Direction < 0 ? "descending" : sig.Direction > 0 ? "ascending" : "flat");
        // The first segment must exceed the last by more than the high-level threshold, not merely
        // be larger than it.
        Pred(h, "first_above_last", w.P8FirstAboveLast, "first segment well above the last",
            sig.Segments[0].LevelMilliAmps > sig.Segments[sig.Segments.Count - 1].LevelMilliAmps + w.HighLevelMilliAmps,
            Fmt(sig.Segments[0].LevelMilliAmps) + " → " + Fmt(sig.Segments[sig.Segments.Count - 1].LevelMilliAmps) + " mA");
        Pred(h, "no_idle_prefix", w.P8NoIdlePrefix, "no idle prefix", !sig.HasIdlePrefix,
            sig.HasIdlePrefix ? "present" : "absent");
        return h;
    }

    private static PatternHit P9(WaveSignature sig, PatternWeights w, EdgeKind table)
    {
        var h = NewHit("P9", "Not a boot recording", "Charging, or a steady load — nothing is starting up.");
        Pred(h, "not_clipped", w.P9NotClipped, "not clipped at the ceiling",
            sig.SaturatedFraction <= w.PartialSaturationFraction, Pct(sig.SaturatedFraction));
        Pred(h, "high_flat", w.P9HighFlat, "high flat draw",
            sig.FinalVersusIdleMilliAmps > w.HighLevelMilliAmps && sig.Segments.Count <= 4,
            Fmt(sig.FinalVersusIdleMilliAmps) + " mA over " + sig.Segments.Count + " segments");
        EdgePredicate(h, table, false, sig, w.P9NoInrush, w.P9NoPmicSurge);
        Pred(h, "no_staircase", w.P9NoStaircase, "no staircase", sig.Segments.Count <= 4,
            sig.Segments.Count + " segments");
        return h;
    }

    /// <summary>Names a measurement that could not be trusted. Always displayed
    /// prominently and always present.</summary>
    private static PatternHit P10(WaveSignature sig, PatternWeights w)
    {
        var h = NewHit("P10", "Not readable", "Measure again with a larger shunt.");
        // Partial saturation is the open interval between the two fractions. A fully hard-short
        // fraction fails this row.
        Pred(h, "sat_partial", w.P10SatPartial, "partially saturated",
            sig.SaturatedFraction > w.PartialSaturationFraction &&
                sig.SaturatedFraction < w.HardShortSaturatedFraction,
            Pct(sig.SaturatedFraction));
        Pred(h, "sat_runs", w.P10SatRuns, "saturation broken into runs", sig.SaturatedRunCount >= 2,
            sig.SaturatedRunCount + " runs");
        return h;
    }

    // ── prior (%BW) ──────────────────────────────────────────────────────

    /// <summary>
    /// The order the predicates alone produce, top four, stated by id.
    /// </summary>
    private static List<string> TopPredicateOrder(PatternResult r)
    {
        var sorted = new List<PatternHit>(r.Ranked);
        // This sorts a copy, so r.Ranked keeps its own order for the loop in ApplyPrior and for
        // Rank.
        sorted.Sort(static (a, b) => b.Score.CompareTo(a.Score));
        var ids = new List<string>();
        for (int i = 0; i < sorted.Count && i < 4; i++)
            ids.Add(sorted[i].Id);
        return ids;
    }

    private static bool SameOrder(List<string> a, List<string> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// The complaint lifts or lowers the patterns that fit it. The score the
    /// predicates produced is kept as RawScore, and the order without the prior is
    /// stated out loud, so a reader can see exactly what the label changed.
    /// </summary>
    private static void ApplyPrior(PatternResult r, CaptureMeta meta, PatternWeights w)
    {
        string c = (meta.Condition ?? "").Trim().ToLowerInvariant();
        // With an empty or "unknown" complaint nothing is reordered. PriorNote and
        // PriorOrderWithout are left untouched.
        if (c.Length == 0 || c == "unknown") return;

        var up = new List<string>();
        var down = new List<string>();

        if (c == "bootloop")
        {
            up.Add("P5");
            down.Add("P3");
        }
        else if (c == "dead")
        {
            up.Add("P1");
            // P1A and P1B explain WHICH failure the dead case was, and either
            // one misranked beneath P3 is a measured complaint.
            // P1C too: a dead board cannot also be a PMIC that would not answer.
            up.Add("P1A");
            up.Add("P1B");
            up.Add("P1C");
            // The same family of complaint: current that never arrives (shorted parts
            // and a dead battery look alike).
            up.Add("P2");
            // P3 too: a leak or soft short is a common cause behind a dead board.
            up.Add("P3");
            // P11 too: a dead-short regulator (VDD_SYS) reads as a dead board as well.
            up.Add("P11");
            down.Add("P7");
        }
        else if (c == "stuck_logo")
        {
            up.Add("P6");
        }
        else if (c == "no_display")
        {
            up.Add("P6");
            up.Add("P7");
        }
        else if (c == "short")
        {
            up.Add("P2");
            up.Add("P3");
            // A dead short on the regulated rail is exactly what "short" says too.
            up.Add("P11");
        }
        else if (c == "charge_fault")
        {
            up.Add("P9");
        }
        else if (c == "known_good")
        {
            up.Add("P7");
        }
        else
        {
            return;   // an unrecognised condition is not a reason to reorder anything
        }

        // The pre-prior order, captured from scores the PREDICATES produced and
        // not from the reorder this very method is about to land — re-deriving it
        // from the primed ranking showed "not applied" even while the visible
        // list reordered.
        var withoutPrior = TopPredicateOrder(r);

        for (int i = 0; i < r.Ranked.Count; i++)
        {
            var hit = r.Ranked[i];
            if (up.Contains(hit.Id)) hit.PriorFactor = w.PriorUp;
            else if (down.Contains(hit.Id)) hit.PriorFactor = w.PriorDown;
            // Score is recomputed from RawScore, not from the current Score. A second pass sets
            // the same value instead of multiplying the factor in again.
            hit.Score = hit.RawScore * hit.PriorFactor;
        }

        // Only the top four ids are compared. A prior that reorders hits below fourth place leaves
        // PriorChangedOrder false.
        var primedOrder = TopPredicateOrder(r);
        r.PriorChangedOrder = !SameOrder(withoutPrior, primedOrder);
        r.PriorComplaint = c;
        r.PriorOrderWithout = new List<string>(withoutPrior);
        r.PriorNote = "Ranking is influenced by the complaint you entered (\"" + c + "\"). Without that prior the order would be: " + string.Join(" · ", withoutPrior) + ".";
        if (c == "known_good")
            r.PriorNote += " You declared this board healthy, so P7 is expected — if it does not fire, that absence is itself the finding.";
    }

    // ── ranking + disambiguation ─────────────────────────────────────────

    private static void Rank(PatternResult r, PatternWeights w)
    {
        r.Ranked.Sort(static (a, b) =>
        {
            int byScore = b.Score.CompareTo(a.Score);
            // On equal scores, ordinal id order makes the ranking repeatable. Note that "P11"
            // sorts before "P2" and "P1A" after "P1".
            return byScore != 0 ? byScore : string.CompareOrdinal(a.Id, b.Id);
        });
        SetTwins(r);   // before the floor: a suppressed twin must not be shown

        // The loop stops once ShowMax hits are shown. Hits below the floor and suppressed twins
        // are skipped and do not count toward that limit.
        for (int i = 0; i < r.Ranked.Count && r.Shown.Count < w.ShowMax; i++)
        {
            if (r.Ranked[i].Score >= w.ScoreFloor && !r.Ranked[i].SuppressedAsTwin)
                r.Shown.Add(r.Ranked[i]);
        }

        if (r.Shown.Count == 0)
        {
            // "No pattern matched" is itself a result, and it comes with the value
            // the Signature exists for.
            r.NoMatchNote =
                "This shape does not match any known pattern above " + F2(w.ScoreFloor) +
                ". The Signature below is still complete and still measured — only the interpretation is missing.";
            for (int i = 0; i < r.Ranked.Count; i++)
                if (!r.Ranked[i].SuppressedAsTwin)
                {
                    // Ranked is already sorted, so the first unsuppressed entry is the closest
                    // even though it fell below the floor.
                    r.NoMatchNote += " Closest was " + r.Ranked[i].Id + " at " + F2(r.Ranked[i].Score) + ".";
                    break;
                }
        }

        // The adjacent patterns, or one rank will be quoted as definitive while the
        // very next one scores alongside it.
        SetSeparators(r);
    }

    /// <summary>
    /// Pair two ranked patterns into twins. Three things hold together before a pair
    /// collapses:
    ///   1. their scores are equal within 0.001;
    ///   2. both could not make a measurement for the same stated reason;
    ///   3. that missing measurement carries at least 40% of the weight of one of them.
    ///
    /// The ranked list keeps both hits with their numbers; only the lower one is
    /// suppressed from the page and shown under the higher one's entry.
    /// </summary>
    private static void SetTwins(PatternResult r)
    {
        for (int i = 0; i < r.Ranked.Count; i++)
        {
            var a = r.Ranked[i];
            // A hit that already has a partner is skipped on both sides, so each hit joins at most
            // one pair. Because Ranked is sorted, the suppressed one is always the later,
            // lower-or-equal entry.
            if (a.SuppressedAsTwin || a.TwinId.Length > 0) continue;

            for (int j = i + 1; j < r.Ranked.Count; j++)
            {
                var b = r.Ranked[j];
                if (b.SuppressedAsTwin || b.TwinId.Length > 0) continue;
                // A 0.001 tolerance stands in for exact equality. Scores such as 2/3 reached
                // through different weight sums can differ in the last bits.
                if (Math.Abs(a.Score - b.Score) > 0.001) continue;   // not tied

                // Twins are matched on the unmeasured row's Actual text. That is why P6 and P7,
                // and P2 and P11, word their unmeasured reasons identically.
                string shared = SharedLevelPredicate(a, b);
                if (shared.Length == 0) continue;                    // no common measurement

                // The shared missing measurement must weigh on at least one side.
                double wa = FiredWeight(a, shared);
                double wb = FiredWeight(b, shared);
                // The pair forms when the shared missing row carries at least 40 % of either
                // side's total weight. Example: an unmeasured weight of 2 against a total of 5 is
                // exactly 0.4 × 5, so the pair forms.
                if (wa < 0.4 * TotalWeight(a) && wb < 0.4 * TotalWeight(b)) continue;    // too light on both sides

                a.TwinId = b.Id;
                a.TwinName = b.Name;
                a.TwinReason = shared;
                a.TwinWeight = Math.Max(wa, wb);   // carried for the page
                b.SuppressedAsTwin = true;
                b.TwinId = a.Id;
                b.TwinName = a.Name;
                b.TwinReason = shared;
                b.TwinWeight = a.TwinWeight;
                break;   // one pair per hit; later siblings show under THEIR own names
            }
        }
    }

    /// <summary>
    /// The stated reason of a measurement both hits could not make; when several are
    /// shared, the one carrying the most weight across the two.
    /// </summary>
    private static string SharedLevelPredicate(PatternHit a, PatternHit b)
    {
        string shared = "";
        double best = -1;
        for (int i = 0; i < a.Predicates.Count; i++)
        {
            var pa = a.Predicates[i];
            if (pa.Available || string.IsNullOrEmpty(pa.Actual)) continue;
            for (int j = 0; j < b.Predicates.Count; j++)
            {
                var pb = b.Predicates[j];
                if (pb.Available || !string.Equals(pa.Actual, pb.Actual, StringComparison.Ordinal)) continue;
                // The weight counted is the sum over all unmeasured rows on both hits that carry
                // this same reason.
                double unitWeight = FiredWeight(a, pa.Actual) + FiredWeight(b, pa.Actual);
                if (unitWeight <= best) break;        // keep the heaviest reason shared
                best = unitWeight;
                shared = pa.Actual;
                break;
            }
        }
        return shared;
    }

    /// <summary>
    /// This sums only unmeasured rows whose reason equals the given text. Measured rows never
    /// contribute, whatever their Actual says.
    /// </summary>
    private static double FiredWeight(PatternHit h, string actual)
    {
        double s = 0;
        for (int i = 0; i < h.Predicates.Count; i++)
            if (!h.Predicates[i].Available && string.Equals(h.Predicates[i].Actual, actual, StringComparison.Ordinal))
                s += h.Predicates[i].Weight;
        return s;
    }

    private static double TotalWeight(PatternHit h)
    {
        double s = 0;
        for (int i = 0; i < h.Predicates.Count; i++)
            s += h.Predicates[i].Weight;
        return s;
    }

    /// <summary>
    /// For each shown hit, name the ADJACENT shown pattern and the real predicate
    /// that separates them (two known cases, bootloop vs hard
    /// short at 0.50/0.50 and dead vs soft leak at 0.33/0.33). A twin is never the
    /// separator: telling the reader "what separates it from X" while the two are
    /// collapsed into ONE entry would break BR7's visibility rule.
    /// No quantity is invented — only a fired predicate strongly the other lacks.
    /// </summary>
    private static void SetSeparators(PatternResult r)
    {
        // Clear first: a re-render must not show a stale separator for a pattern
        // whose neighbour changed.
        for (int i = 0; i < r.Shown.Count; i++)
        {
            var hit = r.Shown[i];
            hit.Separator = "";
            hit.SeparatorOtherId = "";
            hit.SeparatorPredicateId = "";
            hit.SeparatorPredicateText = "";
            hit.SeparatorActual = "";
            // Twin entries are cleared but get no new separator, since they show as one entry.
            if (hit.TwinId.Length > 0) continue;   // twins need no separator: one entry
            var other = Neighbour(r, hit);
            if (other == null) continue;           // nothing shown directly below

            PatternPredicate? best = null;
            for (int k = 0; k < hit.Predicates.Count; k++)
            {
                var p = hit.Predicates[k];
                if (!p.Fired) continue;
                // Separators are matched by predicate id across patterns. A shared id such as
                // "no_events" that fires on both sides is therefore never a separator.
                if (FiredHas(other, p.Id)) continue;   // both fire it: not a separator
                // The strict comparison keeps the earliest of several equally weighted candidates.
                if (best == null || p.Weight > best.Weight) best = p;
            }
            if (best == null) continue;

            hit.Separator = "What separates it from " + other.Id + ": " + best.Text + " — measured " + best.Actual + ".";
            hit.SeparatorOtherId = other.Id;
            hit.SeparatorPredicateId = best.Id;
            hit.SeparatorPredicateText = best.Text;
            hit.SeparatorActual = best.Actual;
        }
    }

    /// <summary>The pattern ranked directly below <paramref name="hit"/> among those
    /// actually shown; null if it is the last shown entry.</summary>
    private static PatternHit? Neighbour(PatternResult r, PatternHit hit)
    {
        for (int i = 0; i < r.Ranked.Count; i++)
        {
            if (!ReferenceEquals(r.Ranked[i], hit)) continue;
            for (int j = i + 1; j < r.Ranked.Count; j++)
                if (!r.Ranked[j].SuppressedAsTwin && r.Shown.Contains(r.Ranked[j]))
                    return r.Ranked[j];
            return null;
        }
        return null;
    }

    private static bool FiredHas(PatternHit h, string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        for (int i = 0; i < h.Predicates.Count; i++)
            if (h.Predicates[i].Id == id && h.Predicates[i].Fired) return true;
        return false;
    }

    public static string[] SemuaId() => new[] { "P1", "P1A", "P1B", "P1C", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P11" };

    private static PatternHit NewHit(string id, string name, string meaning) =>
        new PatternHit { Id = id, Name = name, Meaning = meaning };

    private static void Pred(PatternHit h, string id, double weight, string text, bool fired, string actual)
    {
        h.Predicates.Add(new PatternPredicate
        {
            Id = id,
            Weight = weight,
            Text = text,
            Fired = fired,
            Actual = actual
        });
    }

    /// <summary>
    /// A measurement the file could not make, stated as a row rather than left out.
    /// Excluded from the denominator (Add) — an event shape cannot fail for want of
    /// a level it was built without, and a recording that began with power already
    /// present has no inrush at all, so scoring either as a miss would cost every
    /// such pattern its only chance.
    /// </summary>
    private static void Unmeasured(PatternHit h, string id, double weight, string text, string why)
    {
        // Available is set to false explicitly. This is what removes the row from the denominator
        // in Add and makes it eligible for twin matching.
        h.Predicates.Add(new PatternPredicate
        {
            Id = id,
            Weight = weight,
            Text = text,
            Fired = false,
            Available = false,
            Actual = why
        });
    }

    private static void Add(PatternResult r, PatternHit hit)
    {
        double avail = 0, fired = 0;
        for (int i = 0; i < hit.Predicates.Count; i++)
        {
            if (!hit.Predicates[i].Available) continue;
            avail += hit.Predicates[i].Weight;
            if (hit.Predicates[i].Fired) fired += hit.Predicates[i].Weight;
        }
        // The score is the weighted share of available predicates that fired; unmeasured rows
        // count in neither sum. With weights 2 (fired), 1 (not fired) and 1 (unmeasured), the
        // score is 2 / 3 ≈ 0.67. A hit whose every row is unmeasured scores 0 rather than dividing
        // by zero.
        hit.RawScore = avail > 0 ? fired / avail : 0;
        // Score starts equal to RawScore so that ApplyPrior can always rebuild it from the
        // predicate result. A prior applied twice therefore never compounds.
        hit.Score = hit.RawScore;
        r.Ranked.Add(hit);
    }

    // ── formatting ───────────────────────────────────────────────────────

    private static string Fmt(double v)
    {
        // The invariant culture keeps a decimal point on every device locale. "0.#" keeps one
        // decimal: 12.34 becomes "12.3", and 12.0 becomes "12".
        return double.IsNaN(v) ? "—" : v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string F2(double v)
    {
        return double.IsNaN(v) ? "—" : v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Pct(double v)
    {
        // The value is a fraction, so 0.125 prints as "12.5%".
        return double.IsNaN(v) ? "—" : (v * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private static string Volts(double v)
    {
        // Three decimals keep millivolt steps on the key pad visible. For example, 1.8 prints as
        // "1.800 V".
        return double.IsNaN(v) ? "—" : v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " V";
    }

    /// <summary>Which edge a table expects at t=0.</summary>
    private enum EdgeKind
    {
        NotApplicable = 0,
        Inrush = 1,
        PmicSurge = 2
    }
}
