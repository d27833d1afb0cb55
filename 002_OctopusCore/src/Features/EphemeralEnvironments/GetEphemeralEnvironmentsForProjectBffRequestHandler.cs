/*
 * Builds one page of a project's ephemeral environments, with status counts and recent creation
 * failures. Handle pages the environments linked to the project, filtered by name and status. It
 * then batch-loads, in order, the latest deployments, their releases, each environment's
 * provisioning or deprovisioning runbook run, the server tasks behind both and those tasks'
 * pending interruptions. Each later load needs the ids from the earlier ones. The per-environment
 * helpers join these preloaded lists in memory to build each row, so the helpers issue no queries
 * of their own. Rows are re-sorted by last activity, and the response adds counts over all linked
 * environments and the latest creation-failure event of the last 30 days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Shared.Util;
using Octopus.Time;
using TaskState = CalvaDor.MessageContracts.Features.ServerTasks.TaskState;
using TaskStatus = Octopus.Core.Features.EphemeralEnvironments.MessageContracts.TaskStatus;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class GetEphemeralEnvironmentsForProjectBffRequestHandler : IHandleRequest<GetEphemeralEnvironmentsForProjectBffRequest, GetEphemeralEnvironmentsForProjectBffResponse>
{
    /// <summary>
    /// Read-only stores queried by the loaders; eventStore and clock are also handed to the static
    /// failure lookup, and clock feeds GetDuration for tasks still running.
    /// </summary>
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentStore;
    private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;
    private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
    private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
    private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    private readonly IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore;
    private readonly IClock clock;
    private readonly IReadOnlyDocumentStore<Octopus.Core.Model.Events.Event, string> eventStore;

    public GetEphemeralEnvironmentsForProjectBffRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentStore,
        IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore,
        IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore,
        IClock clock,
        IReadOnlyDocumentStore<Octopus.Core.Model.Events.Event, string> eventStore)
    {
        this.projectStore = projectStore;
        this.ephemeralEnvironmentStore = ephemeralEnvironmentStore;
        this.deploymentStore = deploymentStore;
        this.releaseStore = releaseStore;
        this.runbookRunStore = runbookRunStore;
        this.serverTaskStore = serverTaskStore;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.clock = clock;
        this.eventStore = eventStore;
    }

    /// <summary>
    /// Runs the loads in dependency order: environments first, then deployments, then releases and
    /// runbook runs, then the tasks for both, then interruptions for those tasks. Only the
    /// connected-project lookup runs inside the loop, once per environment on the page.
    /// </summary>
    public async Task<GetEphemeralEnvironmentsForProjectBffResponse> Handle(GetEphemeralEnvironmentsForProjectBffRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // The page is chosen by the store's LastModified ordering with Skip and Take, and count is
        // passed on as the total for pagination.
        var (ephemeralEnvironmentsConnectedToTheProject, count) = await GetEphemeralEnvironmentsConnectedToProject(project, request.Name, request.Status, request.Skip,
            request.Take, cancellationToken);
        var latestDeploymentForEachEphemeralEnvironment = await GetLatestDeploymentsForEnvironments(ephemeralEnvironmentsConnectedToTheProject, project, cancellationToken);
        var releasesForDeployments = await GetReleasesForDeployments(latestDeploymentForEachEphemeralEnvironment, cancellationToken);
        var runbookRuns = await GetAllRunbookRunsForEnvironments(ephemeralEnvironmentsConnectedToTheProject, project, cancellationToken);
        var serverTasksForDeploymentsAndRunbookRuns =
            await GetServerTasksForDeploymentsAndRunbookRuns(latestDeploymentForEachEphemeralEnvironment, runbookRuns, cancellationToken);
        // The id set spans deployment tasks and runbook-run tasks, so one interruption query
        // covers both kinds of row.
        var pendingInterruptionTypeByTaskId = await GetPendingInterruptionTypesForServerTasks(serverTasksForDeploymentsAndRunbookRuns.Select(st => st.Id).ToHashSet(), cancellationToken);
        var projectEphemeralEnvironments = new List<ProjectEphemeralEnvironment>();
        // Independent of the page: the result depends only on the project and the current local
        // time.
        var (failedEphemeralEnvironmentsCreatedSince, lastProvisioningFailedEventOccured) =
            await GetLastEphemeralEnvironmentCreationFailure(project,
                clock, eventStore, cancellationToken);

        foreach (var ephemeralEnvironment in ephemeralEnvironmentsConnectedToTheProject)
        {
            // Each environment can be linked to several projects, so its own connected-project
            // list is loaded here rather than from the shared preloaded lists.
            var connectedProjects = await projectStore.TryGetManyAsync(ephemeralEnvironment.AllConnectedProjects().Select(k => k.Value).ToList(), cancellationToken);
            projectEphemeralEnvironments.Add(CreateProjectEphemeralEnvironment(ephemeralEnvironment, project, latestDeploymentForEachEphemeralEnvironment,
                serverTasksForDeploymentsAndRunbookRuns, releasesForDeployments, runbookRuns, pendingInterruptionTypeByTaskId, connectedProjects));
        }

        // This sort runs after paging, so it reorders rows within the current page only. Ties on
        // LastActivity fall back to name order.
        var environments = projectEphemeralEnvironments.OrderByDescending(e => e.LastActivity).ThenBy(e => e.Name).ToList();
        // Counts cover every environment linked to the project, ignoring the request's name
        // filter, status filter and paging.
        var statusCounts = await GetStatusCountsForProject(project.Id, cancellationToken);
        return new GetEphemeralEnvironmentsForProjectBffResponse(
            environments.ToPaginatedCollection(request.Take, count),
            MapToStatusCounts(statusCounts),
            new EphemeralEnvironmentCreationFailedEvents(failedEphemeralEnvironmentsCreatedSince, lastProvisioningFailedEventOccured)
        );
    }

    /// <summary>
    /// Looks back 30 days from the clock's local time and returns that window start with the newest
    /// matching event time. For example, with local time T the window starts at T minus 30 days,
    /// and an event older than that is ignored.
    /// </summary>
    internal static async Task<EphemeralEnvironmentCreationFailureResult> GetLastEphemeralEnvironmentCreationFailure(Project project, IClock clock,
        IReadOnlyDocumentStore<Octopus.Core.Model.Events.Event, string> eventStore,
        CancellationToken cancellationToken)
    {
        var failedEphemeralEnvironmentsCreatedSince = clock.GetLocalTime().AddDays(-30);
        var ephemeralEnvironmentCreationFailures = new[]
        {
            EventCategory.EphemeralEnvironmentCreationFailed,
            EventCategory.EphemeralEnvironmentCreationConnectionTestFailure
        };

        // Filters to the two creation-failure categories and this project, then takes the newest
        // event. The null-conditional yields null when no event exists in the window.
        var lastProvisioningFailedEventOccured = (await eventStore.Query()
                .Where(p => ephemeralEnvironmentCreationFailures.Contains(p.Category) && p.Occurred >= failedEphemeralEnvironmentsCreatedSince)
                .Where(p => p.ProjectId == project.Id.ToProjectId())
                .OrderByDescending(p => p.Occurred)
                .FirstOrDefaultAsync(cancellationToken))
            ?.Occurred;

        return new EphemeralEnvironmentCreationFailureResult(failedEphemeralEnvironmentsCreatedSince, lastProvisioningFailedEventOccured);
    }

    /// <summary>
    /// Assembles one row from the preloaded lists. Deployment and runbook details may each be null
    /// when no matching record, task or release was loaded. Those nulls flow into GetLastActivity,
    /// which skips them.
    /// </summary>
    private ProjectEphemeralEnvironment CreateProjectEphemeralEnvironment(
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        Project project,
        List<Deployment> latestDeploymentForEachEphemeralEnvironment,
        List<ServerTask> serverTasksForDeploymentsAndRunbookRuns,
        List<Release> releasesForDeployments,
        List<RunbookRun> runbookRuns,
        Dictionary<string, List<InterruptionType>> pendingInterruptionTypeByTaskId,
        IReadOnlyList<Project> connectedProjects)
    {
        var latestDeploymentTaskStatusResource =
            GetLatestDeploymentTaskStatusResource(ephemeralEnvironment, latestDeploymentForEachEphemeralEnvironment, serverTasksForDeploymentsAndRunbookRuns,
                releasesForDeployments, pendingInterruptionTypeByTaskId);
        var latestRunbookResource =
            GetLatestRunbookRunTaskResource(ephemeralEnvironment, project, runbookRuns, serverTasksForDeploymentsAndRunbookRuns, pendingInterruptionTypeByTaskId);
        var connectedDate = ephemeralEnvironment.GetConnectedDateForProject(project);
        var provisioningFailureDetails = MapToFailureDetails(ephemeralEnvironment.GetProvisioningFailureDetails(project));
        var deprovisioningFailureDetails = MapToFailureDetails(ephemeralEnvironment.GetDeprovisioningFailureDetails(project));
        var lastActivity = GetLastActivity(ephemeralEnvironment, connectedDate, latestDeploymentTaskStatusResource, latestRunbookResource, provisioningFailureDetails, deprovisioningFailureDetails);

        var projectDetails = GetProjectDetails(connectedProjects);

        return new ProjectEphemeralEnvironment(ephemeralEnvironment.Id.ToDeploymentEnvironmentId(),
            GetDisplayStatus(ephemeralEnvironment, project),
            ephemeralEnvironment.Name,
            lastActivity,
            latestDeploymentTaskStatusResource,
            latestRunbookResource,
            provisioningFailureDetails,
            deprovisioningFailureDetails,
            projectDetails
        );
    }

    /// <summary>
    /// Returns the latest of the environment's creation time, its connection date for this project,
    /// the activity time of the latest deployment task, the runbook task, and either failure.
    /// Example: created 10:00, connected 10:05, deployment completed 11:00, no runbook task and no
    /// failures gives 11:00.
    /// </summary>
    internal static DateTimeOffset GetLastActivity(EphemeralDeploymentEnvironment ephemeralEnvironment, DateTimeOffset? connectedDate, DeploymentTaskDetails latestDeploymentTaskStatusResource, RunbookRunTaskDetails latestRunbookResource, RunbookRunCreationFailureDetail provisioningFailureDetails, RunbookRunCreationFailureDetail deprovisioningFailureDetails)
    {
        var lastActivity = ephemeralEnvironment.Created;

        if (connectedDate != null && connectedDate > lastActivity)
        {
            lastActivity = connectedDate.Value;
        }
        var deploymentLastActivity = GetLastActivityDateFromTaskStatus(latestDeploymentTaskStatusResource?.TaskStatus);

        // A lifted comparison with a null DateTimeOffset is false, so .Value is read only when the
        // value exists.
        if (deploymentLastActivity > lastActivity)
        {
            lastActivity = deploymentLastActivity.Value;
        }
        var runbookLastActivity = GetLastActivityDateFromTaskStatus(latestRunbookResource?.TaskStatus);

        if (runbookLastActivity > lastActivity)
        {
            lastActivity = runbookLastActivity.Value;
        }

        // Failure details are compared by their Occurred time, so a recent failure can make a
        // quiet environment sort to the top.
        if (provisioningFailureDetails != null && provisioningFailureDetails.Occurred > lastActivity)
        {
            lastActivity = provisioningFailureDetails.Occurred;
        }
        
        if (deprovisioningFailureDetails != null && deprovisioningFailureDetails.Occurred > lastActivity)
        {
            lastActivity = deprovisioningFailureDetails.Occurred;
        }

        return lastActivity;
    }

    /// <summary>
    /// Picks the most advanced timestamp the task has: completion, else start, else queue, else the
    /// creation time of the deployment or run. A null status means no task, so there is no activity
    /// date.
    /// </summary>
    private static DateTimeOffset? GetLastActivityDateFromTaskStatus(TaskStatus? taskStatus)
    {
        return taskStatus == null
            ? null
            : taskStatus.CompletedTime ?? taskStatus.StartTime ?? taskStatus.QueueTime ?? taskStatus.Created;
    }

    /// <summary>
    /// A null input gives a null output, so an environment without a recorded failure gets no
    /// failure detail.
    /// </summary>
    private RunbookRunCreationFailureDetail? MapToFailureDetails(EphemeralDeploymentEnvironment.EphemeralEnvironmentFailureDetails? ephemeralEnvironmentFailureDetails)
    {
        if (ephemeralEnvironmentFailureDetails == null)
            return null;
        return new RunbookRunCreationFailureDetail(ephemeralEnvironmentFailureDetails.Occurred, ephemeralEnvironmentFailureDetails.Message);
    }

    /// <summary>
    /// The row's status is the environment's provisioning status for this project, rendered with
    /// the enum's name.
    /// </summary>
    private string GetDisplayStatus(EphemeralDeploymentEnvironment ephemeralEnvironment, Project project)
    {
        var provisioningStatus = ephemeralEnvironment.GetProvisioningStatusForProject(project);
        return provisioningStatus.ToString();
    }

    /// <summary>
    /// A blank or whitespace name applies no name filter. Otherwise the trimmed, lowercased text
    /// must appear anywhere in the lowercased environment name, so "  Dev " matches "my-dev-env".
    /// </summary>
    private async Task<(List<EphemeralDeploymentEnvironment> ephemeralEnvironments, int count)> GetEphemeralEnvironmentsConnectedToProject(Project project,
        string? environmentName,
        string[]? statuses, int skip, int take,
        CancellationToken cancellationToken)
    {
        var query = ephemeralEnvironmentStore.Query();
        if (!string.IsNullOrWhiteSpace(environmentName))
        {
            var normalizedName = environmentName.Trim().ToLowerInvariant();
            query = query.Where(e => e.Name.ToLower().Contains(normalizedName));
        }

        // The status strings are validated before the query runs, so an unknown status fails the
        // request before any data is read.
        return await query.WhereProjectIsLinked(project.Id, MapStringToStatusEnums(statuses)).OrderByDescending(env => env.LastModified).ToListWithCountAsync(skip, take, cancellationToken);
    }

    /// <summary>
    /// A null array yields an empty result, and blank entries are skipped. Parsing ignores case, so
    /// ["provisioned", ""] gives [Provisioned]. Any unparseable entry throws a DomainException,
    /// which rejects the whole request rather than dropping that entry.
    /// </summary>
    internal static EphemeralEnvironmentProjectStatus[] MapStringToStatusEnums(string[] statusStrings)
    {
        var mapping = new List<EphemeralEnvironmentProjectStatus>();
        foreach (var statusString in statusStrings ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(statusString)) continue;
            if (Enum.TryParse(statusString, true, out EphemeralEnvironmentProjectStatus status))
            {
                mapping.Add(status);
            }
            else
            {
                throw new DomainException("Unable to filter environments on invalid status: " + statusString);
            }
        }

        return mapping.ToArray();
    }

    /// <summary>
    /// Keeps at most one deployment per environment: the one with the newest Created among this
    /// project's deployments to that environment. Environments with no deployment are simply absent
    /// from the list.
    /// </summary>
    private async Task<List<Deployment>> GetLatestDeploymentsForEnvironments(List<EphemeralDeploymentEnvironment> ephemeralEnvironments,
        Project project,
        CancellationToken cancellationToken)
    {
        var ephemeralEnvironmentIds = ephemeralEnvironments.Select(e => e.Id).ToList();
        return await deploymentStore.Query()
            .Where(d => d.ProjectId.Value == project.Id && ephemeralEnvironmentIds.Contains(d.EnvironmentId.Value))
            .GroupBy(d => d.EnvironmentId.Value)
            .Select(g => g.OrderByDescending(d => d.Created).First())
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Several deployments can share a release, and the Contains filter loads each matching release
    /// once.
    /// </summary>
    private async Task<List<Release>> GetReleasesForDeployments(List<Deployment> deployments, CancellationToken cancellationToken)
    {
        var releaseIds = deployments.Select(d => d.ReleaseId).ToList();
        return await releaseStore.Query().Where(r => releaseIds.Contains(r.Id)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Loads at most one runbook run per environment, chosen by the environment's current status
    /// for this project.
    /// </summary>
    private async Task<List<RunbookRun>> GetAllRunbookRunsForEnvironments(
        List<EphemeralDeploymentEnvironment> ephemeralEnvironments,
        Project project,
        CancellationToken cancellationToken)
    {
        var provisioningStates = new[]
        {
            EphemeralEnvironmentProjectStatus.Provisioning,
            EphemeralEnvironmentProjectStatus.Provisioned,
            EphemeralEnvironmentProjectStatus.ProvisioningFailed
        };
        var deprovisioningStates = new[]
        {
            EphemeralEnvironmentProjectStatus.Deprovisioning,
            EphemeralEnvironmentProjectStatus.Deprovisioned,
            EphemeralEnvironmentProjectStatus.DeprovisioningFailed
        };

        // A status in the provisioning group uses the provisioning run id, and one in the
        // deprovisioning group uses the deprovisioning run id. Any other status, such as
        // NotProvisioned, contributes no id. A missing run id is also dropped by the null filter.
        var allRunbookRunIds = ephemeralEnvironments.Select(x =>
        {
            var status = x.GetProvisioningStatusForProject(project);

            if (provisioningStates.Contains(status))
                return x.GetProvisioningRunbookRunId(project)?.Value;

            if (deprovisioningStates.Contains(status))
                return x.GetDeprovisioningRunbookRunId(project)?.Value;

            return null;
        }).Where(x => x != null).ToList();

        // Skips the store query when no environment has a relevant run.
        if (allRunbookRunIds.Count == 0)
            return new List<RunbookRun>();

        return await runbookRunStore.Query().Where(r => allRunbookRunIds.Contains(r.Id)).ToListAsync(cancellationToken);
    }

    private async Task<List<ServerTask>> GetServerTasksForDeploymentsAndRunbookRuns(List<Deployment> deployments, List<RunbookRun> runbookRuns,
        CancellationToken cancellationToken)
    {
        // Deployment tasks and runbook-run tasks are fetched in one query. The helpers later find
        // each task again by its TaskId.
        var serverTaskIds = deployments.Select(d => d.TaskId).Concat(runbookRuns.Select(r => r.TaskId)).ToList();
        return await serverTaskStore.Query().Where(st => serverTaskIds.Contains(st.Id)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Maps each task id to the types of its still-pending interruptions. Tasks with no pending
    /// interruption get no key, which CreateTaskStatus handles by defaulting to an empty list.
    /// </summary>
    private async Task<Dictionary<string, List<InterruptionType>>> GetPendingInterruptionTypesForServerTasks(HashSet<string> serverTaskIds, CancellationToken cancellationToken)
    {
        // The query projects only the task id and type. Grouping and building the dictionary
        // happen in memory after ToListAsync.
        return (await interruptionDocumentStore
            .Query()
            .Where(interruption => serverTaskIds.Contains(interruption.TaskId) && interruption.Status == InterruptionStatus.Pending)
            .Select(interruption => new { interruption.TaskId, interruption.Type })
            .ToListAsync(cancellationToken))
            .GroupBy(x => x.TaskId)
            .ToDictionary(grp => grp.Key, grp => grp.Select(x => x.Type).ToList());
    }

    private async Task<Dictionary<EphemeralEnvironmentProjectStatus, int>> GetStatusCountsForProject(
        string projectId,
        CancellationToken cancellationToken)
    {
        // Groups every environment linked to the project by its provisioning status for that
        // project. The empty status array is passed to the linking filter, unlike the caller's
        // list query.
        var types = await ephemeralEnvironmentStore.Query()
            .WhereProjectIsLinked(projectId, [])
            .GroupBy(env => env.GetProvisioningStatusForProject(projectId))
            .Select(x => new { Status = x.Key, Count = x.Count() })
            .ToListAsync(cancellationToken);

        // Each group key is converted back to the status enum to key the dictionary.
        return types.ToDictionary(statusCount => statusCount.Status.ToEnum<EphemeralEnvironmentProjectStatus>(), statusCount => statusCount.Count);
    }

    /// <summary>
    /// Copies each count into the matching property. A status absent from the dictionary keeps the
    /// counts object's default, and an enum value not listed in the switch is ignored.
    /// </summary>
    internal static ProjectEphemeralEnvironmentStatusCounts MapToStatusCounts(Dictionary<EphemeralEnvironmentProjectStatus, int> statusCounts)
    {
        var results = new ProjectEphemeralEnvironmentStatusCounts();
        foreach (var status in statusCounts)
        {
            switch (status.Key)
            {
                case EphemeralEnvironmentProjectStatus.Provisioning:
                    results.Provisioning = status.Value;
                    break;
                case EphemeralEnvironmentProjectStatus.Provisioned:
                    results.Provisioned = status.Value;
                    break;
                case EphemeralEnvironmentProjectStatus.ProvisioningFailed:
                    results.ProvisioningFailed = status.Value;
                    break;
                case EphemeralEnvironmentProjectStatus.Deprovisioning:
                    results.Deprovisioning = status.Value;
                    break;
                case EphemeralEnvironmentProjectStatus.Deprovisioned:
                    results.Deprovisioned = status.Value;
                    break;
                case EphemeralEnvironmentProjectStatus.DeprovisioningFailed:
                    results.DeprovisioningFailed = status.Value;
                    break;
                case EphemeralEnvironmentProjectStatus.NotProvisioned:
                    results.NotProvisioned = status.Value;
                    break;
            }
        }

        return results;
    }

    private DeploymentTaskDetails? GetLatestDeploymentTaskStatusResource(
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        List<Deployment> deployments,
        List<ServerTask> serverTasks,
        List<Release> releases,
        Dictionary<string, List<InterruptionType>> pendingInterruptionTypeByTaskId)
    {
        DeploymentTaskDetails? latestDeploymentTaskStatusResource = null;
        // Relies on GetLatestDeploymentsForEnvironments holding at most one deployment per
        // environment, so the first match is the latest.
        var latestDeployment = deployments.FirstOrDefault(d => d.EnvironmentId.Value == ephemeralEnvironment.Id);
        if (latestDeployment != null)
        {
            var serverTask = serverTasks.FirstOrDefault(st => st.Id == latestDeployment.TaskId);
            var release = releases.FirstOrDefault(r => r.Id == latestDeployment.ReleaseId);

            // A deployment whose task or release was not loaded yields no details at all, rather
            // than partial ones.
            if (serverTask != null && release != null)
            {
                // The created time passed in is the deployment's own creation time, not the server
                // task's.
                var taskStatus = CreateTaskStatus(latestDeployment.Created, pendingInterruptionTypeByTaskId, serverTask);

                latestDeploymentTaskStatusResource = new DeploymentTaskDetails(latestDeployment.Id, release.Version, taskStatus);
            }
        }

        return latestDeploymentTaskStatusResource;
    }

    private RunbookRunTaskDetails? GetLatestRunbookRunTaskResource(
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        Project project,
        List<RunbookRun> runbookRuns,
        List<ServerTask> serverTasks,
        Dictionary<string, List<InterruptionType>> pendingInterruptionTypeByTaskId)
    {
        // Matches on both project and environment, because the preloaded runbook-run list covers
        // every environment on the page.
        var runbookRun = runbookRuns.FirstOrDefault(r => r.ProjectId.Value == project.Id && r.EnvironmentId.Value == ephemeralEnvironment.Id);
        if (runbookRun == null)
            return null;
        var serverTask = serverTasks.FirstOrDefault(st => st.Id == runbookRun.TaskId);
        if (serverTask == null)
            return null;
        var taskStatus = CreateTaskStatus(runbookRun.Created, pendingInterruptionTypeByTaskId, serverTask);
        // Falls back to the run's own Name when RunbookName is null.
        return new RunbookRunTaskDetails(runbookRun.RunbookName ?? runbookRun.Name, runbookRun.RunbookId, runbookRun.Id,
            runbookRun.RunbookSnapshotId, taskStatus);
    }

    /// <summary>
    /// Completion is derived from the task state. Duration runs from the queue time, and pending
    /// interruption types default to an empty list when the task has none.
    /// </summary>
    private TaskStatus CreateTaskStatus(
        DateTimeOffset created,
        Dictionary<string, List<InterruptionType>> pendingInterruptionTypeByTaskId,
        ServerTask serverTask) =>
        new(
            created,
            serverTask.HasWarningsOrErrors,
            serverTask.State.IsCompleted(),
            serverTask.LastModified,
            serverTask.StartTime,
            serverTask.CompletedTime,
            serverTask.QueueTime,
            serverTask.QueueTimeExpiryDateTimeOffset,
            GetDuration(serverTask.CompletedTime, serverTask.QueueTime),
            serverTask.ErrorMessage,
            serverTask.State.ToTaskState(),
            pendingInterruptionTypeByTaskId.GetValueOrDefault(serverTask.Id, []));

    /// <summary>
    /// A finished task measures from queue to completion, while an unfinished one measures from
    /// queue to the current UTC time. Example: queued 10:00 and completed 10:07 gives a 7-minute
    /// span, which FriendlyDuration then formats.
    /// </summary>
    private string GetDuration(DateTimeOffset? completedTime, DateTimeOffset queueTime)
    {
        return (completedTime != null ? completedTime.Value.Subtract(queueTime) : clock.GetUtcTime().Subtract(queueTime)).FriendlyDuration();
    }

    /// <summary>
    /// Projects each connected project to its id, name and logo path, in the order the store
    /// returned them.
    /// </summary>
    private static IReadOnlyList<ProjectDetails> GetProjectDetails(IReadOnlyList<Project> connectedProjects)
    {
        return connectedProjects.Select(p => new ProjectDetails(p.Id.ToProjectId(), p.Name, p.GetProjectLogoPath())).ToList();
    }

    /// <summary>
    /// Carries the 30-day window start and the newest failure time, which is null when none
    /// occurred. Handle copies both into the response's failure events.
    /// </summary>
    public record EphemeralEnvironmentCreationFailureResult(
        DateTimeOffset FailedEphemeralEnvironmentsCreatedSince,
        DateTimeOffset? LastProvisioningFailedEventOccured
    );
}
