/*
 * Receives IncomingCrossNodeUnaryGrpcMessageEvent for SyncApplicationResponse and passes it to the
 * inherited HandleInternal. That method delivers the deserialized response to the SendUnaryMessage
 * call waiting on this node for the same request id. Nodes with no channel for the id ignore the
 * event, and so does this node once its wait has ended, which happens on success, error, timeout
 * or cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster;

public class WriteSyncApplicationResponseUnaryGrpcMessageToRequestNode
    : WriteGrpcMessageResponseToRequestNode<SyncApplicationResponse, SyncApplicationRequest>, IEventuallyHandleEventOnEveryNode<IncomingCrossNodeUnaryGrpcMessageEvent<SyncApplicationResponse, SyncApplicationRequest>>
{
    public WriteSyncApplicationResponseUnaryGrpcMessageToRequestNode(IUnaryStreamConnectionManager<SyncApplicationResponse, SyncApplicationRequest> streamConnectionManager,
                                                                     ILogger logger) : base(streamConnectionManager, logger)
    {
    }

    public async Task Handle(IncomingCrossNodeUnaryGrpcMessageEvent<SyncApplicationResponse, SyncApplicationRequest> e, CancellationToken cancellationToken)
    {
        await HandleInternal(e, cancellationToken);
    }
}
