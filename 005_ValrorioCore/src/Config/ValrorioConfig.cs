using System;
using System.Collections.Generic;
using System.Globalization;
using Valrorio.Core.Acquisition;

namespace Valrorio.Core.Config;

/// <summary>
/// All analysis parameters, one value per <see cref="ParamDescriptor"/>.
///
/// Every field that lives here used to be a <c>public const</c> inside an analysis
/// class — <c>ProfileBuilder</c>, <c>BootAnalysisService</c>, <c>ProfileComparer</c>,
/// <c>ProfileBuilder.DetectionConfidence</c>. Because they were compile-time constants,
/// changing one meant editing a file, recompiling, and re-copying the DLL to every
/// workstation. Holding the values in an object filled from a file gives the same
/// numbers at a release build and lets the UI edit them without a compile, which was
/// the whole KPI: a threshold can now be widened, narrowed, or turned off in seconds.
///
/// <para>What is a KNOWN LIMIT here. Moving the constants changed how they are SHAPED,
/// not what they ARE. <c>RoughnessRatio</c>-style misclassification was the kind of
/// numeric mistake this work started with, and &quot;it compiles and the constant
/// lives in one place now&quot; is not the same as &quot;the value is right&quot;.
/// The defaults below are the previous constant values, unchanged. They are also not
/// yet validated against every device family — that is what being able to change them
/// without a recompile is FOR, but a default nobody has argued for is still only a
/// default.</para>
///
/// <para>Mutable on purpose. The UI edits one <see cref="ValrorioConfig"/> instance in
/// place; engines should be constructed from a SNAPSHOT taken with <see cref="Clone"/>
/// when an analysis runs, so a parameter change while an analysis is in flight cannot
/// change its meaning half way through.</para>
/// </summary>
public sealed class ValrorioConfig
{
    /// <summary>
    /// The parameter catalog, read-only. Order here is the order the UI groups show.
    ///
    /// <para>Nothing here reads like a warning. Labels and explanations must sound like
    /// a technician's instrument panel, not like an error message — the software
    /// reports, it does not instruct on what to do next (DEC-008).</para>
    /// </summary>
    public static IList<ParamDescriptor> Catalog => s_catalog.AsReadOnly();

    /// <summary>Lookup by key; throws when the key was never declared in the catalog.</summary>
    public static ParamDescriptor Describe(string key)
    {
        // Dictionary.TryGetValue throws ArgumentNullException for a null key, so a null key fails
        // here before the unknown-key message is built.
        if (!s_byKey.TryGetValue(key, out ParamDescriptor? d))
            throw new ArgumentException("Unknown parameter: " + key);
        // TryGetValue returned true, so d is non-null here; the null-forgiving operator only
        // silences the nullable analysis.
        return d!;
    }

    /// <summary>True when <paramref name="key"/> is declared in the catalog.</summary>
    public static bool IsKnown(string key) => key != null && s_byKey.ContainsKey(key);

    /// <summary>Distinct group names in catalog order, for building the UI sections.</summary>
    public static List<string> Groups()
    {
        var names = new List<string>();
        // Linear Contains per row keeps first-seen order; the result follows catalog order, not
        // alphabetical order.
        for (int i = 0; i < s_catalog.Count; i++)
            if (!names.Contains(s_catalog[i].Group)) names.Add(s_catalog[i].Group);
        return names;
    }

    /// <summary>All descriptors belonging to one group, in catalog order.</summary>
    public static List<ParamDescriptor> InGroup(string group)
    {
        var result = new List<ParamDescriptor>();
        // Ordinal comparison, so a group name differing only in case or culture-specific form
        // matches nothing and the result is an empty list.
        for (int i = 0; i < s_catalog.Count; i++)
            if (string.Equals(s_catalog[i].Group, group, StringComparison.Ordinal))
                result.Add(s_catalog[i]);
        return result;
    }

    private readonly Dictionary<string, double> m_values;

