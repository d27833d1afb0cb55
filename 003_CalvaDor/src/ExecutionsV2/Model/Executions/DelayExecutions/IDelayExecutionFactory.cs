/*
 * Creates a new delay execution, taking no arguments.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;

public interface IDelayExecutionFactory
{
    BaseDelayExecution Create();
}
