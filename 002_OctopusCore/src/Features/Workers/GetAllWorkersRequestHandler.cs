/*
 * Returns worker resources, optionally limited to a set of ids and a thumbprint, sorted by name.
 * Handle filters by ids in the store query and loads the matches. It then filters by thumbprint
 * over the loaded list, orders by name and maps all the workers in one CreateMany call on the
 * resource creator.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using WorkerDocument = Octopus.Core.Model.Machines.Workers.Worker;

namespace Octopus.Core.Features.Workers
{
    public class GetAllWorkersRequestHandler : IHandleRequest<GetAllWorkersRequest, GetAllWorkersResponse>
    {
        private readonly ICreateWorkerResourceFromWorker resourceCreator;
        private readonly IReadOnlyDocumentStore<WorkerDocument, string> workerDocumentStore;

        public GetAllWorkersRequestHandler(ICreateWorkerResourceFromWorker resourceCreator, IReadOnlyDocumentStore<WorkerDocument, string> workerDocumentStore)
        {
            this.resourceCreator = resourceCreator;
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<GetAllWorkersResponse> Handle(GetAllWorkersRequest request, CancellationToken cancellationToken)
        {
            // Only FilterByIds is part of the store query. The thumbprint filter and the name
            // ordering run after ToListAsync, on the materialized list, so every id match is
            // loaded before the thumbprint narrows it.
            var workers = (await workerDocumentStore.Query().FilterByIds(request.Ids).ToListAsync(cancellationToken))
                .FilterByThumbprint(request.Thumbprint)
                .OrderBy(x => x.Name)
                .ToList();

            return new GetAllWorkersResponse(await resourceCreator.CreateMany(workers, cancellationToken));
        }
    }
}
