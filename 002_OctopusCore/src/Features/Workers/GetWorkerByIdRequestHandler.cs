/*
 * Fetches one worker by id and returns it as a resource. Handle loads the document from the worker
 * store with the request's id. It passes whatever GetAsync returns to the resource creator, and
 * the creator's result becomes the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using WorkerDocument = Octopus.Core.Model.Machines.Workers.Worker;

namespace Octopus.Core.Features.Workers
{
    public class GetWorkerByIdRequestHandler : IHandleRequest<GetWorkerByIdRequest, GetWorkerByIdResponse>
    {
        private readonly ICreateWorkerResourceFromWorker resourceCreator;
        private readonly IReadOnlyDocumentStore<WorkerDocument, string> workerDocumentStore;

        public GetWorkerByIdRequestHandler(ICreateWorkerResourceFromWorker resourceCreator, IReadOnlyDocumentStore<WorkerDocument, string> workerDocumentStore)
        {
            this.resourceCreator = resourceCreator;
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<GetWorkerByIdResponse> Handle(GetWorkerByIdRequest request, CancellationToken cancellationToken)
        {
            // The store is keyed by string, so the Value of the request's Id is what is passed as
            // the key.
            var worker = await workerDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            return new GetWorkerByIdResponse(await resourceCreator.Create(worker, cancellationToken));
        }
    }
}
