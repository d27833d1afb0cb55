/*
 * Answers a request for tenant tag sets by querying every space partition of the tag set store and
 * mapping each stored set and its tags to resource objects. The optional space filters are added
 * to the store query before it runs, so only matching documents are loaded; the mapping to
 * resources happens in memory afterwards. Both filters can be given at once, and then they
 * combine, so a set must match the included space and also avoid the excluded one.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetAllTenantTagSetsAcrossAllSpacesBffRequestHandler : IHandleRequest<GetAllTenantTagSetsAcrossAllSpacesBffRequest, GetAllTenantTagSetsAcrossAllSpacesBffResponse>
{
    readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;

    public GetAllTenantTagSetsAcrossAllSpacesBffRequestHandler(IReadOnlyDocumentStore<TagSet, string> tagSetStore)
    {
        this.tagSetStore = tagSetStore;
    }

    public async Task<GetAllTenantTagSetsAcrossAllSpacesBffResponse> Handle(GetAllTenantTagSetsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
    {
        var query = tagSetStore.ForAllSpacePartitions().Query();
        // A null or empty filter adds no condition; otherwise the string is turned into a typed
        // space id for the comparison.
        if (!string.IsNullOrEmpty(request.FilterBySpace))
            query = query.Where(pg => pg.SpaceId == request.FilterBySpace.ToSpaceId());
            
        if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
            query = query.Where(pg => pg.SpaceId != request.FilterByExcludedSpace.ToSpaceId());
        
        var tagSets = await query.ToListAsync(cancellationToken);

        // A null or empty set description becomes an empty string, but tag descriptions are copied
        // unchanged, so they may still be null.
        return new GetAllTenantTagSetsAcrossAllSpacesBffResponse(tagSets.Select(source => new TagSetResource(source.Name)
        {
            Id = source.Id,
            Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
            SortOrder = source.SortOrder,
            SpaceId = source.SpaceId,
            Tags = source.Tags.Select(t => new TagResource
            {
                Id = t.Id,
                CanonicalTagName = t.CanonicalName.Value,
                Color = t.Color,
                Description = t.Description,
                Name = t.Name,
                SortOrder = t.SortOrder,
            }).ToArray()
        }).ToArray());
    }
}
