/*
 * Wraps InsecureTaskInterruptionActions so that every query and update it makes runs through the
 * system runner of the given executor instead of the executor itself. Each method forwards its
 * arguments with only that substitution, so the recursion, the flag logic and the absence of a
 * commit are the wrapped class's.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Api.Actions
{
    public class SecureTaskInterruptionActions
    {
        readonly InsecureTaskInterruptionActions interruptionActions;

        public SecureTaskInterruptionActions(InsecureTaskInterruptionActions interruptionActions)
        {
            this.interruptionActions = interruptionActions;
        }

        public void UpdateLinkedInterruptions(Interruption interruption, IOctopusQueryExecutor queryExecutor)
        {
            interruptionActions.UpdateLinkedInterruptions(interruption, queryExecutor.AsSystemRunner());
        }

        public void UpdateTask(Interruption interruption, IOctopusQueryExecutor queryExecutor)
        {
            interruptionActions.UpdateTask(interruption, queryExecutor.AsSystemRunner());
        }

        public void CancelLinkedInterruptions(string taskId, IOctopusQueryExecutor transaction)
        {
            interruptionActions.CancelLinkedInterruptions(taskId, transaction.AsSystemRunner());
        }
    }
}
