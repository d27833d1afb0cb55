/*
 * Loads tag sets from every space partition, narrows them by optional space, scope and
 * feature-toggle filters, and maps each match and its tags into resources. All work happens in one
 * pass through Handle: each filter adds another Where clause to the same query, and the database
 * is read only when the list is loaded. The request's Scopes is overwritten before it is used.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.TagSets.Bff.MessageContracts;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.Bff;

public class GetAllTagSetsAcrossAllSpacesBffRequestHandler(
    IReadOnlyDocumentStore<TagSet, string> tagSetStore,
    ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
    TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
    : IHandleRequest<GetAllTagSetsAcrossAllSpacesBffRequest, GetAllTagSetsAcrossAllSpacesBffResponse>
{
    public async Task<GetAllTagSetsAcrossAllSpacesBffResponse> Handle(
        GetAllTagSetsAcrossAllSpacesBffRequest request,
        CancellationToken cancellationToken)
    {
        var query = tagSetStore.ForAllSpacePartitions().Query();

        if (!string.IsNullOrEmpty(request.FilterBySpace))
        {
            // Both space filters can apply together; if they name the same space, no tag set
            // matches.
            query = query.Where(pg => pg.SpaceId == request.FilterBySpace.ToSpaceId());
        }

        if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
        {
            query = query.Where(pg => pg.SpaceId != request.FilterByExcludedSpace.ToSpaceId());
        }

        // With the extended toggle off, any caller-supplied scopes are replaced by Tenant alone,
        // so the scope filter below always applies; the request object itself is changed.
        request.Scopes = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken)
            ? request.Scopes
            : [TagSetScopes.Tenant];

        // An empty list adds no scope filter, so tag sets of every scope are returned; this can
        // only happen when the extended toggle is on.
        if (request.Scopes.Count > 0)
        {
            // A tag set matches if it shares at least one scope with the request; for example, the
            // request [Tenant] matches a set scoped [Tenant, X].
            query = query.Where(tagSet => request.Scopes.Any(scope => tagSet.Scopes.Contains(scope)));
        }

        if (!targetTagSetsFeatureToggle.IsEnabled)
        {
            query = query.ExcludeTargetOnlyTagSets();
        }

        // The query runs here, and cancellation stops the load.
        var tagSets = await query.ToListAsync(cancellationToken);

        return new GetAllTagSetsAcrossAllSpacesBffResponse(
            tagSets
                .Select(source => new TagSetResource(source.Name)
                {
                    Id = source.Id,
                    Description = !String.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                    SortOrder = source.SortOrder,
                    SpaceId = source.SpaceId,
                    Tags = source.Tags.Select(t => new TagResource
                    {
                        Id = t.Id,
                        CanonicalTagName = t.CanonicalName.Value,
                        Color = t.Color,
                        Description = t.Description,
                        Name = t.Name,
                        SortOrder = t.SortOrder
                    }).ToArray()
                })
                .ToArray());
    }
}
