/*
 * Returns one page of worker pools for a space, filtered by optional ids and partial name and
 * ordered by each pool's sort order. Skip and take come from the request, defaulting to 0 and 10.
 * The store query returns both the page and the total match count, and the page is mapped to pool
 * resources and packed into a paginated collection linked to the space's worker pool index route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.WorkerPools
{
    class GetWorkerPoolsRequestHandler : IHandleRequest<GetWorkerPoolsRequest, GetWorkerPoolsResponse>
    {
        private readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        /// <summary>
        /// Page size used when the request gives no take value.
        /// </summary>
        const int PaginationDefaultTake = 10;

        public GetWorkerPoolsRequestHandler(IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore)
        {
            this.workerPoolDocumentStore = workerPoolDocumentStore;
        }

        public async Task<GetWorkerPoolsResponse> Handle(GetWorkerPoolsRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: PaginationDefaultTake);

            // Filtering and ordering come before skip and take, so paging runs over the sorted,
            // filtered set; count is the match total, not the page length, e.g. 25 matches with
            // skip 20 and take 10 give 5 pools and a count of 25.
            var (workerPools, count) = await workerPoolDocumentStore.Query()
                .FilterByIds(request.Ids)
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.SortOrder)
                .ToListWithCountAsync(skip, take, cancellationToken);

            return new GetWorkerPoolsResponse(
                workerPools
                    .Select(w => w.ToWorkerPoolResource())
                    .ToPaginatedCollection(
                        Route.Api.ForSpace(request.SpaceId).WorkerPools.Index,
                        skip,
                        take,
                        count,
                        request));
        }
    }
}
