/*
 * Finds the tenants connected to one project in one environment and returns one detail row per
 * tenant. Each row echoes the requested project and environment IDs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.FeatureToggles.Bff;

public class GetTenantsConnectedToEnvironmentForProjectBffRequestHandler : IHandleRequest<GetTenantsConnectedToEnvironmentForProjectBffRequest, GetTenantsConnectedToEnvironmentForProjectBffResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

    public GetTenantsConnectedToEnvironmentForProjectBffRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        this.tenantDocumentStore = tenantDocumentStore;
    }

    public async Task<GetTenantsConnectedToEnvironmentForProjectBffResponse> Handle(GetTenantsConnectedToEnvironmentForProjectBffRequest request, CancellationToken cancellationToken)
    {
        // A tenant matches only if a single ProjectEnvironments entry both names the project and
        // lists the environment. For example, a tenant with entries P1→[E1] and P2→[E2] does not
        // match a request for P1 and E2.
        var result = await tenantDocumentStore.Query()
            .Where(x => x.ProjectEnvironments.Any(pe => pe.DeploymentEnvironmentIds.Contains(request.EnvironmentId) && pe.ProjectId == request.ProjectId))
            .ToListAsync(cancellationToken);

        // If no tenant matches, the response holds an empty array.
        return new GetTenantsConnectedToEnvironmentForProjectBffResponse(
            result.Select(x => new TenantProjectEnvironmentDetail(x.Id.ToTenantId(), x.Name, request.ProjectId, request.EnvironmentId)).ToArray()
        );
    }
}
