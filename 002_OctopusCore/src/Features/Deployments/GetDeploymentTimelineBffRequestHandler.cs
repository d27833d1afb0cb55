/*
 * Builds one page of a deployment timeline from two sources. Live deployments are joined to their
 * release and server task and filtered by the request. Deployment history records are filtered
 * only by start time. Both are projected into UnionObject, merged, sorted newest first and paged
 * in a single query. A second query then fetches pending interruptions for the page's executing
 * tasks and attaches them to each DeploymentTimelineItem by task id.
 */
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.ServerTasks.Mapping;
using System.Linq.Expressions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.Deployments;

public class GetDeploymentTimelineBffRequestHandler : IHandleRequest<GetDeploymentTimelineBffRequest, GetDeploymentTimelineBffResponse>
{
    private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentsStore;
    private readonly IReadOnlyDocumentStore<Release, ReleaseId> releasesStore;
    private readonly IReadOnlyDocumentStore<ServerTask, string> serverTasksStore;
    private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsStore;
    private readonly IReadOnlyDocumentStore<Interruption, string> interruptionsStore;
    private readonly IReadOnlyDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore;

    public GetDeploymentTimelineBffRequestHandler(
        IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentsStore,
        IReadOnlyDocumentStore<Release, ReleaseId> releasesStore,
        IReadOnlyDocumentStore<ServerTask, string> serverTasksStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsStore,
        IReadOnlyDocumentStore<Interruption, string> interruptionsStore,
        IReadOnlyDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore)
    {
        this.deploymentsStore = deploymentsStore;
        this.releasesStore = releasesStore;
        this.serverTasksStore = serverTasksStore;
        this.environmentsStore = environmentsStore;
        this.interruptionsStore = interruptionsStore;
        this.deploymentHistoryStore = deploymentHistoryStore;
    }

