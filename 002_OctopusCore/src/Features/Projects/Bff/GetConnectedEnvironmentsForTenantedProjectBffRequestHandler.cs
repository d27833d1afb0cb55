/*
 * Builds, for each tenant connected to a project, the list of environments that tenant is
 * connected to for that project. Tenants are fetched first, and their environment IDs are pooled
 * so all environments load in a single store call. A dictionary keyed by environment ID then lets
 * each tenant's list be mapped without further queries.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Projects.Bff;

public class GetConnectedEnvironmentsForTenantedProjectBffRequestHandler : IHandleRequest<GetConnectedEnvironmentsForTenantedProjectBffRequest, GetConnectedEnvironmentsForTenantedProjectBffResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore;

    public GetConnectedEnvironmentsForTenantedProjectBffRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore)
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.environmentsDocumentStore = environmentsDocumentStore;
    }

    public async Task<GetConnectedEnvironmentsForTenantedProjectBffResponse> Handle(GetConnectedEnvironmentsForTenantedProjectBffRequest request, CancellationToken cancellationToken)
    {
        var projectId = request.ProjectId;

        // Fetch tenants for the project
        var tenants = await tenantsDocumentStore.Query()
            .FilterByProjectId(projectId)
            .ToListAsync(cancellationToken);

        // Collect all unique environment IDs
        var allEnvironmentIds = tenants
            .SelectMany(t => t.GetConnectedEnvironmentIds(projectId))
            .Select(e => e.Value)
            .ToReferenceCollection();

        // Fetch all environments in one query
        var environments = await environmentsDocumentStore.TryGetManyAsync(allEnvironmentIds, cancellationToken);
        // The map is keyed by ID so the per-tenant loop below can look up environments directly.
        // GetConnectedEnvironmentIds is called again in that loop because the pooled collection no
        // longer records which tenant each ID came from.
        var environmentMap = environments.ToDictionary(e => e.Id);

        // Build response
        var result = tenants.Select(t =>
        {
            // IDs absent from the map are dropped rather than throwing: if tenant A lists Env-1
            // and Env-2 but only Env-1 came back from the store, A's result holds just Env-1.
            var connectedEnvironments = t.GetConnectedEnvironmentIds(projectId)
                .Select(eId => eId.Value)
                .Where(eId => environmentMap.ContainsKey(eId))
                .Select(eId => environmentMap[eId].ToEnvironmentResource())
                .ToArray();

            // A tenant with no connected environments still appears in the response, with an empty
            // array.
            return new ConnectedEnvironments(t.Id, connectedEnvironments);
        }).ToArray();

        return new GetConnectedEnvironmentsForTenantedProjectBffResponse(result);
    }
}
