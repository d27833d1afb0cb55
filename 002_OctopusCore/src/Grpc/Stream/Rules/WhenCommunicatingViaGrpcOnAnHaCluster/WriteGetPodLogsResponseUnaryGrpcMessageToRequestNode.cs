/*
 * Passes IncomingCrossNodeUnaryGrpcMessageEvent for GetPodLogsResponse to the inherited
 * HandleInternal. That method writes the deserialized response to the waiting channel only when
 * this node's unary manager still holds a channel for the request id. The request id is removed
 * once SendUnaryMessage returns or times out, so late responses are ignored.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class WriteGetPodLogsResponseUnaryGrpcMessageToRequestNode
    : WriteGrpcMessageResponseToRequestNode<GetPodLogsResponse, GetPodLogsRequest>, IEventuallyHandleEventOnEveryNode<IncomingCrossNodeUnaryGrpcMessageEvent<GetPodLogsResponse, GetPodLogsRequest>>
{
    public WriteGetPodLogsResponseUnaryGrpcMessageToRequestNode(IUnaryStreamConnectionManager<GetPodLogsResponse, GetPodLogsRequest> streamConnectionManager, ILogger logger)
        : base(streamConnectionManager, logger)
    {
    }

    public async Task Handle(IncomingCrossNodeUnaryGrpcMessageEvent<GetPodLogsResponse, GetPodLogsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
