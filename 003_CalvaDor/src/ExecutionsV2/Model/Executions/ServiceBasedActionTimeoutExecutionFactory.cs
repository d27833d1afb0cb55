/*
 * Asks the props' ActionExecutorExecutionFactory for the inner execution. On success, it wraps
 * that execution in a ServiceBasedActionTimeoutExecution with the given timeout. An error from the
 * inner factory is copied into a result of the wrapper type, and no wrapper is built.
 */
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedActionTimeoutExecutionFactory : IActionTimeoutExecutionFactory
{
    public async Task<Result<BaseActionTimeoutExecution>> Create(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        ActionExecutorExecution.Specification specification, TimeSpan? executionTimeout, IExecutionCancellation cancellation)
    {
        var createResult = await newActionDispatcherExecutionProps.ActionExecutorExecutionFactory
            .Create(newActionDispatcherExecutionProps, specification, cancellation);
        if (createResult.HasError)
        {
            return Result<BaseActionTimeoutExecution>.CreateError(createResult.Error);
        }

        return Result<BaseActionTimeoutExecution>.CreateSuccess(ServiceBasedActionTimeoutExecution.Create(executionTimeout, createResult.Value));
    }
}
