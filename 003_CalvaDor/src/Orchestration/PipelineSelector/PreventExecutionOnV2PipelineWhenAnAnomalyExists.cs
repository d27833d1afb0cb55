// The project's anomaly check for pipeline selection, written from its interface, its registration and the records the circuit breaker writes.
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ExecutionAnomalyDetection.MessageContracts;
using Octopus.Core.Model.ExecutionAnomalyDetection;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.PipelineSelector;

/// <summary>
/// Looks for an anomaly recorded by the circuit breaker for the same kind of work as this task:
/// the same space, project, runbook (or none) and task name. One such record keeps the task off
/// the V2 pipeline.
/// </summary>
public class PreventExecutionOnV2PipelineWhenAnAnomalyExists(
    IReadOnlyDocumentStore<DetectedServerTaskAnomaly, DetectedServerTaskAnomalyId> detectedServerTaskAnomalyStore) : IPreventExecutionOnV2PipelineWhenAnAnomalyExists
{
    public async Task<bool> HasDetectedAnomalyFor(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // The circuit breaker records nothing without a project and a space, so such a task has none.
        if (serverTask.ProjectId == null || serverTask.SpaceId == null)
            return false;

        var spaceId = serverTask.SpaceId;
        var projectId = serverTask.ProjectId;
        var runbookId = serverTask.RunbookId;
        var name = serverTask.Name;

        return await detectedServerTaskAnomalyStore.Query()
            .Where(a => a.SpaceId == spaceId && a.ProjectId == projectId && a.RunbookId == runbookId && a.ServerTaskName == name)
            .AnyAsync(cancellationToken);
    }
}
