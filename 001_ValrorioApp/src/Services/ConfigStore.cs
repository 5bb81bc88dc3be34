using System.Collections.Generic;
using System.Text;
using Valrorio.Core.Acquisition;
using Valrorio.Core.Config;
using Microsoft.Maui.Storage;

namespace Valrorio.App.Services;

/// <summary>
/// The application's single authoritative configuration snapshot. Every operational workspace
/// renders this object; it is never copied between pages (AGENTS.md 3.5 item 8). Loaded from
/// FileSystem.AppDataDirectory/active.gamicfg on start-up and auto-saved on every change, so a
/// restart presents exactly the configuration that was in use.
/// </summary>
public sealed class ConfigStore
{
    public const string ActiveFileName = "active.gamicfg";

    public event System.EventHandler Changed;

    private readonly ValrorioConfig config;
    public string SourceLabel { get; private set; }

    /// <summary>Remarks about the file that was loaded (unknown / missing keys, fingerprint mismatch). Null when the load was clean.</summary>
    public string LoadRemark { get; private set; }

    public ConfigStore()
    {
        config = ValrorioConfig.Defaults();
        SourceLabel = "defaults";
        LoadAutoSaved();
    }

    /// <summary>The authoritative configuration. Callers must not retain a reference across page lifetimes.</summary>
    public ValrorioConfig Active { get { return config; } }

    /// <summary>Full path of the auto-save file.</summary>
    public string ActivePath
    {
        // Computed on each access from the platform app-data directory rather than cached.
        get { return System.IO.Path.Combine(FileSystem.AppDataDirectory, ActiveFileName); }
    }

    /// <summary>
    /// Replaces the active configuration with a validated candidate. A configuration that
    /// fails validation is NEVER applied (AGENTS.md 3.5 item 8).
    /// </summary>
    public void Apply(ValrorioConfig candidate)
    {
        if (candidate == null) throw new System.ArgumentNullException("candidate");
        List<string> errors = candidate.Validate();
        if (errors.Count > 0)
            throw new System.InvalidOperationException(string.Join(System.Environment.NewLine, errors.ToArray()));
        // Copies into the existing instance instead of replacing it, so every holder of Active
        // sees the change.
        config.CopyFrom(candidate);
        // Saves before notifying, so handlers that read the file see the new values.
        AutoSave();
        RaiseChanged();
    }

    /// <summary>Resets to the profile defaults (the deliberately conservative setting of 3.5 item 8).</summary>
    public void ResetToDefaults()
    {
        config.CopyFrom(ValrorioConfig.Defaults());
        SourceLabel = "defaults";
        LoadRemark = null;
        AutoSave();
        RaiseChanged();
    }

    /// <summary>Loads and applies a .gamicfg file. Populated parameters only (4.7.1).</summary>
    public ValrorioConfigReadResult LoadFrom(string path)
    {
        ValrorioConfigReadResult result = ValrorioConfigFile.Load(path);
        // Unlike Apply, no validation runs here. A loaded file is applied as parsed, and its
        // problems are reported through LoadRemark.
        config.CopyFrom(result.Config);
        SourceLabel = System.IO.Path.GetFileName(path);
        LoadRemark = DescribeRemarks(result);
        AutoSave();
        RaiseChanged();
        return result;
    }

    /// <summary>Loads and applies configuration text already read by the app's file picker.</summary>
    public ValrorioConfigReadResult LoadFromText(string text, string label)
    {
        ValrorioConfigReadResult result = ValrorioConfigFile.Parse(text);
        config.CopyFrom(result.Config);
        SourceLabel = label;
        LoadRemark = DescribeRemarks(result);
        AutoSave();
        RaiseChanged();
        return result;
    }

    /// <summary>
    /// Writes a copy only. SourceLabel changes, but the auto-save file and Changed are untouched,
    /// since the active values are the same.
    /// </summary>
    public void SaveAs(string path, string note)
    {
        ValrorioConfigFile.Save(config, path, note);
        SourceLabel = System.IO.Path.GetFileName(path);
    }

    /// <summary>
    /// The Active Configuration viewed as the row catalog + ordering (Acquisition Profile
    /// 9.2, 9.5).
    /// </summary>
    public AcquisitionProfile ActiveAcquisitionProfile =>
        AcquisitionProfileSettings.ProfileOf(config);

    /// <summary>
    /// Applies <paramref name="profile"/> onto the rows/ordering groups of the active
    /// configuration. Applying an Acquisition Profile is NOT a full-configuration replace
    /// (Acquisition Profile 9.4, 11).
    /// </summary>
    public void ApplyAcquisitionProfile(AcquisitionProfile profile)
    {
        if (profile == null) throw new System.ArgumentNullException("profile");
        // Works on a clone so a profile that fails validation in Apply leaves the active
        // configuration unchanged.
        ValrorioConfig candidate = config.Clone();
        AcquisitionProfileSettings.WriteTo(candidate, profile);
        Apply(candidate);
    }

    public bool MatchesAcquisitionProfile(AcquisitionProfile profile)
        => AcquisitionProfileSettings.Matches(config, profile);

