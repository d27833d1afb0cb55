/*
 * Answers a request for one server task by loading it from the read-only task store by its ID and
 * turning it into a response resource. The store lookup and the mapping run in sequence, and each
 * gets the caller's cancellation token. The response wraps whatever the mapper returns for the
 * loaded task.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetServerTaskRequestHandler : IHandleRequest<GetServerTaskRequest, GetServerTaskResponse>
    {
        private readonly IReadOnlyDocumentStore<ServerTask, string> serverTasks;
        private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;

        public GetServerTaskRequestHandler(IReadOnlyDocumentStore<ServerTask, string> serverTasks, ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator)
        {
            this.serverTasks = serverTasks;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
        }

        public async Task<GetServerTaskResponse> Handle(GetServerTaskRequest request, CancellationToken cancellationToken)
        {
            // request.Id.Value is the raw string key the store is read by, and the loaded task
            // goes to the mapper without a null check here.
            var task = await serverTasks
                .GetAsync(request.Id.Value, cancellationToken);

            return new GetServerTaskResponse(await taskResourceFromServerTaskCreator.Create(task, cancellationToken));
        }
    }
}
