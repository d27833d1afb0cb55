/*
 * Receives IncomingCrossNodeUnaryGrpcMessageEvent for GetInfoResponse and hands it to the
 * inherited WriteGrpcMessageResponseToRequestNode.HandleInternal. That method writes the
 * deserialized response into a waiting channel only on the node that issued the request. The
 * channel belongs to the unary manager closed over these same type arguments, so only that
 * manager's pending SendUnaryMessage can be completed from here.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class WriteArgoGatewayGetInfoGrpcMessageResponseToRequestNode
    : WriteGrpcMessageResponseToRequestNode<GetInfoResponse, GetInfoRequest>, IEventuallyHandleEventOnEveryNode<IncomingCrossNodeUnaryGrpcMessageEvent<GetInfoResponse, GetInfoRequest>>
{
    public WriteArgoGatewayGetInfoGrpcMessageResponseToRequestNode(IUnaryStreamConnectionManager<GetInfoResponse, GetInfoRequest> streamConnectionManager,
                                                                   ILogger logger) : base(streamConnectionManager, logger)
    {
    }

    public async Task Handle(IncomingCrossNodeUnaryGrpcMessageEvent<GetInfoResponse, GetInfoRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
