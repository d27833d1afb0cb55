/*
 * Completes deployments by filling in the deployment-specific hooks of the shared execution
 * completer, which is built from the variable set store, execution store and database context
 * provider. Success and failure each publish a deployment event through the mediator, carrying the
 * deployment id and the server task correlation id. Auto-deploy cleanup loads the deployment's
 * project, removes the one release override that matches the deployment, and saves the project.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.TinyTypes;

namespace Octopus.Core.ExecutionsV2.Completion;

public class DeploymentCompleter(
    IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
    IExecutionStore<Deployment, DeploymentId> executionStore,
    IOctopusDbContextProvider dbContextProvider,
    IMediator mediator,
    IDocumentStore<Project, string> projectDocumentStore)
    : ExecutionCompleter<Deployment, DeploymentId>(variableSetDocumentStore, executionStore, dbContextProvider),
        IDeploymentCompleter
{
    protected override async Task RaiseSucceededEvent(Instant timestamp, Deployment deployment, CorrelationId serverTaskCorrelationId, CancellationToken cancellationToken)
    {
        await mediator.RaiseDeploymentEvent(DeploymentEventType.Succeeded, deployment.Id, serverTaskCorrelationId, cancellationToken);
    }

    protected override async Task RaiseFailedEvent(Instant timestamp, Deployment deployment, CorrelationId serverTaskCorrelationId, CancellationToken cancellationToken)
    {
        await mediator.RaiseDeploymentEvent(DeploymentEventType.Failed, deployment.Id, serverTaskCorrelationId, cancellationToken);
    }

    /// <summary>
    /// Looks up the override for exactly this environment, tenant and release; all three must
    /// match. Only the first match is removed, so any duplicate overrides stay on the project.
    /// </summary>
    protected override async Task CleanupAutoDeploy(Deployment deployment, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(deployment.ProjectId.Value, cancellationToken);
        var releaseOverride = project.AutoDeployReleaseOverrides.FirstOrDefault(x =>
            x.EnvironmentId == deployment.EnvironmentId &&
            x.TenantId == deployment.TenantId &&
            x.ReleaseId == deployment.ReleaseId);
        // With no matching override the project is not written, so finishing a deployment without
        // an override causes no update.
        if (releaseOverride != null)
        {
            project.AutoDeployReleaseOverrides.Remove(releaseOverride);
            // The removal only changes the loaded copy, so this update is what makes it stick.
            await projectDocumentStore.Update(project, cancellationToken);
        }
    }
}
