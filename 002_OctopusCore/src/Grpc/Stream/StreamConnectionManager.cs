/*
 * Routes outgoing messages to gRPC stream connections across a cluster. AddConnection wraps a
 * server stream in a GrpcStreamConnection and registers it with the base manager; QueueMessage
 * either queues on the local connection or, with high availability on and the local path not
 * taken, checks the cluster and publishes the serialized message as an
 * OutgoingCrossNodeGrpcMessageEvent for the node holding the connection. TryQueueMessage is the
 * variant that never throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using CalvaDor.MessageContracts.Grpc;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Grpc.Stream
{
    public class StreamConnectionManager<TIncomingMessage, TOutgoingMessage> : BaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage>,
        IStreamConnectionManager<TIncomingMessage, TOutgoingMessage>
        where TIncomingMessage : Google.Protobuf.IMessage
        where TOutgoingMessage : Google.Protobuf.IMessage
    {
        public StreamConnectionManager(ILogger logger,
            ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
            GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle,
            System.TimeProvider timeProvider,
            GrpcConnectionManagerTracker tracker)
            : base(logger, unitOfWorkExecutorProvider, grpcHighAvailabilityFeatureToggle, timeProvider, tracker)
        {
        }

        public async Task AddConnection(StreamConnectionId connectionId,
            global::Grpc.Core.IAsyncStreamReader<TIncomingMessage> requestStream,
            global::Grpc.Core.IServerStreamWriter<TOutgoingMessage> responseStream,
            HandleIncomingMessage<TIncomingMessage> incomingMessageHandler,
            CancellationToken cancellationToken)
        {
            // The caller's token becomes the connection's worker token, so cancelling it stops the
            // connection's reader and writer.
            var connection = new GrpcStreamConnection<TIncomingMessage, TOutgoingMessage>(
                connectionId,
                requestStream,
                responseStream,
                incomingMessageHandler,
                logger,
                cancellationToken
            );

            await AddStreamConnection(connection, cancellationToken);
        }

        public async Task QueueMessageOnThisNode(StreamConnectionId connectionId,
            TOutgoingMessage message,
            CancellationToken cancellationToken)
        {
            logger.Debug("Sending {MessageType} message to connection {StreamConnectionId}",
                message.GetType().Name, connectionId);
            var connection = GetConnection(connectionId);

            // This is to check that ConnectionManager doesn't have a piece of shit leftover code that treats both as the same thing.
            if (connection is UnaryStreamConnection<TIncomingMessage, TOutgoingMessage>)
            {
                throw new InvalidOperationException(
                    $"Connection {connectionId} is a UnaryStreamConnection.");
            }

            try
            {
                await connection.QueueMessage(message, cancellationToken);
            }
            catch (Exception)
            {
                // Any failure, including cancellationToken firing while the queue is full, removes
                // the connection before the exception is rethrown.
                await RemoveConnection(connectionId, cancellationToken);
                throw;
            }
        }

        public async Task QueueMessage(StreamConnectionId connectionId, TOutgoingMessage message,
            CancellationToken cancellationToken)
        {
            // Parsed as !enabled || (exists && !AlwaysUseMessageBus). Toggle off: always local,
            // whether or not the connection is here. Toggle on, connection here,
            // AlwaysUseMessageBus false: local. Otherwise the bus path below, even for a local
            // connection when AlwaysUseMessageBus is true.
            if (!await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken) ||
                ConnectionExists(connectionId) && !AlwaysUseMessageBus)
            {
                await QueueMessageOnThisNode(connectionId, message, cancellationToken);
                return;
            }

            // Only reached with the toggle on; a connection unknown anywhere in the cluster throws
            // StreamConnectionNotFoundException instead of publishing.
            var connectionExists = await ConnectionExistsAnywhere(connectionId, cancellationToken);
            if (!connectionExists)
            {
                throw StreamConnectionNotFoundException.ForConnectionId(connectionId);
            }

            logger.Debug("Connection {StreamConnectionId} exists in cluster, sending to other nodes", connectionId);

            // The event carries the serialized message bytes and is published inside a unit of
            // work from the executor, labelled QueueMessage.
            await unitOfWorkExecutorProvider.GetExecutor().Execute<IMediator>(async (mediator, ct) =>
                {
                    await mediator.Publish(
                        new OutgoingCrossNodeGrpcMessageEvent<TIncomingMessage, TOutgoingMessage>(connectionId,
                            message.ToByteArray()), ct);
                }, cancellationToken,
                "QueueMessage");
        }

        public async Task TryQueueMessage(StreamConnectionId connectionId, TOutgoingMessage message,
            CancellationToken cancellationToken)
        {
            try
            {
                // Every exception, including StreamConnectionNotFoundException and cancellation,
                // is logged at Verbose level and swallowed.
                await QueueMessage(connectionId, message, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Verbose(ex, "Failed to queue message to connection {ConnectionId}", connectionId);
            }
        }
    }

    /// <summary>
    /// Thrown by QueueMessage when no node knows the connection; only created through
    /// ForConnectionId, which puts the id's value into the message.
    /// </summary>
    public sealed class StreamConnectionNotFoundException : Exception
    {
        public StreamConnectionId ConnectionId { get; }

        StreamConnectionNotFoundException(string message, StreamConnectionId connectionId) : base(message)
        {
            ConnectionId = connectionId;
        }

        public static StreamConnectionNotFoundException ForConnectionId(StreamConnectionId connectionId)
            => new StreamConnectionNotFoundException($"Failed to find connection to gRPC client '{connectionId.Value}'.", connectionId);
    }
}
