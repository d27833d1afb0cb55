/*
 * Builds a flat list of every environment visible across all space partitions, each paired with
 * the name of the space that holds it. Both stores are opened across all space partitions, the
 * environments query is joined to the spaces query on space id, and the joined rows are
 * materialised once into the response array.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetEnvironmentNamesForAllSpacesBffRequestHandler : IHandleRequest<GetEnvironmentNamesForAllSpacesBffRequest,
    GetEnvironmentNamesForAllSpacesBffResponse>
{
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore;
    readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;

    public GetEnvironmentNamesForAllSpacesBffRequestHandler(
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Space, string> spaceDocumentStore)
    {
        this.environmentDocumentStore = environmentDocumentStore;
        this.spaceDocumentStore = spaceDocumentStore;
    }

    public async Task<GetEnvironmentNamesForAllSpacesBffResponse> Handle(GetEnvironmentNamesForAllSpacesBffRequest request
        , CancellationToken cancellationToken)
    {
        // This query is not run on its own; it only feeds the join below, which is executed by the
        // single ToListAsync call.
        var spacesQuery = spaceDocumentStore.ForAllSpacePartitions("All visible spaces are required to load the environment info").Query();

        // This is an inner join, so an environment whose SpaceId matches no loaded space is left
        // out of the result rather than returned without a space name.
        var environmentsSpacesInfo = await environmentDocumentStore.ForAllSpacePartitions("All visible environments can be loaded in the platform hub")
            .Query()
            .Join(spacesQuery, e => e.SpaceId.Value, s => s.Id, (e, s) =>
                new EnvironmentSpaceInfo(e.Id, e.Name, e.SpaceId, s.Name))
            .ToListAsync(cancellationToken);

        return new GetEnvironmentNamesForAllSpacesBffResponse(environmentsSpacesInfo.ToArray());
    }
}
