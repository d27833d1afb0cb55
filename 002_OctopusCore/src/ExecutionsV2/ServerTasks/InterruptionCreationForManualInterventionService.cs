/*
 * Creates a manual-intervention interruption for a running deployment or runbook run, stores it,
 * and announces it through the mediator. CreateInterruption allocates an id and works out whether
 * the execution id names a deployment or a runbook run. It then fills in the interruption's
 * related document ids, responsible teams and form, and adds it to the interruption store. Only
 * after that does it raise the event that matches the kind of execution. EnsureTeamsExist narrows
 * the requested team ids to those that still exist, and RaiseRunbookRunEvent builds the
 * runbook-side event from the loaded run.
 */
using Octopus.Core.DomainEvents;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.ServerTasks;

/// <summary>
/// Holds only injected collaborators and no per-call state, so each CreateInterruption call works
/// on its own interruption object.
/// </summary>
public class InterruptionCreationForManualInterventionService
{
    readonly IIdAllocator idAllocator;
    readonly ITaskLogFactory taskLogFactory;
    readonly IDocumentStore<Interruption, string> interruptionDocumentStore;
    readonly IDocumentStore<Team, string> teamDocumentStore;
    readonly IExecutionStore<Deployment, DeploymentId> deploymentStore;
    readonly IExecutionStore<RunbookRun, string> runbookRunStore;
    readonly IMediator mediator;
    readonly ILogger logger;

    public InterruptionCreationForManualInterventionService(
        IIdAllocator idAllocator,
        ITaskLogFactory taskLogFactory,
        IDocumentStore<Interruption, string> interruptionDocumentStore,
        IDocumentStore<Team, string> teamDocumentStore,
        IExecutionStore<Deployment, DeploymentId> deploymentStore,
        IExecutionStore<RunbookRun, string> runbookRunStore,
        IMediator mediator,
        ILogger logger)
    {
        this.idAllocator = idAllocator;
        this.taskLogFactory = taskLogFactory;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.teamDocumentStore = teamDocumentStore;
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    public async Task<string> CreateInterruption(
        SpaceId spaceId,
        string actionId,
        string actionName,
        CorrelationId correlationId,
        string taskId,
        ProjectId projectId,
        DeploymentEnvironmentId deploymentEnvironmentId,
        TenantId? tenantId,
        string executionId,
        InterruptionVariablesDto interruptionVariablesDto,
        CancellationToken cancellationToken)
    {
        // The allocated id serves as the interruption's document id and is also the value returned
        // to the caller.
        var id = await idAllocator.AllocateIdAsync<Interruption, string>(cancellationToken);

        // The task log receives the missing-teams warning and supplies the correlation id carried
        // by the raised event.
        var taskLog = taskLogFactory.Create(correlationId);
        
        // The last argument comes from the DTO's BlockConcurrentDeployments flag, and the
        // interruption type is fixed to manual intervention.
        var interruption = new Interruption(spaceId, id, actionName, InterruptionType.ManualIntervention, correlationId.Value, taskId, interruptionVariablesDto.BlockConcurrentDeployments);

        IExecution execution;
        // The execution id is first tried as a deployment. An EntityNotFoundException from the
        // deployment store sends it to the runbook run store instead, and there is no further
        // fallback if that load also fails.
        try
        {
            execution = await deploymentStore.Load(executionId.ToDeploymentId(), cancellationToken);
        }
        catch (EntityNotFoundException)
        {
            execution = await runbookRunStore.Load(executionId, cancellationToken);
        }

        // Links the interruption to the execution, task, project and environment, plus the tenant
        // when one is given.
        interruption.RelatedDocumentIds.Add(executionId);
        interruption.RelatedDocumentIds.Add(taskId);
        interruption.RelatedDocumentIds.Add(projectId.Value);
        interruption.RelatedDocumentIds.Add(deploymentEnvironmentId.Value);
        
        if (tenantId != null)
            interruption.RelatedDocumentIds.Add(tenantId.Value);
        
        // Called only after the related-id list is complete, including the optional tenant.
        interruption.DenormalizeSpecialRelatedDocumentReferences();
        
        // Team ids are checked against the team store before being attached, so ids for deleted
        // teams never end up on the interruption.
        interruption.ResponsibleTeamIds.AddRange(await EnsureTeamsExist(interruptionVariablesDto.ResponsibleTeamIds.ToList(), taskLog, cancellationToken));

        interruption.SetupManualInterventionInterruptionForm(interruptionVariablesDto.Instructions);

        logger.Verbose("Creating interruption for Server Task {TaskId}", interruption.TaskId);
        // Storing happens before the event below, so if Add throws, no event is published and no
        // id is returned.
        await interruptionDocumentStore.Add(interruption, cancellationToken);

        // RaiseDeploymentEvent or RaiseRunbookRunEvent
        if (execution is Deployment)
        {
            // The correlation id sent with the event is read back from the task log rather than
            // taken straight from the correlationId argument.
            await mediator.RaiseDeploymentEvent(DeploymentEventType.DeploymentManualInterventionInterruptionRaised, executionId.ToDeploymentId(), taskLog.CorrelationId.ToCorrelationId(), cancellationToken);
        }
        else if (execution is RunbookRun runbookRun)
        {
            // The pattern match hands the already loaded run to the helper, so the event is built
            // without another store lookup.
            await RaiseRunbookRunEvent(mediator, RunbookRunEventType.RunbookRunManualInterventionInterruptionRaised, runbookRun, taskLog, cancellationToken);
        }

        return id;
    }

    /// <summary>
    /// Queries the backing document store for the teams, using the list of teams provided.
    /// If none of the provided teams can be found only octopus administrators can complete the manual intervention
    /// </summary>
    /// <returns>The validated list of team ids</returns>
    async Task<IEnumerable<TeamId>> EnsureTeamsExist(
        ICollection<TeamId> teamIds,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // Looks up every requested id in one query, and ids with no matching team are simply
        // absent from the result.
        var teams = await teamDocumentStore.GetManyAsync(teamIds.Select(x => x.Value).ToList(), QueryOptions.Default, cancellationToken);

        // When at least one team is found, only the found ids are returned. For requested ids A
        // and B where only A exists, the result is just A, with no warning logged.
        if (teams.Count != 0)
            return teams.Select(t => t.Id.ToTeamId()).ToArray();

        // An empty request yields an empty list and no warning, so the fallback below applies only
        // when ids were requested and none matched.
        if (teamIds.Count <= 0)
            return Array.Empty<TeamId>();

        taskLog.Warn(
            "The teams specified as responsible for the manual step no longer exist. This step can only be completed by Octopus Administrators now.");

        // For requested ids A and B where neither exists, the warning above is written and the
        // result is the single administrators team id.
        return new[] { Team.OctopusAdministratorsTeamId.ToTeamId() };
    }

    /// <summary>
    /// Static, so the mediator is passed in. The event's correlation id comes from the task log,
    /// and its space, project, runbook, environment and tenant all come from the loaded run.
    /// </summary>
    static async Task RaiseRunbookRunEvent(IMediator mediator, RunbookRunEventType eventType, RunbookRun runbookRun, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var runbookRunEvent = new RunbookRunEventV2(
            runbookRun.SpaceId,
            runbookRun.ProjectId,
            runbookRun.RunbookId.ToRunbookId(),
            runbookRun.Id.ToRunbookRunId(),
            runbookRun.EnvironmentId,
            taskLog.CorrelationId.ToCorrelationId(),
            eventType)
        {
            TenantId = runbookRun.TenantId
        };
        
        await mediator.Publish(runbookRunEvent, cancellationToken);
    }
}
