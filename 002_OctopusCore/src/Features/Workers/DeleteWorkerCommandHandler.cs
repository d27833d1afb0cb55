/*
 * Deletes a worker by id: the handler loads the worker from the worker store, passes the loaded
 * entity to Remove, and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Workers
{
    public class DeleteWorkerCommandHandler : IHandleCommand<DeleteWorkerCommand, DeleteWorkerResponse>
    {
        private readonly IDocumentStore<Worker, string> workerDocumentStore;

        public DeleteWorkerCommandHandler(IDocumentStore<Worker, string> workerDocumentStore)
        {
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<DeleteWorkerResponse> Handle(DeleteWorkerCommand command, CancellationToken cancellationToken)
        {
            // Remove takes the entity rather than its id, so the worker is fetched first by the
            // command's id value.
            var worker = await workerDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await workerDocumentStore.Remove(worker, cancellationToken, true);
            
            // The response carries no data; a completed Handle is the only sign that the removal
            // ran.
            return new DeleteWorkerResponse();
        }
    }
}
