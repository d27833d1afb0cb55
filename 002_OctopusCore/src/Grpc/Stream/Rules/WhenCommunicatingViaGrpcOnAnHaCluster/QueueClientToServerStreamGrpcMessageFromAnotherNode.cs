/*
 * Handles outgoing cross-node gRPC message events for the
 * ClientToServerStream/ServerToClientStream pair. It is registered as
 * IEventuallyHandleEventOnEveryNode for that event type. All work is passed to the shared base
 * class, which gets the stream connection manager for the same pair.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Observability.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster
{
    public class QueueClientToServerStreamGrpcMessageFromAnotherNode : QueueGrpcMessageFromAnotherNode<ClientToServerStream, ServerToClientStream>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeGrpcMessageEvent<ClientToServerStream, ServerToClientStream>>
    {
        public QueueClientToServerStreamGrpcMessageFromAnotherNode(ILogger logger, IStreamConnectionManager<ClientToServerStream, ServerToClientStream> streamConnectionManager) : base(logger, streamConnectionManager)
        {
        }

        /// <summary>
        /// Only forwards to the base HandleInternal.
        /// </summary>
        public async Task Handle(OutgoingCrossNodeGrpcMessageEvent<ClientToServerStream, ServerToClientStream> e, CancellationToken cancellationToken)
        {
            await HandleInternal(e, cancellationToken);
        }
    }
}
