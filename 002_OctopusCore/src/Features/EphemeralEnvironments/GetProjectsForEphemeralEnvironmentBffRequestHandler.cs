/*
 * Returns the id and name of each project attached to one ephemeral environment. It finds the
 * environment by id in the ephemeral environment store and collects its connected project ids. It
 * then asks the project store for those projects in one query. Both stores are read-only, so
 * nothing is changed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class GetProjectsForEphemeralEnvironmentBffRequestHandler : IHandleRequest<GetProjectsForEphemeralEnvironmentBffRequest, GetProjectsForEphemeralEnvironmentBffResponse>
{
    readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
    readonly IReadOnlyDocumentStore<Model.Environments.EphemeralDeploymentEnvironment, string> ephemeralEnvironmentStore;

    public GetProjectsForEphemeralEnvironmentBffRequestHandler(
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
        IReadOnlyDocumentStore<Model.Environments.EphemeralDeploymentEnvironment, string> ephemeralEnvironmentStore)
    {
        this.projectStore = projectStore;
        this.ephemeralEnvironmentStore = ephemeralEnvironmentStore;
    }

    public async Task<GetProjectsForEphemeralEnvironmentBffResponse> Handle(GetProjectsForEphemeralEnvironmentBffRequest bffRequest, CancellationToken cancellationToken)
    {
        // The request id is turned into a string to match the stored Id. SingleOrDefault throws if
        // two environments share the id, and a missing one becomes EntityNotFoundException.
        var ephemeralEnvironment = ephemeralEnvironmentStore.Query().SingleOrDefault(environment => environment.Id == bffRequest.DeploymentEnvironmentId.ToString());
        if (ephemeralEnvironment is null)
            throw new EntityNotFoundException();

        // The ids are copied into a list so the Contains filter below has a fixed set. An id with
        // no matching project is left out of the result.
        var projectIds = ephemeralEnvironment.AllConnectedProjects().Select(p => p.Value).ToList();
        var result = await projectStore.Query()
            .Where(project => projectIds.Contains(project.Id))
            .Select(project => new ProjectIdAndName(project.Id, project.Name))
            .ToListAsync(cancellationToken);

        return new GetProjectsForEphemeralEnvironmentBffResponse(result);
    }
}
