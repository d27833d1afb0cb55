/*
 * Returns a deployment process by its database id. It looks first in the current process store and
 * falls back to a snapshot store only when the current store has no match. The constructor picks
 * the snapshot store once, from an Autofac keyed index under the "Database" key, so a registration
 * under that key has to exist when the handler is built. Whichever process is found is mapped to a
 * resource with the injected creator.
 */
using Autofac.Features.Indexed;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

namespace Octopus.Core.Features.Projects.DeploymentProcesses;

public class GetDeploymentProcessSnapshotRequestHandler : IHandleRequest<GetDeploymentProcessSnapshotRequest, GetDeploymentProcessSnapshotResponse>
{
    readonly ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;
    readonly IDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;

    public GetDeploymentProcessSnapshotRequestHandler(ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator,
        IIndex<string, IDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
        IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore)
    {
        this.resourceCreator = resourceCreator;
        // The keyed lookup happens once per handler instance, and the chosen store is kept in the
        // field for every later request.
        this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
        this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
    }
    
    public async Task<GetDeploymentProcessSnapshotResponse> Handle(GetDeploymentProcessSnapshotRequest request, CancellationToken cancellationToken)
    {
        // The request id is wrapped as a database id, and both lookups below use this same id.
        var processId = new DeploymentProcessDatabaseId(request.Id.Value);
        // GetOrNullAsync yields null when the current store has no match. Only then does the right
        // side of ?? run, so the snapshot store is never queried for a process that still exists
        // in the current store.
        var deploymentProcess = await currentDeploymentProcessDocumentStore.GetOrNullAsync(processId, cancellationToken) ?? await snapshotDeploymentProcessDocumentStore.GetAsync(processId, cancellationToken);
        return new GetDeploymentProcessSnapshotResponse(resourceCreator.Create(deploymentProcess));
    }
}
