/*
 * Returns the detail view of one tenant. It fetches the tenant by id within the request's space
 * and passes it as a one-element array to the shared details loader. The first loaded entry is
 * wrapped in the response. The request's missing-variables flag is forwarded, so the loader
 * decides whether that status is computed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetTenantDetailBffRequestHandler : IHandleRequest<MessageContracts.GetTenantDetailBffRequest, MessageContracts.GetTenantDetailBffResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
    readonly TenantDetailsLoader tenantDetailsLoader;

    public GetTenantDetailBffRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore, TenantDetailsLoader tenantDetailsLoader)
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.tenantDetailsLoader = tenantDetailsLoader;
    }

    public async Task<MessageContracts.GetTenantDetailBffResponse> Handle(MessageContracts.GetTenantDetailBffRequest request, CancellationToken cancellationToken)
    {
        var tenant = await GetTenant(request, cancellationToken);
        return new MessageContracts.GetTenantDetailBffResponse(
            (await tenantDetailsLoader.Load(new[] { tenant }, request.IncludeMissingVariablesStatus, cancellationToken)).First());
    }

    async Task<Tenant> GetTenant(MessageContracts.GetTenantDetailBffRequest request, CancellationToken cancellationToken)
    {
        // The store is scoped to the request's space before the lookup, and the tenant id is
        // unwrapped from its typed wrapper.
        return (await tenantsDocumentStore.ForSpace(request.SpaceId).GetAsync(request.TenantId.Value, cancellationToken));
    }
}
