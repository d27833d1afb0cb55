/*
 * Loads a single worker pool by id and returns it mapped to a worker pool resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools;

public class GetWorkerPoolByIdRequestHandler : IHandleRequest<GetWorkerPoolByIdRequest, GetWorkerPoolByIdResponse>
{
    readonly IReadOnlyDocumentStore<WorkerPool, string> workerPools;

    public GetWorkerPoolByIdRequestHandler(IReadOnlyDocumentStore<WorkerPool, string> workerPools)
    {
        this.workerPools = workerPools;
    }

    public async Task<GetWorkerPoolByIdResponse> Handle(GetWorkerPoolByIdRequest request, CancellationToken cancellationToken)
    {
        // The id's string Value is the store key, and the loaded pool is mapped straight into the
        // response.
        return new(((await workerPools.GetAsync(request.Id.Value, cancellationToken)).ToWorkerPoolResource()));
    }
}
