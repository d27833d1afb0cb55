/*
 * Counts project triggers that are attached to a runbook, for one space or across all space
 * partitions, and reports the number under the runbooktriggers key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RunbookTriggersCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;

    public RunbookTriggersCountCollector(IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore)
    {
        this.projectTriggerDocumentStore = projectTriggerDocumentStore;
    }

    public string TelemetryKey => "runbooktriggers";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The count is computed synchronously after awaiting a completed task. The two entry
        // points differ only in the store scoping passed to GetRunbookTriggersCount.
        return new KeyValuePair<string, object>(TelemetryKey, GetRunbookTriggersCount(projectTriggerDocumentStore.ForSpace(spaceId)));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, GetRunbookTriggersCount(projectTriggerDocumentStore.ForAllSpacePartitions()));
    }

    static int GetRunbookTriggersCount(IReadOnlyDocumentStore<ProjectTrigger, string> scopedStore)
    {
        // A trigger counts only when its RunbookId is non-null; every trigger with a null
        // RunbookId is excluded, whatever its action type.
        return scopedStore.Query().Count(t => t.RunbookId != null);
    }
}
