/*
 * Returns a new bus-scheduled delay execution, with a new id, on each call.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;

public class ResilientDelayExecutionFactory : IDelayExecutionFactory
{
    public BaseDelayExecution Create()
    {
        return new ResilientDelayExecution();
    }
}
