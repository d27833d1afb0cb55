/*
 * Declares the contract for retrying an action: a flag reports whether retrying is enabled, and
 * HandleRetry takes the execution props, an optional interval, the retry callback and a
 * cancellation, and yields an ExecutionOutcome.
 */
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionExecutionRetryHandler
{
    bool IsRetryFeatureEnabled { get; }

    Task<ExecutionOutcome> HandleRetry(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, TimeSpan? retryInterval, IActionRetryExecution actionRetryExecution, IExecutionCancellation executionCancellation);
}
