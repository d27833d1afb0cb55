/*
 * Paged counterpart of the get-all handler. It applies the same scope rule from the extended
 * toggle and the same ExcludeTargetOnlyTagSets step from the target toggle. It then reads one page
 * plus the total match count in a single call. The page is mapped to resources and wrapped in a
 * paginated collection with empty links. Unlike the get-all handler, it applies no SortOrder
 * ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Features.TagSets.Mapping;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets
{
    internal class GetTagSetsRequestHandler : IHandleRequest<GetTagSetsRequest, GetTagSetsResponse>
    {
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public GetTagSetsRequestHandler(IReadOnlyDocumentStore<TagSet, string> tagSetStore,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.tagSetStore = tagSetStore;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        public async Task<GetTagSetsResponse> Handle(GetTagSetsRequest request, CancellationToken cancellationToken)
        {
            var query = tagSetStore.WithFullTableCache().Query();

            var effectiveRequest = request;
            
            var extendedTagSetsEnabled = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken);
            // Same rule as the get-all handler. Without extended tag sets only Tenant is used;
            // with them the request's scopes apply. An empty array then skips the filter at 130.
            effectiveRequest.Scopes = extendedTagSetsEnabled
                ? request.Scopes
                : [TagSetScopes.Tenant];
            
            if (effectiveRequest.Scopes.Length > 0)
                query = query.Where(f =>
                    effectiveRequest.Scopes.Any(scope =>
                        f.Scopes.Contains(scope)));

            if (!targetTagSetsFeatureToggle.IsEnabled)
                query = query.ExcludeTargetOnlyTagSets();

            // Skip and take come from the request's paging values. ToListWithCountAsync returns
            // both the page's rows and the total before paging, so the collection can report the
            // full count.
            var (skip, take) = request.GetPaginationValues();
            (List<TagSet> resources, int total) page = await query.ToListWithCountAsync(skip, take, cancellationToken);

            // A null page result is replaced with an empty list so the Select below still runs.
            // The count is used as returned.
            var items = page.resources ?? new List<TagSet>();
            var totalItems = page.total;

            // Take and the total are passed through so the collection can describe the page size
            // and overall count.
            return new GetTagSetsResponse(
                items.Select(t => t.ToTagSetResource()).ToPaginatedCollectionWithEmptyLinks(take, totalItems));
        }
    }
}
