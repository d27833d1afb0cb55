/*
 * Returns a new in-process delay execution, with a new id, on each call.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;

public class NonResilientDelayExecutionFactory : IDelayExecutionFactory
{
    public BaseDelayExecution Create()
    {
        return new NonResilientDelayExecution();
    }
}
