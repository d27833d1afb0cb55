/*
 * Receives IncomingCrossNodeUnaryGrpcMessageEvent for GetResourceManifestsResponse and delegates
 * to the inherited HandleInternal. HandleInternal deserializes the payload and writes it to the
 * request's channel only if this node is still waiting. Type arguments must pair
 * GetResourceManifestsResponse with GetResourceManifestsRequest, because the channel lives in the
 * unary manager closed over exactly that pair.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class WriteGetResourceManifestsResponseUnaryGrpcMessageToRequestNode
    : WriteGrpcMessageResponseToRequestNode<GetResourceManifestsResponse, GetResourceManifestsRequest>, IEventuallyHandleEventOnEveryNode<IncomingCrossNodeUnaryGrpcMessageEvent<GetResourceManifestsResponse, GetResourceManifestsRequest>>
{
    public WriteGetResourceManifestsResponseUnaryGrpcMessageToRequestNode(IUnaryStreamConnectionManager<GetResourceManifestsResponse, GetResourceManifestsRequest> streamConnectionManager,
                                                                          ILogger logger) : base(streamConnectionManager, logger)
    {
    }

    public async Task Handle(IncomingCrossNodeUnaryGrpcMessageEvent<GetResourceManifestsResponse, GetResourceManifestsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
