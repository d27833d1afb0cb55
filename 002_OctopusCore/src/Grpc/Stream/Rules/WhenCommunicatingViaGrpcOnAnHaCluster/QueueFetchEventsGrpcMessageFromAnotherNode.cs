/*
 * Handles outgoing cross-node gRPC message events for the FetchEvents response/request pair. Each
 * one goes straight to the base HandleInternal, which uses the connection manager passed in by the
 * constructor.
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
    /// As with the other pairings, the response is the first type argument and the request the
    /// second.
    /// </summary>
    public class QueueFetchEventsGrpcMessageFromAnotherNode : QueueGrpcMessageFromAnotherNode<FetchEventsResponse, FetchEventsRequest>, IEventuallyHandleEventOnEveryNode<OutgoingCrossNodeGrpcMessageEvent<FetchEventsResponse, FetchEventsRequest>>
    {
        public QueueFetchEventsGrpcMessageFromAnotherNode(ILogger logger, IStreamConnectionManager<FetchEventsResponse, FetchEventsRequest> streamConnectionManager) : base(logger, streamConnectionManager)
        {
        }

        public async Task Handle(OutgoingCrossNodeGrpcMessageEvent<FetchEventsResponse, FetchEventsRequest> e, CancellationToken cancellationToken)
        {
            await HandleInternal(e, cancellationToken);
        }
    }
}
