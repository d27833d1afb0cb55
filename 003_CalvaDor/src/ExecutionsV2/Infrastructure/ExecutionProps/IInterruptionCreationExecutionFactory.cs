/*
 * Declares a parameterless factory for a BaseInterruptionCreationExecution.
 */
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IInterruptionCreationExecutionFactory
{
    BaseInterruptionCreationExecution Create();
}
