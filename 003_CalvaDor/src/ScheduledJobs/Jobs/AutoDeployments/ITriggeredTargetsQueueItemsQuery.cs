/*
 * Contract that returns auto-deploy queue items for targets triggered between a nullable
 * previous-pass event auto-id and a required upper auto-id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Model.AutoDeployQueueItem;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface ITriggeredTargetsQueueItemsQuery
{
    Task<IReadOnlyList<AutoDeployQueueItem>> GetQueueItems(long? lastPassEventAutoId, long upToEventAutoId,
        ITaskLog taskLog, CancellationToken ct);
}
