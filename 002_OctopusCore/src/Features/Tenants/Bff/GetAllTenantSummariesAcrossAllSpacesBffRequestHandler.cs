/*
 * Answers a request for tenant summaries drawn from every space. It loads the tenants matching the
 * request through the store's filter with all spaces enabled, then maps each one to a summary
 * holding id, name, slug, logo URL, space and disabled flag. The summaries are sorted by name and
 * returned as an array. Sorting happens in memory after the whole list is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetAllTenantSummariesAcrossAllSpacesBffRequestHandler : IHandleRequest<GetAllTenantSummariesAcrossAllSpacesBffRequest, GetAllTenantSummariesAcrossAllSpacesBffResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

    public GetAllTenantSummariesAcrossAllSpacesBffRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        this.tenantDocumentStore = tenantDocumentStore;
    }

    public async Task<GetAllTenantSummariesAcrossAllSpacesBffResponse> Handle(GetAllTenantSummariesAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
    {
        IList<Tenant> tenants = await tenantDocumentStore.ApplyFilter(request, allSpaces: true).ToListAsync(cancellationToken);
        IEnumerable<GetAllTenantSummariesAcrossAllSpacesBffResponse.TenantSummary> tenantSummaryResponses = tenants.Select(tenant => Map(tenant));
        // OrderBy is a stable sort, so tenants with equal names keep the order the store returned
        // them in.
        return new GetAllTenantSummariesAcrossAllSpacesBffResponse(tenantSummaryResponses.OrderBy(t => t.Name).ToArray());
    }

    GetAllTenantSummariesAcrossAllSpacesBffResponse.TenantSummary Map(Tenant tenant)
    {
        return new GetAllTenantSummariesAcrossAllSpacesBffResponse.TenantSummary(tenant.Id, tenant.Name, tenant.Slug, tenant.GenerateLogoUrl(), tenant.SpaceId, tenant.IsDisabled);
    }
}
