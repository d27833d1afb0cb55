/*
 * Runs one bidirectional gRPC stream as two background workers on one shared cancellation source:
 * a writer drains a bounded queue of outgoing messages onto the server stream, and a reader passes
 * each incoming message to the supplied handler. Callers construct it, call StartMessageWorkers
 * once, queue messages with QueueMessage and finish with WaitForCompletion or DisposeAsync.
 * Cancelling the shared source stops both workers and, through CancellationCleanup, closes the
 * queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Grpc.Core;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream
{
    public class GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> : IAsyncDisposable
        where TIncomingMessage : Google.Protobuf.IMessage
        where TOutgoingMessage : Google.Protobuf.IMessage
    {
        public StreamConnectionId ConnectionId { get; }

        private GrpcStreamConnectionStatus status;

        public GrpcStreamConnectionStatus Status
        {
            get => status;
            // Raises OnStatusChanged on every assignment, even an unchanged value; the
            // constructor's Initialized reaches no handler because the callback can only be set
            // afterwards.
            private set
            {
                status = value;
                OnStatusChanged?.Invoke(value);
            }
        }

        public Action<GrpcStreamConnectionStatus>? OnStatusChanged { get; set; }

        private readonly IAsyncStreamReader<TIncomingMessage> incomingMessageStream;
        private readonly IServerStreamWriter<TOutgoingMessage> outgoingMessageStream;
        private readonly HandleIncomingMessage<TIncomingMessage> incomingMessageHandler;
        private readonly CancellationTokenSource workerCancellationTokenSource;
        private readonly Channel<TOutgoingMessage> outgoingMessageChannel;
        private Task? messageWriterWorkerTask;
        private Task? messageReaderWorkerTask;
        protected readonly ILogger Logger;

        public GrpcStreamConnection(StreamConnectionId connectionId,
            IAsyncStreamReader<TIncomingMessage> incomingMessageStream,
            IServerStreamWriter<TOutgoingMessage> outgoingMessageStream,
            HandleIncomingMessage<TIncomingMessage> incomingMessageHandler,
            ILogger logger,
            CancellationToken workerCancellationToken)
        {
            ConnectionId = connectionId;
            Status = GrpcStreamConnectionStatus.Initialized;
            this.incomingMessageStream = incomingMessageStream;
            this.outgoingMessageStream = outgoingMessageStream;
            this.incomingMessageHandler = incomingMessageHandler;
            Logger = logger;
            // Linked source: cancelling the caller's token stops the workers, while cancelling
            // this source from WaitForCompletion or DisposeAsync leaves the caller's token
            // untouched.
            workerCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(workerCancellationToken);
            // Capacity 5 with the default wait mode: once five messages are pending, QueueMessage
            // waits until the writer worker takes one.
            outgoingMessageChannel = Channel.CreateBounded<TOutgoingMessage>(new BoundedChannelOptions(5));
            // Registered after the channel exists because the callback completes it; an already
            // cancelled token runs the callback at once.
            workerCancellationTokenSource.Token.Register(CancellationCleanup);
        }


        /// <summary>
        /// Waits while the queue is full; throws when cancellationToken fires or once
        /// CancellationCleanup has completed the channel.
        /// </summary>
        public async Task QueueMessage(TOutgoingMessage message, CancellationToken cancellationToken)
        {
            await outgoingMessageChannel.Writer.WriteAsync(message, cancellationToken);
        }

        public void StartMessageWorkers()
        {
            // Workers start only once; a second call throws instead of adding another reader on
            // the same stream.
            if (messageReaderWorkerTask is not null || messageWriterWorkerTask is not null)
            {
                throw new InvalidOperationException("Message workers have already been started");
            }

            messageWriterWorkerTask = MessageWriterWorker(workerCancellationTokenSource.Token);
            messageReaderWorkerTask = MessageReaderWorker(workerCancellationTokenSource.Token);
            Status = GrpcStreamConnectionStatus.Active;
        }

        private async Task MessageWriterWorker(CancellationToken cancellationToken)
        {
            await CreateMessageWorker(async ct =>
            {
                // Ends when the token is cancelled, handled in CreateMessageWorker, or when a
                // completed channel has been drained.
                await foreach (var message in outgoingMessageChannel.Reader.ReadAllAsync(ct))
                {
                    try
                    {
                        Logger.Debug(
                            "Writing message to outgoing message stream({StreamConnectionId}) for message type {MessageType}, Pending messages to send {OutgoingMessageChannelCount}",
                            ConnectionId, typeof(TOutgoingMessage).Name,
                            outgoingMessageChannel.Reader.Count);
                        await outgoingMessageStream.WriteAsync(message, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // isn't really an error, do nothing
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex,
                            "Unhandled exception caught in MessageWriterWorker(ConnectionId: {StreamConnectionId}) for message type {MessageType}",
                            ConnectionId, typeof(TOutgoingMessage).Name);
                    }
                }
            }, cancellationToken);
        }

        private async Task MessageReaderWorker(CancellationToken cancellationToken)
        {
            await CreateMessageWorker(async ct =>
            {
                // The client ending its request stream finishes this loop normally, completing the
                // reader task and releasing WaitForCompletion.
                await foreach (var message in incomingMessageStream.ReadAllAsync(ct))
                {
                    // Handler exceptions, cancellation included, are logged and the next message
                    // is read, so one bad message does not end the stream.
                    try
                    {
                        Logger.Debug(
                            "Reading incoming message({StreamConnectionId}) for message type {MessageType}",
                            ConnectionId, typeof(TIncomingMessage).Name);
                        await incomingMessageHandler(message, ct);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex,
                            "Unhandled exception caught in MessageReaderWorker(ConnectionId: {StreamConnectionId}) for message type {MessageType}",
                            ConnectionId, typeof(TIncomingMessage).Name);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Decides how a worker task ends: cancellation and IO errors are quiet only when this
        /// connection's token was cancelled, RpcException faults the task after logging, and
        /// anything else, including those two without a cancelled token, is logged and the task
        /// completes normally.
        /// </summary>
        private async Task CreateMessageWorker(Func<CancellationToken, Task> func,
            CancellationToken cancellationToken)
        {
            try
            {
                await func(cancellationToken);
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                Logger.Debug(ex, "Message worker cancelled for ConnectionId: {StreamConnectionId}", ConnectionId);
            }
            catch (System.IO.IOException ex) when (cancellationToken.IsCancellationRequested)
            {
                Logger.Debug(ex, "Message worker ended due to client disconnect for ConnectionId: {StreamConnectionId}",
                    ConnectionId);
            }
            catch (RpcException ex)
            {
                Logger.Error(ex,
                    "RPC exception caught in MessageWorker(ConnectionId: {StreamConnectionId}) {Message}",
                    ConnectionId, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex,
                    "Unhandled exception caught in MessageWorker(ConnectionId: {StreamConnectionId}) {Message}",
                    ConnectionId, ex.Message);
            }
        }

        /// <summary>
        /// Returns when either worker finishes, then cancels so the other stops; Task.WhenAny does
        /// not rethrow a faulted worker's RpcException. With no workers started both placeholders
        /// are complete, so it cancels at once.
        /// </summary>
        public async Task WaitForCompletion()
        {
            await Task.WhenAny(
                messageReaderWorkerTask ?? Task.CompletedTask,
                messageWriterWorkerTask ?? Task.CompletedTask
            );
            
            // Tasks have completed and make sure the workers are cancelled and thus cleanup will happen in registered callback
            await workerCancellationTokenSource.CancelAsync();
        }

        public async ValueTask DisposeAsync()
        {
            Logger.Debug("Disposing stream connection({StreamConnectionId})", ConnectionId);
            // Cancelling first makes the workers stop, so WaitForCompletion returns promptly and
            // its own second cancel has no further effect.
            await workerCancellationTokenSource.CancelAsync();
            await WaitForCompletion();
            Status = GrpcStreamConnectionStatus.Disposed;
        }

        /// <summary>
        /// TryComplete so repeated completion does not throw; afterwards every QueueMessage call
        /// fails with the channel closed.
        /// </summary>
        private void CancellationCleanup()
        {
            outgoingMessageChannel.Writer.TryComplete();
        }
    }
}
