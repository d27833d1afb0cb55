/*
 * Counts runbook triggers whose RunRunbookAction reports itself as tag based, per space or across
 * all space partitions, under the runbooktriggerswithtags key. The query narrows the candidates
 * first, and the tag check then runs over the loaded list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class RunbookTriggersWithTagsCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;

    public RunbookTriggersWithTagsCountCollector(IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore)
    {
        this.projectTriggerDocumentStore = projectTriggerDocumentStore;
    }

    public string TelemetryKey => "runbooktriggerswithtags";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, GetRunbookTriggersWithTagsCount(projectTriggerDocumentStore.ForSpace(spaceId)));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, GetRunbookTriggersWithTagsCount(projectTriggerDocumentStore.ForAllSpacePartitions()));
    }

    static int GetRunbookTriggersWithTagsCount(IReadOnlyDocumentStore<ProjectTrigger, string> scopedStore)
    {
        return scopedStore.Query()
            .Where(t => t.RunbookId != null || t.TriggerActionType == TriggerActionTypes.GetImplementationName(TriggerActionType.RunRunbook))
            .ToList()
            .Count(t => (t.Action as RunRunbookAction)?.IsTagBased() ?? false);
    }
}
