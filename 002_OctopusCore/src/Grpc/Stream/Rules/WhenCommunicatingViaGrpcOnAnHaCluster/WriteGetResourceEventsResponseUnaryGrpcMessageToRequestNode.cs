/*
 * Receives IncomingCrossNodeUnaryGrpcMessageEvent for GetResourceEventsResponse and hands it to
 * the inherited HandleInternal, which completes a pending SendUnaryMessage on this node. Nothing
 * happens unless the manager with these type arguments has a channel registered for the event's
 * request id. The first response written completes the channel, and any later one for the same id
 * is dropped.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class WriteGetResourceEventsResponseUnaryGrpcMessageToRequestNode
    : WriteGrpcMessageResponseToRequestNode<GetResourceEventsResponse, GetResourceEventsRequest>, IEventuallyHandleEventOnEveryNode<IncomingCrossNodeUnaryGrpcMessageEvent<GetResourceEventsResponse, GetResourceEventsRequest>>
{
    public WriteGetResourceEventsResponseUnaryGrpcMessageToRequestNode(IUnaryStreamConnectionManager<GetResourceEventsResponse, GetResourceEventsRequest> streamConnectionManager,
                                                                       ILogger logger) : base(streamConnectionManager, logger)
    {
    }

    public async Task Handle(IncomingCrossNodeUnaryGrpcMessageEvent<GetResourceEventsResponse, GetResourceEventsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
