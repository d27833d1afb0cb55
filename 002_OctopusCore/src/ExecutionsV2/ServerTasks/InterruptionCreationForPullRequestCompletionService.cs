/*
 * Creates a pull-request-completion interruption for a deployment or runbook run, together with
 * one stored record per pull request, and then publishes the matching event. One
 * CreateInterruption overload turns a correlation id into a task log and delegates to the other,
 * which does all the work. The working overload rejects an empty pull request list, allocates the
 * interruption id, loads the execution from the store chosen by the caller's execution type, and
 * stores the interruption. It then allocates and stores each pull request record with status
 * Unknown, and finally raises either the deployment or the runbook run event.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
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
/// Holds only injected collaborators, and every call builds and stores its own interruption and
/// pull request records.
/// </summary>
public class InterruptionCreationForPullRequestCompletionService
{
    readonly IIdAllocator idAllocator;
    readonly ITaskLogFactory taskLogFactory;
    readonly IDocumentStore<Interruption, string> interruptionDocumentStore;
    readonly IDocumentStore<InterruptionPullRequest, InterruptionPullRequestId> interruptionPullRequestDocStore;
    readonly IExecutionStore<Deployment, DeploymentId> deploymentStore;
    readonly IExecutionStore<RunbookRun, string> runbookRunStore;
    readonly IMediator mediator;
    readonly ILogger logger;

    public InterruptionCreationForPullRequestCompletionService(
        IIdAllocator idAllocator,
        ITaskLogFactory taskLogFactory,
        IDocumentStore<Interruption, string> interruptionDocumentStore,
        IDocumentStore<InterruptionPullRequest, InterruptionPullRequestId> interruptionPullRequestDocStore,
        IExecutionStore<Deployment, DeploymentId> deploymentStore,
        IExecutionStore<RunbookRun, string> runbookRunStore,
        IMediator mediator,
        ILogger logger)
    {
        this.idAllocator = idAllocator;
        this.taskLogFactory = taskLogFactory;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.interruptionPullRequestDocStore = interruptionPullRequestDocStore;
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    public async Task<InterruptionId> CreateInterruption(
        SpaceId spaceId,
        string actionName,
        CorrelationId correlationId,
        ServerTaskId serverTaskId,
        ProjectId projectId,
        DeploymentEnvironmentId deploymentEnvironmentId,
        TenantId? tenantId,
        ModellingExecutionId executionId,
        ExecutionType executionExecutionType,
        IReadOnlyCollection<InterruptionPullRequestDto> pullRequestDtos,
        CancellationToken cancellationToken)
    {
        // Convenience overload: builds the task log from the correlation id and passes everything
        // else unchanged to the overload below.
        var taskLog = taskLogFactory.Create(correlationId);
        return await CreateInterruption(
            spaceId,
            actionName,
            taskLog,
            serverTaskId,
            projectId,
            deploymentEnvironmentId,
            tenantId,
            executionId,
            executionExecutionType,
            pullRequestDtos,
            cancellationToken);
    }

    public async Task<InterruptionId> CreateInterruption(
        SpaceId spaceId,
        string actionName,
        ITaskLog taskLog,
        ServerTaskId serverTaskId,
        ProjectId projectId,
        DeploymentEnvironmentId deploymentEnvironmentId,
        TenantId? tenantId,
        ModellingExecutionId executionId,
        ExecutionType executionExecutionType,
        IReadOnlyCollection<InterruptionPullRequestDto> pullRequestDtos,
        CancellationToken cancellationToken)
    {
        // Validation comes first, so an empty list throws before any id is allocated or any
        // document is written.
        if (pullRequestDtos.Count == 0)
        {
            throw new ArgumentException("At least one pull request DTO must be provided.", nameof(pullRequestDtos));
        }

        var id = await idAllocator.AllocateIdAsync<Interruption, string>(cancellationToken);
        // Unlike the manual-intervention service, the final argument is always false, and the
        // correlation id is taken from the task log.
        var interruption = new Interruption(
            spaceId,
            id,
            actionName,
            InterruptionType.PullRequestCompletion,
            taskLog.CorrelationId,
            serverTaskId.Value,
            false);

        // The caller states the execution kind, so the matching store is loaded directly with no
        // fallback. Any other ExecutionType value throws ArgumentOutOfRangeException after the
        // interruption id has been allocated but before anything is stored.
        IExecution execution = executionExecutionType switch
        {
            ExecutionType.Deployment => await deploymentStore.Load(executionId.ToDeploymentId(), cancellationToken),
            ExecutionType.Runbook => await runbookRunStore.Load(executionId.ToRunbookRunId().Value, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(executionExecutionType), executionExecutionType, null)
        };
        
        
        // The execution id is stored as its raw string value, alongside the task, project,
        // environment and optional tenant ids.
        interruption.RelatedDocumentIds.Add(executionId.Value);
        interruption.RelatedDocumentIds.Add(serverTaskId.Value);
        interruption.RelatedDocumentIds.Add(projectId.Value);
        interruption.RelatedDocumentIds.Add(deploymentEnvironmentId.Value);
        
        if (tenantId != null)
            interruption.RelatedDocumentIds.Add(tenantId.Value);
        
        // Called only once the related-id list is complete, including the optional tenant.
        interruption.DenormalizeSpecialRelatedDocumentReferences();
        
        logger.Verbose("Creating interruption for Server Task {TaskId}", interruption.TaskId);
        // The interruption is stored before its pull request records, so each record's
        // interruption id refers to a document that has already been added.
        await interruptionDocumentStore.Add(interruption, cancellationToken);
        
        foreach (var dto in pullRequestDtos)
        {
            // Each DTO gets its own allocated id, so two pull requests mean three allocations in
            // total, counting the interruption's.
            var interruptionPullRequestId = await idAllocator.AllocateIdAsync<InterruptionPullRequest, InterruptionPullRequestId>(cancellationToken);
            // Each record starts with status Unknown and stores the pull request and repository
            // URIs as strings, together with the title and number from the DTO.
            await interruptionPullRequestDocStore.Add(new InterruptionPullRequest(
                spaceId,
                interruptionPullRequestId,
                interruption.Id,
                dto.PullRequestUri.ToString(),
                dto.PullRequestTitle,
                dto.PullRequestNumber,
                InterruptionPullRequestStatus.Unknown,
                dto.RepositoryUri.ToString()),
                cancellationToken);
        }

        // RaiseDeploymentEvent or RaiseRunbookRunEvent
        switch (execution)
        {
            // A deployment needs only its id and the correlation id, while a runbook run needs the
            // loaded run to fill in the event's fields.
            case Deployment:
                await RaiseDeploymentEvent(executionId.ToDeploymentId(), taskLog.CorrelationId.ToCorrelationId(), cancellationToken);
                break;
            case RunbookRun runbookRun:
                await RaiseRunbookRunEvent(runbookRun, taskLog.CorrelationId.ToCorrelationId(), cancellationToken);
                break;
        }
        // Returns the same id allocated at the start, converted to InterruptionId.
        return id.ToInterruptionId();
    }

    /// <summary>
    /// Always publishes the pull-request-completion deployment event type for the given deployment
    /// and correlation id.
    /// </summary>
    async Task RaiseDeploymentEvent(DeploymentId deploymentId, CorrelationId taskLogCorrelationId, CancellationToken cancellationToken)
    {
        var deploymentEvent = new DeploymentEvent(DeploymentEventType.DeploymentPullRequestCompletionInterruptionRaised, deploymentId, taskLogCorrelationId);
        await mediator.Publish(deploymentEvent, cancellationToken);
    }

    async Task RaiseRunbookRunEvent(RunbookRun runbookRun, CorrelationId taskLogCorrelationId, CancellationToken cancellationToken)
    {
        // The runbook id comes from the run's runbook and the run id from the run itself, and the
        // tenant comes from the run rather than the tenantId argument.
        var runbookRunEvent = new RunbookRunEventV2(
            runbookRun.SpaceId,
            runbookRun.ProjectId,
            runbookRun.RunbookId.ToRunbookId(),
            runbookRun.Id.ToRunbookRunId(),
            runbookRun.EnvironmentId,
            taskLogCorrelationId,
            RunbookRunEventType.RunbookRunPullRequestCompletionInterruptionRaised)
        {
            TenantId = runbookRun.TenantId
        };
        
        // The event type is fixed to the pull-request-completion runbook run event, and the
        // correlation id is the one passed in from the task log.
        await mediator.Publish(runbookRunEvent, cancellationToken);
    }
}
