/*
 * Creates an ArgoCD application sync interruption for a deployment or runbook run, stores it, and
 * announces it with an event. CreateInterruption does nothing when no application sources were
 * updated. Otherwise it builds and stores an Interruption linked to the execution, task, project,
 * environment and optional tenant. It then stores a separate sync record that points back to that
 * interruption and keeps the timeout and the commit SHA of each source. The execution is looked up
 * first as a deployment and then as a runbook run, and its type decides which event is published
 * last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.ServerTasks;

/// <summary>
/// Turns the ArgoCD sync variables of one step into two stored documents and one published event.
/// The two documents are the interruption and its sync record.
/// </summary>
public class InterruptionCreationForArgoCDApplicationSyncService
{
    readonly IIdAllocator idAllocator;
    readonly ITaskLogFactory taskLogFactory;
    readonly IDocumentStore<Interruption, string> interruptionDocumentStore;
    readonly IDocumentStore<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId> interruptionSyncStore;
    readonly IExecutionStore<Deployment, DeploymentId> deploymentStore;
    readonly IExecutionStore<RunbookRun, string> runbookRunStore;
    readonly IMediator mediator;
    readonly ILogger logger;

    public InterruptionCreationForArgoCDApplicationSyncService(
        IIdAllocator idAllocator,
        ITaskLogFactory taskLogFactory,
        IDocumentStore<Interruption, string> interruptionDocumentStore,
        IDocumentStore<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId> interruptionSyncStore,
        IExecutionStore<Deployment, DeploymentId> deploymentStore,
        IExecutionStore<RunbookRun, string> runbookRunStore,
        IMediator mediator,
        ILogger logger)
    {
        this.idAllocator = idAllocator;
        this.taskLogFactory = taskLogFactory;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.interruptionSyncStore = interruptionSyncStore;
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the new interruption id, or null when there was nothing to sync. The id is
    /// allocated, the interruption is stored, the sync record is stored, and the event is
    /// published, in that order.
    /// </summary>
    public async Task<string?> CreateInterruption(
        SpaceId spaceId,
        string actionId,
        string actionName,
        CorrelationId correlationId,
        string taskId,
        ProjectId projectId,
        DeploymentEnvironmentId deploymentEnvironmentId,
        TenantId? tenantId,
        string executionId,
        ArgoCDApplicationSyncInterruptionVariablesDto interruptionVariablesDto,
        CancellationToken cancellationToken)
    {
        // An empty source list ends the call here, so no id is allocated, nothing is stored and no
        // event is raised.
        if (interruptionVariablesDto.ApplicationSources.Count == 0)
        {
            logger.Verbose("No interruption created because there were no updated application sources");
            return null;
        }

        var interruptionId = await idAllocator.AllocateIdAsync<Interruption, string>(cancellationToken);

        // The task log is used only to supply the correlation id carried by the published event.
        var taskLog = taskLogFactory.Create(correlationId);

        var interruption = new Interruption(spaceId, interruptionId, actionName, InterruptionType.ArgoCDApplicationSync,
            correlationId.Value,
            taskId,
            false, null);

        // Loaded before anything is stored, so an exception while finding the execution leaves no
        // interruption behind. The result is used only to choose the event type.
        var execution = await LoadExecution(executionId, cancellationToken);

        interruption.RelatedDocumentIds.Add(executionId);
        interruption.RelatedDocumentIds.Add(taskId);
        interruption.RelatedDocumentIds.Add(projectId.Value);
        interruption.RelatedDocumentIds.Add(deploymentEnvironmentId.Value);
        // The tenant id is linked only when the execution has one; the other four ids are always
        // added.
        if (tenantId != null)
        {
            interruption.RelatedDocumentIds.Add(tenantId.Value);
        }

        interruption.DenormalizeSpecialRelatedDocumentReferences();

        logger.Verbose("Creating interruption for Server Task {TaskId}", interruption.TaskId);
        await interruptionDocumentStore.Add(interruption, cancellationToken);

        // The sync record gets its own id but refers to the interruption through interruption.Id.
        // Each incoming source is copied field by field into an ApplicationSourceCommitSha, so
        // three updated sources give a list of three entries.
        var interruptionArgoCDApplicationSyncId = await idAllocator.AllocateIdAsync<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId>(cancellationToken);
        var interruptionArgoCDApplicationSync = new InterruptionArgoCDApplicationSync(interruption.SpaceId,
            interruptionArgoCDApplicationSyncId,
            interruption.Id,
            interruptionVariablesDto.TimeoutSeconds,
            interruptionVariablesDto.ApplicationSources.Select(s => new ApplicationSourceCommitSha(s.GatewayId, s.ApplicationId, s.Index, s.CommitSha)).ToList());

        await interruptionSyncStore.Add(interruptionArgoCDApplicationSync, cancellationToken);

        // Published only after both documents are stored.
        await mediator.Publish(InterruptionRaisedEvent(execution, taskLog), cancellationToken);
        return interruptionId;
    }

    /// <summary>
    /// Tries the deployment store first, converting the id string to a DeploymentId. Only an
    /// EntityNotFoundException falls through to loading a runbook run with the same raw id. Any
    /// other exception, or a failure in the second load, goes to the caller.
    /// </summary>
    async Task<IExecution> LoadExecution(string executionId, CancellationToken cancellationToken)
    {
        try
        {
            return await deploymentStore.Load(executionId.ToDeploymentId(), cancellationToken);
        }
        catch (Octopus.Core.Model.Exceptions.EntityNotFoundException)
        {
            return await runbookRunStore.Load(executionId, cancellationToken);
        }
    }

    /// <summary>
    /// Maps the execution to its event. A Deployment gets a DeploymentEvent keyed by its id. A
    /// RunbookRun gets a RunbookRunEventV2 with its space, project, runbook, environment and
    /// tenant. Any other IExecution type throws NotImplementedException.
    /// </summary>
    static IEvent InterruptionRaisedEvent(IExecution execution, ITaskLog taskLog)
    {
        return execution switch
        {
            Deployment deployment => new DeploymentEvent(DeploymentEventType.ArgoCDApplicationSyncInterruptionRaised, deployment.Id, taskLog.CorrelationId.ToCorrelationId()),
            RunbookRun runbookRun => new RunbookRunEventV2(runbookRun.SpaceId,
                    runbookRun.ProjectId,
                    runbookRun.RunbookId.ToRunbookId(),
                    runbookRun.Id.ToRunbookRunId(),
                    runbookRun.EnvironmentId,
                    taskLog.CorrelationId.ToCorrelationId(),
                    RunbookRunEventType.RunbookRunArgoCDApplicationSyncInterruptionRaised)
            { TenantId = runbookRun.TenantId },
            _ => throw new NotImplementedException($"Invalid execution type {execution.GetType().Name}"),
        };
    }
}
