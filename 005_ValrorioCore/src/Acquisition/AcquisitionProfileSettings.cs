using System;
using System.Collections.Generic;
using Valrorio.Core.Config;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// The two things a mode can be asked, against the one place a mode lives:
    /// the configuration store.
    ///
    /// Both directions take the catalog as the only source of numbers. Each one
    /// records which mode was active and every setting AND-ed together with it —
    /// because a reference profile built with a median filter and a low-pass is
    /// not the same quantity as one built with neither, and the comparability
    /// gate (PCFW1 §9.3) is the layer that catches exactly that. A mode that
    /// changed only the rate would make two profiles disagree in a way no
    /// report could explain.
    /// </summary>
    public static class AcquisitionProfileSettings
    {
        /// <summary>
        /// Asks the configuration to behave this way.
        ///
        /// Writes the mode and every conditioning setting it carries, and
        /// nothing else. The sample rate is a firmware fact
        /// (PCFW1 §9.1), so this class has no way to write it at all.
        ///
        /// Throws rather than clamping an unavailable mode: applying it with the
        /// settings it lists would still advertise a setting the device rejects,
        /// while dropping them would silently apply a different filter under
        /// the same name.
        /// </summary>
        public static void WriteTo(ValrorioConfig target, AcquisitionProfile profile)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (profile == null) throw new ArgumentNullException("profile");

            // The catalog is asked by id, and its index is what gets written. A modified clone
            // with a catalog id is still stored as that catalog position, with its own
            // conditioning values.
            int index = AcquisitionProfileCatalog.IndexOf(profile.Id);
            if (index < 0)
            {
                throw new InvalidOperationException("Acquisition mode not in catalog: " + (profile.Id ?? "(no id)"));
            }
            // Availability is checked before Validate, so a blocked mode fails with its stated
            // reason instead of a list of rule findings.
            if (!profile.IsAvailable)
            {
                throw new InvalidOperationException(
                    "Mode \"" + profile.Name + "\" is not available yet. " + profile.UnavailableReason);
            }

            // Any finding at all refuses the write, so the config never gets a partial or invalid
            // set of values.
            List<string> problems = profile.Validate();
            if (problems.Count > 0)
            {
                throw new InvalidOperationException(
                    "Mode \"" + profile.Name + "\" cannot be used as-is:" + Environment.NewLine +
                    string.Join(Environment.NewLine, problems.ToArray()));
            }

            // Nothing is written until every check has passed, so a failure leaves target
            // untouched. Rate, duration and trigger are never written here.
            target.Set("acq.active_profile_index", index);
            // Flags are stored as 1 or 0 doubles; Matches reads them back with GetBool.
            target.Set("signal.median_enabled", profile.MedianEnabled ? 1d : 0d);
            target.Set("signal.median_window", profile.MedianWindow);
            target.Set("signal.lowpass_enabled", profile.LowPassEnabled ? 1d : 0d);
            target.Set("signal.lowpass_alpha", profile.LowPassAlpha);
            target.Set("signal.baseline_removal", profile.BaselineRemoval ? 1d : 0d);
            target.Set("signal.baseline_percentile", profile.BaselinePercentile);
            target.Set("signal.normalize", profile.Normalize ? 1d : 0d);
        }

        /// <summary>
        /// Whether the configuration currently behaves the way this mode says it
        /// should (PCFW1 Appendix Y.8.1) — without reflection, since the mode
        /// names the settings itself.
        ///
        /// This is what turns "a mode exists in the catalog" into "the app is
        /// doing that": the gate and the conditioner run off these
        /// numbers, not off which mode is selected.
        /// </summary>
        public static bool Matches(ValrorioConfig config, AcquisitionProfile profile)
        {
            // A null config or profile counts as not matching rather than throwing.
            if (config == null || profile == null) return false;

            int index = AcquisitionProfileCatalog.IndexOf(profile.Id);
            // A profile whose id is not in the catalog can never match, even if every value
            // agrees.
            if (index < 0) return false;

            // The mode itself.
            if ((int)config.Get("acq.active_profile_index") != index) return false;

            // Conditioning flags.
            if (config.GetBool("signal.median_enabled") != profile.MedianEnabled) return false;
            if (config.GetBool("signal.lowpass_enabled") != profile.LowPassEnabled) return false;
            if (config.GetBool("signal.baseline_removal") != profile.BaselineRemoval) return false;
            if (config.GetBool("signal.normalize") != profile.Normalize) return false;

            // Conditioning values. Checked only when the flag that uses them is
            // on, because for a filter that is off these keys are never read:
            // comparing them would fail a mode that is genuinely satisfied for
            // no behavioural reason. A tolerance wider than one multiplication
            // of ULP error, smaller than any difference anyone would configure
            // on purpose (PCFW1 Appendix Y.8.1).
            if (profile.MedianEnabled
                && (int)config.Get("signal.median_window") != profile.MedianWindow) return false;
            // A tolerance of 1e-9 lets alpha 0.15 survive a round trip through double storage
            // while still catching any deliberate change.
            if (profile.LowPassEnabled
                && Math.Abs(config.Get("signal.lowpass_alpha") - profile.LowPassAlpha) > 1e-9) return false;
            if (profile.BaselineRemoval
                && Math.Abs(config.Get("signal.baseline_percentile") - profile.BaselinePercentile) > 1e-9) return false;

            return true;
        }

        /// <summary>
        /// The mode the configuration's selector names.
        ///
        /// Falls back to <see cref="AcquisitionProfileCatalog.Default"/> when
        /// there is no configuration or the selector lies outside the catalog.
        /// </summary>
        public static AcquisitionProfile ProfileOf(ValrorioConfig config)
        {
            // Without a config, the result is the boot-sequence mode, the same one a file written
            // before the selector existed means.
            if (config == null) return AcquisitionProfileCatalog.Default;

            int index = config.GetInt("acq.active_profile_index");
            // An out-of-range selector falls back to Default instead of letting AtIndex throw.
            // That applies to saved indices from a larger catalog too.
            if (index < 0 || index >= AcquisitionProfileCatalog.Count) return AcquisitionProfileCatalog.Default;
            return AcquisitionProfileCatalog.AtIndex(index);
        }
    }
}
