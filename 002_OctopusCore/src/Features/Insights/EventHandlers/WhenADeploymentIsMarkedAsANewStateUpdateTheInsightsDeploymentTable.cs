/*
 * Overwrites the task state on an existing insights deployment record when a deployment's server
 * task is marked as a new state. The handler reloads the task, ignores tasks not named "Deploy",
 * finds the deployment that owns the task, and copies the task's current state onto that
 * deployment's insights record. It never creates a record and leaves HadGuidedFailure untouched.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Deployments;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Insights.EventHandlers;

[Endpoint("MessageBusEndpoint")]
public class WhenADeploymentIsMarkedAsANewStateUpdateTheInsightsDeploymentTable :
    IEventuallyHandleEvent<TaskMarkedAsNewStateStateEvent>
{
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;
    readonly IDocumentStore<InsightsDeployment, DeploymentId> insightsDeploymentDocumentStore;
    readonly ILogger logger;

    public WhenADeploymentIsMarkedAsANewStateUpdateTheInsightsDeploymentTable(
        IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        IDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
        IDocumentStore<InsightsDeployment, DeploymentId> insightsDeploymentDocumentStore,
        ILogger logger)
    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.insightsDeploymentDocumentStore = insightsDeploymentDocumentStore;
        this.logger = logger;
    }

    public async Task Handle(TaskMarkedAsNewStateStateEvent e, CancellationToken cancellationToken)
    {
        // The event carries only the task id, so the task is loaded to read its current name and
        // state; a missing task is logged as a warning and nothing is written.
        var task = await serverTaskDocumentStore.GetOrNullAsync(e.TaskId, cancellationToken);
        if (task == null)
        {
            logger.Warning("Cannot update insights deployment, Task {TaskId} not found.", e.TaskId);
            return;
        }

        // We only care about deployments
        if (task.Name != "Deploy")
            return;

        var deployment = deploymentDocumentStore.Query().First(d => d.TaskId == e.TaskId);
        var insightsDeployment = await insightsDeploymentDocumentStore.GetOrNullAsync(deployment.Id, cancellationToken);

        // If the deployment does not exist, we do nothing, since a task can be marked as new after the initial completiong, and an insights deployment will not exist.
        if (insightsDeployment == null)
            return;

        // Unlike the completion handler, which only replaces a stored Success, this assignment is
        // unconditional, so the state marked here replaces whatever was stored, whether it was a
        // failure or not.
        insightsDeployment.TaskState = task.State;
        await insightsDeploymentDocumentStore.Update(insightsDeployment, cancellationToken);
    }
}
