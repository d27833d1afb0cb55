/*
 * Request-response exchange over a gRPC stream. Both message types carry a unary request id, so
 * SendUnaryMessage can return the incoming reply for the message it sent. WriteResultToChannel
 * delivers a received reply to the channel for its request id, and IsCurrentNodeWaitingForResponse
 * checks that id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Grpc.Stream
{
    public interface IUnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage> : IBaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage>
    where TIncomingMessage: IMessage, IHaveUnaryRequestId
    where TOutgoingMessage : IMessage, IHaveUnaryRequestId
    {
        /// <summary>
        /// requestTimeout is optional and is null when the caller does not supply one.
        /// </summary>
        Task AddUnaryConnection(StreamConnectionId connectionId, IAsyncStreamReader<TIncomingMessage> requestStream, IServerStreamWriter<TOutgoingMessage> responseStream, CancellationToken cancellationToken, TimeSpan? requestTimeout = null);
        Task<TIncomingMessage> SendUnaryMessage(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken);
        Task<TIncomingMessage> SendUnaryMessageOnThisNode(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken);
        /// <summary>
        /// Takes an incoming message that has already been received and routes it by its request
        /// id.
        /// </summary>
        Task WriteResultToChannel(TIncomingMessage message, CancellationToken cancellationToken);
        
        /// <summary>
        /// Check if we are currently waiting for the Completed message on this node for this id
        /// </summary>
        bool IsCurrentNodeWaitingForResponse(string requestId);
    }
}
