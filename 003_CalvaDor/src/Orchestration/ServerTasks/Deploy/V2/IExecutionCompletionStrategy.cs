/*
 * Marks the start of a process execution and its end, either success or a KnownExecutionError; all
 * three calls are synchronous and write to the server task log.
 */
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.V2;

public interface IExecutionCompletionStrategy
{
    void StartExecution(ProcessExecutionId processExecutionId, ITaskLog serverTaskLog);

    void CompleteWithSuccess(ITaskLog serverTaskLog, ITaskLogFactory taskLogFactory);

    void CompleteWithError(
        ITaskLog serverTaskLog,
        ITaskLogFactory taskLogFactory,
        KnownExecutionError error);
}
