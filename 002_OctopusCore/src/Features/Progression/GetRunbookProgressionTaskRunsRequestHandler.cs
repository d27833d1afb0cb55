/*
 * Returns one page of runbook runs, filtered by the request, as dashboard resources. Handle builds
 * a RunbookRun query from the request filters, resolving tenant and runbook tag filters into id
 * lists first. It reads one page plus the total count, then batch-loads the server tasks and
 * snapshots for that page. Pending interruptions are fetched only for unfinished tasks, in chunks.
 * Each run is joined to its task, snapshot and interruptions, and runs missing a task or snapshot
 * are dropped. The remaining items are re-sorted and wrapped in a paginated collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Progression.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Progression
{
    /// <summary>
    /// Every dependency is a read-only store or mapper injected once, so a single instance holds no
    /// per-request state between calls.
    /// </summary>
    internal class GetRunbookProgressionTaskRunsRequestHandler : IHandleRequest<GetRunbookProgressionTaskRunsRequest, GetRunbookProgressionTaskRunsResponse>
    {
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        readonly IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IRunbooksDashboardItemResourceMapper runbooksDashboardItemConverter;

        // The in-memory LiteDB repository for interruptions does not reliably support querying
        // where TaskId is an IN clause with more than ~3,606 items, so we break the query into 2000 task chunks
        private const int ServerTaskIdChunkSize = 2000;

        public GetRunbookProgressionTaskRunsRequestHandler(
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IRunbooksDashboardItemResourceMapper runbooksDashboardItemConverter)
        {
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.interruptionDocumentStore = interruptionDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.runbooksDashboardItemConverter = runbooksDashboardItemConverter;
        }

        /// <summary>
        /// The page is chosen by the query's Created ordering, but the items inside the page are
        /// then re-sorted by StartTime and QueueTime. The reported total counts runs matched by the
        /// query, including any later dropped for a missing task or snapshot.
        /// </summary>
        public async Task<GetRunbookProgressionTaskRunsResponse> Handle(
            GetRunbookProgressionTaskRunsRequest request,
            CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();
            // The outer await builds the query, since tenant and runbook filters may need store
            // reads. The inner await runs that query, returning the skip/take page together with
            // the unpaged match count.
            var (runbookRuns, total) = await (await GetRunbookRunsQuery(request, cancellationToken))
                .ToListWithCountAsync(skip, take, cancellationToken);

            // Several runs can share a task or snapshot, so ids are de-duplicated before the batch
            // loads.
            var runTaskIds = runbookRuns.Select(x => x.TaskId).Distinct().ToList();
            // Server tasks are read through AsUserWithAllPermissions, while snapshots below use
            // the store as it is given. Missing ids simply yield fewer entries, which the mapping
            // step turns into dropped runs.
            var runbookRunTasks =
                await serverTaskDocumentStore.AsUserWithAllPermissions().TryGetManyAsync(runTaskIds, cancellationToken);

            var runbookRunSnapshotIds = runbookRuns.Select(x => x.RunbookSnapshotId).Distinct().ToList();
            var runbookRunSnapshots =
                await runbookSnapshotDocumentStore.TryGetManyAsync(runbookRunSnapshotIds, cancellationToken);

            return new GetRunbookProgressionTaskRunsResponse(
                (await RunbookProgressionTasks(runbookRuns,
                        runbookRunTasks,
                        runbookRunSnapshots,
                        cancellationToken))
                    .OrderByDescending(x => x.StartTime)
                    .ThenByDescending(x => x.QueueTime)
                    .Select(p => runbooksDashboardItemConverter.Convert(p))
                    .ToPaginatedCollection(
                        Route.Api.ForSpace(request.SpaceId).Progression.GetTaskRunsForRunbookTemplate,
                        skip,
                        take,
                        total,
                        new { }));
        }

        /// <summary>
        /// Returns a lazily evaluated sequence. The mapping and the null filtering run when Handle
        /// enumerates it for sorting.
        /// </summary>
        internal async Task<IEnumerable<RunbooksDashboardItem>> RunbookProgressionTasks(List<RunbookRun> runbookRuns,
            IReadOnlyList<ServerTask> runbookRunTasks,
            IReadOnlyList<RunbookSnapshot> runbookRunSnapshots,
            CancellationToken cancellationToken)
        {
            // We only need to know interruptions for non-completed tasks, so lets filter them out to make the query save work
            var runningTaskIds = runbookRunTasks
                .Where(r => r.State != ServerTaskState.Success &&
                            r.State != ServerTaskState.Canceled &&
                            r.State != ServerTaskState.Failed)
                .Select(r => r.Id).Distinct().ToArray();
            var pendingInterruptionTypeByTaskId =
                await GetPendingInterruptionTypesForTasks(runningTaskIds, cancellationToken);

            // MapRunbooksDashboardItem returns null when the task or snapshot is missing, and
            // WhereNotNull removes those runs from the page.
            return runbookRuns.Select(runbookRun =>
                    MapRunbooksDashboardItem(runbookRun, runbookRunTasks, runbookRunSnapshots, pendingInterruptionTypeByTaskId))
                .WhereNotNull();
        }

        /// <summary>
        /// Returns a map from task id to the types of its pending interruptions. Tasks with no
        /// pending interruption have no key. Inputs longer than ServerTaskIdChunkSize go to the
        /// chunking method, which calls back here with slices small enough for the single-query
        /// branch. For example, 4,500 ids become queries of 2,000, 2,000 and 500.
        /// </summary>
        async Task<Dictionary<string, List<InterruptionType>>> GetPendingInterruptionTypesForTasks(string[] serverTaskIds, CancellationToken cancellationToken)
        {
            // The in-memory LiteDB repository for interruptions does not reliably support querying
            // where TaskId is an IN clause with more than ~3,606 items, so we break the query into chunks
            if (serverTaskIds.Length <= ServerTaskIdChunkSize)
            {
                // Only TaskId and Type are projected, so full interruption documents are not
                // materialised.
                var pendingInterruptions = await interruptionDocumentStore.Query()
                    .Where(x => x.IsPending &&
                                serverTaskIds.Contains(x.TaskId))
                    .Select(x => new {x.TaskId, x.Type})
                    .ToListAsync(cancellationToken);

                // A task with several pending interruptions gets one key, with all their types in
                // the list.
                return pendingInterruptions.GroupBy(x => x.TaskId)
                    .Select(grp => new
                    {
                        TaskId = grp.Key,
                        InterruptionTypes = grp.Select(x => x.Type).ToList()
                    })
                    .ToDictionary(k => k.TaskId, v => v.InterruptionTypes);
            }

            return await ChunkPendingInterruptionTypesForTasks(serverTaskIds, cancellationToken);
        }

        /// <summary>
        /// Each chunk holds at most ServerTaskIdChunkSize ids, so the recursive call takes the
        /// single-query path instead of chunking again.
        /// </summary>
        async Task<Dictionary<string, List<InterruptionType>>> ChunkPendingInterruptionTypesForTasks(string[] serverTaskIds, CancellationToken cancellationToken)
        {
            var pendingInterruptions = new Dictionary<string, List<InterruptionType>>();
            foreach (var chunk in serverTaskIds.Chunk(ServerTaskIdChunkSize))
            {
                // The caller passes de-duplicated ids, so a task id appears in only one chunk and
                // keys do not repeat across merged results.
                pendingInterruptions.AddRange(await GetPendingInterruptionTypesForTasks(chunk, cancellationToken));
            }

            return pendingInterruptions;
        }

        /// <summary>
        /// Lookups are linear scans of the loaded lists for each run. SingleOrDefault throws if a
        /// list holds two entries with the same Id.
        /// </summary>
        internal static RunbooksDashboardItem MapRunbooksDashboardItem(RunbookRun runbookRun, IEnumerable<ServerTask> runbookRunTasks, IEnumerable<RunbookSnapshot> runbookRunSnapshots, Dictionary<string, List<InterruptionType>> pendingInterruptionTypeByTaskId)
        {
            var task = runbookRunTasks.SingleOrDefault(t => t.Id == runbookRun.TaskId);
            var snapshot = runbookRunSnapshots.SingleOrDefault(t => t.Id == runbookRun.RunbookSnapshotId);

            if (task == null || snapshot == null)
            {
                return null;
            }

            // Run identity, names and author come from the run, and Tenant, state and timing come
            // from the server task. Snapshot name, notes and git data come from the snapshot.
            // PendingInterruptionTypes falls back to an empty list for tasks missing from the map.
            return new RunbooksDashboardItem
            {
                Id = runbookRun.Id,
                Created = runbookRun.Created,
                ProjectId = runbookRun.ProjectId,
                EnvironmentId = runbookRun.EnvironmentId,
                RunbookId = runbookRun.RunbookId,
                RunbookSnapshotId = runbookRun.RunbookSnapshotId,
                RunbookSnapshotName = snapshot.Name,
                RunbookSnapshotNotes = snapshot.Notes,
                RunName = runbookRun.Name,
                RunBy = runbookRun.DeployedBy,
                TaskId = task.Id,
                TenantId = task.TenantId,
                State = task.State.ToTaskState(),
                HasWarningsOrErrors = task.HasWarningsOrErrors,
                ErrorMessage = task.ErrorMessage,
                QueueTime = task.QueueTime,
                StartTime = task.StartTime,
                CompletedTime = task.CompletedTime,
                SpaceId = task.SpaceId,
                GitReference = MapRunbooksDashboardItemGitRef(snapshot),
                PendingInterruptionTypes = pendingInterruptionTypeByTaskId.GetValueOrDefault(task.Id, [])
            };
        }

        /// <summary>
        /// Yields null when there is no git reference or it has no commit. A snapshot with a GitRef
        /// but no commit therefore shows no git reference.
        /// </summary>
        static RunbooksDashboardItemGitReference? MapRunbooksDashboardItemGitRef(RunbookSnapshot runbookSnapshot)
        {
            if (runbookSnapshot.GitReference?.GitCommit == null)
            {
                return null;
            }

            return new RunbooksDashboardItemGitReference
            {
                GitRef = runbookSnapshot.GitReference.GitRef,
                GitCommit = runbookSnapshot.GitReference.GitCommit
            };
        }

        /// <summary>
        /// Null means no tenant filter at all. A returned list, even an empty one, restricts
        /// results to those ids, and an empty list matches no runs.
        /// </summary>
        async Task<IReadOnlyCollection<TenantId>?> ResolveTenantIds(GetRunbookProgressionTaskRunsRequest request, CancellationToken cancellationToken)
        {
            if (!request.TenantIds.Any() && !request.TenantTags.Any())
            {
                return null;
            }

            // With ids but no tags, the requested ids are used as given, without checking they
            // exist.
            if (!request.TenantTags.Any())
            {
                return request.TenantIds.ToList();
            }

            // Tag matching is done in memory over every tenant, read through the store's
            // full-table cache.
            var allTenants = await tenantDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            var tagValues = request.TenantTags.Select(t => t.ToTagCanonicalId().Value).ToArray();
            var tenantIdsFromTags = allTenants
                .FilterByTenantTags(tagValues)
                .Select(t => t.Id.ToTenantId())
                .ToHashSet();

            // When both ids and tags are given, the result is their intersection. For example, ids
            // {A, B} with tags matching {B, C} give {B}.
            return request.TenantIds.Any() ? request.TenantIds.Where(id => tenantIdsFromTags.Contains(id)).ToList() : [.. tenantIdsFromTags];
        }

        /// <summary>
        /// Mirrors ResolveTenantIds for runbooks: null means no filter and a list means restrict.
        /// Ids are compared as legacy string ids because RunbookRun.RunbookId is matched against
        /// strings.
        /// </summary>
        async Task<IReadOnlyCollection<string>?> ResolveRunbookIds(GetRunbookProgressionTaskRunsRequest request, CancellationToken cancellationToken)
        {
            if (!request.RunbookIds.Any() && !request.RunbookTags.Any())
            {
                return null;
            }

            if (!request.RunbookTags.Any())
            {
                return request.RunbookIds.Select(id => id.Value).ToList();
            }

            var allRunbooks = await runbookDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Runbook tags are passed as canonical ids, whereas tenant tags above pass the
            // underlying Value.
            var tagValues = request.RunbookTags.Select(t => t.ToTagCanonicalId()).ToArray();
            var runbookIdsFromTags = allRunbooks
                .FilterByRunbookTags(tagValues)
                .Select(r => r.Id.ToLegacyStringId())
                .ToHashSet();

            // When both ids and tags are given, only the requested ids that also matched a tag are
            // kept.
            return request.RunbookIds.Any() ? request.RunbookIds.Select(id => id.Value).Where(id => runbookIdsFromTags.Contains(id)).ToList() : [.. runbookIdsFromTags];
        }

        /// <summary>
        /// Filters are combined with AND, and each is added only when present. Project, environment
        /// and task filters apply when their request lists are non-empty, and runbook and tenant
        /// filters apply when their resolved value is non-null.
        /// </summary>
        async Task<IQueryable<RunbookRun>> GetRunbookRunsQuery(GetRunbookProgressionTaskRunsRequest request, CancellationToken cancellationToken)
        {
            var tenantIds = await ResolveTenantIds(request, cancellationToken);
            var runbookIds = await ResolveRunbookIds(request, cancellationToken);

            // Runs without a task id are excluded up front, since each item needs its server task.
            IQueryable<RunbookRun>? query = runbookRunDocumentStore.Query().Where(run => run.TaskId != null);

            if (request.ProjectIds.Any())
            {
                query = query.Where(run => request.ProjectIds.Contains(run.ProjectId));
            }

            if (runbookIds != null)
            {
                query = query.Where(run => runbookIds.Contains(run.RunbookId));
            }

            if (request.EnvironmentIds.Any())
            {
                query = query.Where(run => request.EnvironmentIds.Contains(run.EnvironmentId));
            }

            if (tenantIds != null)
            {
                query = query.Where(run => tenantIds.Contains(run.TenantId));
            }

            if (request.TaskIds.Any())
            {
                // Task ids are compared by their string Value, since RunbookRun.TaskId is a
                // string.
                query = query.Where(run => request.TaskIds.Select(id => id.Value).Contains(run.TaskId));
            }

            // Newest-created first gives paging a fixed order, so skip and take select consistent
            // slices.
            return query.OrderByDescending(run => run.Created);
        }

    }
}
