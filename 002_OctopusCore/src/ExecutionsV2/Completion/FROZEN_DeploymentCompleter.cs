/*
 * Deployment version of the generic FROZEN_ExecutionCompleter. The base class receives the
 * variable set store, execution store and database context provider, and this class fills in the
 * deployment hooks. The success and failure hooks each publish a DeploymentEvent through the
 * mediator, tagged with the task log's correlation id. Auto-deploy cleanup loads the deployment's
 * project and removes the release override that matches the finished deployment, saving the
 * project only when one is found.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using static CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentEventType;

namespace Octopus.Core.ExecutionsV2.Completion;

/// <summary>
/// Contract for finishing a deployment: raising its completion events and cleaning up afterwards.
/// </summary>
public interface IFROZEN_DeploymentCompleter
{
    Task RaiseEvents(Instant timestamp, Deployment execution, bool failureEncountered, Octopus.Variables.VariableCollection variableCollection, ITaskLog taskLog, CancellationToken cancellationToken);

    Task Cleanup(DeploymentId executionId, CancellationToken cancellationToken);
}

public class FROZEN_DeploymentCompleter : FROZEN_ExecutionCompleter<Deployment, DeploymentId>, IFROZEN_DeploymentCompleter
{
    private readonly IMediator mediator;
    private readonly IDocumentStore<Project, string> projectDocumentStore;

    public FROZEN_DeploymentCompleter(
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IExecutionStore<Deployment, DeploymentId> executionStore,
        IOctopusDbContextProvider dbContextProvider,
        IMediator mediator,
        IDocumentStore<Project, string> projectDocumentStore
        )
        :
            base(variableSetDocumentStore, executionStore, dbContextProvider)
    {
        this.mediator = mediator;
        this.projectDocumentStore = projectDocumentStore;
    }

    /// <summary>
    /// Only the deployment id and the log's correlation id go into the event; the timestamp is not
    /// used.
    /// </summary>
    protected override async Task RaiseSucceededEvent(Instant timestamp, Deployment deployment, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await FROZEN_RaiseDeploymentEvent(mediator, DeploymentEventType.DeploymentSucceeded, deployment.Id, taskLog, cancellationToken);
    }

    protected override async Task RaiseFailedEvent(Instant timestamp, Deployment deployment, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await FROZEN_RaiseDeploymentEvent(mediator, DeploymentEventType.DeploymentFailed, deployment.Id, taskLog, cancellationToken);
    }

    protected override async Task CleanupAutoDeploy(Deployment deployment, CancellationToken cancellationToken)
    {
        // The project is loaded through the project's id value taken from the deployment.
        var project = await projectDocumentStore.GetAsync(deployment.ProjectId.Value, cancellationToken);
        // An override matches only when environment, tenant and release all equal the deployment's
        // values; a deployment with no tenant matches an override whose TenantId is also null.
        var autoDeployReleaseOverride = project.AutoDeployReleaseOverrides.FirstOrDefault(x =>
            x.EnvironmentId == deployment.EnvironmentId &&
            x.TenantId == deployment.TenantId &&
            x.ReleaseId == deployment.ReleaseId);
        // Only the first matching override is removed; when none matches, the project is not
        // written back.
        if (autoDeployReleaseOverride != null)
        {
            project.AutoDeployReleaseOverrides.Remove(autoDeployReleaseOverride);
            await projectDocumentStore.Update(project, cancellationToken);
        }
    }

    /// <summary>
    /// Public and static, so callers can raise a deployment event with any mediator without an
    /// instance of this class.
    /// </summary>
    public static async Task FROZEN_RaiseDeploymentEvent(IMediator mediator, DeploymentEventType eventType, DeploymentId deploymentId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var deploymentEvent = new DeploymentEvent(eventType, deploymentId, taskLog.CorrelationId.ToCorrelationId());
        await mediator.Publish(deploymentEvent, cancellationToken);
    }
}
