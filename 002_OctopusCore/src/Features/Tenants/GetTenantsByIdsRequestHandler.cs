/*
 * Loads the tenants whose ids appear in the request with one store query, then maps each found
 * tenant to a resource through the injected creator.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class GetTenantsByIdsRequestHandler :
    IHandleRequest<GetTenantsByIdsRequest, GetTenantsByIdsResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly ICreateTenantResourceFromTenant tenantResourceCreator;

    public GetTenantsByIdsRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, ICreateTenantResourceFromTenant tenantResourceCreator)
    {
        this.tenantDocumentStore = tenantDocumentStore;
        this.tenantResourceCreator = tenantResourceCreator;
    }

    public async Task<GetTenantsByIdsResponse> Handle(GetTenantsByIdsRequest request, CancellationToken cancellationToken)
    {
        // Ids are unwrapped to their string values so the Contains check compares directly against
        // Tenant.Id. An id with no matching tenant simply drops out and raises no error.
        var idValues = request.Ids.Select(i => i.Value).ToList();

        var tenants = await tenantDocumentStore
            .Query()
            .Where(p => idValues.Contains(p.Id))
            .ToListAsync(cancellationToken);

        // Resources follow the order in which the store returns them, not the request's order. A
        // repeated id still yields only one resource per stored tenant.
        return new GetTenantsByIdsResponse(tenants.Select(t => tenantResourceCreator.Create(t)!)
            .ToArray());
    }
}
