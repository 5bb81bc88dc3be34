namespace Valrorio.Core.Electrical
{
    /// <summary>
    /// Coarse behavioural classification of a capture: whether the
    /// subject's power behaviour resembles a boot, settles at a steady
    /// draw, or is stuck in a repetitive burst cycle.
    /// </summary>
    public enum ElectricalState
    {
        /// <summary>No meaningful current observed.</summary>
        NotClassified,

        /// <summary>Onset followed by distinct stages.</summary>
        BootAttempt,

        /// <summary>Settles at a constant higher draw.</summary>
        FlatElevatedDraw,

        /// <summary>Regular brief bursts dominating the time between them.</summary>
        RepeatingProtectionCycle,

        /// <summary>High draw present from the onset.</summary>
        ImmediateHighDraw,

        /// <summary>Activity present but matching no known behaviour.</summary>
        Unknown
    }
}
