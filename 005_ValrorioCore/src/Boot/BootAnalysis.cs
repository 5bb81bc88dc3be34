using System;
using System.Collections.Generic;
using Valrorio.Core.Config;

namespace Valrorio.Core.Boot
{
    /// <summary>
    /// One analysed boot stage: what the capture showed of a declared stage and how it
    /// compares with the references.
    /// </summary>
    public sealed class BootStageResult
    {
        /// <summary>Declared stage key from the analysed scenario.</summary>
        public string StageKey { get; set; }

        /// <summary>Localisation id for the stage's display name.</summary>
        public string DisplayNameId { get; set; }

        /// <summary>Expected order ordinal.</summary>
        public int Ordinal { get; set; }

        /// <summary>What was observed.</summary>
        public StageStatus Status { get; set; }

        /// <summary>Reason text for non-completed statuses.</summary>
        public string Reason { get; set; }

        /// <summary>Observed start in ms from the capture start.</summary>
        public double TStartMs { get; set; }

        /// <summary>Observed end in ms from the capture start.</summary>
        public double TEndMs { get; set; }

        /// <summary>Observed duration in ms.</summary>
        public double DurationMs { get; set; }

        /// <summary>Boundary-detection confidence.</summary>
        public double DetectionConfidence { get; set; }

        /// <summary>Number of boundary candidates.</summary>
        public int BoundaryCandidates { get; set; }

        /// <summary>The stage's comparability verdict.</summary>
        public StageComparison Comparison { get; set; }

        /// <summary>Deviation class against the matching reference.</summary>
        public DeviationClass Deviation { get; set; }

        /// <summary>Derived flag: this stage ran after the capture's first deviation.</summary>
        public bool DownstreamOfFirstDeviation { get; set; }

        /// <summary>Reference units hosting this stage.</summary>
        public int ReferenceUnitCount { get; set; }

        /// <summary>Creates an empty stage result.</summary>
        public BootStageResult() { }
    }

    /// <summary>
    /// One boot analysis result: device metadata, the per-stage table against the
    /// declared references and the traceability stamp of the run.
    /// </summary>
    public sealed class BootAnalysisResult
    {
        /// <summary>Short device/label identifier.</summary>
        public string DeviceId { get; set; }

        /// <summary>Platform family the capture belongs to.</summary>
        public BootPlatform Platform { get; set; }

        /// <summary>Scenario key the analysed stage set came from.</summary>
        public string Scenario { get; set; }

        /// <summary>Reference-pack version.</summary>
        public string PackVersion { get; set; }

        /// <summary>Boot-state-machine version (traceability).</summary>
        public string BootStateMachineVersion { get; set; }

        /// <summary>Engine version of the analysis run.</summary>
        public string EngineVersion { get; set; }

        /// <summary>Score weights version in effect.</summary>
        public string ScoreWeightsVersion { get; set; }

        /// <summary>Number of reference units.</summary>
        public int ReferenceUnitCount { get; set; }

        /// <summary>One result per scenario stage, in expected order.</summary>
        public List<BootStageResult> Stages { get; set; }

        /// <summary>Observed halt, or null when the capture shows none.</summary>
        public BootHaltObservation Halt { get; set; }

        /// <summary>Stage key of the first in-order stage that deviates, or null.</summary>
        public string FirstDeviatingStageKey { get; set; }

        /// <summary>Fingerprint of the configuration in effect.</summary>
        public string ConfigFingerprint { get; set; }

        /// <summary>Feature-block fingerprint in effect.</summary>
        public string FeatureFingerprint { get; set; }

        /// <summary>Analyst comparability override in effect.</summary>
        public string ComparabilityOverride { get; set; }

        /// <summary>Creates an empty result.</summary>
        public BootAnalysisResult()
        {
            Stages = new List<BootStageResult>();
            // Every new result is stamped with this engine version; callers that copy another
            // run's result must overwrite it themselves.
            EngineVersion = "2.0.0-m1a";
        }

        /// <summary>Stage by key, or null.</summary>
        public BootStageResult Find(string stageKey)
        {
            // Lookup is linear and case-sensitive, and returns the first stage with that key, so a
            // repeated key hides the later ones.
            for (int i = 0; i < Stages.Count; i++)
                if (string.Equals(Stages[i].StageKey, stageKey, StringComparison.Ordinal))
                    return Stages[i];
            // Null here means no stage has that key, including when Stages is empty.
            return null;
        }
    }

    /// <summary>
    /// Thrown when a saved profile and the active configuration do not measure the same
    /// evidence.
    /// </summary>
    public sealed class ProfileConfigMismatchException : InvalidOperationException
    {
        /// <summary>The disagreements found.</summary>
        public List<FeatureParameterDifference> Differences { get; private set; }

        /// <summary>True when the profile predates feature-parameter recording.</summary>
        public bool ProfilePredatesRecording { get; private set; }

        /// <summary>Creates the exception with its details.</summary>
        public ProfileConfigMismatchException(string message, List<FeatureParameterDifference> differences, bool profilePredatesRecording) : base(message)
        {
            // Differences is never null, so handlers can enumerate it without a check even when
            // the caller passed null.
            Differences = differences != null ? differences : new List<FeatureParameterDifference>();
            ProfilePredatesRecording = profilePredatesRecording;
        }
    }
}
