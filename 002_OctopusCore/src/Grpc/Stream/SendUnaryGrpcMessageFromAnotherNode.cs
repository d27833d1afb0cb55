/*
 * Completes a unary request that another node published for a stream connection held here: it
 * sends the request down the local stream, waits for the client's reply and publishes that reply
 * back on the message bus as an IncomingCrossNodeUnaryGrpcMessageEvent.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream
{
    public abstract class SendUnaryGrpcMessageFromAnotherNode<TIncomingMessage, TOutgoingMessage>
        where TIncomingMessage : Google.Protobuf.IMessage, IHaveUnaryRequestId, new()
        where TOutgoingMessage : Google.Protobuf.IMessage, IHaveUnaryRequestId, new()
    {
        readonly IMediator mediator;
        readonly ILogger logger;
        readonly IUnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage> streamConnectionManager;

        protected SendUnaryGrpcMessageFromAnotherNode(IMediator mediator,
            ILogger logger,
            IUnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage> streamConnectionManager)
        {
            this.mediator = mediator;
            this.logger = logger;
            this.streamConnectionManager = streamConnectionManager;
        }

        public async Task HandleInternal(
            OutgoingCrossNodeUnaryGrpcMessageEvent<TIncomingMessage, TOutgoingMessage> e,
            CancellationToken cancellationToken)
        {
            // Only the node holding the stream answers; others return without sending or
            // publishing anything.
            if (streamConnectionManager.ConnectionExists(e.StreamConnectionId))
            {
                logger.Verbose("Queuing gRPC message of type '{Type}' from another node", typeof(TIncomingMessage).Name);
                // The request id read from this deserialized request travels with the reply so the
                // requesting node can match it.
                var deserializedPayload = e.Payload.Deserialize<TOutgoingMessage>();

                // Awaits the client's reply; if this throws, no response event is published and
                // the exception reaches the caller of HandleInternal.
                var response = await streamConnectionManager.SendUnaryMessageOnThisNode(e.StreamConnectionId,
                    deserializedPayload, cancellationToken);

                // Send the response back to the other node via the message bus.
                await mediator.Publish(new IncomingCrossNodeUnaryGrpcMessageEvent<TIncomingMessage, TOutgoingMessage>(
                    deserializedPayload.RequestId, e.StreamConnectionId, response.ToByteArray()), cancellationToken);
            }
        }
    }
}
