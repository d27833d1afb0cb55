/*
 * Applies on this node an outgoing stream message that another node published to the message bus,
 * when this node holds the target connection.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream
{
    public abstract class QueueGrpcMessageFromAnotherNode<TIncomingMessage, TOutgoingMessage>
        where TIncomingMessage : Google.Protobuf.IMessage
        where TOutgoingMessage : Google.Protobuf.IMessage, new()
    {
        readonly ILogger logger;
        readonly IStreamConnectionManager<TIncomingMessage, TOutgoingMessage> streamConnectionManager;

        protected QueueGrpcMessageFromAnotherNode(ILogger logger,
            IStreamConnectionManager<TIncomingMessage, TOutgoingMessage> streamConnectionManager)
        {
            this.logger = logger;
            this.streamConnectionManager = streamConnectionManager;
        }
        
        public async Task HandleInternal(OutgoingCrossNodeGrpcMessageEvent<TIncomingMessage, TOutgoingMessage> e, CancellationToken cancellationToken)
        {
            // Nodes without the connection ignore the event, so only the node holding the stream
            // queues it.
            if (streamConnectionManager.ConnectionExists(e.StreamConnectionId))
            {
                logger.Verbose("Queuing gRPC message of type '{Type}' from another node", typeof(TIncomingMessage).Name);
                // The payload bytes are parsed back into the outgoing message type and queued on
                // the local connection rather than published again.
                await streamConnectionManager.QueueMessageOnThisNode(e.StreamConnectionId, e.Payload.Deserialize<TOutgoingMessage>(), cancellationToken);
            }
        }
    }
}
