/*
 * Handles cross-node events for the WatchApplicationResources streaming exchange, which is not
 * unary: the event type is OutgoingCrossNodeGrpcMessageEvent, and it uses IStreamConnectionManager
 * rather than the unary manager. The response type comes first as the incoming message and the
 * request second as the outgoing one. Handle adds no logic and awaits the inherited HandleInternal
 * with the same event and token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class QueueWatchApplicationResourcesGrpcMessageFromAnotherNode
    : QueueGrpcMessageFromAnotherNode<WatchApplicationResourcesResponse, WatchApplicationResourcesRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeGrpcMessageEvent<WatchApplicationResourcesResponse, WatchApplicationResourcesRequest>>
{
    public QueueWatchApplicationResourcesGrpcMessageFromAnotherNode(ILogger logger, IStreamConnectionManager<WatchApplicationResourcesResponse, WatchApplicationResourcesRequest> streamConnectionManager) : base(logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeGrpcMessageEvent<WatchApplicationResourcesResponse, WatchApplicationResourcesRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
