using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.WorkerTaskLeases.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.WorkerTaskLeases;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Infrastructure;

namespace Octopus.Core.Features.WorkerTaskLeases;

// Note: This is not a core part of the Worker Task Leases Feature and is not expected to stay for long. This handler supports Octo Cli get lease commands. It gets all leases and nothing else.
// It is a temporary endpoint, until we build a REST type route that can forward itself to the Worker API service, and become the replacement for the worker task lease resource endpoints.
public class GetWorkerTaskLeasesRequestHandler : IHandleRequest<GetWorkerTaskLeasesRequest, GetWorkerTaskLeasesResponse>
{
    readonly IReadOnlyDocumentStore<WorkerTaskLease, string> documentStore;

    public GetWorkerTaskLeasesRequestHandler(IReadOnlyDocumentStore<WorkerTaskLease, string> documentStore)
    {
        this.documentStore = documentStore;
    }

    public async Task<GetWorkerTaskLeasesResponse> Handle(GetWorkerTaskLeasesRequest request, CancellationToken cancellationToken)
    {
        // Ordering by Id gives stable pages, so skip and take do not repeat or miss leases between
        // calls; count is the total before paging.
        var (workerTaskLeases, count) = await documentStore.Query().OrderBy(w => w.Id).ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

        // Links are built under the request's space route so that next and previous pages keep the
        // same space and page size.
        var resources = workerTaskLeases.Select(w => w.ToWorkerTaskLeaseResource()).ToPaginatedCollection(RouteBuilder.Route("~/api", request.SpaceId.Value, "workertaskleases{?skip,take}"), request.Skip, request.Take, count, request);
        
        return new GetWorkerTaskLeasesResponse(resources);
    }
}
