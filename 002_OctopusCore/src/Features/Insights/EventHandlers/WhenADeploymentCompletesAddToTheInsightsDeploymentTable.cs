/*
 * Keeps an insights deployment record in step with the server task behind a deployment once that
 * task finishes. Each public Handle overload passes only the event's task id to one private
 * Handle. That method reloads the task and drops anything that is not a started, completed
 * "Deploy" task. It then checks for a manual intervention interruption and finds the deployment
 * that owns the task. If an insights record already exists for that deployment it is updated in
 * place; otherwise a new record is built from the deployment and the task's state and times, then
 * added.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.Extensions;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Deployments;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Insights.EventHandlers;

[Endpoint("MessageBusEndpoint")]
public class WhenADeploymentCompletesAddToTheInsightsDeploymentTable :
    IEventuallyHandleEvent<ServerTaskSucceededEvent>,
    IEventuallyHandleEvent<ServerTaskCancelledEvent>,
    IEventuallyHandleEvent<ServerTaskFailedEvent>
{
    readonly IClock clock;
    readonly IDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IDocumentStore<Interruption, string> interruptionDocumentStore;
    readonly IDocumentStore<InsightsDeployment, DeploymentId> insightsDeploymentDocumentStore;
    readonly ILogger logger;

    public WhenADeploymentCompletesAddToTheInsightsDeploymentTable(
        IClock clock,
        IDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
        IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        IDocumentStore<Interruption, string> interruptionDocumentStore,
        IDocumentStore<InsightsDeployment, DeploymentId> insightsDeploymentDocumentStore,
        ILogger logger)
    {
        this.clock = clock;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.insightsDeploymentDocumentStore = insightsDeploymentDocumentStore;
        this.logger = logger;
    }

    public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
    {
        await Handle(e.TaskId, cancellationToken);
    }

    public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
    {
        await Handle(e.TaskId, cancellationToken);
    }

    public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
    {
        await Handle(e.TaskId, cancellationToken);
    }

    public async Task Handle(ServerTaskTimedOutEvent e, CancellationToken cancellationToken)
    {
        await Handle(e.TaskId, cancellationToken);
    }

    async Task Handle(ServerTaskId taskId, CancellationToken cancellationToken)
    {
        // The event carries only the task id, so the task is reloaded to read its current name,
        // times and state; a missing task is logged as a warning and nothing is written.
        var task = await serverTaskDocumentStore.GetOrNullAsync(taskId.Value, cancellationToken);
        if (task is null)
        {
            logger.Warning("Cannot update insights deployment, Task {TaskId} not found", taskId);
            return;
        }

        // We only care about deployments
        if (task.Name != "Deploy")
            return;

        // Return early if the task has not yet started
        if (task.StartTime == null)
            return;

        // Both the StartTime check and membership in ServerTaskStates.Completed must pass, so a
        // task that is still running or never started writes nothing.
        if (!ServerTaskStates.Completed.Contains(task.State))
            return;

        // This is computed before the update/insert split so both paths record it; a single
        // ManualIntervention interruption on this task is enough to make it true.
        var hasGuidedFailure = interruptionDocumentStore.Query().Any(i => i.TaskId == task.Id && i.Type == InterruptionType.ManualIntervention);
        // Unlike the task lookup, this result has no null check; the first deployment whose TaskId
        // matches the task is used.
        var deployment = deploymentDocumentStore.Query().First(d => d.TaskId == task.Id);
        var insightsDeployment = await insightsDeploymentDocumentStore.GetOrNullAsync(deployment.Id, cancellationToken);

        // If the deployment exists, update it, since guided failures can change the task state after completion
        if (insightsDeployment is not null)
        {
            // Only a stored Success is overwritten, so a recorded failure or cancellation sticks.
            // A stored Success with the task now Failed becomes Failed, but a stored Failed with
            // the task now Success stays Failed. HadGuidedFailure, by contrast, is refreshed every
            // time.
            if (insightsDeployment.TaskState == ServerTaskState.Success)
                insightsDeployment.TaskState = task.State;

            insightsDeployment.HadGuidedFailure = hasGuidedFailure;
            await insightsDeploymentDocumentStore.Update(insightsDeployment, cancellationToken);
            return;
        }

        // StartTime was checked non-null above, so the clock fallback matters only for
        // CompletedTime, which takes the current instant when the task has none.
        insightsDeployment = new InsightsDeployment(
            deployment.Id,
            deployment.SpaceId,
            deployment.ProjectId,
            deployment.ChannelId,
            deployment.TenantId,
            deployment.EnvironmentId,
            deployment.ReleaseId,
            task.State,
            task.QueueTime.ToInstant(),
            task.StartTime?.ToInstant() ?? clock.GetCurrentInstant(),
            task.CompletedTime?.ToInstant() ?? clock.GetCurrentInstant(),
            hasGuidedFailure);
        await insightsDeploymentDocumentStore.Add(insightsDeployment, cancellationToken);
    }
}
