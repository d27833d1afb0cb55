/*
 * Abstract base for an execution that resumes an action within a guidance execution, carrying its
 * own id, the owning guidance execution's id, and the ordinal index, step id and action id it is
 * positioned at; subclasses decide through ShouldResume whether a given action command resumes.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class ActionResumptionExecution : CompletableGenericExecution<ActionResumptionExecutionProps>
    {
        public ActionResumptionExecutionId Id { get; private set; }
        public GuidanceExecutionId GuidanceExecutionId { get; private set; }

        public int OrdinalIndex { get; private set; }
        public string StepId { get; private set; }
        public string ActionId { get; private set; }

        /// <summary>
        /// Starts with a new id, index 0 and empty step and action ids, keeping only the guidance
        /// execution it belongs to.
        /// </summary>
        protected ActionResumptionExecution(GuidanceExecutionId guidanceExecutionId) : this(new ActionResumptionExecutionId(), guidanceExecutionId, 0, string.Empty, string.Empty)
        {
        }

        protected ActionResumptionExecution(ActionResumptionExecutionId id, GuidanceExecutionId guidanceExecutionId, int ordinalIndex, string stepId, string actionId)
        {
            Id = id;
            GuidanceExecutionId = guidanceExecutionId;
            OrdinalIndex = ordinalIndex;
            StepId = stepId;
            ActionId = actionId;
        }

        /// <summary>
        /// Subclasses answer asynchronously for a specific command and receive the cancellation so
        /// the check can stop early.
        /// </summary>
        public abstract Task<bool> ShouldResume(ActionCommand command, IExecutionCancellation executionCancellation);
    }
}
