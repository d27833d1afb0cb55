/*
 * Server-side manager for bidirectional gRPC streams. AddConnection registers a connection from
 * its request reader, its response writer and a handler for incoming messages. After that,
 * outgoing messages are queued by connection id.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Grpc.Stream
{
    public interface IStreamConnectionManager<TIncomingMessage, TOutgoingMessage> : IBaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage> where TIncomingMessage : IMessage where TOutgoingMessage : IMessage
    {
        Task AddConnection(StreamConnectionId connectionId, IAsyncStreamReader<TIncomingMessage> requestStream, IServerStreamWriter<TOutgoingMessage> responseStream, HandleIncomingMessage<TIncomingMessage> incomingMessageHandler, CancellationToken cancellationToken);
        /// <summary>
        /// There are three queueing variants: QueueMessage, TryQueueMessage, and
        /// QueueMessageOnThisNode, whose name restricts it to the current node.
        /// </summary>
        Task QueueMessage(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken);
        Task TryQueueMessage(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken);
        Task QueueMessageOnThisNode(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken);
    }
}
