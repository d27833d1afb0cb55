/*
 * Receives IncomingCrossNodeUnaryGrpcMessageEvent for GetGatewayLogsResponse and delegates to the
 * inherited HandleInternal. HandleInternal checks whether this node's unary manager has a pending
 * channel for the event's request id, and only then deserializes the payload and writes it. Every
 * other node that handles the event does nothing, because none of them has that request id
 * registered.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class WriteGetGatewayLogsResponseUnaryGrpcMessageToRequestNode
    : WriteGrpcMessageResponseToRequestNode<GetGatewayLogsResponse, GetGatewayLogsRequest>,
      IEventuallyHandleEventOnEveryNode<IncomingCrossNodeUnaryGrpcMessageEvent<GetGatewayLogsResponse, GetGatewayLogsRequest>>
{
    public WriteGetGatewayLogsResponseUnaryGrpcMessageToRequestNode(IUnaryStreamConnectionManager<GetGatewayLogsResponse, GetGatewayLogsRequest> streamConnectionManager,
                                                                    ILogger logger) : base(streamConnectionManager, logger)
    {
    }

    public async Task Handle(IncomingCrossNodeUnaryGrpcMessageEvent<GetGatewayLogsResponse, GetGatewayLogsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
