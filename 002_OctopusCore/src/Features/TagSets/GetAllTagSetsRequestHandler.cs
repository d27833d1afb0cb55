/*
 * Answers a request for every tag set at once, with no paging. It builds a query over the store's
 * full-table cache and narrows it by scope and by two feature toggles. It then loads the matches
 * and returns them mapped to resources, ordered by SortOrder.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Features.TagSets.Mapping;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets
{
    public class GetAllTagSetsRequestHandler : IHandleRequest<GetAllTagSetsRequest, GetAllTagSetsResponse>
    {
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public GetAllTagSetsRequestHandler(IReadOnlyDocumentStore<TagSet, string> tagSetStore,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.tagSetStore = tagSetStore;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        public async Task<GetAllTagSetsResponse> Handle(GetAllTagSetsRequest request, CancellationToken cancellationToken)
        {
            var query = tagSetStore.WithFullTableCache().Query();

            var effectiveRequest = request;
            
            var extendedTagSetsEnabled = await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken);
            // With extended tag sets off, the caller's scopes are ignored and only Tenant is used.
            // With it on, the request's scopes are used as given.
            effectiveRequest.Scopes = extendedTagSetsEnabled
                ? request.Scopes
                : [TagSetScopes.Tenant];
            
            // An empty scope array means no scope filter. Otherwise a tag set is kept when it
            // shares at least one scope with the list. For example, a request for [Tenant, Target]
            // keeps a set scoped only to Target.
            if (effectiveRequest.Scopes.Length > 0)
                query = query.Where(f =>
                    effectiveRequest.Scopes.Any(scope =>
                        f.Scopes.Contains(scope)));

            if (!targetTagSetsFeatureToggle.IsEnabled)
                query = query.ExcludeTargetOnlyTagSets();

            var tagSets = await query.ToListAsync(cancellationToken);

            // Sorting happens in memory after mapping, on the resource's SortOrder rather than in
            // the query.
            var response = new GetAllTagSetsResponse(
                tagSets.Select(t => t.ToTagSetResource()).OrderBy(a => a.SortOrder).ToArray());

            return response;
        }
    }
}
