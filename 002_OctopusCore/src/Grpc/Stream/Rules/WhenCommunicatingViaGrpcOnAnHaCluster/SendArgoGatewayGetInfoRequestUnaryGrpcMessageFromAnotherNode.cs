/*
 * Takes the OutgoingCrossNodeUnaryGrpcMessageEvent that
 * UnaryStreamConnectionManager.SendUnaryMessage publishes when a GetInfoRequest targets a
 * connection held by another node. Response and request come in the same order as
 * IUnaryStreamConnectionManager, so this event type matches the published one. Handle only awaits
 * the inherited HandleInternal, and the injected mediator, logger and connection manager all go to
 * the base constructor.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class SendArgoGatewayGetInfoRequestUnaryGrpcMessageFromAnotherNode
    : SendUnaryGrpcMessageFromAnotherNode<GetInfoResponse, GetInfoRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeUnaryGrpcMessageEvent<GetInfoResponse, GetInfoRequest>>
{
    public SendArgoGatewayGetInfoRequestUnaryGrpcMessageFromAnotherNode(IMediator mediator,
                                                                        ILogger logger,
                                                                        IUnaryStreamConnectionManager<GetInfoResponse, GetInfoRequest> streamConnectionManager) : base(mediator, logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeUnaryGrpcMessageEvent<GetInfoResponse, GetInfoRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
