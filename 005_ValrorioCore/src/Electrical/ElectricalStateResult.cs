/*
 * Carries one classification outcome: the state, cause id, confidence, the metrics behind them,
 * and text remarks or rejection reasons. The constructor starts it as NotClassified with empty
 * metrics and lists, so a rejected capture still returns a complete object.
 */
using System.Collections.Generic;

namespace Valrorio.Core.Electrical
{
    public sealed class ElectricalStateResult
    {
        public ElectricalState State { get; set; }
        public string CauseId { get; set; }
        public double Confidence { get; set; }
        public ElectricalMetrics Metrics { get; set; }
        public bool AmplitudeIsLowerBound { get; set; }
        public double ObservedTimeFraction { get; set; }

        /// <summary>
        /// Derived from State on each read; only BootAttempt permits the boot analysis.
        /// </summary>
        public bool AllowsBootAnalysis
        {
            get { return State == ElectricalState.BootAttempt; }
        }

        public List<string> Remarks { get; set; }
        public List<string> RejectionReasons { get; set; }
        public string ConfigFingerprint { get; set; }
        public string ClassifierVersion { get; set; }

        public ElectricalStateResult()
        {
            State = ElectricalState.NotClassified;
            Metrics = new ElectricalMetrics();
            Remarks = new List<string>();
            RejectionReasons = new List<string>();
            ClassifierVersion = "1.0";
        }
    }
}
