/*
 * Serves as the retry handler when action retry is switched off. It reports the feature as
 * disabled, and any call to HandleRetry throws InvalidOperationException instead of retrying.
 */
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ActionExecutionRetryHandlerThatThrows : IActionExecutionRetryHandler
    {
        public bool IsRetryFeatureEnabled => false;

        public Task<ExecutionOutcome> HandleRetry(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, TimeSpan? retryInterval, IActionRetryExecution actionRetryExecution, IExecutionCancellation executionCancellation)
        {
            throw new InvalidOperationException("This should not happen! Action Retry is not currently supported in the ExecutionsV2.");
        }
    }
}
