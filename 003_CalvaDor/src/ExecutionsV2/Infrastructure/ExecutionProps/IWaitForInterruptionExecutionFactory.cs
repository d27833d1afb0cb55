/*
 * Declares a parameterless factory for a BaseWaitForInterruptionExecution.
 */
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IWaitForInterruptionExecutionFactory
{
    BaseWaitForInterruptionExecution Create();
}
