/*
 * Answers a request for one page of server tasks as summaries, each with its place in the queue
 * and who holds its pending interruptions. Handle calls LoadTasks, which filters and pages the
 * tasks newest queued first and turns them into task resources. LoadTasks also ranks every queued
 * task whose queue time has passed, and loads pending interruptions and their responsible users
 * only for the tasks on the page. The resources are sorted again by the same keys before being
 * wrapped, and the total and take travel with the page into the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.ServerTaskMappings;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using ServerTask = Octopus.Core.Model.ServerTasks.ServerTask;

namespace Octopus.Core.Features.ServerTasks.Bff;

public partial class ListServerTasksBffRequestHandler : IHandleRequest<ListServerTasksBffRequest, ListServerTasksBffResponse>
{
    /// <summary>
    /// Read for the page under the caller's scope; GetAllPastQueuedTaskIdsWithPlacements reads it
    /// again with all permissions across all space partitions.
    /// </summary>
    private readonly IReadOnlyDocumentStore<ServerTask, string> store;
    private readonly IReadOnlyDocumentStore<Interruption, string> interruptionStore;
    private readonly IReadOnlyDocumentStore<User, UserId> userStore;
    private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    /// <summary>
    /// The current user, compared with each interruption's responsible user and set on the clone in
    /// CanTakeResponsibility.
    /// </summary>
    private readonly IOctopusPrincipalInternal principal;
    private readonly ICloner cloner;
    private readonly IOctopusQueryExecutor queryExecutor;
    private readonly IClock clock;
    private readonly ICreateTaskResourceFromServerTask serverTaskToTaskResourceCreator;

    public ListServerTasksBffRequestHandler(
        IReadOnlyDocumentStore<ServerTask, string> store,
        IClock clock,
        ICreateTaskResourceFromServerTask serverTaskToTaskResourceCreator,
        IReadOnlyDocumentStore<Interruption, string> interruptionStore,
        ICanonicalTagNameMapper canonicalTagNameMapper,
        IOctopusPrincipalInternal principal,
        ICloner cloner,
        IOctopusQueryExecutor queryExecutor,
        IReadOnlyDocumentStore<User, UserId> userStore)
    {
        this.store = store;
        this.clock = clock;
        this.serverTaskToTaskResourceCreator = serverTaskToTaskResourceCreator;
        this.interruptionStore = interruptionStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.principal = principal;
        this.cloner = cloner;
        this.queryExecutor = queryExecutor;
        this.userStore = userStore;
    }

    public async Task<ListServerTasksBffResponse> Handle(ListServerTasksBffRequest request, CancellationToken cancellationToken)
    {
        var loadedTasks = await LoadTasks(request, cancellationToken);

        // The summaries keep the order LoadTasks gave, and total and take are passed alongside the
        // page so the caller can ask for further pages.
        return new ListServerTasksBffResponse(
            new TaskSummaryResourceCollection(
                loadedTasks.OrderedTasks.Select(t =>
                        t.ToTaskSummaryResource())
                    .ToArray(),
                loadedTasks.Total,
                loadedTasks.Take));
    }

    /// <summary>
    /// Loads one page of the filtered tasks, newest queued first, with each task's place in the
    /// whole queue and a summary of its pending interruptions.
    /// </summary>
    async Task<LoadedTasks> LoadTasks(ListServerTasksBffRequest request, CancellationToken cancellationToken)
    {
        // The filters may refer to interruptions and tenants, so those sources are unscoped.
        var interruptions = queryExecutor.WithoutScoping(null).Query<Interruption>();
        var tenants = queryExecutor.WithoutScoping(null).Query<Model.Tenants.Tenant>();

        // Skip falls back to 0 and take to 30 when the request does not set them.
        var (skip, take) = global::CalvaDor.MessageContracts.PaginationRequestExtensionMethods.GetPaginationValues(request, defaultSkip: 0, defaultTake: 30);

        // Sorting by Id after QueueTime gives tasks with equal queue times a fixed order, so
        // consecutive skip and take pages neither repeat nor drop a task.
        var (serverTasks, total) = await store.Query()
            .FilterBy(request, canonicalTagNameMapper, interruptions, tenants)
            .OrderByDescending(t => t.QueueTime)
            .ThenByDescending(t => t.Id)
            .ToListWithCountAsync(skip, take, cancellationToken);

        var resources = await serverTaskToTaskResourceCreator.CreateMany(serverTasks, cancellationToken);
        // Placements come from the whole queue, not from the filtered page, so a task's number
        // reflects its real position among all waiting tasks.
        var queuePlacements = await GetAllPastQueuedTaskIdsWithPlacements(cancellationToken);

        var taskIds = serverTasks.Select(t => t.Id).ToArray();
        // The database query filters by task id only; IsPending is checked on the loaded rows in
        // memory.
        var pendingInterruptions = interruptionStore.Query()
            .Where(i => taskIds.Contains(i.TaskId))
            .ToArray()
            .Where(i => i.IsPending)
            .ToArray();
        // Only interruptions with a responsible user are passed, so ToUserId in
        // GetResponsibleUsers is never reached with a null id from here.
        var responsibleUsers = GetResponsibleUsers(pendingInterruptions.Where(i => i.ResponsibleUserId != null).ToArray());
        // A lookup yields an empty sequence for a task with no pending interruptions, so such
        // tasks get an empty summary list.
        var interruptionsByTask = pendingInterruptions.ToLookup(i => i.TaskId);

        // A task missing from the placement map, for example one not queued or queued for a future
        // time, gets placement 0. The shown name is DisplayName, else Username, and null when no
        // user is responsible or the user was not found.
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

    /// <summary>
    /// Repeated responsible users are collapsed by Distinct; ids with no matching user are simply
    /// absent from the dictionary.
    /// </summary>
    private Dictionary<UserId, User> GetResponsibleUsers(Interruption[] interruptions)
    {
        var responsibleUserIds = interruptions
            .Select(r => r.ResponsibleUserId.ToUserId())
            .Distinct();

        return userStore.Query()
            .Where(u => responsibleUserIds.Contains(u.Id))
            .ToDictionary(u => u.Id);
    }

    /// <summary>
    /// Works on a clone because the summary reads i.ResponsibleUserId after this call. Changing the
    /// loaded interruption would report the current user as responsible. The access checker then
    /// judges whether assigning the interruption to the current user would be allowed.
    /// </summary>
    bool CanTakeResponsibility(Interruption interruption)
    {
        var checkInterruption = cloner.Clone(interruption);
        checkInterruption.ResponsibleUserId = principal.Id;

        return queryExecutor.GetAccessChecker<Interruption>().CanUpdate(checkInterruption).IsAllowed;
    }

    /// <summary>
    /// Ranks queued tasks with QueueTime at or before now by Weight descending, then QueueTime
    /// ascending. Example: B (weight 5, 09:00), A (weight 5, 10:00) and C (weight 1, 08:00) are
    /// numbered in the order B, A, C.
    /// </summary>
    async Task<Dictionary<string, long>> GetAllPastQueuedTaskIdsWithPlacements(CancellationToken cancellationToken)
    {
        return await QueryableExtensionMethods.ToDictionaryAsync(store.AsUserWithAllPermissions().ForAllSpacePartitions().Query()
            .Where(t => t.State == ServerTaskState.Queued)
            .Where(t => t.QueueTime <= clock.GetUtcTime())
            .OrderByDescending(t => t.Weight)
            .ThenBy(t => t.QueueTime)
            .Select(t => new
            {
                t.Id,
                RowNumber = EF.Functions.RowNumber(
                    EF.Functions.OrderByDescending(t.Weight)
                        .ThenBy(t.QueueTime)
                )
            }), t => t.Id, t => t.RowNumber, cancellationToken);
    }


    /// <summary>
    /// Carries the ordered page, the effective take and the filtered total from LoadTasks back to
    /// Handle.
    /// </summary>
    private class LoadedTasks
    {
        public List<TaskResourceWithQueuePlacementAndInterruptionSummary> OrderedTasks { get; }
        public int Take { get; }
        public int Total { get; }

        public LoadedTasks(List<TaskResourceWithQueuePlacementAndInterruptionSummary> orderedTasks, int take, int total)
        {
            OrderedTasks = orderedTasks;
            Take = take;
            Total = total;
        }
    }
}
