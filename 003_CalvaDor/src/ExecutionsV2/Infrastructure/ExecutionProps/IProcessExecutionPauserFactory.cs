/*
 * Declares a factory that gives a pauser for one process execution.
 */
using CalvaDor.ExecutionsV2.Model;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IProcessExecutionPauserFactory
{
    IProcessExecutionPauser Create(ProcessExecution processExecution);
}
