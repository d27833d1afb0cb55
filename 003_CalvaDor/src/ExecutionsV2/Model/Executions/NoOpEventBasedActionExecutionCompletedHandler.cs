/*
 * Implements the completion handler by doing nothing. Handle ignores every argument, including the
 * cancellation token, and always reports a completed outcome.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class NoOpEventBasedActionExecutionCompletedHandler : IActionExecutionCompletedHandler
    {
        public async Task<ExecutionOutcome> Handle(ExecutionPlan executionPlan,
            bool executionHasFailed,
            PlannedAction plannedAction,
            ITaskLog rootTaskLog,
            CancellationToken cancellationToken)
        {
            // Awaiting an already completed task keeps the method async but lets it finish
            // synchronously.
            await Task.CompletedTask;
            return ExecutionOutcome.Complete();
        }
    }
}
