/*
 * Asynchronously creates an action timeout execution from dispatcher props, a specification and a
 * timeout that may be null, returning a Result.
 */
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionTimeoutExecutionFactory
{
    Task<Result<BaseActionTimeoutExecution>> Create(
        NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ActionExecutorExecution.Specification specification,
        TimeSpan? executionTimeout,
        IExecutionCancellation cancellation);
}
