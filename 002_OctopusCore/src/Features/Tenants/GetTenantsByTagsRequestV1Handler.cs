/*
 * Returns the tenants that match a set of tag references. The canonical name mapper turns each
 * requested value into a tag id, those ids feed a tag filter on the tenant query, and the matching
 * tenants are mapped to resources.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

public class GetTenantsByTagsRequestV1Handler :
    IHandleRequest<GetTenantsByTagsRequestV1, GetTenantsByTagsResponseV1>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    readonly ICreateTenantResourceFromTenant tenantResourceCreator;

    public GetTenantsByTagsRequestV1Handler(IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore, ICanonicalTagNameMapper canonicalTagNameMapper, ICreateTenantResourceFromTenant tenantResourceCreator)
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.tenantResourceCreator = tenantResourceCreator;
    }

    public async Task<GetTenantsByTagsResponseV1> Handle(GetTenantsByTagsRequestV1 request, CancellationToken cancellationToken)
    {
        // The ! suppresses the nullable warning on the mapper's result before ToTagCanonicalId is
        // called on it. The resulting array keeps the order of request.Tags.
        var canonicalIds = request.Tags.Select(t => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value)!.ToTagCanonicalId()).ToArray(); // The given canonical tags are either canonical names or ids

        // FilterTenantsByTags is applied to the query before ToListAsync, so only the filtered
        // tenants are loaded.
        var tenants = await tenantsDocumentStore.Query().FilterTenantsByTags(canonicalIds).ToListAsync(cancellationToken);
        
        return new GetTenantsByTagsResponseV1(tenants.Select(t => tenantResourceCreator.Create(t)!).ToArray());
    }
}
