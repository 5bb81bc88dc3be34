using System;
using System.Collections.Generic;

namespace Valrorio.Core.Boot;

/// <summary>
/// One stage's found position in a measured boot.
/// </summary>
public sealed class StageAnnotation
{
    /// <summary>Identifier linking this record back to the stage it stands for.</summary>
    public string StageKey { get; set; }

    /// <summary>Found start position, in milliseconds from the start of the measured boot.</summary>
    public double TStartMs { get; set; }

    /// <summary>Found end position, in milliseconds from the start of the measured boot.</summary>
    public double TEndMs { get; set; }
}

/// <summary>
/// A measured boot with its stages placed on it.
/// </summary>
public sealed class AnnotatedBootRun
{
    public MeasuredBootRun Run { get; set; }

    /// <summary>
    /// The stage annotations of this run.
    /// </summary>
    public List<StageAnnotation> Stages { get; set; }

    public AnnotatedBootRun()
    {
        Stages = new List<StageAnnotation>();
    }

    /// <summary>The annotation for a stage key, or null when there is none.</summary>
    public StageAnnotation Find(string stageKey)
    {
        // A linear scan that returns the first match, so when keys are duplicated the later
        // annotations are never found.
        for (int i = 0; i < Stages.Count; i++)
        {
            if (string.Equals(Stages[i].StageKey, stageKey, StringComparison.Ordinal))
            {
                return Stages[i];
            }
        }

        return null;
    }
}
