/*
 * Handles the OutgoingCrossNodeUnaryGrpcMessageEvent that
 * UnaryStreamConnectionManager.SendUnaryMessage publishes for a GetResourceManifestsRequest aimed
 * at a connection held by another node. The response type comes first and the request second, the
 * order IUnaryStreamConnectionManager uses, so the published event closes to this exact type.
 * Handle awaits the inherited HandleInternal unchanged, and the mediator, logger and manager are
 * handed to the base constructor.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class SendGetResourceManifestsRequestUnaryGrpcMessageFromAnotherNode
    : SendUnaryGrpcMessageFromAnotherNode<GetResourceManifestsResponse, GetResourceManifestsRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeUnaryGrpcMessageEvent<GetResourceManifestsResponse, GetResourceManifestsRequest>>
{
    public SendGetResourceManifestsRequestUnaryGrpcMessageFromAnotherNode(IMediator mediator,
                                                                          ILogger logger,
                                                                          IUnaryStreamConnectionManager<GetResourceManifestsResponse, GetResourceManifestsRequest> streamConnectionManager) : base(mediator, logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeUnaryGrpcMessageEvent<GetResourceManifestsResponse, GetResourceManifestsRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
