/*
 * Applies transient error detection to action resumption by wrapping a
 * GuidanceForActionResumptionExecution that uses resumption props. It also records the
 * ResumeCurrentStepsExecutionId it was created with. Both constructors set that id. The
 * constructor without an inner execution leaves it unset, so one must be in place before Start or
 * Handle is called.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class TransientErrorDetectionForActionResumptionExecution : TransientErrorDetectionExecution<ActionResumptionExecutionProps, GuidanceForActionResumptionExecution>
    {
        /// <summary>
        /// Only set by the constructors; the private setter blocks any later change from outside
        /// the class.
        /// </summary>
        public ResumeCurrentStepsExecutionId ResumeCurrentStepsExecutionId { get; private set; }

        public TransientErrorDetectionForActionResumptionExecution(
            TransientErrorDetectionExecutionId id,
            ResumeCurrentStepsExecutionId resumeCurrentStepsExecutionId)
            : base(id)
        {
            ResumeCurrentStepsExecutionId = resumeCurrentStepsExecutionId;
        }

        public TransientErrorDetectionForActionResumptionExecution(
            TransientErrorDetectionExecutionId id,
            ResumeCurrentStepsExecutionId resumeCurrentStepsExecutionId,
            GuidanceForActionResumptionExecution execution)
            : base(id, execution)
        {
            ResumeCurrentStepsExecutionId = resumeCurrentStepsExecutionId;
        }
    }
}
