/*
 * Builds the timeout wrapper in two steps. First the props' ActionExecutorExecutionFactory makes
 * the inner execution, then EventBasedActionTimeoutExecution.Create wraps it with the given
 * timeout, which may be null.
 */
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class EventBasedActionTimeoutExecutionFactory: IActionTimeoutExecutionFactory
    {
        public async Task<Result<BaseActionTimeoutExecution>> Create(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, ActionExecutorExecution.Specification specification, TimeSpan? executionTimeout, IExecutionCancellation cancellation)
        {
            var actionExecutionExecutionResult = await newActionDispatcherExecutionProps.ActionExecutorExecutionFactory.Create(newActionDispatcherExecutionProps, specification, cancellation);
            // An error from the inner factory is copied into a result of the wrapper type, and no
            // wrapper is created.
            if (actionExecutionExecutionResult.HasError)
            {
                return Result<BaseActionTimeoutExecution>.CreateError(actionExecutionExecutionResult.Error);
            }
            
            return Result<BaseActionTimeoutExecution>.CreateSuccess(EventBasedActionTimeoutExecution.Create(executionTimeout, actionExecutionExecutionResult.Value));
        }
    }
}
