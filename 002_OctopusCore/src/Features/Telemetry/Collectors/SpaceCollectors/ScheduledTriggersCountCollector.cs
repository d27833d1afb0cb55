/*
 * Counts project triggers whose type is scheduled, for one space or across all space partitions,
 * and reports the number under the scheduledtriggers key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class ScheduledTriggersCountCollector : ISpaceTelemetryCollector
{
    /// <summary>
    /// Despite its name, this store holds project triggers of every type; narrowing to scheduled
    /// ones happens only in GetScheduledTriggersCount.
    /// </summary>
    readonly IReadOnlyDocumentStore<ProjectTrigger, string> scheduledTriggersDocumentStore;

    public ScheduledTriggersCountCollector(
        IReadOnlyDocumentStore<ProjectTrigger, string> scheduledTriggersDocumentStore)
    {
        this.scheduledTriggersDocumentStore = scheduledTriggersDocumentStore;
    }

    public string TelemetryKey => "scheduledtriggers";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Awaiting a completed task keeps the async signature, while the count runs synchronously
        // on the space-scoped store.
        return new KeyValuePair<string, object>(TelemetryKey, GetScheduledTriggersCount(scheduledTriggersDocumentStore.ForSpace(spaceId)));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return new KeyValuePair<string, object>(TelemetryKey, GetScheduledTriggersCount(scheduledTriggersDocumentStore.ForAllSpacePartitions()));
    }

    static int GetScheduledTriggersCount(IReadOnlyDocumentStore<ProjectTrigger, string> scheduledTriggersStore)
    {
        // Triggers of any other TriggerType are excluded, and an empty scope returns 0.
        return scheduledTriggersStore.Query().Count(pt => pt.TriggerType == TriggerTypes.Scheduled);
    }
}
