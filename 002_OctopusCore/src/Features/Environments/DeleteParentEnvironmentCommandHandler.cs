/*
 * Deletes a parent environment together with its lifecycle. The lifecycle is looked up before the
 * parent is removed, then the parent goes first, then the lifecycle if one was found. A missing
 * lifecycle is not an error; only the parent is removed.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Environments;

public class DeleteParentEnvironmentCommandHandler : IHandleCommand<DeleteParentEnvironmentCommand, DeleteParentEnvironmentResponse>
{
    readonly IDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore;
    readonly IDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleDocumentStore;

    public DeleteParentEnvironmentCommandHandler(
        IDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore,
        IDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleDocumentStore)
    {
        this.parentEnvironmentDocumentStore = parentEnvironmentDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<DeleteParentEnvironmentResponse> Handle(DeleteParentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var parentEnvironment = await parentEnvironmentDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        // The query and the later removal both go through AsUserWithAllPermissions.
        // FirstOrDefaultAsync means at most one lifecycle is picked, even if several match the
        // parent id.
        var lifecycle = await lifecycleDocumentStore.AsUserWithAllPermissions()
            .Query()
            .WhereLifecycleIsForParentEnvironment(command.Id)
            .FirstOrDefaultAsync(cancellationToken);
        
        await parentEnvironmentDocumentStore.Remove(parentEnvironment, cancellationToken, true);
        
        // Null means no lifecycle points at this parent, so the handler returns after removing the
        // parent alone.
        if (lifecycle is not null)
            await lifecycleDocumentStore.AsUserWithAllPermissions().Remove(lifecycle, cancellationToken, true);

        return new DeleteParentEnvironmentResponse();
    }
}
