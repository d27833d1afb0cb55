using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools;

/// <summary>
/// Returns worker pools as resources sorted by sort order, either the pools named by id or every
/// pool.
/// </summary>
public class GetAllWorkerPoolsRequestHandler : IHandleRequest<GetAllWorkerPoolsRequest, GetAllWorkerPoolsResponse>
{
    readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;

    public GetAllWorkerPoolsRequestHandler(IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore)
    {
        this.workerPoolDocumentStore = workerPoolDocumentStore;
    }

    public async Task<GetAllWorkerPoolsResponse> Handle(
        GetAllWorkerPoolsRequest request,
        CancellationToken cancellationToken)
    {
        // A null or empty Ids list means "all pools", read through the full-table cache; otherwise
        // only the requested ids are fetched.
        IReadOnlyList<WorkerPool> workerPools = request.Ids != null && request.Ids.Any()
            ? await workerPoolDocumentStore.TryGetManyAsync(request.Ids.Select(x => x.Value).ToArray(), cancellationToken)
            : await workerPoolDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);

        // Sorting happens after mapping, on the resource's SortOrder, so the requested id order is
        // not kept.
        return new GetAllWorkerPoolsResponse(workerPools.Select(w => w.ToWorkerPoolResource()).OrderBy(a => a.SortOrder).ToArray());
    }
}
