/*
 * Answers the tenant summaries request with the id and name of each tenant that the store query
 * returns. The query goes through `WithFullTableCache`, and each tenant is projected to a
 * TenantSummary holding its typed id and name. The list is then copied to an array for the
 * response.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff
{
    public class GetTenantsSummariesBffRequestHandler : IHandleRequest<GetTenantsSummariesBffRequest, GetTenantsSummariesBffResponse>
    {
        readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;

        public GetTenantsSummariesBffRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore)
        {
            this.tenantsDocumentStore = tenantsDocumentStore;
        }

        public async Task<GetTenantsSummariesBffResponse> Handle(GetTenantsSummariesBffRequest request, CancellationToken cancellationToken)
        {
            // The projection converts the stored string id with `ToTenantId` so the summaries
            // carry typed ids.
            return new GetTenantsSummariesBffResponse((await tenantsDocumentStore.WithFullTableCache()
                                                                                 .Query()
                                                                                 .Select(t => new TenantSummary(t.Id.ToTenantId(), t.Name))
                                                                                 .ToListAsync(cancellationToken)
                                                       ).ToArray()
            );
        }
    }
}
