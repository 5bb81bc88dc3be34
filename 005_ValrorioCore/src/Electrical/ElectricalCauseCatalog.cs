/*
 * Maps each classified electrical state to a fixed cause id, and turns a classified result into a
 * readable statement. ElectricalCauseIds.ForState gives the id for a state. The catalog is a
 * dictionary built once, keyed by those ids; each entry holds a template with brace-delimited
 * placeholders. RenderStatement returns the rejection reasons for an unclassified result.
 * Otherwise it looks up the entry by the result's CauseId, fills the placeholders with metric
 * values in invariant culture, and may append a lower-bound note. An id outside the catalog throws
 * instead of rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valrorio.Core.Electrical;

/// <summary>The only place electrical-class cause ids may be defined.</summary>
public static class ElectricalCauseIds
{
    /// <summary>Stepped current worth analyzing as a boot.</summary>
    public const string BootAttempt = "ELEC_BOOT_ATTEMPT";
    /// <summary>Current flat and elevated with no stepped structure.</summary>
    public const string FlatElevatedDraw = "ELEC_LDO_SHORT";
    /// <summary>Repeating current surges.</summary>
    public const string RepeatingProtectionCycle = "ELEC_BUCK_PROTECTION_LOOP";
    /// <summary>Current already high immediately after power is applied.</summary>
    public const string ImmediateHighDraw = "ELEC_SUPPLY_SHORT";
    /// <summary>Current shape matches none of the known electrical patterns.</summary>
    public const string Unknown = "ELEC_UNKNOWN";

    /// <summary>The cause_id for a classified state. NotClassified has none by construction.</summary>
    public static string ForState(ElectricalState state) => state switch
    {
        ElectricalState.BootAttempt => BootAttempt,
        ElectricalState.FlatElevatedDraw => FlatElevatedDraw,
        ElectricalState.RepeatingProtectionCycle => RepeatingProtectionCycle,
        ElectricalState.ImmediateHighDraw => ImmediateHighDraw,
        ElectricalState.Unknown => Unknown,
        _ => throw new System.ArgumentOutOfRangeException(
            nameof(state),
            "ElectricalState.NotClassified has no cause_id. An unclassified result " +
            "must not be rendered as a conclusion."),
    };
}

/// <summary>One statement template in the cause catalog.</summary>
public sealed class ElectricalCauseEntry
{
    /// <summary>
    /// Add always sets this to the same id used as the dictionary key; the null! initializers only
    /// quiet nullable warnings, because Add assigns every string property.
    /// </summary>
    public string CauseId { get; set; } = null!;
    public string Label { get; set; } = null!;
    /// <summary>Template with {placeholders} for measured figures.</summary>
    public string StatementTemplate { get; set; } = null!;
    /// <summary>Whether forcing the boot analysis on this cause_id is acceptable.</summary>
    public bool AllowsBootAnalysis { get; set; }
    /// <summary>What the tool suggests measuring next; suggestion only, never executed.</summary>
    public string NextMeasurement { get; set; } = null!;
}

/// <summary>
/// Cause statements for the electrical state classifier.
/// </summary>
/// <remarks>
/// This catalog is closed. A cause_id that is not in it must not be rendered.
/// </remarks>
public static class ElectricalCauseCatalog
{
    /// <summary>Catalog version. Bump when any statement changes.</summary>
    public const string CatalogVersion = "1.0";

    /// <summary>Every entry, so a test can check the list has not been silently trimmed.</summary>
    public static IEnumerable<ElectricalCauseEntry> All => Catalog.Values;

    /// <summary>One entry by cause_id. Throws for an id that is not in the catalog.</summary>
    public static ElectricalCauseEntry Get(string causeId)
    {
        // An empty id is rejected the same way as null, with ArgumentNullException.
        if (string.IsNullOrEmpty(causeId))
            throw new ArgumentNullException(nameof(causeId));
        // The lookup is ordinal and case-sensitive because of the comparer in Build, so
        // "elec_unknown" throws here rather than matching ELEC_UNKNOWN.
        if (!Catalog.TryGetValue(causeId, out ElectricalCauseEntry entry))
            throw new KeyNotFoundException(
                "cause_id not known to the catalog: " + causeId + ". " +
                "This catalog is closed; an id that is not in it must not be rendered.");
        return entry;
    }

    /// <summary>Renders the statement for a classified result, with its measurements filled in.</summary>
    public static string RenderStatement(ElectricalStateResult result)
    {
        if (result == null)
            throw new ArgumentNullException(nameof(result));
        // This check must come before Get, because an unclassified result carries no cause to look
        // up.
        if (result.State == ElectricalState.NotClassified)
        {
            // A result that failed validation has no cause to render. Return the
            // rejection reasons, which are themselves part of the output.
            return "Capture cannot be classified: " +
                string.Join(" ", result.RejectionReasons);
        }

        // Throws KeyNotFoundException for an id outside the catalog, so an unknown id stops
        // rendering instead of producing text.
        ElectricalCauseEntry entry = Get(result.CauseId);
        ElectricalMetrics m = result.Metrics;

        // Every template goes through all thirteen replacements; a placeholder missing from a
        // template is a no-op. The leading brace keeps the names distinct: "{onset_ms}" does not
        // occur inside "{flat_onset_ms}", and "{variation}" does not occur inside
        // "{interval_variation}", so the order of these calls does not change the output.
        string s = entry.StatementTemplate;
        s = Replace(s, "{baseline_ma}", FormatOne(m.BaselineMilliAmps));
        s = Replace(s, "{median_ma}", FormatOne(m.MedianMilliAmps));
        s = Replace(s, "{peak_ma}", FormatOne(m.PeakMilliAmps));
        // Two decimals, e.g. a variation of 0.456 renders as "0.46".
        s = Replace(s, "{variation}", FormatTwo(m.RelativeVariation));
        s = Replace(s, "{event_count}", m.ExcursionCount.ToString(CultureInfo.InvariantCulture));
        // Rounded to whole milliseconds, e.g. 123.4 renders as "123".
        s = Replace(s, "{interval_ms}", FormatWhole(m.MedianIntervalMilliseconds));
        s = Replace(s, "{interval_variation}", FormatTwo(m.IntervalVariation));
        s = Replace(s, "{event_ms}", FormatOne(m.MedianExcursionMilliseconds));
        s = Replace(s, "{detrended_variation}", FormatTwo(m.DetrendedVariation));
        s = Replace(s, "{flat_onset_ms}", FormatWhole(m.FlatDrawOnsetMilliseconds));
        s = Replace(s, "{onset_ms}", FormatWhole(m.HighDrawOnsetMilliseconds));
        // The fraction is scaled before rounding, e.g. 0.876 becomes 87.6 and renders as "88",
        // which the template follows with "%".
        s = Replace(s, "{sustained_pct}", FormatWhole(m.HighDrawFraction * 100.0));
        s = Replace(s, "{active_ms}", FormatWhole(m.ActiveMilliseconds));

        // Appended after substitution, so the note follows whichever template was used.
        if (result.AmplitudeIsLowerBound)
        {
            s += " The current figures above are a lower bound — see the observability remark.";
        }

        return s;
    }

    /// <summary>
    /// Runs once, from the static field initializer at the end of the class.
    /// </summary>
    private static Dictionary<string, ElectricalCauseEntry> Build()
    {
        // Ordinal comparison keeps ids exact, so case variants never alias an entry.
        var catalog = new Dictionary<string, ElectricalCauseEntry>(StringComparer.Ordinal);

        // Only this entry passes true for allowsBootAnalysis; the other four pass false.
        Add(catalog, ElectricalCauseIds.BootAttempt,
            "Boot Attempt",
            "Current rises from a {baseline_ma} mA idle level to a {peak_ma} mA peak, relative variation {variation}, " +
            "active for {active_ms} ms. With the straight trend removed, {detrended_variation} variation remains, " +
            "so the shape is stepped and not just a ramp — this capture is worth analyzing as a boot.",
            true,
            "Continue to Comparability Gate and Boot Analysis.");

        Add(catalog, ElectricalCauseIds.FlatElevatedDraw,
            "LDO Short",
            "Current reaches {median_ma} mA in {flat_onset_ms} ms and then holds flat, " +
            "with relative variation of only {variation}. " +
            "No stepped structure anywhere in the capture, so there is no boot to observe.",
            false,
            "Check the LDO output rail to ground with the board unpowered.");

        // The template states surge amplitude as "at least" the peak, and says this layer does not
        // choose between the two explanations it names.
        Add(catalog, ElectricalCauseIds.RepeatingProtectionCycle,
            "Buck Regulator Short / PMIC Protection Loop",
            "Baseline current {baseline_ma} mA with {event_count} repeating surges. " +
            "Median interval between surges {interval_ms} ms with variation {interval_variation}, " +
            "and each surge lasts about {event_ms} ms. " +
            "Surge amplitude reads at least {peak_ma} mA. " +
            "TOOL LIMIT: a board that KEEPS TRYING TO BOOT and gives up produces exactly the same current shape " +
            "as a regulator repeatedly tripping into protection. The two cannot be told apart from current shape " +
            "alone — what separates them is amplitude rising between attempts, and at this sample rate amplitude " +
            "is not trustworthy. This layer does not pick between the two.",
            false,
            "Check the buck output rail to ground. If the board does look like it keeps trying to start, " +
            "force the boot analysis — the result will be flagged. Re-measure at a higher sample rate " +
            "if surge amplitude is needed to separate the two.");

        Add(catalog, ElectricalCauseIds.ImmediateHighDraw,
            "VBUS/VBAT Short",
            "Current reaches {median_ma} mA within {onset_ms} ms of power being applied and holds at that level for {sustained_pct}% of the capture. " +
            "Draw this high right after power-on happens before any boot stage can start.",
            false,
            "Disconnect power. Check the VBUS and VBAT lines to ground before powering up again.");

        Add(catalog, ElectricalCauseIds.Unknown,
            "Unknown Electrical State",
            "Current shape matches none of the known patterns: idle level {baseline_ma} mA, median {median_ma} mA, " +
            "peak {peak_ma} mA, relative variation {variation}, variation after the straight trend is removed {detrended_variation}. " +
            "This is a statement about the limits of the classifier, not about the board.",
            false,
            "Check the measurement setup, then re-capture. The boot analysis can be forced if you have reason to; " +
            "the result will be flagged.");
        return catalog;
    }

    /// <summary>
    /// The six parameters map one-to-one onto the entry's properties.
    /// </summary>
    private static void Add(
        Dictionary<string, ElectricalCauseEntry> catalog,
        string causeId,
        string label,
        string statementTemplate,
        bool allowsBootAnalysis,
        string nextMeasurement)
    {
        var entry = new ElectricalCauseEntry();
        entry.CauseId = causeId;
        entry.Label = label;
        entry.StatementTemplate = statementTemplate;
        entry.AllowsBootAnalysis = allowsBootAnalysis;
        entry.NextMeasurement = nextMeasurement;
        // Dictionary.Add throws on a duplicate key, so two entries with the same id would make
        // type initialization fail on first use of the catalog.
        catalog.Add(causeId, entry);
    }

    private static string Replace(string text, string placeholder, string value)
    {
        // string.Replace substitutes every occurrence of the placeholder with an ordinal match.
        return text.Replace(placeholder, value);
    }

    private static string FormatOne(double v)
    {
        // NaN or infinity renders as a dash, so a metric that could not be computed shows no
        // numeric text.
        if (double.IsNaN(v) || double.IsInfinity(v))
            return "—";
        // Invariant culture keeps '.' as the decimal mark on any host locale; one decimal, e.g.
        // 12.34 renders as "12.3".
        return v.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same non-finite handling as FormatOne, but with no decimals.
    /// </summary>
    private static string FormatWhole(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
            return "—";
        return v.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same non-finite handling as FormatOne, but with two decimals.
    /// </summary>
    private static string FormatTwo(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
            return "—";
        return v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Built once when the type initializes; All and Get both read this single dictionary.
    /// </summary>
    private static readonly Dictionary<string, ElectricalCauseEntry> Catalog = Build();
}
