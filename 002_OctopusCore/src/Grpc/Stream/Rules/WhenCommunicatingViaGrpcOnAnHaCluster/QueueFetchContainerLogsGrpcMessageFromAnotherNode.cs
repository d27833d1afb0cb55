/*
 * Handles outgoing cross-node gRPC message events for the FetchContainerLogs response/request pair
 * by passing them to the shared base handler. The constructor gives the base the connection
 * manager for that pair.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Observability.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream.Rules.WhenCommunicatingViaGrpcOnAnHaCluster
{
    /// <summary>
    /// The response type comes first and the request type second. The event type and the connection
    /// manager must use the same order.
    /// </summary>
    public class QueueFetchContainerLogsGrpcMessageFromAnotherNode : QueueGrpcMessageFromAnotherNode<FetchContainerLogsResponse, FetchContainerLogsRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeGrpcMessageEvent<FetchContainerLogsResponse, FetchContainerLogsRequest>>
    {
        public QueueFetchContainerLogsGrpcMessageFromAnotherNode(ILogger logger, IStreamConnectionManager<FetchContainerLogsResponse, FetchContainerLogsRequest> streamConnectionManager) : base(logger, streamConnectionManager)
        {
        }

        public async Task Handle(OutgoingCrossNodeGrpcMessageEvent<FetchContainerLogsResponse, FetchContainerLogsRequest> e, CancellationToken cancellationToken)
        {
            await HandleInternal(e, cancellationToken);
        }
    }
}
