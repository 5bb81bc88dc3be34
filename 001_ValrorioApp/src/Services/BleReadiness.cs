namespace Valrorio.App.Services
{
    /// <summary>
    /// The answer to "can this phone scan for a probe right now?". Only Problem and Remedy are
    /// shown to the user, which is why they say what has to change rather than naming an
    /// exception.
    /// </summary>
    public sealed class BleReadiness
    {
        /// <summary>
        /// Whether the phone can scan for a probe right now.
        /// </summary>
        public bool Ready { get; set; }

        /// <summary>
        /// Why scanning is not possible, or empty when it is; the only reason text the user sees.
        /// </summary>
        public string Problem { get; set; }

        /// <summary>
        /// What the user has to do about that, or empty when there is nothing they can do.
        /// </summary>
        public string Remedy { get; set; }

        /// <summary>
        /// Builds a readiness answer that allows scanning.
        /// </summary>
        public static BleReadiness Ok()
        {
            return new BleReadiness { Ready = true, Problem = string.Empty, Remedy = string.Empty };
        }

        /// <summary>
        /// Builds a readiness answer that refuses scanning, for a given reason and remedy.
        /// </summary>
        /// <param name="problem">What is wrong.</param>
        /// <param name="remedy">What to do about it.</param>
        public static BleReadiness Fail( string problem, string remedy )
        {
            // The text is kept as given, with no check for null.
            return new BleReadiness { Ready = false, Problem = problem, Remedy = remedy };
        }

        /// <inheritdoc />
        public override string ToString()
        {
            if (Ready)
                return "ready";
            // With no remedy, only the problem is shown, so a string never ends with a trailing
            // dash.
            if (!string.IsNullOrEmpty( Remedy ))
                return Problem + " — " + Remedy;
            return Problem;
        }
    }
}
