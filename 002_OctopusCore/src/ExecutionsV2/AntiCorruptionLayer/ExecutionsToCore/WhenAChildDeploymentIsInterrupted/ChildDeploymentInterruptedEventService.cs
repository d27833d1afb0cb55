/*
 * Builds the service-bus event announcing that a child deployment has been interrupted. It loads
 * the deployment, then the deployment's server task, then the ids of the interruptions recorded
 * against that task, reading only through read-only stores. If any link in that chain is missing,
 * it returns null instead of an event, so callers must treat null as meaning there is nothing to
 * publish.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsInterrupted;

public class ChildDeploymentInterruptedEventService : IChildDeploymentInterruptedEventService
{
    readonly IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentStore;
    readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore;
    readonly IReadOnlyDocumentStore<Model.ServerTasks.Interruption, string> interruptionStore;

    public ChildDeploymentInterruptedEventService(IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentStore,
        IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Model.ServerTasks.Interruption, string> interruptionStore)
    {
        this.deploymentStore = deploymentStore;
        this.serverTaskStore = serverTaskStore;
        this.interruptionStore = interruptionStore;
    }

    public async Task<ChildDeploymentInterruptedServiceBusEvent?> CreateEvent(DeploymentId deploymentId, CancellationToken cancellationToken)
    {
        var deployment = await deploymentStore.GetOrNullAsync(deploymentId, cancellationToken);
        if (deployment is null)
        {
            return null;
        }

        var serverTask = await serverTaskStore.GetOrNullAsync(deployment.TaskId, cancellationToken);
        // Only a task that has a parent task id and an external id qualifies; the null-conditional
        // also returns null when the task itself is not found.
        if (serverTask?.ParentServerTaskId is null || serverTask.ExternalId is null)
        {
            return null;
        }

        // Interruptions of every status on the task are collected, and only their ids are fetched.
        var interruptionIds = await interruptionStore.Query()
            .Where(i => i.TaskId == serverTask.Id).Select(i => i.Id).ToListAsync(cancellationToken);

        // A child task with no interruptions produces no event.
        if (interruptionIds.Count == 0)
        {
            return null;
        }

        // The string task and interruption ids are converted to typed ids, while the parent id and
        // external id are passed on as loaded.
        return new ChildDeploymentInterruptedServiceBusEvent(serverTask.ExternalId, serverTask.ParentServerTaskId, serverTask.Id.ToServerTaskId(), deployment.SpaceId,
            deploymentId, interruptionIds.Select(i => i.ToInterruptionId()).ToArray());
    }
}
