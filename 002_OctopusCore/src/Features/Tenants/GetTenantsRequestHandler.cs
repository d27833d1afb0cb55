/*
 * Serves a paged, filtered tenant list for a space. Tenants are read through the store's full
 * table cache, ordered by name, and narrowed by id, project, clone source, partial name and
 * disabled state. The loaded list is then filtered by tags in memory, counted, and sliced into a
 * page.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants;

class GetTenantsRequestHandler :
    IHandleRequest<GetTenantsRequest, GetTenantsResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
    readonly ICreateTenantResourceFromTenant tenantResourceCreator;
    readonly TagTesterFactory tagTesterFactory;

    public GetTenantsRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore,
        ICreateTenantResourceFromTenant tenantResourceCreator,
        TagTesterFactory tagTesterFactory)
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.tenantResourceCreator = tenantResourceCreator;
        this.tagTesterFactory = tagTesterFactory;
    }

    public async Task<GetTenantsResponse> Handle(GetTenantsRequest request, CancellationToken cancellationToken)
    {
        var (skip, take) = request.GetPaginationValues();

        // Tag filtering runs after ToListAsync, on the loaded list, using testers from
        // tagTesterFactory. The name ordering set on the query carries through to the page.
        var tenants = (await tenantsDocumentStore.WithFullTableCache().Query()
                .OrderBy(x => x.Name)
                .FilterByIds(request.Ids.Select(id => id.Value).ToArray())
                .FilterByProjectId(request.ProjectId)
                .FilterByClonedFromTenantId(request.ClonedFromTenantId?.Value)
                .FilterByPartialName(request.PartialName)
                .FilterByDisabled(request.IsDisabled)
                .ToListAsync(cancellationToken))
            .FilterByTags(request.Tags, tagTesterFactory)
            .ToList();

        // The total counts every tenant left after all filters but before paging. With 25 matches,
        // skip 10 and take 10, the page holds items 11 to 20 and totalItems is 25.
        var totalCount = tenants.Count;

        // Only the tenants on the page are turned into resources.
        var tenantResources = tenants
            .Skip(skip)
            .Take(take)
            .ToList()
            .Select(t => tenantResourceCreator.Create(t)!);

        return new GetTenantsResponse(
            tenantResources.ToPaginatedCollection(
                Route.Api.ForSpace(request.SpaceId).Tenants.Index,
                skip: skip,
                take: take,
                totalItems: totalCount,
                objectToInspectForAdditionalParameters: request));
    }
}
