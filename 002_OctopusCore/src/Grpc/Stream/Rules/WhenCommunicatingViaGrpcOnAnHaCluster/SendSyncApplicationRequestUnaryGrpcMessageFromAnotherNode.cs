/*
 * Takes the OutgoingCrossNodeUnaryGrpcMessageEvent that SendUnaryMessage publishes when a
 * SyncApplicationRequest targets a stream connection on a different node. Type arguments follow
 * the connection manager's order of response then request, so the event type matches the published
 * one. Handle carries no logic of its own and awaits the inherited HandleInternal, while the
 * constructor forwards the mediator, logger and manager to the base.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class SendSyncApplicationRequestUnaryGrpcMessageFromAnotherNode
    : SendUnaryGrpcMessageFromAnotherNode<SyncApplicationResponse, SyncApplicationRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeUnaryGrpcMessageEvent<SyncApplicationResponse, SyncApplicationRequest>>
{
    public SendSyncApplicationRequestUnaryGrpcMessageFromAnotherNode(IMediator mediator,
                                                                     ILogger logger,
                                                                     IUnaryStreamConnectionManager<SyncApplicationResponse, SyncApplicationRequest> streamConnectionManager) : base(mediator, logger, streamConnectionManager)
    {
    }

    public async Task Handle(OutgoingCrossNodeUnaryGrpcMessageEvent<SyncApplicationResponse, SyncApplicationRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
