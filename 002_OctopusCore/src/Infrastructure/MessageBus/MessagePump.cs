/*
 * Runs a background loop that pulls pending message bus events for one handler type and runs each
 * one through that handler's pipeline. The constructor works out which event type names the
 * handler accepts and a consumer group id, which is the handler's full name plus the node name for
 * handlers that must run on every node. Start launches PumpMessages, which hands the transport a
 * callback through the backoff executor. The callback filters each event, then sends it to the
 * generic Dispatch, which traces and times the handler call. DisposeAsync cancels the shared token
 * source and waits for the loop before disposing that source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.MessageBus.Transports;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public sealed class MessagePump : IMessagePump
    {
        private readonly IMessageBusTransport transport;
        private readonly ILogger logger;
        private readonly IPipelineFactory pipelineFactory;
        private readonly Type handlerType;
        private readonly string[] messageTypesICareAbout;
        private readonly string consumerGroupId;
        private readonly bool isClusterWideEventHandler;
        private Task? messagePumpTask;
        /// <summary>
        /// Shared by the pump loop, its filtered exception handler and DisposeAsync, so disposal
        /// can cancel the loop and tell its own cancellation apart from others.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new();
        private readonly IExecutorWithBackoffPolicy executorWithBackoffPolicy;
        private readonly IMessageBusMetricProducer messageBusMetricProducer;
        private static readonly ActivitySource ActivitySource = new("Octopus.EventHandlers");

        public MessagePump(IMessageBusTransport transport,
                           ILogger logger,
                           IPipelineFactory pipelineFactory,
                           Type handlerType,
                           IServerNodeName serverNodeName,
                           IExecutorWithBackoffPolicy executorWithBackoffPolicy,
                           IMessageBusMetricProducer messageBusMetricProducer)
        {
            this.transport = transport;
            this.logger = logger;
            this.pipelineFactory = pipelineFactory;
            this.handlerType = handlerType;
            this.executorWithBackoffPolicy = executorWithBackoffPolicy;
            this.messageBusMetricProducer = messageBusMetricProducer;

            // Friendly names of the handled event types; they are matched by plain string equality
            // against each event's PayloadType.
            messageTypesICareAbout = handlerType.GetEventTypesForMessageBusHandler().Select(x => x.FriendlyName()).ToArray();
            consumerGroupId = handlerType.FullName;

            // Handlers for every node get a group id per node, for example "Ns.MyHandler" on node
            // "Node1" becomes "Ns.MyHandler-Node1". Other handlers share one group across the
            // cluster.
            isClusterWideEventHandler = this.handlerType.IsAssignableToOpenGeneric(typeof(IEventuallyHandleEventOnEveryNode<>));

            if (isClusterWideEventHandler)
            {
                consumerGroupId += "-" + serverNodeName.ServerNodeName;
            }
        }

        public void Start()
        {
            // The task is kept so DisposeAsync can await the loop's end after cancelling it.
            messagePumpTask = PumpMessages(cancellationTokenSource.Token);
        }

        private async Task PumpMessages(CancellationToken cancellationToken)
        {
            // Clears the caller's ambient activity so spans made by the long-running pump do not
            // become children of whatever was current when Start ran.
            Activity.Current = null;

            await executorWithBackoffPolicy.ExecuteRepeatedly(async ct =>
            {
                try
                {
                    await transport.DispatchPendingEventsFor(
                        consumerGroupId,
                        async (messageBusEvent, dispatchCancellationToken) =>
                        {
                            // Events marked cluster-wide only are skipped by every handler that is
                            // not a per-node handler, even when the type would match.
                            if (IsClusterWideOnlyEvent(messageBusEvent) && !isClusterWideEventHandler)
                            {
                                logger.Verbose("Ignoring event {SequenceNumber} of type {EventType} for {ConsumerGroupId} because it is cluster-wide only and this handler is not a cluster-wide handler",
                                               messageBusEvent.SequenceNumber,
                                               messageBusEvent.Payload.GetType().FriendlyName(),
                                               consumerGroupId);
                                return;
                            }

                            if (messageTypesICareAbout.Contains(messageBusEvent.PayloadType))
                            {
                                // Duration is recorded only when Dispatch returns. Handler
                                // failures are logged and swallowed inside Dispatch, so they are
                                // still timed, but cancellation and disposal exceptions skip the
                                // record.
                                var stopwatch = Stopwatch.GetTimestamp();
                                // The dynamic cast makes the runtime bind Dispatch with TEvent set
                                // to the payload's actual type, not the static type of Payload.
                                await Dispatch(messageBusEvent.SequenceNumber, (dynamic)messageBusEvent.Payload, messageBusEvent.Metadata, dispatchCancellationToken);
                                var elapsed = Stopwatch.GetElapsedTime(stopwatch);
                                messageBusMetricProducer.RecordMessageHandlerDuration(elapsed, consumerGroupId);
                            }
                            else
                            {
                                logger.Verbose("Ignoring event {SequenceNumber} of type {EventType} for {ConsumerGroupId}",
                                               messageBusEvent.SequenceNumber,
                                               messageBusEvent.Payload.GetType().FriendlyName(),
                                               consumerGroupId);
                            }
                        },
                        ct);
                }
                catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            },
            "Failed to pump events in the message bus for " + consumerGroupId,
            cancellationToken);

            logger.Debug("Message pump for {ConsumerGroupId} stopped.", consumerGroupId);
        }

        /// <summary>
        /// Starts a dispatch span and a separate root span for the handler, links them both ways,
        /// then runs the pipeline built for this handler and consumer group.
        /// </summary>
        async Task Dispatch<TEvent>(long sequenceNumber, TEvent e, IReadOnlyDictionary<string, object> metadata, CancellationToken cancellationToken) where TEvent : IEvent
        {
            try
            {
                var eventTypeName = e.GetType().FriendlyName();

                using var dispatchActivity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.MessageBus.StartActivity($"Dispatch {eventTypeName} to handler {handlerType.Name}", ActivityKind.Internal);

                dispatchActivity?.SetTag("octopus.event.type.name", eventTypeName);
                dispatchActivity?.SetTag("octopus.event_handler.type.name", handlerType.Name);

                // Clearing the ambient activity here makes the handler span a new root instead of
                // a child of the dispatch span. The links below join the two traces.
                Activity.Current = null;

                using var messageHandlerActivity = ActivitySource.StartActivity($"Invoking handler {handlerType.Name} for {eventTypeName}", ActivityKind.Internal);

                messageHandlerActivity?.SetTag("octopus.event.type.name", eventTypeName);
                messageHandlerActivity?.SetTag("octopus.event_handler.type.name", handlerType.Name);

                if (dispatchActivity != null && messageHandlerActivity != null)
                {
                    dispatchActivity.AddLink(new ActivityLink(messageHandlerActivity.Context));
                    messageHandlerActivity.AddLink(new ActivityLink(dispatchActivity.Context));
                }

                await pipelineFactory.BuildAndRun(
                    sequenceNumber,
                    e,
                    metadata,
                    consumerGroupId,
                    handlerType,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and disposal are rethrown so the general catch below does not
                // swallow them and they reach the filtered handlers in PumpMessages.
                throw;
            }
            catch (ObjectDisposedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures within the handlers themselves should don't bubble up, since the handler can't work, so just log and move on
                logger.Warning(ex, "An unhandled exception occurred while dispatching an event via the message bus: {Message}", ex.Message);
            }
        }

        private bool IsClusterWideOnlyEvent(MessageBusEvent messageBusEvent)
        {
            // True only when the key exists and holds a boxed bool true. A string "true" or a
            // missing key gives false.
            return messageBusEvent.Metadata.TryGetValue("ClusterWideOnly", out var result) && result is bool boolResult && boolResult;
        }

        public async ValueTask DisposeAsync()
        {
            // Order matters: cancel first, wait for the loop to finish, and only then dispose the
            // source whose token the loop still uses. If Start was never called, the task is null
            // and only the source is disposed.
            await cancellationTokenSource.CancelAsync();

            if (messagePumpTask != null) await messagePumpTask;

            cancellationTokenSource.Dispose();
        }
    }
}