    /// <summary>
    /// Private so instances come only from Defaults or Clone, both of which fill every catalog key;
    /// that is what lets Get fall back on Describe without ever returning a value for an undeclared
    /// key.
    /// </summary>
    private ValrorioConfig()
    {
        // Ordinal comparer, matching the catalog index, so a key that differs only in case is a
        // different key.
        m_values = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    /// <summary>Config filled with built-in defaults — identical to the values the analysis code used to hard-code.</summary>
    public static ValrorioConfig Defaults()
    {
        // Starts from an empty instance and writes each catalog default, so a new parameter added
        // to BuildCatalog gets its default here without any further change.
        var cfg = new ValrorioConfig();
        for (int i = 0; i < s_catalog.Count; i++)
            cfg.m_values[s_catalog[i].Key] = s_catalog[i].Default;
        return cfg;
    }

    /// <summary>Current numeric value. Throws for an unknown key rather than inventing one.</summary>
    public double Get(string key)
    {
        // Instances are only ever created with every catalog key filled, so the fallback below is
        // reached only for a key that is not in m_values; for an undeclared key Describe throws.
        if (m_values.TryGetValue(key, out double v)) return v;
        return Describe(key).Default;
    }

    /// <summary>Value rounded for <see cref="ParamKind.Integer"/> use.</summary>
    public int GetInt(string key) => (int)Math.Round(Get(key), MidpointRounding.AwayFromZero);

    /// <summary>Value for a <see cref="ParamKind.Boolean"/> parameter.</summary>
    public bool GetBool(string key) => Get(key) != 0.0;

    /// <summary>
    /// Sets a value. Throws when it is outside the parameter's range — a value that
    /// would make an analysis step throw (a zero denominator, an inverted range) has
    /// no reading of it that tells the technician anything, and the range check at the
    /// edit point is what keeps that from being possible downstream.
    ///
    /// <para>NaN and infinity are rejected explicitly: <c>value &lt; Minimum</c> with a
    /// NaN is false and would sail through.</para>
    ///
    /// <para>Negative zero is normalized to positive zero. <c>-0.0</c> is a different
    /// bit pattern from <c>0.0</c>, so without this an unchanged value could switch the
    /// fingerprint and a profile built at one setting would stop pairing with
    /// comparisons built at the other. No analyzer reads the sign: signed ranges do not
    /// exist in this catalog.</para>
    ///
    /// <para>A boolean parameter is stored as 0 or 1: any nonzero value is taken as on,
    /// before the range check.</para>
    /// </summary>
    public void Set(string key, double value)
    {
        ParamDescriptor d = Describe(key);

        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentException(d.Label + " is not a valid number.");

        // Collapsing to 0 or 1 happens before the range check, so a boolean set to 5 is stored as
        // 1 instead of being refused for exceeding its maximum of 1.
        if (d.Kind == ParamKind.Boolean)
        {
            // Nonzero means "on", 0 means "off" and nothing else.
            value = value != 0.0 ? 1.0 : 0.0;
        }

        // -0.0 and 0.0 are different bit patterns to the fingerprint.
        if (value == 0.0) value = Math.Abs(value);

        // NaN has already been refused above, so this comparison is meaningful for every value
        // that reaches it.
        if (value < d.Minimum || value > d.Maximum)
            throw new ArgumentOutOfRangeException(nameof(value),
                string.Format(CultureInfo.InvariantCulture,
                    "{0} must be between {1} and {2}; got {3}.",
                    d.Label, d.Minimum, d.Maximum, value));

        // Rounding happens after the range check, so the range is tested against the unrounded
        // value; with a maximum of 101, 101.4 passes and is stored as 101, while 101.6 is refused
        // even though it would round to 102 only after the check. Midpoints round away from zero:
        // 2.5 becomes 3, matching GetInt.
        if (d.Kind == ParamKind.Integer)
            value = Math.Round(value, MidpointRounding.AwayFromZero);

        m_values[key] = value;
    }

    /// <summary>True when the value currently held equals the catalog default.</summary>
    public bool IsDefault(string key) => Get(key) == Describe(key).Default;

    /// <summary>Number of keys whose current value differs from the catalog default.</summary>
    public int ChangedCount()
    {
        // Counts over the catalog rather than m_values, so the result is bounded by the catalog
        // size.
        int n = 0;
        for (int i = 0; i < s_catalog.Count; i++)
            if (!IsDefault(s_catalog[i].Key)) n++;
        return n;
    }

    /// <summary>
    /// Copy for an analysis to read while a later edit proceeds. An engine built from a
    /// snapshot sees one coherent parameter set for its whole run.
    /// </summary>
    public ValrorioConfig Clone()
    {
        // Reads through Get, so the copy holds exactly the catalog keys with their current values;
        // nothing in the source instance is shared with the copy.
        var copy = new ValrorioConfig();
        for (int i = 0; i < s_catalog.Count; i++)
        {
            string key = s_catalog[i].Key;
            copy.m_values[key] = Get(key);
        }
        return copy;
    }

    /// <summary>
    /// Replaces every value from <paramref name="other"/>, keeping this instance's
    /// identity. The instance itself is stored mutable in more than one place, and one
    /// of those places is the analysis immutability guard: a second instance there
    /// would leave the first pointing at values that never get checked. Replacing the
    /// contents keeps one object with a true record of what it holds.
    /// </summary>
    public void CopyFrom(ValrorioConfig other)
    {
        // Null is refused before anything is written, so a failed call leaves this instance
        // unchanged.
        if (other == null) throw new ArgumentNullException(nameof(other));
        // Values are copied one by one with no range check, so whatever the other instance holds
        // is taken as-is; Set's rules are not reapplied.
        for (int i = 0; i < s_catalog.Count; i++)
        {
            string key = s_catalog[i].Key;
            m_values[key] = other.Get(key);
        }
    }

    /// <summary>
    /// Relationships BETWEEN parameters that no single range check below can express — and every one of these
    /// was a real bug, found by stress-sweeping the pipeline against one parameter change at a time. Returns
    /// an empty list when the set is coherent. Stated in the technician's reasoning, the way every refusal
    /// message is; nothing here is a warning that nobody acts on (DEC-008).
    /// </summary>
    public List<string> Validate()
    {
        // Every rule appends its message and the method goes on, so one call reports every broken
        // relationship at once rather than the first only.
        var problems = new List<string>();

        // ---- Relationships that no range check can see, found by stress-testing the pipeline. ----
        // Every one of these was a real bug: each pair was settable, the box refused a number only when it
        // crossed its OWN endpoints, and nothing connected it to the other member of the pair.

        // The comparer blends three scores as 0..1 factors. Anything other than a sum of 1 shifts every
        // score the tool ever computes, which changes what the deviating threshold MEANS.
        double wShape = Get("compare.weight_shape");
        double wBand = Get("compare.weight_band");
        double wFeature = Get("compare.weight_feature");
        double weightSum = wShape + wBand + wFeature;
        // A tolerance of 1e-6 instead of exact equality, because decimal weights such as 0.40 +
        // 0.30 + 0.30 do not always sum to exactly 1.0 in binary floating point.
        if (Math.Abs(weightSum - 1.0) > 1e-6)
            problems.Add(string.Format(CultureInfo.InvariantCulture,
                "Shape + band + feature weights must sum to 1.000 — now {0:F3}. Any sum other than 1 " +
                "shifts the whole score scale, so the deviation threshold no longer means what it says.",
                weightSum));

        double waveSum = Get("compare.wave_in_band_weight") + Get("compare.wave_shape_weight");
        // Same tolerance as the three-way weight sum, for the same binary rounding reason.
        if (Math.Abs(waveSum - 1.0) > 1e-6)
            problems.Add(string.Format(CultureInfo.InvariantCulture,
                "Wave in-band + shape weights must sum to 1.000 — now {0:F3}.", waveSum));

        // A band whose lower end is not below its upper end is not a band — it is every healthy unit outside
        // itself.
        if (Get("profile.wave_low_percentile") >= Get("profile.wave_high_percentile"))
            problems.Add(
                "Wave band lower percentile must be smaller than its upper percentile; otherwise the " +
                "Wave profile band is inverted and every healthy unit falls outside it.");

        // If a recording can satisfy both class conditions at once, which class it lands in is decided by
        // evaluation order alone — and that order is not a property of the signal.
        double flatDrawMaxVariation = Get("elec.flat_draw_variation_max");
        double bootMinVariation = Get("elec.boot_minimum_variation");
        if (flatDrawMaxVariation >= bootMinVariation)
            problems.Add(string.Format(CultureInfo.InvariantCulture,
                "Flat-draw maximum variation ({0:F3}) must be smaller than Boot Attempt minimum variation " +
                "({1:F3}). Otherwise there is a variation range that satisfies both classes at once and the " +
                "class is decided by evaluation order, not by the current shape.",
                flatDrawMaxVariation, bootMinVariation));

        // Equal values are refused too: an interval would have to be both at least and at most the
        // same number, which leaves a single exact value no real recording hits.
        if (Get("elec.cycle_interval_min_ms") >= Get("elec.cycle_interval_max_ms"))
            problems.Add(
                "Minimum inter-excursion interval must be smaller than the maximum interval; otherwise no " +
                "interval can satisfy both and a repeating pattern is never recognized.");

        double highDrawMa = Get("elec.high_draw_ma");
        double flatDrawMinMa = Get("elec.flat_draw_min_ma");
        // Equality is refused as well, since equal thresholds leave the flat-draw class with no
        // width between its lower bound and its ceiling.
        if (flatDrawMinMa >= highDrawMa)
            problems.Add(
                "Flat-draw lower threshold must be smaller than the instantaneous high-current threshold; " +
                "the high-current threshold also serves as the ceiling of the flat-draw class, so a " +
                "reversed order leaves that class empty.");

        // A repeating excursion must come from a quiet idle; the Boot Attempt idle ceiling is the noisier one.
        if (Get("elec.idle_ceiling_ma") > Get("elec.boot_idle_ceiling_ma"))
            problems.Add(
                "Idle ceiling for a repeating pattern must not be higher than the Boot Attempt idle ceiling — " +
                "a repeating pattern requires a quieter device, not a noisier one.");

        // Feature spread has a relative floor AND an absolute floor; with both at zero a flat feature
        // produces a division by zero instead of a capped z-score.
        if (Get("profile.feature_mad_floor_fraction") == 0.0
            && Get("profile.feature_mad_floor_absolute") == 0.0)
            problems.Add(
                "Relative MAD floor and Absolute MAD floor must not both be zero: feature spread gets a " +
                "zero floor, and any feature whose units are all identical yields an infinite z-score. " +
                "Set one of them above zero.");

        // Ranges alone cannot invert this pair (0..0.5 against 0.5..1.0) except when both sit at
        // 0.5, which is exactly the equal case caught here.
        if (Get("profile.low_percentile") >= Get("profile.high_percentile"))
            problems.Add(
                "Lower percentile must be smaller than upper percentile; otherwise the reference band is " +
                "inverted and every healthy unit falls outside it.");

        // Two thresholds that must be ORDERED: a lower above the upper leaves rise and fall time undefined.
        if (Get("feature.edge_low_fraction") >= Get("feature.edge_high_fraction"))
            problems.Add(
                "Lower edge threshold must be smaller than upper edge threshold; otherwise rise time and " +
                "fall time cannot be computed.");

        // Equal is allowed, since an EARLY profile that needs as many units as a FULL one is still
        // a valid, if redundant, setting.
        if (Get("profile.minimum_units_early") > Get("profile.minimum_units_full"))
            problems.Add(
                "Minimum units for an EARLY profile must not exceed minimum units for a FULL profile.");

        // A minimum gap at or above the search window floor has no boundary position that satisfies it.
        // The equal case is excluded too.
        if (Get("detect.minimum_stage_gap_ms") >= Get("detect.search_window_floor_ms"))
            problems.Add(
                "Minimum gap between boundaries must be smaller than the search window floor; otherwise no " +
                "boundary position passes both conditions.");

        // With the defaults of 400 ms and 300 ms this passes; setting the window to 500 ms with
        // the minimum at 400 ms trips it.
        if (Get("halt.minimum_ms") < Get("halt.window_ms"))
            problems.Add(
                "Minimum flat duration must not be shorter than its assessment window width — a window " +
                "wider than the requirement can never be filled completely.");

        // The odd-width rule applies only while the median is on, so an even width is stored and
        // reported only after the filter is turned on.
        if (GetBool("signal.median_enabled"))
        {
            // GetInt rounds the stored value, and Set already rounds Integer parameters, so this
            // is the width actually used.
            int window = GetInt("signal.median_window");
            if (window % 2 == 0)
                problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "Median window width must be odd — now {0}. An even window has no middle sample, so " +
                    "the whole series shifts by half a sample against the recording time axis.", window));
        }

