/*
 * Takes the OutgoingCrossNodeUnaryGrpcMessageEvent that
 * UnaryStreamConnectionManager.SendUnaryMessage publishes for a GetResourceEventsRequest when the
 * target connection exists only elsewhere in the cluster. Response and request are listed in the
 * same order as the connection manager's type arguments, so this handler's event type is the one
 * published. Handle awaits the inherited HandleInternal, and the base class gets every injected
 * dependency.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class SendGetResourceEventsRequestUnaryGrpcMessageFromAnotherNode
    : SendUnaryGrpcMessageFromAnotherNode<GetResourceEventsResponse, GetResourceEventsRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeUnaryGrpcMessageEvent<GetResourceEventsResponse, GetResourceEventsRequest>>
{
    public SendGetResourceEventsRequestUnaryGrpcMessageFromAnotherNode(IMediator mediator,
                                                                       ILogger logger,
                                                                       IUnaryStreamConnectionManager<GetResourceEventsResponse, GetResourceEventsRequest> streamConnectionManager) : base(mediator, logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeUnaryGrpcMessageEvent<GetResourceEventsResponse, GetResourceEventsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
