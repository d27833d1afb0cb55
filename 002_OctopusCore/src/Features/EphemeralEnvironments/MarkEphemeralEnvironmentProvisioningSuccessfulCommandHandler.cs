/*
 * Records that provisioning of an ephemeral environment succeeded for one project. It loads the
 * project and the environment from their stores by the command's ids and rejects any environment
 * that is not ephemeral. It then applies the change through the environment and writes it back
 * with Update. A failed type check stops the handler before anything is saved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class MarkEphemeralEnvironmentProvisioningSuccessfulCommandHandler : IHandleCommand<MarkEphemeralEnvironmentProvisioningSuccessfulCommand, MarkEphemeralEnvironmentProvisioningSuccessfulResponse>
{
    readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
    readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentStore;

    public MarkEphemeralEnvironmentProvisioningSuccessfulCommandHandler(
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
        IDocumentStore<DeploymentEnvironmentBase, string> environmentStore
    )
    {
        this.projectStore = projectStore;
        this.environmentStore = environmentStore;
    }

    public async Task<MarkEphemeralEnvironmentProvisioningSuccessfulResponse> Handle(MarkEphemeralEnvironmentProvisioningSuccessfulCommand command, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        var environment = await environmentStore.GetAsync(command.EnvironmentId.Value, cancellationToken);

        // The environment store is typed to the base environment class, so this check is what
        // guarantees an ephemeral environment below.
        if (environment is not EphemeralDeploymentEnvironment ephemeralEnvironment)
        {
            throw new InvalidOperationException($"Environment {environment.Name} is not an ephemeral environment. Provisioning cannot be marked as successful.");
        }

        // This mutates the loaded environment for the given project. Skipping the Update below
        // would lose the change.
        ephemeralEnvironment.MarkProvisioningAsSuccessful(project);
        await environmentStore.Update(ephemeralEnvironment, cancellationToken);

        return new MarkEphemeralEnvironmentProvisioningSuccessfulResponse();
    }
}
