/*
 * Returns one page of workers in a given worker pool, as resources built by the injected worker
 * resource creator. The pool is loaded by id; its workers are queried with the disabled and
 * partial-name filters, and the remaining filters then run in memory. All matching workers are
 * converted to resources before skip and take are applied, and the total count comes from the full
 * filtered list, with a default page size of 20.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.WorkerPools
{
    class GetWorkersByWorkerPoolRequestHandler : IHandleRequest<GetWorkersByWorkerPoolRequest, GetWorkersByWorkerPoolResponse>
    {
        private readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        private readonly IReadOnlyDocumentStore<Octopus.Core.Model.Machines.Workers.Worker, string> workerDocumentStore;
        private readonly ICreateWorkerResourceFromWorker resourceCreator;
        const int PaginationDefaultTake = 20;

        public GetWorkersByWorkerPoolRequestHandler(IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
                                                    IReadOnlyDocumentStore<Octopus.Core.Model.Machines.Workers.Worker, string> workerDocumentStore,
                                                    ICreateWorkerResourceFromWorker resourceCreator)
        {
            this.workerDocumentStore = workerDocumentStore;
            this.resourceCreator = resourceCreator;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
        }

        public async Task<GetWorkersByWorkerPoolResponse> Handle(GetWorkersByWorkerPoolRequest request, CancellationToken cancellationToken)
        {
            // The loaded pool is used both to filter workers and, by its id, in the object passed
            // with the paging links.
            var workerPool = await workerPoolDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            var workers = await workerDocumentStore.Query()
                .FilterByPool(workerPool)
                .Where(m => request.IsDisabled == null || m.IsDisabled == request.IsDisabled)
                .FilterByPartialName(request.PartialName)
                .AsEnumerable()
                .FilterByShellNames(request.ShellNames)
                .FilterByOperatingSystemNames(request.OperatingSystemNames)
                .FilterByDeploymentTargetTypes(request.DeploymentTargetTypes)
                .FilterByCommStyle(request.CommStyles)
                .FilterByHealthStatus(request.HealthStatuses)
                .AsQueryable()
                .ToListAsync(cancellationToken);
            // Resources are created for every filtered worker, not just the page, so this work
            // grows with the number of matches rather than with take.
            var allPagedModels = await resourceCreator.CreateMany(workers, cancellationToken);
            var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: PaginationDefaultTake);

            // Paging happens in memory on the converted list; e.g. 45 matching workers with skip
            // 40 and take 20 give a page of 5 and a total of 45.
            return new GetWorkersByWorkerPoolResponse(
                allPagedModels.Skip(skip).Take(take).ToList()
                    .ToPaginatedCollection(
                        Route.Api.ForSpace(request.SpaceId).WorkerPools.GetMachines,
                        skip,
                        take,
                        workers.Count,
                        new
                        {
                            id = workerPool.Id
                        }));
        }
    }
}