    private void AutoSave()
    {
        try
        {
            string target = ActivePath;
            // Writes to a temporary file and then moves it over the target with overwrite. A crash
            // mid-write leaves the previous auto-save whole.
            string temporary = target + ".tmp";
            ValrorioConfigFile.Save(config, temporary, "Valrorio active configuration");
            System.IO.File.Move(temporary, target, true);
        }
        catch (System.Exception) { /* best-effort crash recovery (AGENTS.md 3.7) */ }
    }

    /// <summary>
    /// Runs from the constructor, so Changed has no subscribers yet and is not raised. The file is
    /// also not rewritten.
    /// </summary>
    private void LoadAutoSaved()
    {
        try
        {
            string path = ActivePath;
            if (!System.IO.File.Exists(path)) return;
            ValrorioConfigReadResult result = ValrorioConfigFile.Parse(System.IO.File.ReadAllText(path));
            config.CopyFrom(result.Config);
            SourceLabel = "auto-saved";
            LoadRemark = DescribeRemarks(result);
        }
        catch (System.Exception ex)
        {
            // Resets in full, because CopyFrom may have failed partway and left mixed values
            // behind.
            config.CopyFrom(ValrorioConfig.Defaults());
            SourceLabel = "defaults";
            LoadRemark = "Saved configuration could not be read and was ignored: " + ex.Message;
        }
    }

    private static string DescribeRemarks(ValrorioConfigReadResult result)
    {
        if (result == null || !result.HasRemarks) return null;
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        if (result.UnknownKeys.Count > 0)
            b.Append(result.UnknownKeys.Count)
                .Append(" parameter(s) in the file are not known to this version and were ignored: ")
                .Append(string.Join(", ", result.UnknownKeys.ToArray()));
        if (result.MissingKeys.Count > 0)
        {
            if (b.Length > 0) b.Append(System.Environment.NewLine);
            b.Append(result.MissingKeys.Count)
                .Append(" parameter(s) missing from the file, using defaults: ")
                .Append(JoinLimited(result.MissingKeys, 10));
            string names = FeatureParameterNames(result.MissingKeys);
            if (!string.IsNullOrEmpty(names))
                b.Append(System.Environment.NewLine).Append("WARNING: the missing set includes feature parameters (").Append(names)
                    .Append("). Feature parameters that fall back to defaults change the FeatureFingerprint, ")
                    .Append("so profiles built with other values will be REJECTED (D-016).");
        }
        if (result.DuplicateKeys.Count > 0)
        {
            if (b.Length > 0) b.Append(System.Environment.NewLine);
            b.Append(result.DuplicateKeys.Count)
                .Append(" key(s) appear more than once; the one used is the ")
                .Append("LAST occurrence: ").Append(JoinLimited(result.DuplicateKeys, 10));
        }
        if (result.FingerprintMismatch)
        {
            if (b.Length > 0) b.Append(System.Environment.NewLine);
            b.Append("Config fingerprint in the file header (").Append(result.StoredFingerprint ?? "-")
                .Append(") differs from the fingerprint of its contents (").Append(result.ComputedFingerprint ?? "-")
                .Append("). This file is not the one that produced that fingerprint.");
        }
        // One trailing note covers both missing keys and a fingerprint mismatch. Unknown or
        // duplicate keys alone do not add it.
        if (result.MissingKeys.Count > 0 || result.FingerprintMismatch)
            b.Append(System.Environment.NewLine)
                .Append("If this file was written by an earlier version, this is NORMAL: this version ")
                .Append("adds several catalog keys. Save the configuration again to ")
                .Append("stop this message — check the values named above first.");
        return b.ToString();
    }

    private static string JoinLimited(List<string> c, int d)
    {
        // Lists at most d names. For example, 13 names with d=10 give the first 10 followed by ",
        // and 3 more".
        if (c.Count <= d) return string.Join(", ", c.ToArray());
        string[] e = new string[d];
        c.CopyTo(0, e, 0, d);
        return string.Join(", ", e) + ", and " + (c.Count - d).ToString() + " more";
    }

    /// <summary>The feature-fingerprint parameters (AffectsFeatures) that ended up at their DEFAULTS because the file did not contain them (D-016).</summary>
    private static string FeatureParameterNames(List<string> c)
    {
        List<string> d = new List<string>();
        for (int i = 0; i < c.Count; i++)
        {
            // Names the catalog does not know are skipped before Describe is called, and a null
            // descriptor is tolerated.
            if (!ValrorioConfig.IsKnown(c[i])) continue;
            ParamDescriptor desc = ValrorioConfig.Describe(c[i]);
            if (desc != null && desc.AffectsFeatures) d.Add(c[i]);
        }
        return d.Count == 0 ? null : string.Join(", ", d.ToArray());
    }

    private void RaiseChanged()
    {
        // Copies the delegate to a local first, so a handler unsubscribing on another thread
        // cannot null it between the check and the call.
        var handler = Changed;
        if (handler != null) handler(this, System.EventArgs.Empty);
    }
}
