/*
 * Synchronously creates a server action handler execution from dispatcher props, wrapped in a
 * Result.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IServerActionHandlerExecutionsFactory
{
    Result<ServerActionHandlerExecution> CreateServerActionHandlerExecution(DispatcherExecutionProps dispatcherExecutionProps);
}
