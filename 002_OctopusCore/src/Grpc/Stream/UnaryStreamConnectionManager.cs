/*
 * Sends unary request/response messages over registered gRPC streams, either directly on this node
 * or across a high-availability cluster. AddUnaryConnection registers streams, and
 * SendUnaryMessage picks a path. The local path delegates to the connection, while the cross-node
 * path registers a per-request channel, publishes an outgoing event and waits up to 30 seconds.
 * WriteResultToChannel, called by response handlers on the requesting node, fills that channel.
 * All paths share one request-id-keyed channel cache, including each UnaryStreamConnection this
 * manager creates, so a request id must be unique while it is pending.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Grpc.Stream.Rules;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream;

/// <summary>
/// Both message types must carry a unary request id, which is the key that pairs a response with
/// its waiting request in requestChannels.
/// </summary>
public class UnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage> : BaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage>,
                                                                                IUnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage>
    where TIncomingMessage : IMessage, IHaveUnaryRequestId
    where TOutgoingMessage : IMessage, IHaveUnaryRequestId
{
    /// <summary>
    /// One cache per manager instance, handed to every connection created in AddUnaryConnection. An
    /// entry exists for a request id from just before the cross-node publish until SendUnaryMessage
    /// exits.
    /// </summary>
    readonly IChannelsCache<TIncomingMessage> requestChannels = new ChannelsCache<TIncomingMessage>();
    /// <summary>
    /// Applies only to the cross-node wait in SendUnaryMessage. The local path uses whatever
    /// timeout its UnaryStreamConnection was given.
    /// </summary>
    readonly TimeSpan crossNodeRequestTimeout = TimeSpan.FromSeconds(30);

    public UnaryStreamConnectionManager(ILogger logger,
                                        ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
                                        GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle,
                                        TimeProvider timeProvider,
                                        GrpcConnectionManagerTracker tracker)
        : base(logger, unitOfWorkExecutorProvider, grpcHighAvailabilityFeatureToggle, timeProvider, tracker)
    {
    }

    /// <summary>
    /// Wraps the two streams in a UnaryStreamConnection that shares requestChannels, passing
    /// requestTimeout through unchanged (null when omitted), then registers it with the base class
    /// under connectionId.
    /// </summary>
    public async Task AddUnaryConnection(StreamConnectionId connectionId,
                                         IAsyncStreamReader<TIncomingMessage> requestStream,
                                         IServerStreamWriter<TOutgoingMessage> responseStream,
                                         CancellationToken cancellationToken,
                                         TimeSpan? requestTimeout = default)
    {
        var connection = new UnaryStreamConnection<TIncomingMessage, TOutgoingMessage>(
            connectionId,
            requestStream,
            responseStream,
            logger,
            timeProvider,
            requestChannels,
            cancellationToken,
            requestTimeout);

        await AddStreamConnection(connection, cancellationToken);
    }

    /// <summary>
    /// Returns the matching response or throws. Possible exceptions are
    /// StreamConnectionNotFoundException when no node holds the connection,
    /// UnaryGrpcRequestException when the response carries an error, TimeoutException after 30
    /// seconds without a cross-node reply, and OperationCanceledException when the caller cancels.
    /// </summary>
    public async Task<TIncomingMessage> SendUnaryMessage(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken)
    {
        // The generic constraint already guarantees the interface, so this only throws when
        // message is null.
        var messageWithRequestId = message as IHaveUnaryRequestId ?? throw new InvalidOperationException("Message does not implement IHaveUnaryRequestId<>");

        // The local path is chosen when the HA toggle is off, regardless of where the connection
        // is. It is also chosen when the connection is registered here and AlwaysUseMessageBus is
        // false. For example, with the toggle on and the connection held by another node,
        // execution falls through to the cluster lookup.
        if (!await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken) || (ConnectionExists(connectionId) && !AlwaysUseMessageBus))
        {
            return await SendUnaryMessageOnThisNode(connectionId, message, cancellationToken);
        }

        // Fails fast instead of publishing an event that no node could answer and then waiting out
        // the full timeout.
        if (!await ConnectionExistsAnywhere(connectionId, cancellationToken))
        {
            throw StreamConnectionNotFoundException.ForConnectionId(connectionId);
        }

        // The channel is registered before publishing so that a quick reply finds it. Without it,
        // IsCurrentNodeWaitingForResponse returns false, the response handler discards the reply,
        // and this call times out.
        var channel = requestChannels.GetOrAdd(messageWithRequestId.RequestId);

        logger.Debug("Connection {StreamConnectionId} exists in cluster, sending to other nodes", connectionId);
        // The request travels as protobuf bytes alongside its request id and target connection id,
        // published through a mediator resolved inside a system-scoped unit of work.
        await unitOfWorkExecutorProvider.GetExecutor()
                                        .Execute(async (IMediator mediator, CancellationToken ct) =>
                                        {
                                            await mediator.Publish(
                                                new OutgoingCrossNodeUnaryGrpcMessageEvent<TIncomingMessage, TOutgoingMessage>(
                                                    messageWithRequestId.RequestId,
                                                    connectionId,
                                                    message.ToByteArray()),
                                                ct);
                                        },
                                        cancellationToken,
                                        "SendUnaryMessage");

        // Create a timeout cancellation token source
        using var timeoutCts = new CancellationTokenSource(crossNodeRequestTimeout);
        // Ends the wait on whichever comes first, caller cancellation or the 30 second timeout.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            // WaitToReadAsync returns false only when the channel is completed with nothing
            // buffered. WriteResultToChannel completes the channel after writing, so a written
            // response is always readable here.
            while (await channel.Reader.WaitToReadAsync(linkedCts.Token))
            {
                logger.Debug("A unary gRPC response message has been received in the channel for request {RequestId}", messageWithRequestId.RequestId);

                var response = await channel.Reader.ReadAsync(cancellationToken);

                logger.Debug("A unary gRPC response message has been read from the channel for request {RequestId}", messageWithRequestId.RequestId);

                // A reply can report a failure from the remote side. That failure becomes an
                // exception carrying the same request id, not a returned message.
                var error = response.TryGetUnaryRequestError();

                if (error is not null)
                {
                    logger.Debug("A unary gRPC response message for request {RequestId} returned an error. {Error}", messageWithRequestId.RequestId, error);
                    throw new UnaryGrpcRequestException(response.RequestId, error);
                }

                return response;
            }
        }
        catch (OperationCanceledException ex) when (timeoutCts.IsCancellationRequested)
        {
            logger.Debug("Request {RequestId} timed out after awaiting {Timeout} for a response", messageWithRequestId.RequestId, crossNodeRequestTimeout);
            throw new TimeoutException($"Request {messageWithRequestId.RequestId} timed out after awaiting {crossNodeRequestTimeout} for a response.", ex);
        }
        finally
        {
            // The channel is removed on every exit path. Later responses for this id then find no
            // channel and are ignored by the response handlers.
            requestChannels.Remove(messageWithRequestId.RequestId);
        }

        // Reached only if the channel completes without delivering a message.
        throw new InvalidOperationException("Failed to read response for request " + messageWithRequestId.RequestId + ".");
    }

    /// <summary>
    /// The connection must be the unary type, because only UnaryStreamConnection can pair a sent
    /// message with its reply. Any other registered connection type gets an
    /// InvalidOperationException.
    /// </summary>
    public async Task<TIncomingMessage> SendUnaryMessageOnThisNode(StreamConnectionId connectionId, TOutgoingMessage message, CancellationToken cancellationToken)
    {
        logger.Verbose("Sending message to connection {ConnectionId}", connectionId);
        var connection = GetConnection(connectionId);
        if (connection is not UnaryStreamConnection<TIncomingMessage, TOutgoingMessage> unaryStreamConnection)
        {
            throw new InvalidOperationException($"Connection {connectionId} is not a UnaryStreamConnection.");
        }

        logger.Verbose("Sending message to connection {ConnectionId}", connectionId);
        var result = await unaryStreamConnection.SendMessage(message, cancellationToken);

        return result;
    }

    /// <summary>
    /// Called on the requesting node with a deserialized response. It throws when no channel is
    /// registered for the request id, which happens when the wait has already ended or this node
    /// never sent the request.
    /// </summary>
    public async Task WriteResultToChannel(TIncomingMessage message, CancellationToken cancellationToken)
    {
        await ValueTask.CompletedTask;

        var messageWithRequestId = message as IHaveUnaryRequestId ?? throw new InvalidOperationException("Message does not implement IHaveUnaryRequestId<>");

        if (!requestChannels.TryGetValue(messageWithRequestId.RequestId, out var channel))
        {
            throw new InvalidOperationException("No channel exists for request " + messageWithRequestId.RequestId + ".");
        }

        // TryWrite fails once the writer has been completed, for example by an earlier response
        // for the same id. The code logs this and returns without throwing.
        if (!channel.Value.Writer.TryWrite(message))
        {
            logger.Debug("Failed to write message to channel, likely because the channel has been completed");
            return;
        }

        logger.Debug("A unary gRPC response message has been written to the channel for request {RequestId}", messageWithRequestId.RequestId);

        // Completing after the first write accepts only one response per request and lets the
        // reading loop see a finished channel.
        channel.Value.Writer.Complete();
    }

    /// <summary>
    /// True while the shared cache holds a channel for the id. For the cross-node path, that is
    /// from just before publishing until SendUnaryMessage exits.
    /// </summary>
    public bool IsCurrentNodeWaitingForResponse(string requestId)
    {
        return requestChannels.TryGetValue(requestId, out _);
    }
}
