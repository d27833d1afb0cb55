/*
 * Loads a single server task by id from the read-only document store and returns it converted by
 * the shared resource creator. The handler adds no checks of its own, so a missing id is handled
 * by whatever GetAsync and Create do.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetServerTaskByIdRequestHandler : IHandleRequest<GetServerTaskByIdRequest, GetServerTaskByIdResponse>
    {
        private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public GetServerTaskByIdRequestHandler(
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        public async Task<GetServerTaskByIdResponse> Handle(GetServerTaskByIdRequest request, CancellationToken cancellationToken)
        {
            // The string id goes straight to the store. The handler adds no existence or space
            // check before conversion.
            var serverTask = await serverTaskDocumentStore.GetAsync(request.Id, cancellationToken);
            return new GetServerTaskByIdResponse(await taskResourceFromServerTaskCreator.Create(serverTask, cancellationToken));
        }
    }
}