    public async Task<GetDeploymentTimelineBffResponse> Handle(GetDeploymentTimelineBffRequest request, CancellationToken cancellationToken)
    {
        // When ExcludeUnsuccessfulOrRunningTasks is set, this fixed list wins and
        // ExcludedServerTaskStates is ignored. Otherwise the given names are parsed with ToEnum,
        // and a null list leaves task state unfiltered. Success is not in the fixed list, so
        // successful deployments pass.
        var excludedServerTaskStates = request.ExcludeUnsuccessfulOrRunningTasks
            ? new List<ServerTaskState>
            {
                ServerTaskState.Canceled,
                ServerTaskState.Cancelling,
                ServerTaskState.Failed,
                ServerTaskState.Queued,
                ServerTaskState.Executing,
                ServerTaskState.TimedOut
            }
            : request.ExcludedServerTaskStates?.Select(v => v.ToEnum<ServerTaskState>()).ToList();

        // Both key selectors carry LeftJoin = true, and later code checks Release and ServerTask
        // for null, so rows without a release or task are expected. The right key casts Id to
        // ReleaseId? so both anonymous key types match, which Join needs. Each filter is skipped
        // when its request value is null. TenantIds drops untenanted deployments, while
        // IncludedTenantIds and ExcludedTenantIds let them through. A time window needs both
        // bounds: with only StartTimeMin set, the comparison against the null StartTimeMax fails
        // and no row passes. PartialName matches the deployment name or task description, ignoring
        // case.
        var deploymentsQuery = deploymentsStore.Query()
            .Join(releasesStore.Query(),
                l => new { ReleaseId = l.ReleaseId, LeftJoin = true },
                r => new { ReleaseId = (ReleaseId?)r.Id, LeftJoin = true },
                (l, r) => new { Deployment = l, Release = r })
            .Join(serverTasksStore.Query(),
                l => new { TaskId = l.Deployment.TaskId, LeftJoin = true },
                r => new { TaskId = r.Id, LeftJoin = true },
                (l, r) => new { l.Deployment, l.Release, ServerTask = r })
            .Where(l => excludedServerTaskStates == null || !excludedServerTaskStates.Contains(l.ServerTask.State))
            .Where(l => request.ProjectIds == null || request.ProjectIds.Contains(l.Deployment.ProjectId))
            .Where(l => request.EnvironmentIds == null || request.EnvironmentIds.Contains(l.Deployment.EnvironmentId))
            .Where(l => request.TenantIds == null || request.TenantIds.Contains(l.Deployment.TenantId))
            .Where(l => request.IncludedTenantIds == null || l.Deployment.TenantId == null || request.IncludedTenantIds.Contains(l.Deployment.TenantId))
            .Where(l => request.ExcludedTenantIds == null || l.Deployment.TenantId == null || !request.ExcludedTenantIds.Contains(l.Deployment.TenantId))
            .Where(l => (request.StartTimeMax == null && request.StartTimeMin == null) || (request.StartTimeMax >= l.Deployment.Created && request.StartTimeMin <= l.Deployment.Created))
            .Where(l => (request.EndTimeMax == null && request.EndTimeMin == null) || (request.EndTimeMax >= l.ServerTask.CompletedTime && request.EndTimeMin <= l.ServerTask.CompletedTime))
            .Where(l => request.PartialName == null || l.Deployment.Name.ToLowerInvariant().Contains(request.PartialName.ToLowerInvariant()) || (l.ServerTask != null && l.ServerTask.Description.ToLowerInvariant().Contains(request.PartialName.ToLowerInvariant())))
            .Select(l => new { l.Deployment, l.Release, l.ServerTask });

        // History rows are narrowed only by the start time window, applied to Saved under the same
        // both-bounds rule. The project, environment, tenant, state and name filters do not reach
        // them.
        var deploymentHistoryQuery = deploymentHistoryStore.Query().Where(l =>
        (request.StartTimeMax == null && request.StartTimeMin == null) || (request.StartTimeMax >= l.Saved && request.StartTimeMin <= l.Saved));

        // History records hold plain string ids, which are wrapped into typed ids here, and an
        // empty TenantId becomes null. With no server task, Completed is null and TaskId is built
        // from the deployment id and completion timestamp. State is offset from Success: a
        // DeploymentState with integer value 0 becomes Success, and one with value 1 becomes the
        // ServerTaskState member one above Success.
        var unionQuery = deploymentHistoryQuery.Select(c => new UnionObject()
        {
            DeploymentId = c.Id,
            Created = c.Saved,
            Completed = null,
            Name = c.ProjectName,
            SpaceId = SpaceId.From(c.SpaceId),
            ProjectId = ProjectId.From(c.ProjectId),
            EnvironmentId = DeploymentEnvironmentId.From(c.EnvironmentId),
            TenantId = string.IsNullOrEmpty(c.TenantId) ? null : TenantId.From(c.TenantId),
            ReleaseId = ReleaseId.From(c.ReleaseId),
            ReleaseVersion = c.ReleaseVersion,
            TaskId = "DeploymentId-" + c.DeploymentId.ObjectId() + "-" + c.DeploymentCompletedTimestamp,
            ServerTaskState = (ServerTaskState)((int)ServerTaskState.Success + (int)c.DeploymentState),
        })
            .Union(deploymentsQuery.Select(c => new UnionObject()
            {
                DeploymentId = c.Deployment.Id,
                Created = c.Deployment.Created,
                Completed = c.ServerTask == null ? null : c.ServerTask.CompletedTime,
                SpaceId = c.Deployment.SpaceId,
                ProjectId = c.Deployment.ProjectId,
                EnvironmentId = c.Deployment.EnvironmentId,
                TenantId = c.Deployment.TenantId,
                ReleaseId = c.Deployment.ReleaseId,
                ReleaseVersion = c.Release == null ? null : c.Release.VersionText,
                Name = c.Deployment.Name,
                TaskId = c.Deployment.TaskId,
                ServerTaskState = c.ServerTask.State,
            }));

        // Sorting and paging apply to the merged sequence, so a page can mix live and history
        // rows. The result holds that page's Items plus Skip, Take and the total Count across both
        // sources.
        var result = await unionQuery.OrderByDescending(l => l.Created)
            .ToCountedQueryResult(request.Skip, request.Take, cancellationToken);

        // IsCompleted and IsHistorical use the same test, true only for Success, Failed and
        // Canceled, so a TimedOut row counts as neither. PossibleTaskId keeps TaskId for the
        // interruption lookup below.
        var deployments = result.Items.Select(u => new
        {
            DeploymentId = u.DeploymentId,
            Created = u.Created,
            CompletedTime = u.Completed,
            ServerTaskState = u.ServerTaskState,
            ReleaseId = u.ReleaseId,
            ReleaseVersion = u.ReleaseVersion,
            Name = u.Name,
            SpaceId = u.SpaceId,
            ProjectId = u.ProjectId,
            EnvironmentId = u.EnvironmentId,
            IsCompleted = u.ServerTaskState == ServerTaskState.Success || u.ServerTaskState == ServerTaskState.Failed || u.ServerTaskState == ServerTaskState.Canceled,
            HasWarningsOrErrors = ServerTaskStateExtensions.GetWarningsOrErrors(u.ServerTaskState),
            TenantId = u.TenantId,
            IsHistorical = u.ServerTaskState == ServerTaskState.Success || u.ServerTaskState == ServerTaskState.Failed || u.ServerTaskState == ServerTaskState.Canceled,
            PossibleTaskId = u.TaskId
        }).ToList();

        // Only tasks still Executing on the current page are looked up, so the interruption query
        // is bounded by the page size. When none are executing, the list is empty and every item
        // gets no interruptions.
        var taskIds = result.Items.Where(l => l.ServerTaskState == ServerTaskState.Executing).Select(l => l.TaskId).ToList();
        var pendingInterruptions =
            interruptionsStore.Query().Where(i => taskIds.Contains(i.TaskId)).Where(l => l.IsPending == true).Select(l =>
                new { l.TaskId, l.Type });

        // Grouping by task means a task with several pending interruptions keeps every type,
        // repeats included.
        var pendingInterruptionTypeByTaskId = (await pendingInterruptions.ToListAsync(cancellationToken))
            .GroupBy(x => x.TaskId)
            .ToDictionary(grp => grp.Key, grp => grp.Select(x => x.Type).ToList());

        // Items with no entry get a new empty list instead of null. The space route, paging
        // values, total count and request are passed along for the collection's paging.
        return new GetDeploymentTimelineBffResponse(
            new PaginatedCollection<DeploymentTimelineItem>(
                deployments.Select(x => new DeploymentTimelineItem(
                        x.DeploymentId,
                        x.Created,
                        x.CompletedTime,
                        x.ServerTaskState,
                        x.ReleaseId,
                        x.ReleaseVersion,
                        x.Name,
                        x.SpaceId,
                        x.ProjectId,
                        x.EnvironmentId,
                        x.IsCompleted,
                        x.HasWarningsOrErrors,
                        x.TenantId,
                        x.IsHistorical,
                        pendingInterruptionTypeByTaskId.GetValueOrDefault(x.PossibleTaskId, new List<InterruptionType>())
                    )
                ).ToList(),
                Route.Api.ForSpace(request.SpaceId).Deployments.GetDeploymentTimeline,
                result.Skip,
                result.Take,
                result.Count, request
            ));
    }
}

/// <summary>
/// Common row shape filled by both the history and live projections, so Union can combine them and
/// one sort and page covers both. TaskId holds a real server task id for live rows and a built
/// string for history rows.
/// </summary>
public class UnionObject
{
    public DeploymentId? DeploymentId { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset? Completed { get; set; }
    public string? Name { get; set; }
    public SpaceId? SpaceId { get; set; }
    public ProjectId? ProjectId { get; set; }
    public DeploymentEnvironmentId? EnvironmentId { get; set; }
    public TenantId? TenantId { get; set; }
    public ReleaseId? ReleaseId { get; set; }
    public string? ReleaseVersion { get; set; }
    public string TaskId { get; set; }
    public ServerTaskState ServerTaskState { get; set; }
}
