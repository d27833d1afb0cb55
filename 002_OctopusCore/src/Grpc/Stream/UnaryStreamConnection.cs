using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Grpc.Core;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream
{
    /// <summary>
    /// A stream connection that pairs each sent message with one reply, using a per-RequestId
    /// channel from the cache.
    /// </summary>
    public class UnaryStreamConnection<TIncomingMessage, TOutgoingMessage> : GrpcStreamConnection<TIncomingMessage, TOutgoingMessage>
        where TIncomingMessage : Google.Protobuf.IMessage
        where TOutgoingMessage : Google.Protobuf.IMessage
    {
        private TimeProvider timeProvider;
        private readonly ILogger logger;
        private readonly TimeSpan requestTimeout;
        private readonly IChannelsCache<TIncomingMessage> channelsCache;

        /// <summary>
        /// Replies read from the stream go to the channel waiting for their request id. Without a
        /// request timeout a reply is awaited for 30 seconds, as for a request from another node.
        /// </summary>
        public UnaryStreamConnection(StreamConnectionId connectionId,
            IAsyncStreamReader<TIncomingMessage> requestStream,
            IServerStreamWriter<TOutgoingMessage> responseStream,
            ILogger logger,
            TimeProvider timeProvider,
            IChannelsCache<TIncomingMessage> channelsCache,
            CancellationToken cancellationToken,
            TimeSpan? requestTimeout = default)
            : base(connectionId, requestStream, responseStream, new IncomingMessageHandler(logger, channelsCache).Handle, logger, cancellationToken)
        {
            this.timeProvider = timeProvider;
            this.logger = logger;
            this.channelsCache = channelsCache;
            this.requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(30);
        }
        
        public async Task<TIncomingMessage> SendMessage(TOutgoingMessage message, CancellationToken cancellationToken)
        {
            if (message is not IHaveUnaryRequestId messageWithRequestId)
            {
                throw new InvalidOperationException("Message does not implement IHaveUnaryRequestId<>");
            }

            // Create a channel to receive the response on.
            var channel = channelsCache.GetOrAdd(messageWithRequestId.RequestId);

            // Queue the message to be sent to the client.
            await QueueMessage(message, cancellationToken);

            // Create a timeout cancellation token source, and link it to the one that was passed in.
            var timeoutCts = new CancellationTokenSource(requestTimeout, timeProvider);
            // Either the caller's token or the request timeout ends the wait. The catch below
            // tells the two apart through timeoutCts.
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            // Wait for a response to be written to the channel.
            try
            {
                // WaitToReadAsync returns false when the channel completes without an item, which
                // falls through to the final throw.
                while (await channel.Reader.WaitToReadAsync(linkedTokenSource.Token))
                {
                    logger.Debug($"A unary gRPC response message has been received in the channel for request {{RequestId}}.",
                        messageWithRequestId.RequestId);
                    // Uses only the caller's token. After WaitToReadAsync returns true, an item is
                    // already buffered.
                    var response = await channel.Reader.ReadAsync(cancellationToken);
                    logger.Debug("A unary gRPC response message has been read from the channel for request {RequestId}.",
                        messageWithRequestId.RequestId);

                    var error = response.TryGetUnaryRequestError();
                    if (error != null)
                    {
                        logger.Debug(
                            "A unary gRPC response message for request {RequestId} returned an error. {Error}",
                            messageWithRequestId.RequestId,
                            error);
                        throw new UnaryGrpcRequestException(messageWithRequestId.RequestId, error);
                    }

                    return response;
                }
            }
            catch (OperationCanceledException ex) when (timeoutCts.IsCancellationRequested)
            {
                logger.Debug(
                    "Request {RequestId} timed out after awaiting {Timeout} for a response.",
                    messageWithRequestId.RequestId,
                    requestTimeout);
                throw new TimeoutException(
                    $"Request {messageWithRequestId.RequestId} timed out after awaiting {requestTimeout} for a response.",
                    ex);
            }
            finally
            {
                // The cache entry is always removed, whether the call succeeds, times out or
                // fails, so later replies for this id find no channel.
                channelsCache.Remove(messageWithRequestId.RequestId);
            }

            throw new InvalidOperationException(
                $"Failed to read response for request {messageWithRequestId.RequestId}.");
        }

        class IncomingMessageHandler
        {
            readonly ILogger logger;
            readonly IChannelsCache<TIncomingMessage> channels;

            public IncomingMessageHandler(ILogger logger, IChannelsCache<TIncomingMessage> channels)
            {
                this.logger = logger;
                this.channels = channels;
            }

            /// <summary>
            /// Routes a reply to the waiting SendMessage by RequestId. A reply for an id with no
            /// channel, such as one that already timed out, throws, and the reader worker logs it.
            /// </summary>
            public async Task Handle(TIncomingMessage message, CancellationToken cancellationToken)
            {
                // This handler just writes incoming messages to a channel that has been added to the cache for the current request.
                await ValueTask.CompletedTask;

                if (message is not IHaveUnaryRequestId messageWithRequestId)
                {
                    throw new InvalidOperationException("Message does not implement IHaveUnaryRequestId<>");
                }

                if (!channels.TryGetValue(messageWithRequestId.RequestId, out var channel))
                {
                    throw new InvalidOperationException(
                        $"No channel exists for request {messageWithRequestId.RequestId}.");
                }

                // TryWrite fails when the channel was already completed by an earlier reply, so a
                // duplicate reply is dropped.
                if (!channel.Value.Writer.TryWrite(message))
                {
                    logger.Debug(
                        "Failed to write message to channel, likely because the channel has been completed.");
                    return;
                }

                logger.Debug(
                    "A unary gRPC response message has been written to the channel for request {RequestId}.",
                    messageWithRequestId.RequestId);

                // This is a unary RPC, so we can complete the channel now that the only message that will ever be written to it has been written.
                channel.Value.Writer.Complete();
            }
        }
    }
}
