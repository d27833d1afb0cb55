/*
 * Creates a NonResilientProcessExecutionPauser for each process execution, all sharing the one
 * injected task context.
 */
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Model;
using static CalvaDor.ExecutionsV2.Model.ProcessExecution;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class NonResilientProcessExecutionPauserFactory : IProcessExecutionPauserFactory
{
    readonly ITaskContext taskContext;

    public NonResilientProcessExecutionPauserFactory(ITaskContext taskContext)
    {
        this.taskContext = taskContext;
    }

    /// <summary>
    /// Returns a new pauser per call and keeps no per-execution state.
    /// </summary>
    public IProcessExecutionPauser Create(ProcessExecution processExecution)
    {
        return new NonResilientProcessExecutionPauser(processExecution, taskContext);
    }
}
