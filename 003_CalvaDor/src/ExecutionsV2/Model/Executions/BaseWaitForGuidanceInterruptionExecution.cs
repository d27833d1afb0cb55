/*
 * Base for the completable execution that waits on a guidance interruption, identified by its own
 * id type.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseWaitForGuidanceInterruptionExecution : CompletableGenericExecution<GuidanceWaitForInterruptionExecutionProps>
    {
        protected BaseWaitForGuidanceInterruptionExecution(WaitForGuidanceInterruptionExecutionId id)
        {
            Id = id;
        }

        public WaitForGuidanceInterruptionExecutionId Id { get; private set; }

        /// <summary>
        /// Nullable and set only by subclasses, so it stays null until a subclass records an
        /// outcome.
        /// </summary>
        public ExecutionsGuidanceOutcome? Outcome { get; protected set; }
    }
}
