/*
 * Takes the OutgoingCrossNodeUnaryGrpcMessageEvent published by
 * UnaryStreamConnectionManager.SendUnaryMessage for a GetGatewayLogsRequest whose stream
 * connection is not on the sending node. Type arguments list the response first, as the connection
 * manager does, so the published event and this handler agree. Handle passes the event and token
 * straight to the inherited HandleInternal, and the base class receives the mediator, logger and
 * manager.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class SendGetGatewayLogsRequestUnaryGrpcMessageFromAnotherNode
    : SendUnaryGrpcMessageFromAnotherNode<GetGatewayLogsResponse, GetGatewayLogsRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeUnaryGrpcMessageEvent<GetGatewayLogsResponse, GetGatewayLogsRequest>>
{
    public SendGetGatewayLogsRequestUnaryGrpcMessageFromAnotherNode(IMediator mediator,
                                                                    ILogger logger,
                                                                    IUnaryStreamConnectionManager<GetGatewayLogsResponse, GetGatewayLogsRequest> streamConnectionManager) : base(mediator, logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeUnaryGrpcMessageEvent<GetGatewayLogsResponse, GetGatewayLogsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
