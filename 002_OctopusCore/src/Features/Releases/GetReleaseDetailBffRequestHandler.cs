/*
 * Assembles a release's detail view from the release, its newest deployments in each environment,
 * the server tasks behind those deployments and the release's lifecycle progression. Handle loads
 * the deployments first because their task ids drive the task lookup; pending interruptions are
 * fetched separately and joined to tasks in memory. Progression comes from a separate
 * GetReleaseProgressionRequest sent through the mediator, and its resources are copied into the
 * response's own Progression, Phase and PhaseDeployment records.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared.Util;
using Octopus.Core.Resources.Phases;
using EF = Microsoft.EntityFrameworkCore.EF;
using Interruption = Octopus.Core.Model.ServerTasks.Interruption;
using ReleaseAlias = Octopus.Core.Model.Projects.Release;

namespace Octopus.Core.Features.Releases;

public class GetReleaseDetailBffRequestHandler(
    IMediator mediator,
    IReadOnlyDocumentStore<ReleaseAlias, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore,
    IOctopusQueryExecutor executor,
    IReadOnlyDocumentStore<ServerTask, string> taskStore,
    IReadOnlyDocumentStore<Interruption, string> interruptionStore,
    Time.IClock clock
) : IHandleRequest<GetReleaseDetailBffRequest, GetReleaseDetailBffResponse>
{
    public async Task<GetReleaseDetailBffResponse> Handle(GetReleaseDetailBffRequest request, CancellationToken cancellationToken)
    {
        // The release is used only for its Id when filtering deployments.
        var release = await releaseStore.GetAsync(request.ReleaseId, cancellationToken);

        var deployments =
            await LoadDeployments(
                request.NumberOfDeploymentsPerEnvironment,
                release,
                cancellationToken);

        // Deployments must already be loaded here, since their task ids select which tasks and
        // interruptions are queried.
        var tasks = await LoadTasks(deployments, cancellationToken);

        return new GetReleaseDetailBffResponse(
            await GetLifecycleProgression(request.SpaceId, request.ReleaseId, cancellationToken),
            deployments,
            tasks);
    }

    async Task<IReadOnlyList<GetReleaseDetailBffResponse.ReleaseDeployment>> LoadDeployments(
        int numberOfDeploymentsPerEnvironment,
        ReleaseAlias release,
        CancellationToken cancellationToken)
    {
        // Zero asks for no deployments, so the database query is skipped entirely.
        if (numberOfDeploymentsPerEnvironment == 0)
        {
            return [];
        }

        // RowNumber numbers deployments within each environment, newest Created first. For
        // example, with a limit of 2 and an environment holding three deployments, the two newest
        // get ranks 1 and 2 and the oldest gets rank 3, so it is dropped. AsSubQuery wraps the
        // ranking so the outer Where can filter on Rank. Ordering by Rank lists every
        // environment's newest deployment before any second-newest one.
        return await executor.Query<Model.Projects.Deployment>()
            .Where(d => d.ReleaseId == release.Id)
            .Select(d => new
            {
                Deployment = d,
                Rank = EF.Functions.RowNumber(d.EnvironmentId, EF.Functions.OrderByDescending(d.Created))
            })
            .AsSubQuery()
            .Where(x => x.Rank <= numberOfDeploymentsPerEnvironment)
            .OrderBy(x => x.Rank)
            .Select(x => x.Deployment)
            .Select(d => new GetReleaseDetailBffResponse.ReleaseDeployment(
                d.Id,
                d.EnvironmentId,
                d.ProjectId,
                d.TenantId,
                d.TaskId.ToServerTaskId(),
                d.Name))
            .ToArrayAsync(cancellationToken);
    }

    async Task<IReadOnlyList<GetReleaseDetailBffResponse.DeploymentTask>> LoadTasks(
        IReadOnlyList<GetReleaseDetailBffResponse.ReleaseDeployment> deployments,
        CancellationToken cancellationToken)
    {
        // Maps each task id back to its deployment id for the later projection. ToDictionary
        // throws if two deployments share a task id.
        var tasksDeployments = deployments.ToDictionary(d => d.TaskId.Value, d => d.Id);

        // No deployments means no tasks, so both queries below are skipped.
        if (tasksDeployments.None())
        {
            return [];
        }

        // Only pending interruptions for these tasks are read, and only their task id and type.
        var pendingInterruptions = await interruptionStore.Query()
            .Where(interruption => tasksDeployments.Keys.Contains(interruption.TaskId))
            .Where(interruption => interruption.Status == InterruptionStatus.Pending)
            .Select(interruption => new { interruption.TaskId, interruption.Type })
            .ToListAsync(cancellationToken);

        // Grouping keeps every pending type per task, so a task with two pending interruptions
        // gets a list of both.
        var pendingInterruptionTypeByTaskId = pendingInterruptions
            .GroupBy(x => x.TaskId)
            .ToDictionary(grp => grp.Key, grp => grp.Select(x => x.Type).ToList());

        // Each task's deployment id comes from tasksDeployments, and its duration is measured
        // against the clock's current UTC time, so a running task reports the time elapsed so far.
        var tasks = await taskStore.Query()
            .Where(t => tasksDeployments.Keys.Contains(t.Id))
            .Select(t => new GetReleaseDetailBffResponse.DeploymentTask(
                tasksDeployments[t.Id],
                t.State.ToTaskState(),
                t.StartTime,
                t.CompletedTime,
                t.GetDuration(clock.GetUtcTime()).FriendlyDuration(),
                t.State.IsCompleted(),
                t.HasWarningsOrErrors,
                pendingInterruptionTypeByTaskId.GetValueOrDefault(t.Id, new List<InterruptionType>()))).ToListAsync(cancellationToken);
        return tasks;
    }

    async Task<GetReleaseDetailBffResponse.Progression> GetLifecycleProgression(
        CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
        CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId releaseId,
        CancellationToken cancellationToken)
    {
        // Progression is computed by whichever handler serves GetReleaseProgressionRequest; this
        // method only reshapes its result.
        var releaseProgressionResponse =
            await mediator.Request<GetReleaseProgressionRequest, GetReleaseProgressionResponse>(new GetReleaseProgressionRequest(spaceId, releaseId), cancellationToken);
        var lifecycleProgression = releaseProgressionResponse.ReleaseProgression;

        return new GetReleaseDetailBffResponse.Progression(
            MapPhases(lifecycleProgression.Phases),
            lifecycleProgression.NextDeployments.ToList());
    }

    /// <summary>
    /// Copies each phase field by field, turning the target collections into lists and mapping the
    /// nested deployments through MapPhaseDeployments.
    /// </summary>
    List<GetReleaseDetailBffResponse.Progression.Phase> MapPhases(List<PhaseProgressionResource> progressionResourcePhases)
    {
        return progressionResourcePhases.Select(phase => new GetReleaseDetailBffResponse.Progression.Phase(
            phase.Id,
            phase.Name,
            phase.Blocked,
            phase.Progress,
            MapPhaseDeployments(phase.Deployments),
            phase.AutomaticDeploymentTargets.ToList(),
            phase.OptionalDeploymentTargets.ToList(),
            phase.MinimumEnvironmentsBeforePromotion,
            phase.IsOptionalPhase,
            phase.IsPriorityPhase
        )).ToList();
    }

    /// <summary>
    /// Flattens each phase deployment into its task's id, warning flag, state and
    /// pending-interruption flag plus the raw environment id value.
    /// </summary>
    List<GetReleaseDetailBffResponse.Progression.Phase.PhaseDeployment> MapPhaseDeployments(
        List<PhaseDeploymentResource> phaseDeployments)
    {
        return phaseDeployments.Select(phaseDeployment => new GetReleaseDetailBffResponse.Progression.Phase.PhaseDeployment(
            phaseDeployment.Task.Id,
            phaseDeployment.Task.HasWarningsOrErrors,
            phaseDeployment.Task.State,
            phaseDeployment.Task.HasPendingInterruptions,
            phaseDeployment.Deployment.EnvironmentId.Value)).ToList();
    }
}
