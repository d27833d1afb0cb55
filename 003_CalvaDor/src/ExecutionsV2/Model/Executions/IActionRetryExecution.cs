/*
 * Declares one asynchronous operation that runs an action again from its dispatcher props and
 * cancellation and yields an ExecutionOutcome; HandleRetry takes one as its retry callback.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionRetryExecution
{
    Task<ExecutionOutcome> RetryExecution(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation);
}
