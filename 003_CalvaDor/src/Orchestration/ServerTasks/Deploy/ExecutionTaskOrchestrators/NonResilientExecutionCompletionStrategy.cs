/*
 * Completion strategy whose three methods all have empty bodies, so starting an execution or
 * completing it with success or with a known error does nothing: it writes nothing to the task
 * logs and keeps no state.
 */
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators
{
    public class NonResilientExecutionCompletionStrategy : IExecutionCompletionStrategy
    {
        public void StartExecution(ProcessExecutionId processExecutionId, ITaskLog serverTaskLog)
        {
        }

        public void CompleteWithSuccess(ITaskLog serverTaskLog, ITaskLogFactory taskLogFactory)
        {
        }

        public void CompleteWithError(
            ITaskLog serverTaskLog,
            ITaskLogFactory taskLogFactory,
            KnownExecutionError error
        )
        {
        }
    }
}
