/*
 * Serves as the retry handler when action retry is on. Each HandleRetry call waits the optional
 * interval and then delegates re-running the action to actionRetryExecution, returning its
 * outcome.
 */
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ActionExecutionRetryHandlerWithTaskDelay : IActionExecutionRetryHandler
    {
        public bool IsRetryFeatureEnabled => true;

        public async Task<ExecutionOutcome> HandleRetry(
            NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
            TimeSpan? retryInterval,
            IActionRetryExecution actionRetryExecution,
            IExecutionCancellation executionCancellation)
        {
            if (retryInterval.HasValue)
            {
                // The wait observes the operation cancellation token, so cancelling during it
                // throws TaskCanceledException and the retry never runs. A null interval retries
                // at once.
                await Task.Delay(retryInterval.Value, executionCancellation.OperationCancellationToken);
            }

            return await actionRetryExecution.RetryExecution(newActionDispatcherExecutionProps, executionCancellation);
        }
    }
}
