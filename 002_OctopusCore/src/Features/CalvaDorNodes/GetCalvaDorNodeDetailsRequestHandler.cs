/*
 * Holds a read-only server task store, taken through the constructor, for answering node details
 * requests, whose id arrives as a plain string rather than a typed node id.
 */
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CalvaDorNodes;

public partial class GetCalvaDorNodeDetailsRequestHandler : IHandleRequest<GetCalvaDorNodeDetailsRequest, GetCalvaDorNodeDetailsResponse>
{
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTasksDocumentStore;

    public GetCalvaDorNodeDetailsRequestHandler(IReadOnlyDocumentStore<ServerTask, string> serverTasksDocumentStore)
    {
        this.serverTasksDocumentStore = serverTasksDocumentStore;
    }
}
