/*
 * Implements the publishing strategy by doing nothing. Publish ignores every argument, including
 * cancellation, and always reports a completed outcome.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class NoOpEventBasedActionExecutionCompletedEventPublishingStrategy : IActionExecutionCompletedEventPublishingStrategy
    {
        public async Task<ExecutionOutcome> Publish(ExecutionPlan executionPlan,
            bool executionHasFailed,
            PlannedAction plannedAction,
            ITaskLog rootTaskLog,
            IExecutionCancellation executionCancellation)
        {
            // Awaiting an already completed task keeps the method async but lets it finish
            // synchronously.
            await Task.CompletedTask;
            return ExecutionOutcome.Complete();
        }
    }
}
