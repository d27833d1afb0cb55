/*
 * Bundles the process, step and task ids, a task log factory and the executor needed to run a
 * collect-offline-drop-as-artifact step into one positional record.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record CollectOfflineDropAsArtifactExecutionProps(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    CorrelationId StepCorrelationId,
    ITaskLogFactory TaskLogFactory,
    ServerTaskId TaskId,
    ICollectOfflineDropAsArtifactExecutor CollectOfflineDropAsArtifactExecutor
)
{
    /// <summary>
    /// Calls TaskLogFactory.Create again on every read and caches nothing, so whether repeated
    /// reads return the same log depends on the factory.
    /// </summary>
    public ITaskLog StepTaskLog => TaskLogFactory.Create(StepCorrelationId);
}
