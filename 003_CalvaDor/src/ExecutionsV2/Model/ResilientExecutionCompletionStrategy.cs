/*
 * Writes the start and end of a process execution to the server task log. Both completion paths
 * end in the same finish helper, and the error path first writes the known error so that it
 * appears in the log before the log is finished.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionCompletionStrategy : IExecutionCompletionStrategy
{
    public void StartExecution(ProcessExecutionId processExecutionId, ITaskLog serverTaskLog)
    {
        serverTaskLog.Verbose($"Starting process execution {processExecutionId}");
    }

    public void CompleteWithSuccess(ITaskLog serverTaskLog, ITaskLogFactory taskLogFactory)
    {
        FinishServerTaskLog(serverTaskLog, taskLogFactory);
    }

    public void CompleteWithError(ITaskLog serverTaskLog, ITaskLogFactory taskLogFactory, KnownExecutionError error)
    {
        TaskFinalizationSubController.LogTaskException(error, serverTaskLog);
        FinishServerTaskLog(serverTaskLog, taskLogFactory);
    }

    void FinishServerTaskLog(ITaskLog serverTaskLog, ITaskLogFactory taskLogFactory)
    {
        // Flush runs before Finish so that buffered entries are pushed out before the factory
        // finishes the log.
        serverTaskLog.Flush();
        taskLogFactory.Finish(serverTaskLog);
    }
}
