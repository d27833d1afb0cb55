/*
 * Listens for server task events that end a task and writes a new DeploymentCompletion record for
 * each one that belongs to a finished deployment. The succeeded, failed, cancelled and timed-out
 * handlers pass a fixed completion state. The mark-as-new-state handler takes the state from the
 * task itself. Every path goes through IsCompletedDeployment and then AddNewDeploymentCompletion,
 * which gets an id from the document store before adding the record.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings.ServerTaskMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NodaTime;

namespace Octopus.Core.Model.Projects.DeploymentCompletions;

public class DeploymentCompletionHandler : 
    IHandleDomainEvent<ServerTaskSucceededDomainEvent>,
    IHandleDomainEvent<ServerTaskFailedDomainEvent>,
    IHandleDomainEvent<ServerTaskCancelledDomainEvent>,
    IHandleDomainEvent<ServerTaskTimedOutDomainEvent>,
    IHandleDomainEvent<TaskMarkedAsNewStateDomainEvent>
{
    private readonly IDocumentStore<DeploymentCompletion, string> deploymentCompletionDocumentStore;
    private readonly IClock clock;

    public DeploymentCompletionHandler(
        IDocumentStore<DeploymentCompletion, string> deploymentCompletionDocumentStore, IClock clock)
    {
        this.deploymentCompletionDocumentStore = deploymentCompletionDocumentStore;
        this.clock = clock;
    }

    public async Task Handle(ServerTaskSucceededDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await HandleServerTaskCompleting(domainEvent.ServerTask, DeploymentCompletionState.Success, cancellationToken);
    }

    public async Task Handle(ServerTaskFailedDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await HandleServerTaskCompleting(domainEvent.ServerTask, DeploymentCompletionState.Failed, cancellationToken);
    }

    public async Task Handle(ServerTaskCancelledDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await HandleServerTaskCompleting(domainEvent.ServerTask, DeploymentCompletionState.Canceled,
            cancellationToken);
    }

    public async Task Handle(ServerTaskTimedOutDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        await HandleServerTaskCompleting(domainEvent.ServerTask, DeploymentCompletionState.TimedOut,
            cancellationToken);
    }

    /// <summary>
    /// Used when a task is manually moved to another state. The completion state is mapped from the
    /// task's current State rather than fixed by the event type.
    /// </summary>
    public async Task Handle(TaskMarkedAsNewStateDomainEvent domainEvent, CancellationToken cancellationToken)
    {
        var serverTask = domainEvent.ServerTask;
        // A task that is marked back into a non-completed state fails this check and records
        // nothing.
        if (!IsCompletedDeployment(serverTask))
        {
            return;
        }

        var deploymentId = serverTask.GetDeploymentId();
        var state = serverTask.State.ToDeploymentCompletionState();
        var spaceId = serverTask.SpaceId;

        await AddNewDeploymentCompletion(deploymentId, state, spaceId, cancellationToken);
    }

    private async Task HandleServerTaskCompleting(
        ServerTask serverTask, DeploymentCompletionState state, CancellationToken cancellationToken)
    {
        if (!IsCompletedDeployment(serverTask))
        {
            return;
        }

        var deploymentId = serverTask.GetDeploymentId();
        var spaceId = serverTask.SpaceId;

        await AddNewDeploymentCompletion(deploymentId, state, spaceId, cancellationToken);
    }

    /// <summary>
    /// The task must be a deployment and its State must be in ServerTaskStates.Completed. For
    /// example, a running deployment task or a completed non-deployment task both return false.
    /// </summary>
    private bool IsCompletedDeployment(ServerTask serverTask)
    {
        if (!serverTask.IsDeployment())
        {
            return false;
        }

        if (!ServerTaskStates.Completed.Contains(serverTask.State))
        {
            return false;
        }

        return true;
    }

    private async Task AddNewDeploymentCompletion(
        DeploymentId deploymentId,
        DeploymentCompletionState state,
        SpaceId spaceId,
        CancellationToken cancellationToken)
    {
        // Throws a DomainException instead of storing a completion without a space. The message
        // includes the deployment id.
        if (spaceId is null)
        {
            throw new DomainException($"Deployment {deploymentId.Value} has no space");
        }

        // The time recorded is the clock's time when the event is handled, not a time read from
        // the task.
        var completedTime = clock.GetCurrentInstant();
        // The id is allocated asynchronously from the store before the record is built, because
        // the constructor needs it.
        var deploymentCompletion = new DeploymentCompletion(
            await deploymentCompletionDocumentStore.AllocateId(cancellationToken),
            deploymentId,
            state,
            completedTime,
            spaceId);

        // Each handled event adds a new record. Nothing here checks for an earlier completion of
        // the same deployment.
        await this.deploymentCompletionDocumentStore.Add(deploymentCompletion, cancellationToken);
    }
}
