/*
 * Gathers the status messages for a server task from every injected contributor. Handle loads the
 * task by id and turns the contributor array into an async sequence. It flattens each
 * contributor's messages in array order, collects them all into an array, then maps each message
 * to a status message resource.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Mapping.Mappings.ServerTaskMappings;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetServerTaskStatusMessagesRequestHandler : IHandleRequest<GetServerTaskStatusMessagesRequest, GetServerTaskStatusMessagesResponse>
    {
        private readonly IContributeServerTaskStatusMessages[] contributors;
        private readonly IReadOnlyDocumentStore<ServerTask, string> documentStore;

        public GetServerTaskStatusMessagesRequestHandler(IContributeServerTaskStatusMessages[] contributors, IReadOnlyDocumentStore<ServerTask, string> documentStore)
        {
            this.contributors = contributors;
            this.documentStore = documentStore;
        }

        public async Task<GetServerTaskStatusMessagesResponse> Handle(GetServerTaskStatusMessagesRequest request, CancellationToken cancellationToken)
        {
            var task = await documentStore.GetAsync(request.Id.Value, cancellationToken);

            // The awaited ToArrayAsync finishes every contributor's enumeration before any mapping
            // happens. An empty contributor array, or contributors that yield nothing, give an
            // empty array in the response.
            return new GetServerTaskStatusMessagesResponse((await contributors
                                                                         .ToAsyncEnumerable()
                                                                         .SelectMany(c => c.ContributeTaskStatusMessages(task, cancellationToken))
                                                                         .ToArrayAsync(cancellationToken))
                                                                     .Select(m => m.ToServerTaskStatusMessageResource())
                                                                     .ToArray());
        }
    }
}
