using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServerTasks.Bff;

public partial class ListServerTasksBffRequestHandler
{
    /// <summary>
    /// Loads one page of the filtered tasks, newest queued first, with each task's place in the
    /// whole queue and a summary of its pending interruptions.
    /// </summary>
    async Task<LoadedTasks> LoadTasks(ListServerTasksBffRequest request, CancellationToken cancellationToken)
    {
        // The filters may refer to interruptions and tenants, so those sources are unscoped.
        var interruptions = queryExecutor.WithoutScoping(null).Query<Interruption>();
        var tenants = queryExecutor.WithoutScoping(null).Query<Model.Tenants.Tenant>();

        var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);

        var (serverTasks, total) = await store.Query()
            .FilterBy(request, canonicalTagNameMapper, interruptions, tenants)
            .OrderByDescending(t => t.QueueTime)
            .ThenByDescending(t => t.Id)
            .ToListWithCountAsync(skip, take, cancellationToken);

        var resources = await serverTaskToTaskResourceCreator.CreateMany(serverTasks, cancellationToken);
        var queuePlacements = await GetAllPastQueuedTaskIdsWithPlacements(cancellationToken);

        var taskIds = serverTasks.Select(t => t.Id).ToArray();
        var pendingInterruptions = interruptionStore.Query()
            .Where(i => taskIds.Contains(i.TaskId))
            .ToArray()
            .Where(i => i.IsPending)
            .ToArray();
        var responsibleUsers = GetResponsibleUsers(pendingInterruptions.Where(i => i.ResponsibleUserId != null).ToArray());
        var interruptionsByTask = pendingInterruptions.ToLookup(i => i.TaskId);

        var orderedTasks = resources
            .OrderByDescending(t => t.QueueTime)
            .ThenByDescending(t => t.Id)
            .Select(t => new TaskResourceWithQueuePlacementAndInterruptionSummary(
                t,
                queuePlacements.TryGetValue(t.Id, out var placement) ? placement : 0,
                interruptionsByTask[t.Id].Select(i => new InterruptionResponsibilitySummary(
                    i.Id,
                    i.TaskId,
                    i.ResponsibleUserId == principal.Id,
                    CanTakeResponsibility(i),
                    i.ResponsibleUserId,
                    i.ResponsibleUserId != null && responsibleUsers.TryGetValue(i.ResponsibleUserId.ToUserId(), out var user) ? user.DisplayName ?? user.Username : null)).ToList()))
            .ToList();

        return new LoadedTasks(orderedTasks, take, total);
    }
}
