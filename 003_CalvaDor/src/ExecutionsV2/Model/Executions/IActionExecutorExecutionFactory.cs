/*
 * Asynchronously creates an action executor execution from dispatcher props and a specification,
 * returning a Result; the parameter named cancellationToken is an IExecutionCancellation.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionExecutorExecutionFactory
{
    Task<Result<ActionExecutorExecution>> Create(
        NewActionDispatcherExecutionProps props,
        ActionExecutorExecution.Specification specification,
        IExecutionCancellation cancellationToken);
}
