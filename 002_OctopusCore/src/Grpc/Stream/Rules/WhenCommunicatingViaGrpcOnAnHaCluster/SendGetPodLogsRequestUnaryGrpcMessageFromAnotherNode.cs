/*
 * Handles the OutgoingCrossNodeUnaryGrpcMessageEvent that SendUnaryMessage publishes for a
 * GetPodLogsRequest bound for a connection on another node. The generic order is response then
 * request, which matches the event type the unary connection manager publishes. No logic lives
 * here. Handle awaits the inherited HandleInternal, and the constructor passes the mediator,
 * logger and manager to the base class.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class SendGetPodLogsRequestUnaryGrpcMessageFromAnotherNode
    : SendUnaryGrpcMessageFromAnotherNode<GetPodLogsResponse, GetPodLogsRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeUnaryGrpcMessageEvent<GetPodLogsResponse, GetPodLogsRequest>>
{
    public SendGetPodLogsRequestUnaryGrpcMessageFromAnotherNode(IMediator mediator,
                                                                ILogger logger,
                                                                IUnaryStreamConnectionManager<GetPodLogsResponse, GetPodLogsRequest> streamConnectionManager) : base(mediator, logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeUnaryGrpcMessageEvent<GetPodLogsResponse, GetPodLogsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
