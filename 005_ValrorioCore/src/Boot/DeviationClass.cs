namespace Valrorio.Core.Boot
{
    /// <summary>
    /// Per-stage assessment. Each class names something beyond distance
    /// so conclusions stay evidence-specific.
    /// </summary>
    public enum DeviationClass
    {
        /// <summary>Within the band.</summary>
        None,

        /// <summary>The stage was not observed in the subject.</summary>
        Absent,

        /// <summary>The episode was cut off by the capture.</summary>
        Truncated,

        /// <summary>Level above band but timing plausible.</summary>
        OverCurrent,

        /// <summary>Level below band but timing plausible.</summary>
        UnderCurrent,

        /// <summary>Shape present but stretched in time.</summary>
        Slow,

        /// <summary>Shape present but compressed in time.</summary>
        Fast,

        /// <summary>Observed episode fit poorly and inconsistently with
        /// the learned spread.</summary>
        Unstable,

        /// <summary>Shape distance is notable but no single measurable
        /// parameter is off.</summary>
        ShapeOnly
    }
}
