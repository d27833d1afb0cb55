/*
 * Collects an offline drop from a staging directory as a named artifact of a server task, using a
 * content attachment key, and separately deletes that staging directory. Both operations are
 * asynchronous and identified by process and step execution ids and a deployment target. Both take
 * a plain cancellation token and return an execution outcome; only collection takes a task log.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;

public interface ICollectOfflineDropAsArtifactExecutor
{
    Task<ExecutionOutcome> CollectArtifact(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineId deploymentTargetId,
        ServerTaskId serverTaskId,
        ContentAttachmentKey contentAttachmentKey,
        string stagingDirectory,
        string artifactName,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    Task<ExecutionOutcome> DeleteOfflineDropStagingDirectory(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        MachineId deploymentTargetId,
        string stagingDirectory,
        CancellationToken cancellationToken);
}
