/*
 * Assessment contracts: an assessor turns an AssessmentInput into a DataRecoveryAssessment, and an
 * explainer explains it from the same input.
 */
using Valrorio.Core.PhoneInspector.Live;

namespace Valrorio.Core.PhoneInspector.Assessment
{
    public enum RecoveryOutlook { Unknown, Likely, Uncertain, Unlikely }

    public interface IDataRecoveryAssessor
    {
        DataRecoveryAssessment Assess(AssessmentInput input);
    }

    public interface IExplanationEngine
    {
        Explanation Explain(AssessmentInput input, DataRecoveryAssessment assessment);
    }
}
