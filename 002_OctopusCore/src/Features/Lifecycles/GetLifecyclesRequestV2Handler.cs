/*
 * Answers the version-two lifecycle list request with one query over the lifecycle store. The
 * query filters by partial name, then by type, sorts by name, and fetches one page together with a
 * result count. Each loaded lifecycle is mapped to its resource, and the results are wrapped in a
 * paginated collection built from the requested take and that count.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Lifecycles
{
    class GetLifecyclesRequestV2Handler : IHandleRequest<GetLifecyclesRequestV2, GetLifecyclesResponseV2>
    {
        readonly IReadOnlyDocumentStore<LifecycleBase, string> lifecycleBaseDocumentStore;

        public GetLifecyclesRequestV2Handler(IReadOnlyDocumentStore<LifecycleBase, string> lifecycleBaseDocumentStore)
        {
            this.lifecycleBaseDocumentStore = lifecycleBaseDocumentStore;
        }

        public async Task<GetLifecyclesResponseV2> Handle(GetLifecyclesRequestV2 request, CancellationToken cancellationToken)
        {
            var query = lifecycleBaseDocumentStore
                .Query()
                .FilterByPartialName(request.PartialName)
                .FilterByType(request.Type)
                .OrderBy(x => x.Name);

            // For example, skip 20 and take 10 returns at most 10 items, those after the first 20
            // in name order.
            var (items, totalResults) = await query.ToListWithCountAsync(request.Skip, request.Take, cancellationToken);
            return new GetLifecyclesResponseV2(items.Select(l => l.ToLifecycleResource())
                .ToPaginatedCollection(request.Take, totalResults));
        }
    }
}