        // The classifier measures noise and roughness properties that a median or low-pass filter removes,
        // so conditioned samples with a filter on make the repeating-excursion class unreachable.
        if (!GetBool("acq.classifier_uses_raw_samples"))
        {
            // This rule needs both conditions together: raw samples switched off and at least one
            // filter on. Raw samples off with both filters off passes.
            if (GetBool("signal.median_enabled") || GetBool("signal.lowpass_enabled"))
                problems.Add(
                    "Classifier is set to take CONDITIONED samples while median or low-pass is on. The " +
                    "classifier measures noise and roughness properties that the filter removes by " +
                    "construction, so the repeating-excursion class will never be recognized again and its " +
                    "recordings fall to Unknown. Turn raw samples back on, or turn the filter off.");
        }

        // The catalog range for this parameter is 0..Count-1 when the catalog is built, so the
        // bounds test here covers a catalog that has shrunk since the value was stored.
        int activeIndex = GetInt("acq.active_profile_index");
        if (activeIndex < 0 || activeIndex >= AcquisitionProfileCatalog.Count)
        {
            problems.Add(string.Format(CultureInfo.InvariantCulture,
                "Acquisition mode index {0} is outside the mode catalog.", activeIndex));
        }
        else
        {
            AcquisitionProfile mode = AcquisitionProfileCatalog.AtIndex(activeIndex);
            // The index can be in range and still point at a mode that cannot be selected yet;
            // that is reported with the mode's own reason text.
            if (!mode.IsAvailable)
                problems.Add("Acquisition mode \"" + mode.Name + "\" is not available yet. " + mode.UnavailableReason);
        }

        // Equal intervals are allowed; only a conditions interval shorter than the drain interval
        // is refused.
        if (Get("acq.conditions_interval_ms") < Get("acq.drain_interval_ms"))
            problems.Add(
                "Conditions update interval must not be tighter than the queue drain interval — updating " +
                "faster than the data arrives only shows the same number over and over.");

