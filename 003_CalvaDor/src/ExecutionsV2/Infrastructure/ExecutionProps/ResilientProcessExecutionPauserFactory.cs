/*
 * Supplies a new ResilientProcessExecutionPauser for each given process execution, naming the type
 * by its global-qualified path beside the ProcessExecution type.
 */
using CalvaDor.ExecutionsV2.Model;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class ResilientProcessExecutionPauserFactory : IProcessExecutionPauserFactory
    {
        public IProcessExecutionPauser Create(ProcessExecution processExecution) => new global::CalvaDor.ExecutionsV2.Model.ProcessExecution.ResilientProcessExecutionPauser(processExecution);
    }
}