        // An empty list means every relationship holds; single-value ranges are enforced by Set,
        // not here.
        return problems;
    }

    /// <summary>
    /// The parameters that change what an existing profile or comparison means once they
    /// differ from the ones it was built with: every catalog parameter marked
    /// <see cref="ParamDescriptor.AffectsFeatures"/> (signal conditioning excluded), plus
    /// the conditioning settings themselves, sorted by key.
    ///
    /// <para>These parameters are what enter <see cref="FeatureFingerprint"/>. The rest of
    /// the catalog is threshold, scoring and aggregation: it changes the verdict on data
    /// nothing has been re-derived from. The list is maintained by hand, so a future
    /// parameter that changes what a profile measures needs its descriptor marked.</para>
    /// </summary>
    public List<KeyValuePair<string, double>> FeatureParameters()
    {
        var list = new List<KeyValuePair<string, double>>();
        for (int i = 0; i < s_catalog.Count; i++)
        {
            // Conditioning keys are skipped here even though they are marked AffectsFeatures,
            // because they are added below in the form SignalConditioningSettings produces; taking
            // them from both places would list each one twice.
            if (SignalConditioningSettings.IsConditioningParameter(s_catalog[i].Key)) continue;
            if (!s_catalog[i].AffectsFeatures) continue;
            list.Add(new KeyValuePair<string, double>(s_catalog[i].Key, Get(s_catalog[i].Key)));
        }
        // The conditioning settings enter through SignalConditioningSettings, so a
        // switch toggled after a profile was built is still caught (M-71).
        list.AddRange(SignalConditioningSettings.FromConfig(this).ToFeatureParameters());
        // Sorted by ordinal key so the fingerprint does not depend on catalog order or on the
        // order SignalConditioningSettings returns its pairs.
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }

    /// <summary>
    /// Stable fingerprint of <see cref="FeatureParameters"/>.
    /// </summary>
    public string FeatureFingerprint() => HashPairs(FeatureParameters());

    /// <summary>
    /// Stable fingerprint of the ENTIRE parameter set, sorted by key. This one is stored
    /// with a finished analysis and replayed when the result is re-derived, so a profile
    /// can be rebuilt under THE SAME parameters the results were actually produced under.
    /// <para>
    /// Hashed with FNV-1a over the invariant <c>R</c> text of each value rather than
    /// <see cref="string.GetHashCode()"/>, which is salted differently in each process
    /// on .NET Core or later (DEC-012).
    /// </para>
    /// </summary>
    public string ConfigFingerprint()
    {
        // Every catalog key, including the ones that do not affect features, so any edit at all
        // changes this fingerprint.
        var pairs = new List<KeyValuePair<string, double>>();
        for (int i = 0; i < s_catalog.Count; i++)
            pairs.Add(new KeyValuePair<string, double>(s_catalog[i].Key, Get(s_catalog[i].Key)));
        // Ordinal sort, the same order FeatureParameters and FingerprintOf use, so equal sets
        // always hash equally.
        pairs.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return HashPairs(pairs);
    }

    /// <summary>
    /// The feature parameters that differ between <paramref name="stored"/> and the
    /// current values — one entry per missing, unexpected, or changed key. Missing and
    /// changed keys come first in key order, keys only present in
    /// <paramref name="stored"/> follow in stored order. Empty when they match.
    ///
    /// <para>The fingerprint refuses any disagreement; this tells a technician
    /// <i>which</i> one. The two are compared value for value rather than by hash.</para>
    /// </summary>
    public List<FeatureParameterDifference> CompareFeatureParameters(List<KeyValuePair<string, double>>? stored)
    {
        var diffs = new List<FeatureParameterDifference>();
        // Both passes compare against this one list, so a parameter added to the catalog and
        // marked AffectsFeatures shows up as missing from older stored sets.
        List<KeyValuePair<string, double>> current = FeatureParameters();

        for (int i = 0; i < current.Count; i++)
        {
            string key = current[i].Key;
            bool found = false;
            // Only read when found is true; the zero here is never reported.
            double storedValue = 0.0;
            if (stored != null)
            {
                for (int j = 0; j < stored.Count; j++)
                {
                    if (!string.Equals(stored[j].Key, key, StringComparison.Ordinal)) continue;
                    found = true;
                    storedValue = stored[j].Value;
                    break;
                }
            }
            if (!found)
            {
                // NaN marks "no stored value", so a consumer can tell a missing key apart from a
                // stored zero.
                diffs.Add(new FeatureParameterDifference(key, double.NaN, current[i].Value));
            }
            else if (storedValue != current[i].Value)
            {
                diffs.Add(new FeatureParameterDifference(key, storedValue, current[i].Value));
            }
        }

        // A null stored list reports every current key as missing in the first pass and adds
        // nothing in this one.
        if (stored != null)
        {
            for (int i = 0; i < stored.Count; i++)
            {
                bool known = false;
                for (int j = 0; j < current.Count; j++)
                {
                    if (!string.Equals(current[j].Key, stored[i].Key, StringComparison.Ordinal)) continue;
                    known = true;
                    break;
                }
                // Here NaN marks "no current value", the opposite side of the missing-key case
                // above.
                if (!known)
                {
                    diffs.Add(new FeatureParameterDifference(stored[i].Key, stored[i].Value, double.NaN));
                }
            }
        }

        return diffs;
    }

    /// <summary>Stable fingerprint of the given parameter set; see FeatureFingerprint.</summary>
    public static string FingerprintOf(List<KeyValuePair<string, double>>? parameters)
    {
        // A null list hashes the same as an empty one, so both compare equal to each other and to
        // nothing else.
        if (parameters == null) return HashPairs(new List<KeyValuePair<string, double>>());
        // Sorts a copy, so the caller's list keeps its order.
        var sorted = new List<KeyValuePair<string, double>>(parameters);
        sorted.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return HashPairs(sorted);
    }

    private static string HashPairs(List<KeyValuePair<string, double>> sorted)
    {
        // The text is key=value; per pair in the order given, so callers must pass the list
        // already sorted by key or the same set yields a different fingerprint. The "R" format
        // round-trips the double, so two values that differ only in the last bit still produce
        // different text.
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < sorted.Count; i++)
            sb.Append(sorted[i].Key).Append('=').Append(sorted[i].Value.ToString("R", CultureInfo.InvariantCulture)).Append(';');

        // FNV-1a 64-bit offset basis; the prime below is the matching FNV 64-bit prime. Changing
        // either constant changes every stored fingerprint, so existing profiles would stop
        // pairing with comparisons made after the change.
        ulong h = 14695981039346656037UL;
        string s = sb.ToString();
        // Each UTF-16 char is fed as two bytes so that characters outside Latin-1 still affect the
        // hash; hashing only the low byte would make two keys differing only in their high byte
        // collide.
        for (int i = 0; i < s.Length; i++)
        {
            // Two bytes per char, low byte then high byte.
            h ^= (byte)(s[i] & 0xFF);
            h *= 1099511628211UL;
            h ^= (byte)((s[i] >> 8) & 0xFF);
            h *= 1099511628211UL;
        }
        // Always sixteen lowercase hex digits, zero-padded, so fingerprints compare as plain
        // strings regardless of the hash value's magnitude.
        return h.ToString("x16", CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, ParamDescriptor> BuildIndex(List<ParamDescriptor> catalog)
    {
        var map = new Dictionary<string, ParamDescriptor>(StringComparer.Ordinal);
        for (int i = 0; i < catalog.Count; i++)
        {
            // Stops at the first repeat; without this a later entry would silently replace an
            // earlier one and the UI would show a parameter that Get never returns.
            if (map.ContainsKey(catalog[i].Key))
                throw new InvalidOperationException("Duplicate parameter key: " + catalog[i].Key);
            map[catalog[i].Key] = catalog[i];
        }
        return map;
    }

    /// <summary>
    /// Positional arguments in the order key, group, label, unit, kind, default, minimum, maximum,
    /// affectsFeatures, explanation; the numbers in each call below follow that order.
    /// </summary>
    private static void Add(List<ParamDescriptor> list,
                            string key, string group, string label, string unit, ParamKind kind,
                            double dflt, double min, double max, bool affectsFeatures, string explanation)
    {
        list.Add(new ParamDescriptor
        {
            Key = key, Group = group, Label = label, Unit = unit, Kind = kind,
            Default = dflt, Minimum = min, Maximum = max,
            AffectsFeatures = affectsFeatures, Explanation = explanation
        });
    }

    /// <summary>
    /// A default outside its own minimum and maximum is not checked here; Set refuses such a value,
    /// but Defaults writes it straight in.
    /// </summary>
    private static List<ParamDescriptor> BuildCatalog()
    {
        // Catalog order is UI order: groups appear in the order their first parameter is added
        // here.
        var c = new List<ParamDescriptor>();

        // ---- Stage Detection ----------------------------------------------------------------
        Add(c, "detect.search_window_mad_multiple", "Stage Detection",
            "Search window width", "x MAD", ParamKind.Real, 4.0, 1.0, 20.0, false,
            "How far from the expected position a boundary is still searched, in multiples of the position spread of normal units. Too small: a slightly shifted stage is reported as not observed. Too large: boundaries of other stages get caught too.");

        Add(c, "detect.search_window_floor_ms", "Stage Detection",
            "Window width floor", "ms", ParamKind.Real, 50.0, 5.0, 2000.0, false,
            "Minimum search window width, and also the largest global shift that can still be tracked. If the whole boot shifts further than this number, no boundary is caught and every stage falls to undetermined.");

        Add(c, "detect.minimum_stage_gap_ms", "Stage Detection",
            "Minimum gap between boundaries", "ms", ParamKind.Real, 2.0, 0.1, 100.0, false,
            "Keeps two stages from landing on the same point.");

        // ---- Boot Halt Detection ------------------------------------------------------------
        Add(c, "halt.window_ms", "Boot Halt Detection",
            "Assessment window width", "ms", ParamKind.Real, 300.0, 50.0, 5000.0, false,
            "Length of the segment judged flat or not.");

        Add(c, "halt.tolerance_ma", "Boot Halt Detection",
            "Flatness tolerance", "mA", ParamKind.Real, 8.0, 0.1, 500.0, false,
            "Maximum deviation still counted as flat. Must be above board noise; below it, no recording is ever declared halted.");

        Add(c, "halt.minimum_ms", "Boot Halt Detection",
            "Minimum flat duration", "ms", ParamKind.Real, 400.0, 50.0, 10000.0, false,
            "How long current must stay flat before a halt may be declared. Too short: a normal gap between stages reads as a halted boot.");

        // ---- Feature Extraction ---------------------------------------------------------------
        Add(c, "feature.minimum_samples_for_slope", "Feature Extraction",
            "Minimum samples for slope features", "samples", ParamKind.Integer, 20.0, 3.0, 5000.0, true,
            "Below this, rise time, fall time, and maximum slope are marked NOT AVAILABLE, not computed. Lowering it produces numbers that are really just sample-period rounding — and those numbers look like findings.");

        Add(c, "feature.edge_excursion_noise_multiple", "Feature Extraction",
            "Edge-to-noise ratio", "x", ParamKind.Real, 20.0, 1.0, 200.0, true,
            "Peak-to-trough range must be this many times the noise before an edge counts as present. On a sweep of 100 synthetic normal units, lowering this number marked 55 HEALTHY units as deviating, all of them from rise/fall times computed off noise.");

        // With the defaults, 0.10 and 0.90 give the usual 10–90% rise and fall time.
        Add(c, "feature.edge_low_fraction", "Feature Extraction",
            "Lower edge threshold", "fraction", ParamKind.Real, 0.10, 0.01, 0.49, true,
            "Start point of the rise/fall time measurement, as a fraction of the edge range. Industry standard 0.10.");

        Add(c, "feature.edge_high_fraction", "Feature Extraction",
            "Upper edge threshold", "fraction", ParamKind.Real, 0.90, 0.51, 0.99, true,
            "End point of the rise/fall time measurement. Industry standard 0.90.");

        // ---- Comparison ------------------------------------------------------------------------
        Add(c, "compare.dtw_band_fraction", "Comparison",
            "DTW band width", "fraction", ParamKind.Real, 0.10, 0.01, 1.0, false,
            "How far the shape may run ahead or behind, as a fraction of stage duration. Near 1 means DTW is almost unconstrained, and the similarity score stops meaning anything because almost anything can be mapped onto anything.");

        Add(c, "compare.feature_z_scale", "Comparison",
            "Feature distance clamp scale", "z", ParamKind.Real, 4.0, 0.5, 50.0, false,
            "At how many z the feature distance counts as maximal. Raising it keeps large deviations distinguishable from each other; lowering it makes every large deviation look equally bad.");

        // With the defaults 0.40 + 0.30 + 0.30 = 1.00, the sum Validate demands.
        Add(c, "compare.weight_shape", "Comparison",
            "Shape weight", "", ParamKind.Real, 0.40, 0.0, 1.0, false,
            "All three weights MUST sum to 1.000.");

        Add(c, "compare.weight_band", "Comparison",
            "Band weight", "", ParamKind.Real, 0.30, 0.0, 1.0, false,
            "Part of the score that comes from how many points fall inside the reference band.");

        Add(c, "compare.weight_feature", "Comparison",
            "Feature weight", "", ParamKind.Real, 0.30, 0.0, 1.0, false,
            "Part of the score that comes from feature distance to the reference median.");

        // With the defaults 0.6 + 0.4 = 1.0, the sum Validate demands.
        Add(c, "compare.wave_in_band_weight", "Comparison",
            "In-band weight (Wave)", "", ParamKind.Real, 0.6, 0.0, 1.0, false,
            "Part of the Wave score that comes from the fraction of time inside the band. This weight and the Wave shape weight MUST sum to 1.000.");

        Add(c, "compare.wave_shape_weight", "Comparison",
            "Shape weight (Wave)", "", ParamKind.Real, 0.4, 0.0, 1.0, false,
            "Part of the Wave score that comes from shape similarity to the median curve.");

        Add(c, "compare.wave_max_shift_fraction", "Comparison",
            "Shift search limit (Wave)", "fraction of duration", ParamKind.Real, 0.05, 0.001, 1.0, false,
            "How far the curve may be shifted during alignment, as a fraction of profile duration. A wider search starts \"finding\" matches between waveform parts that are not actually paired, and the wrong curve is scored as similar.");

        // ---- Interpretation Thresholds --------------------------------------------------------
        Add(c, "verdict.deviating_score_threshold", "Deviation Thresholds",
            "Deviating score threshold", "score", ParamKind.Real, 70.0, 0.0, 100.0, false,
            "Below this score an observed stage is declared deviating. This is an INTERPRETATION threshold, not a measurement: raising it does not make the device more broken, it only gets more stages reported as deviating.");

        Add(c, "verdict.deviating_hard_z", "Deviation Thresholds",
            "Hard z threshold", "z", ParamKind.Real, 4.0, 1.0, 50.0, false,
            "A single feature past this threshold is enough to declare deviating, whatever the score. Keeps a sharp deviation on one feature from being swallowed by the average.");

        Add(c, "verdict.classification_z", "Deviation Thresholds",
            "Classification z threshold", "z", ParamKind.Real, 3.0, 1.0, 50.0, false,
            "Threshold for sorting the kind of deviation: overcurrent, undercurrent, slow, fast.");

        // ---- Confidence -----------------------------------------------------------------------
        Add(c, "confidence.candidate_penalty", "Detection Confidence",
            "Penalty per extra candidate", "", ParamKind.Real, 0.35, 0.0, 5.0, false,
            "The more boundary candidates, the more arbitrary the pick. Zero means the number of candidates does not lower confidence at all.");

        Add(c, "confidence.offset_penalty", "Detection Confidence",
            "Penalty per unit of offset", "per z", ParamKind.Real, 0.20, 0.0, 5.0, false,
            "The further a boundary sits from its expected position, the more likely it is misidentified.");

        // An Integer with a minimum of 0, so a setting of 0 is accepted.
        Add(c, "confidence.thin_reference_units", "Detection Confidence",
            "Thin reference limit", "units", ParamKind.Integer, 10.0, 0.0, 100.0, false,
            "Below this many units, confidence is held down. A thin reference must not produce thick confidence.");

        // Taken together with the step below: with the defaults, 0.60 + 0.04 per unit reaches 1.00
        // at the thin-reference limit of 10 units.
        Add(c, "confidence.thin_reference_base", "Detection Confidence",
            "Thin reference base factor", "", ParamKind.Real, 0.60, 0.0, 1.0, false,
            "Confidence factor at zero units, before the per-unit step is added.");

        Add(c, "confidence.thin_reference_step", "Detection Confidence",
            "Step per unit", "per unit", ParamKind.Real, 0.04, 0.0, 1.0, false,
            "Rise in the confidence factor for each additional reference unit.");

        Add(c, "confidence.not_intact_factor", "Detection Confidence",
            "Incomplete recording factor", "", ParamKind.Real, 0.50, 0.0, 1.0, false,
            "Confidence multiplier when a recording has lost blocks. Setting it to 1 declares that missing data does not reduce confidence — and that is not true.");

        // ---- Profile Building ------------------------------------------------------------------
        Add(c, "profile.curve_points", "Profile Building",
            "Curve points per stage", "points", ParamKind.Integer, 200.0, 20.0, 5000.0, false,
            "Number of stage curve points after time is normalized. Stored inside the profile; an old profile keeps its own number.");

        Add(c, "profile.low_percentile", "Profile Building",
            "Band lower percentile", "fraction", ParamKind.Real, 0.05, 0.0, 0.5, false,
            "Lower bound of the reference band.");

        Add(c, "profile.high_percentile", "Profile Building",
            "Band upper percentile", "fraction", ParamKind.Real, 0.95, 0.5, 1.0, false,
            "Upper bound of the reference band.");

        Add(c, "profile.band_floor_ma", "Profile Building",
            "Band width floor", "mA", ParamKind.Real, 5.0, 0.001, 1000.0, false,
            "Minimum band width. Without a floor, a stage that is very consistent across units produces a band as thin as the noise and every healthy unit falls outside it.");

        Add(c, "profile.feature_mad_floor_fraction", "Profile Building",
            "Relative MAD floor", "fraction of |median|", ParamKind.Real, 0.02, 0.0, 1.0, false,
            "Floor for feature spread as a fraction of its median value. Prevents division by zero spread, which yields an infinite z-score.");

        Add(c, "profile.feature_mad_floor_absolute", "Profile Building",
            "Absolute MAD floor", "", ParamKind.Real, 0.5, 0.0, 1000.0, false,
            "Floor for feature spread in the feature's own unit, used when the relative floor is still too small.");

        Add(c, "profile.wave_low_percentile", "Profile Building",
            "Band lower percentile (Wave)", "fraction", ParamKind.Real, 0.05, 0.0, 0.5, false,
            "Lower bound of the Current Wave profile band.");

        Add(c, "profile.wave_high_percentile", "Profile Building",
            "Band upper percentile (Wave)", "fraction", ParamKind.Real, 0.95, 0.5, 1.0, false,
            "Upper bound of the Current Wave profile band.");

        Add(c, "profile.boundary_min_hold_ms", "Profile Building",
            "Minimum boundary hold", "ms", ParamKind.Real, 5.0, 0.1, 1000.0, false,
            "Default for new stage definitions: how long the boundary condition must hold before it counts as a real boundary. NOT wired up yet — changing it does not affect stage detection on existing profiles.");

        Add(c, "profile.minimum_units_early", "Profile Building",
            "Minimum units, EARLY profile", "units", ParamKind.Integer, 5.0, 1.0, 1000.0, false,
            "Below this the profile is marked NOT VIABLE.");

        Add(c, "profile.minimum_units_full", "Profile Building",
            "Minimum units, FULL profile", "units", ParamKind.Integer, 10.0, 1.0, 1000.0, false,
            "Above this the profile is marked FULL.");

        // ---- Acquisition --------------------------------------------------------------------
        Add(c, "acq.serial_baud_rate", "Acquisition",
            "Serial rate", "baud", ParamKind.Integer, 460800, 9600, 4000000, false,
            "MUST match the probe firmware. Even slightly off means no frame is ever read intact.");

        // At the default, 1,000,000 us / 5000 us = 200 samples per second.
        Add(c, "acq.stage_a_read_period_us", "Acquisition",
            "Stage A board read period", "us", ParamKind.Integer, 5000, 50, 1000000, false,
            "Sample period requested from the probe. 5000 us = 200 Sps.");

        Add(c, "acq.handshake_timeout_ms", "Acquisition",
            "Handshake timeout", "ms", ParamKind.Integer, 2500, 200, 60000, false,
            "How long to wait for the IDENTIFY reply before giving up.");

        Add(c, "acq.identify_retry_ms", "Acquisition",
            "IDENTIFY retry interval", "ms", ParamKind.Integer, 200, 20, 10000, false,
            "Interval between IDENTIFY resends while waiting.");

        Add(c, "acq.capture_seconds_default", "Acquisition",
            "Default capture duration", "s", ParamKind.Integer, 5, 1, 600, false,
            "The selection in place when the app opens.");

        Add(c, "acq.live_window_seconds", "Acquisition",
            "Live chart window width", "s", ParamKind.Real, 5.0, 0.5, 120.0, false,
            "Time range visible on the live chart.");

        Add(c, "acq.drain_interval_ms", "Acquisition",
            "Queue drain interval", "ms", ParamKind.Integer, 33, 5, 1000, false,
            "How often samples are pulled from the receive queue. Too rare: the queue backs up and samples are dropped.");

        Add(c, "acq.max_samples_per_drain", "Acquisition",
            "Maximum samples per drain", "samples", ParamKind.Integer, 4000, 50, 200000, false,
            "Upper bound so that one drain does not block the UI.");

        Add(c, "acq.diagnostics_interval_ms", "Acquisition",
            "Diagnostics update interval", "ms", ParamKind.Integer, 250, 50, 10000, false,
            "How often the frame/block/CRC/SEQ line is refreshed.");

        Add(c, "acq.conditions_interval_ms", "Acquisition",
            "Conditions update interval", "ms", ParamKind.Integer, 500, 50, 10000, false,
            "How often the current and voltage gauges are refreshed.");

        Add(c, "acq.max_compare_files", "Acquisition",
            "Maximum compare files", "files", ParamKind.Integer, 10, 1, 100, false,
            "Limit on how many CSVs may be stacked in the plotter in Overlay mode.");

        Add(c, "acq.gauge_current_headroom", "Acquisition",
            "Current gauge scale headroom", "x", ParamKind.Real, 1.2, 1.0, 5.0, false,
            "Current gauge full scale = reading x this number, rounded up. A value of 1 means the needle is always pinned at the end.");

        Add(c, "acq.gauge_current_minimum_full_scale", "Acquisition",
            "Current gauge minimum full scale", "A", ParamKind.Real, 1.0, 0.01, 100.0, false,
            "Smallest full scale, used when there is no data yet or the current is very small.");

        // The maximum is read from the mode catalog when this list is built, so the range follows
        // the number of acquisition modes at startup.
        Add(c, "acq.active_profile_index", "Acquisition",
            "Active acquisition mode", "index", ParamKind.Integer, 0, 0,
                AcquisitionProfileCatalog.Count - 1, false,
            "The mode that sets duration, sample rate, trigger, signal conditioning, and which pipeline runs. 0 = Power Boot Sequence. The technician picks WHAT is analyzed; the numbers follow from the mode instead of being picked one by one.");

        // ---- Signal Conditioning (M-71) --------------------------------------------------------
        // These parameters change what the VALUES MEAN — not how one is timed or selected. They
        // enter the profile's feature fingerprint, because a comparison computed against a
        // differently conditioned profile compares two different signals.
        Add(c, "signal.median_enabled", "Signal Conditioning",
            "Moving median", "", ParamKind.Boolean, 0, 0, 1, true,
            "Turns on a moving median over the current series, at the boundary between the raw recording and everything downstream. RAW samples are still stored as-is. Turning it on makes profiles built without the filter no longer comparable.");

        // Marked as affecting features, so changing the width alone changes the feature
        // fingerprint even while the median is off. The range 1..101 allows even values; Validate
        // rejects them only while the median is on.
        Add(c, "signal.median_window", "Signal Conditioning",
            "Median window width", "samples", ParamKind.Integer, 3, 1, 101, true,
            "MUST BE ODD: an even window has no middle sample, so the result shifts half a sample against the recording time axis. A window of w removes excursion runs up to (w-1)/2 samples long and passes anything longer: window 3 at 200 Sps removes a 1-sample excursion (5 ms), window 5 up to 2 samples (10 ms) — including the protection excursions that class ELEC_BUCK_PROTECTION_LOOP rests on. A value of 1 means no effect.");

        Add(c, "signal.lowpass_enabled", "Signal Conditioning",
            "Single-pole IIR low-pass", "", ParamKind.Boolean, 0, 0, 1, true,
            "Turns on the filter y[n] = y[n-1] + alpha*(x[n] - y[n-1]) over the current series.");

        // Worked numbers from the explanation: at 200 Sps the sample period is 5 ms, alpha 0.15
        // gives roughly 30.8 ms as a time constant and about 67.6 ms as the 10–90% rise.
        Add(c, "signal.lowpass_alpha", "Signal Conditioning",
            "Low-pass alpha", "", ParamKind.Real, 0.15, 0.001, 1.0, true,
            "Smaller is smoother and slower. At 200 Sps, alpha 0.15 gives a time constant of about 30.8 ms and a 10–90% rise time of about 67.6 ms — FROM THEN ON the reported rise time is the FILTER rise time, not the device rise time, for every edge faster than that. A value of 1 means no effect.");

        Add(c, "signal.baseline_removal", "Signal Conditioning",
            "Remove baseline", "", ParamKind.Boolean, 0, 0, 1, true,
            "Subtracts the series' lower percentile from every sample. Afterwards ABSOLUTE current loses its meaning while differences and shape remain; negative values are left as-is, because clamping them to zero creates a false floor.");

        Add(c, "signal.baseline_percentile", "Signal Conditioning",
            "Baseline percentile", "fraction", ParamKind.Real, 0.1, 0.0, 0.5, true,
            "Percentile used as the baseline. Not the minimum value, because the single lowest sample is too easily moved by noise — and a baseline that moves moves the whole series. Only has an effect when baseline removal is on.");

        Add(c, "signal.normalize", "Signal Conditioning",
            "Normalize to peak", "", ParamKind.Boolean, 0, 0, 1, true,
            "Divides the whole series by its own peak. Afterwards amplitude loses its unit: a device drawing 200 mA and one drawing 2000 mA with the same shape become identical. Must not be used together with comparison against a band in mA.");

        // ---- Classification recipe (IClassificationPipeline) ----------------------------------
        Add(c, "acq.classifier_uses_raw_samples", "Signal Conditioning",
            "Classifier takes raw samples", "", ParamKind.Boolean, 1, 0, 1, false,
            "Default is ON, and turning it off cripples the Electrical State Classifier. The classifier measures noise and roughness properties — RoughnessRatio and excursion detection — that the filters REMOVE by construction: median 3 at 200 Sps drops 1-sample excursions and the median 7 of Runtime mode drops up to 3 samples, exactly the protection excursions that class ELEC_BUCK_PROTECTION_LOOP rests on. AffectsFeatures = false because the classifier never writes anything into the profile; all that changes is the decision whether Boot Analysis runs, and that decision can always be overridden with a trace.");

        // ---- Comparability --------------------------------------------------------------------
        Add(c, "compat.enforce_aperture_match", "Comparability",
            "Enforce aperture match", "", ParamKind.Boolean, 1, 0, 1, false,
            "Reject analysis when the recording aperture differs from the profile aperture. Aperture sets the anti-alias filtering; two recordings with different apertures see different waveforms from the SAME device. Turning it off still produces a score — and that score compares two shapes that are not comparable.");

        Add(c, "compat.enforce_grid_rate_match", "Comparability",
            "Enforce sample rate match", "", ParamKind.Boolean, 1, 0, 1, false,
            "Reject analysis when the recording sample rate differs from the profile rate. A different rate changes how many samples fall inside one stage, so slope-based features move between \"measured\" and \"not available\" with nothing changed on the device.");

        // ---- Electrical State --------------------------------------------------------------------
        Add(c, "elec.enforce_gate", "Electrical State",
            "Enforce electrical state gate", "", ParamKind.Boolean, 1, 0, 1, false,
            "Skip Boot Analysis when the classifier concludes the recording is not a Boot Attempt. Turning it off makes Boot Analysis always run — and on a recording that is not a boot, the result is still a one-decimal number that means nothing. The technician can still force a single analysis without turning this gate off, and a forced result is flagged.");

        Add(c, "elec.quantization_floor_ma", "Electrical State",
            "Current quantization floor", "mA", ParamKind.Real, 1.0, 0.001, 100.0, false,
            "One current LSB as reported by the probe. Used as a noise floor so that a truly flat recording does not produce a zero threshold — a zero threshold makes every sample read as an excursion.");

        Add(c, "elec.baseline_percentile", "Electrical State",
            "Idle level percentile", "fraction", ParamKind.Real, 0.10, 0.0, 0.5, false,
            "Percentile used as the idle level. Not the minimum value, because the single lowest sample is too easily moved by noise.");

        Add(c, "elec.excursion_noise_multiple", "Electrical State",
            "Noise multiple for excursions", "x", ParamKind.Real, 6.0, 1.0, 100.0, false,
            "How many times the base noise a sample must exceed the idle level before it counts as an excursion.");

        Add(c, "elec.excursion_floor_ma", "Electrical State",
            "Excursion threshold floor", "mA", ParamKind.Real, 10.0, 0.1, 1000.0, false,
            "The excursion threshold is never tighter than this, however small the noise.");

        Add(c, "elec.excursion_merge_ms", "Electrical State",
            "Merge excursions closer than", "ms", ParamKind.Real, 10.0, 0.0, 1000.0, false,
            "A gap this short inside one excursion is taken as a sampling artifact, not two separate excursions. Without merging, one excursion sampled twice wrecks the interval statistics.");

        // Validate requires elec.flat_draw_min_ma to be below this value.
        Add(c, "elec.high_draw_ma", "Electrical State",
            "Instantaneous high-current threshold", "mA", ParamKind.Real, 1000.0, 100.0, 20000.0, false,
            "Above this and held from the start of the recording, the draw happens before any boot stage can begin. This number ALSO serves as the ceiling of the flat-draw class, so the two classes join up and no recording falls into a gap between them.");

        Add(c, "elec.high_draw_onset_ms", "Electrical State",
            "High-current onset limit", "ms", ParamKind.Real, 100.0, 1.0, 10000.0, false,
            "High current must be reached this fast to count as instantaneous.");

        Add(c, "elec.high_draw_sustained_fraction", "Electrical State",
            "Sustained high-current time fraction", "fraction", ParamKind.Real, 0.8, 0.1, 1.0, false,
            "What fraction of the recording must sit above the high-current threshold. Separates a sustained draw from an ordinary inrush excursion.");

        Add(c, "elec.idle_ceiling_ma", "Electrical State",
            "Idle level ceiling", "mA", ParamKind.Real, 25.0, 1.0, 500.0, false,
            "The idle level must be below this before a repeating excursion pattern is considered.");

        Add(c, "elec.cycle_minimum_events", "Electrical State",
            "Minimum excursions for a repeating pattern", "events", ParamKind.Integer, 3, 2, 1000, false,
            "Below this there is no basis for calling anything repeating. Two excursions always form one interval that looks regular.");

        Add(c, "elec.cycle_event_max_ms", "Electrical State",
            "Maximum duration of one excursion", "ms", ParamKind.Real, 150.0, 1.0, 5000.0, false,
            "Protection excursions are short; anything much longer than this is a load switching on. The default is 150 ms, not 50 ms, because at 50 ms a device that REPEATEDLY TRIES TO BOOT falls to Unknown — losing the gate AND losing the explanation. At 150 ms it lands in this class, whose wording states openly that the two states cannot be told apart from current shape alone and points the technician at forcing a boot analysis. The gate stays shut in both cases; all that changes is whether the technician is told what was seen.");

        // Validate requires this minimum to be below the maximum interval; with the defaults 100
        // ms is below 2000 ms.
        Add(c, "elec.cycle_interval_min_ms", "Electrical State",
            "Minimum inter-excursion interval", "ms", ParamKind.Real, 100.0, 1.0, 60000.0, false,
            "Lower bound of the interval taken as a protection cycle.");

        Add(c, "elec.cycle_interval_max_ms", "Electrical State",
            "Maximum inter-excursion interval", "ms", ParamKind.Real, 2000.0, 1.0, 60000.0, false,
            "Upper bound of the interval taken as a protection cycle. The default brackets the usual field value, around 500 ms.");

        Add(c, "elec.cycle_interval_variation_max", "Electrical State",
            "Maximum interval variation", "fraction", ParamKind.Real, 0.35, 0.01, 2.0, false,
            "Interval MAD divided by median interval. THIS is the main mark of this class — not amplitude. At a low sample rate, the amplitude of a short excursion reads far lower than it really is, while the inter-excursion interval holds.");

        Add(c, "elec.cycle_max_duty", "Electrical State",
            "Maximum time fraction above threshold", "fraction", ParamKind.Real, 0.25, 0.01, 1.0, false,
            "Most of the time must be idle. Without this condition, a boot waveform that rides above the threshold for the whole recording can pass as repeating.");

        Add(c, "elec.cycle_confidence_events", "Electrical State",
            "Excursions for full confidence", "events", ParamKind.Integer, 6, 1, 1000, false,
            "Number of observed excursions that gives full confidence. Below it, confidence is reduced proportionally — few excursions mean little evidence, and at low duty cycle some excursions are simply never sampled.");

        Add(c, "elec.flat_draw_min_ma", "Electrical State",
            "Flat-draw lower threshold", "mA", ParamKind.Real, 200.0, 1.0, 20000.0, false,
            "Above this, and flat, and reached fast: a settled draw with no staged process.");

        // Validate requires this to be below elec.boot_minimum_variation; with the defaults 0.15
        // is below 0.2.
        Add(c, "elec.flat_draw_variation_max", "Electrical State",
            "Flat-draw maximum variation", "fraction", ParamKind.Real, 0.15, 0.01, 2.0, false,
            "MAD divided by median. Below this the shape counts as flat. It must be smaller than the Boot Attempt minimum variation threshold, so that one recording never satisfies both classes at once.");

        Add(c, "elec.flat_draw_onset_ms", "Electrical State",
            "Flat-draw onset limit", "ms", ParamKind.Real, 200.0, 1.0, 20000.0, false,
            "The flat level must be reached this fast. Anything that rises slowly is not a settled draw.");

        // Validate requires elec.idle_ceiling_ma to be at most this; with the defaults 25 is below
        // 100.
        Add(c, "elec.boot_idle_ceiling_ma", "Electrical State",
            "Boot Attempt idle ceiling", "mA", ParamKind.Real, 100.0, 1.0, 5000.0, false,
            "A boot starts from a low idle level. Above this, something is already drawing current before the boot begins.");

        Add(c, "elec.boot_minimum_peak_ma", "Electrical State",
            "Boot Attempt minimum peak", "mA", ParamKind.Real, 50.0, 1.0, 5000.0, false,
            "Below this there is not enough activity to call it a boot attempt.");

        Add(c, "elec.boot_minimum_variation", "Electrical State",
            "Boot Attempt minimum variation", "fraction", ParamKind.Real, 0.2, 0.01, 2.0, false,
            "A boot has STRUCTURE. This condition is stated as a lower bound — the opposite of the flat-draw class condition — so the two can never match at the same time.");

        // Worked numbers from the explanation: a straight ramp from 5 mA to 300 mA gives a
        // relative variation of 0.48, above the 0.2 variation floor, so this second condition is
        // what keeps it out.
        Add(c, "elec.boot_minimum_detrended_variation", "Electrical State",
            "Minimum variation after detrending", "fraction", ParamKind.Real, 0.08, 0.01, 2.0, false,
            "The variation LEFT after a straight trend is removed. Second condition for a Boot Attempt, and it exists because the first condition alone once let one through: a straight ramp from 5 mA to 300 mA gives a relative variation of 0.48 but leaves only noise after its trend is removed. A boot leaves steps and plateaus; a ramp does not.");

        Add(c, "elec.boot_minimum_activity_ms", "Electrical State",
            "Boot Attempt minimum activity", "ms", ParamKind.Real, 200.0, 1.0, 60000.0, false,
            "Total time above the excursion threshold. Separates a boot from a single inrush pulse.");

        Add(c, "elec.boot_onset_window_ms", "Electrical State",
            "Onset window for the direction condition", "ms", ParamKind.Real, 200.0, 1.0, 60000.0, false,
            "Length of the window at the start of the recording that must still be idle for a shape to count as a boot attempt. This is the only condition that tells time direction apart: without it, a DESCENDING staircase from a device being shut down gives numbers exactly the same as an ascending staircase and passes as a boot.");

        Add(c, "elec.boot_maximum_roughness", "Electrical State",
            "Boot Attempt maximum roughness", "fraction", ParamKind.Real, 0.5, 0.01, 10.0, false,
            "Median + MAD of sample-to-sample differences, divided by series MAD. Separates a waveform from NOISE: real current is band-limited by the ADC aperture, so consecutive samples correlate and the number is small, while white noise approaches 1.4. Without this condition, wide noise gets a HIGHER structure figure than a real boot, and gets through the gate.");

        Add(c, "elec.boot_periodicity_min_events", "Electrical State",
            "Excursions before periodicity is tested", "events", ParamKind.Integer, 3, 2, 1000, false,
            "Below this count, interval regularity is meaningless and is not used to reject a Boot Attempt.");

        Add(c, "elec.boot_periodicity_variation_max", "Electrical State",
            "Interval variation taken as repeating", "fraction", ParamKind.Real, 0.35, 0.01, 2.0, false,
            "If there are enough excursions AND the intervals are this regular, the shape is repeating and not a boot. Applies outside the narrow window of the protection cycle — before this condition existed, 50% duty square, sine, and triangle waves all passed.");

        Add(c, "elec.boot_minimum_sustained_rise_ma", "Electrical State",
            "Minimum sustained rise", "mA", ParamKind.Real, 50.0, 1.0, 5000.0, false,
            "Median of the end window minus median of the start window. This is the SECOND route to prove structure, and it has to exist because the variation route rejects the most common case of all: a device that BOOTS SUCCESSFULLY. Once the final plateau fills more than about 40% of the recording, that plateau dominates the median and collapses relative variation to about 0.006 — a device that boots perfectly then falls to Unknown.");

        Add(c, "elec.boot_minimum_margin", "Electrical State",
            "Minimum margin to open the gate", "fraction", ParamKind.Real, 0.05, 0.0, 1.0, false,
            "A Boot Attempt that meets every condition EXACTLY at the threshold does not open the gate. Shapes that pass by coincidence — a single pulse, a periodic waveform whose onset window happens to sit in a trough — always win by zero margin, while a real boot wins by a wide margin. The asymmetry is deliberate: a gate that wrongly shuts can be recovered by the technician, a gate that wrongly opens produces an analysis that looks valid.");

        Add(c, "elec.observability_warn_fraction", "Electrical State",
            "Observability limit", "fraction", ParamKind.Real, 0.5, 0.0, 1.0, false,
            "Below this, the fraction of time actually observed by the ADC counts as low: amplitude is reported as a LOWER BOUND and confidence is reduced. At 532 us aperture with a 5000 us read period the figure is only ~0.11 (D-019).");

        Add(c, "elec.low_observability_factor", "Electrical State",
            "Confidence factor at low observability", "fraction", ParamKind.Real, 0.6, 0.0, 1.0, false,
            "Confidence multiplier when the observed time fraction is below the limit above.");

        Add(c, "elec.confidence_margin_span", "Electrical State",
            "Confidence margin span", "fraction", ParamKind.Real, 0.5, 0.01, 10.0, false,
            "How far a quantity must exceed its threshold, relative to that threshold, to give full confidence. A value right at the threshold gives zero confidence — a classification that wins narrowly deserves to be reported as narrow.");

        // ---- Dataset quality (DEC-034) -------------------------------------------------------
        // These gate RELATIVE to the profile's own measured stage durations and feature spread, so
        // one set of defaults is meant to hold across chipsets. None of the defaults has been
        // calibrated against real field data yet: they are starting points, not measurements,
        // and only ever produce advice.
        Add(c, "quality.minimum_stage_duration_ms", "Dataset Quality",
            "Shortest reasonable stage duration", "ms", ParamKind.Real, 20.0, 1.0, 5000.0, false,
            "Below this, a stage can no longer be separated from the boundary drift of its neighbours: most of its window is samples belonging to the neighbour, and the reference born from it measures the wrong stage. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA — it is a reasonable starting point, not a measurement, and it only produces advice.");

        Add(c, "quality.maximum_ripple_fraction", "Dataset Quality",
            "Maximum stage ripple", "fraction of |mean|", ParamKind.Real, 0.2, 0.01, 5.0, false,
            "Above this, the stage band widens to follow its own noise, and band width is the denominator of ShapeSimilarity: the similarity score inflates without any device becoming more similar. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA; some chipsets are simply noisy and still valid.");

        Add(c, "quality.stage_overlap_tolerance_ms", "Dataset Quality",
            "Forgiven stage overlap", "ms", ParamKind.Real, 5.0, 0.0, 500.0, false,
            "A stage end that falls after the start of the next stage makes the same sample count twice. One misattributed sample is enough to make the PREVIOUS stage the one declared deviating first, and the whole diagnosis points at the wrong place; the monotonic order checked by BootProfile.Validate does not catch it. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA.");

        Add(c, "quality.maximum_duration_variation", "Dataset Quality",
            "Maximum duration variation across units", "fraction of median", ParamKind.Real, 0.15, 0.01, 2.0, false,
            "Above this, the spread of the normal units themselves is already as wide as the deviation you want to catch, so the reference stops being able to reject anything. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA.");

        Add(c, "quality.maximum_start_jitter_fraction", "Dataset Quality",
            "Maximum start position jitter", "fraction of duration", ParamKind.Real, 0.1, 0.01, 2.0, false,
            "A start position that moves around relative to its stage length forces the boundary search window to widen during analysis — and a wide window yields stages that are MISIDENTIFIED, not stages that go unidentified. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA.");

        Add(c, "quality.maximum_feature_variation", "Dataset Quality",
            "Maximum feature variation across units", "fraction of |median|", ParamKind.Real, 0.25, 0.01, 5.0, false,
            "A reference spread this wide keeps z-scores small for deviations that are genuinely large: a broken device passes with numbers that look reasonable. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA.");

        Add(c, "quality.maximum_band_width_fraction", "Dataset Quality",
            "Maximum band width", "fraction", ParamKind.Real, 0.5, 0.01, 10.0, false,
            "A band this wide stops constraining anything: almost every recording falls inside it and the fraction of time inside the band stops separating healthy devices from unhealthy ones. THIS DEFAULT IS NOT YET CALIBRATED FROM FIELD DATA.");

        return c;
    }

    /// <summary>
    /// Field order matters: s_catalog must be built before s_byKey, because static field
    /// initializers run in textual order and BuildIndex reads the list; swapping these two lines
    /// hands BuildIndex a null catalog and the type initializer throws.
    /// </summary>
    private static readonly List<ParamDescriptor> s_catalog = BuildCatalog();
    /// <summary>
    /// Built once per process from the catalog; a duplicate key in BuildCatalog surfaces here as a
    /// type initializer failure the first time any member of ValrorioConfig is touched.
    /// </summary>
    private static readonly Dictionary<string, ParamDescriptor> s_byKey = BuildIndex(s_catalog);
}
