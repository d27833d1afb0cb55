/*
 * Collects metadata about one incoming NServiceBus message as pipeline steps pass through it, and
 * turns it into OpenTelemetry tags, Serilog properties and duration metrics. Capture methods are
 * called from the physical, logical and handler-invocation stages. Header values are only filled
 * while still null, so the first stage to see a value sets it. GenerateOTelTags builds the tag set
 * used when an activity starts and again on error. RecordMessageEnd is meant to run last, after
 * the timestamps are captured, because it derives the timings, writes one summary log entry and
 * sets the final activity tags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;
using NServiceBus;
using NServiceBus.Extensibility;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.CoreUtilities.Extensions;
using Serilog;
using Serilog.Core;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging
{
    // Captures metadata about payloads processed by NServiceBus.
    // This is added to the NServiceBus pipeline's context and used to log details about the message.
    public class ServiceBusTraceContext : ILogEventEnricher
    {
        /// <summary>
        /// Filled by the two RecordPublishedOrSentMessage overloads. At message end it is logged as
        /// a destructured list and, when non-empty, joined into one comma-separated activity tag.
        /// </summary>
        private readonly List<MessageTypeAndId> publishedOrSentMessages = new();
        /// <summary>
        /// Each key keeps only its first non-blank value. Entries become activity tags and
        /// end-of-message log properties, and Enrich also copies those whose key is in
        /// CommonTagKeys.
        /// </summary>
        private readonly Dictionary<string, string> domainData = new();

        // ID that can be used to split incoming two messages in a process log.
        // Moves between handlers as part of the context so when written to the process log we know what to turn into its own row.
        public string MessageInvocationId { get; } = Guid.NewGuid().ToString();

        public string? CorrelationId { get; private set; }
        public string? MessageId { get; private set; }
        public string? ConversationId { get; private set; }
        public string? Retries { get; private set; }
        public string? SagaId { get; private set; }
        public string? MessageType { get; private set; }
        public string? MessageHandler { get; private set; }
        public string? EndpointName { get; private set; }

        public void RecordPublishedOrSentMessage(object message, string messageId) => publishedOrSentMessages.Add(new MessageTypeAndId(message.GetType().Name, messageId));
        /// <summary>
        /// Delayed sends use a separate entry type carrying the extra delayed id, but share the
        /// same list and ordering.
        /// </summary>
        public void RecordPublishedOrSentMessage(object message, string messageId, string delayedMessageId) => publishedOrSentMessages.Add(new MessageTypeAndIdForDelayed(message.GetType().Name, messageId, delayedMessageId));

        public IReadOnlyDictionary<string, string> DomainData => domainData;
        public DateTimeOffset? SentAt { get; private set; }
        public DateTimeOffset? DeliverAt { get; private set; }
        public DateTimeOffset? DequeuedAt { get; private set; }
        public DateTimeOffset? StartedAt { get; private set; }
        public DateTimeOffset? CompletedAt { get; private set; }
        public Exception? Error { get; private set; }

        public void CaptureFromIncomingPhysicalContext(IIncomingPhysicalMessageContext incomingContext)
        {
            CaptureHeaderValues(incomingContext.MessageHeaders);
        }

        public void CaptureFromIncomingLogicalContext(IIncomingLogicalMessageContext incomingContext)
        {
            CaptureHeaderValues(incomingContext.MessageHeaders);
            CaptureMessageType(incomingContext.Message.MessageType.Name);
        }

        public void CaptureFromInvokeContext(IInvokeHandlerContext invokeContext)
        {
            CaptureHeaderValues(invokeContext.MessageHeaders);
            // Unlike the header values, message type and handler are overwritten on every call, so
            // the latest invocation's values are the ones logged.
            CaptureMessageType(invokeContext.MessageMetadata.MessageType.Name);
            CaptureHandler(invokeContext.MessageHandler.HandlerType.Name);
        }

        /// <summary>
        /// Messages that are not of type T are ignored, and the selector isn't called once the key
        /// exists. A blank result stores nothing, so a later message can still fill the key; for
        /// example, a selector returning " " leaves the key free.
        /// </summary>
        public void CaptureNonEmptyDomainData<T>(object message, string key, Func<T, string> valueSelector)
        {
            if (!domainData.ContainsKey(key) && message is T typedMessage)
            {
                var value = valueSelector(typedMessage);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    domainData.Add(key, value);
                }
            }
        }

        public void CaptureEndpointName(string endpointName)
        {
            EndpointName = endpointName;
        }

        /// <summary>
        /// The ??= and HasValue checks make the first non-null header win. If the physical stage
        /// captured MessageId "a", a later stage whose headers hold "b" leaves it at "a", while a
        /// header missing earlier can still be filled later.
        /// </summary>
        void CaptureHeaderValues(IReadOnlyDictionary<string, string> headers)
        {
            CorrelationId ??= headers.GetValueOrDefault(Headers.CorrelationId);
            MessageId ??= headers.GetValueOrDefault(Headers.MessageId);
            ConversationId ??= headers.GetValueOrDefault(Headers.ConversationId);
            Retries ??= headers.GetValueOrDefault(Headers.DelayedRetries);
            SagaId ??= headers.GetValueOrDefault(Headers.SagaId);

            if (!SentAt.HasValue && headers.TryGetValue(Headers.TimeSent, out var sentAt))
                SentAt = DateTimeOffsetHelper.ToDateTimeOffset(sentAt);

            // The delivery time header is read by its literal name. RecordMessageEnd prefers it
            // over SentAt when measuring time in queue.
            if (!DeliverAt.HasValue && headers.TryGetValue("NServiceBus.DeliverAt", out var deliverAt))
                DeliverAt = DateTimeOffsetHelper.ToDateTimeOffset(deliverAt);
        }

        void CaptureMessageType(string messageType) => MessageType = messageType;
        void CaptureHandler(string messageHandler) => MessageHandler = messageHandler;
        public void CaptureDequeuedTime(DateTimeOffset dequeuedAt) => DequeuedAt = dequeuedAt;
        public void CaptureStarted(DateTimeOffset startedAt) => StartedAt = startedAt;
        public void CaptureCompleted(DateTimeOffset completedAt) => CompletedAt = completedAt;

        /// <summary>
        /// AttachTags regenerates the tags so values captured after the activity started, such as
        /// handler and domain data, also appear on the failed activity. The error is stored even
        /// when there is no activity.
        /// </summary>
        public void CaptureAndHandleError(Activity? activity, Exception error)
        {
            if (activity is not null)
            {
                AttachTags(activity);
                activity.SetStatus(ActivityStatusCode.Error, error.ToString());
                activity.AddException(error);
            }

            CaptureError(error);
        }

        void CaptureError(Exception error) => Error = error;

        /// <summary>
        /// Invocation id, message type, handler, correlation id, message id and endpoint name are
        /// always added, even when null. Conversation, retries and saga only appear when non-blank,
        /// and timestamps only when set, as Unix milliseconds. Domain keys must differ from the
        /// keys added here, since Dictionary.Add throws on a duplicate key.
        /// </summary>
        public Dictionary<string, object?> GenerateOTelTags()
        {
            var tags = new Dictionary<string, object?>();
            tags.Add(ActivityTags.ServiceBusMessageInvocationId, MessageInvocationId);
            tags.Add(ActivityTags.NServicebusIncomingMessageType, MessageType);
            tags.Add(ActivityTags.NServicebusMessageHandler, MessageHandler);

            tags.Add(ActivityTags.NServicebusCorrelationId, CorrelationId);
            tags.Add(ActivityTags.NServicebusMessageId, MessageId);
            tags.Add(ActivityTags.ServiceBusEndpointName, EndpointName);
            if (!string.IsNullOrWhiteSpace(ConversationId))
                tags.Add(ActivityTags.NServicebusConversationId, ConversationId);
            if (!string.IsNullOrWhiteSpace(Retries))
                tags.Add(ActivityTags.NServicebusRetries, Retries);
            if (!string.IsNullOrWhiteSpace(SagaId))
                tags.Add(ActivityTags.NServicebusSagaId, SagaId);

            if (DeliverAt.HasValue)
                tags.Add(ActivityTags.NServiceBusDeliverAt, DeliverAt.Value.ToUnixTimeMilliseconds());
            if (SentAt.HasValue)
                tags.Add(ActivityTags.NServiceBusSentAt, SentAt.Value.ToUnixTimeMilliseconds());
            if (DequeuedAt.HasValue)
                tags.Add(ActivityTags.NServiceBusDequeuedAt, DequeuedAt.Value.ToUnixTimeMilliseconds());

            foreach (var domainTag in DomainData)
                tags.Add(domainTag.Key, domainTag.Value);
            return tags;
        }

        /// <summary>
        /// SetTag replaces existing values by key, and a null value removes that tag from the
        /// activity.
        /// </summary>
        public void AttachTags(Activity activity)
        {
            var tags = GenerateOTelTags();

            foreach (var tag in tags)
                activity.SetTag(tag.Key, tag.Value);
        }

        /// <summary>
        /// Keys shared with the handler activity context and with every enriched log event. Several
        /// of them are only produced here when present as domain data keys.
        /// </summary>
        private static readonly IReadOnlyCollection<string> CommonTagKeys = new HashSet<string>
        {
            ActivityTags.CorrelationId,
            ActivityTags.ServerTaskId,
            ActivityTags.ResilientExecutionsProcessExecutionId,
            ActivityTags.NServicebusCorrelationId,
            ActivityTags.NServicebusConversationId,
            ActivityTags.NServicebusIncomingMessageType,
            ActivityTags.NServicebusMessageHandler
        };

        /// <summary>
        /// Does nothing without a current handler activity context. Only non-null values whose key
        /// is common are copied, as strings, so fields not captured yet are skipped.
        /// </summary>
        public void AddMissingCommonTagsToServiceBusOtelContext()
        {
            var currentContext = HandlerActivityContext.Current;
            if (currentContext is null)
                return;

            var tags = GenerateOTelTags();
            foreach (var (key, value) in tags)
            {
                if (value is not null && CommonTagKeys.Contains(key))
                {
                    currentContext.AddTag(key, value.ToString());
                }
            }
        }

        /// <summary>
        /// Example timings: SentAt 10:00:00.000, DequeuedAt 10:00:02.000, StartedAt 10:00:02.500
        /// and CompletedAt 10:00:03.000 give time 2000 ms, queueWaitTime 500 ms, processingTime
        /// 1000 ms and handlerTime 500 ms. Each timing is null unless both of its timestamps are
        /// set.
        /// </summary>
        public void RecordMessageEnd(ILogger logger, Activity? activity, ServiceBusMetricProducer metricProducer)
        {
            logger = logger.ForContext<ServiceBusTraceContext>();

            // Using DeliverAt when present keeps a deliberate delivery delay out of the queue
            // time.
            var deliveredAt = DeliverAt ?? SentAt;
            var time = deliveredAt.HasValue && DequeuedAt.HasValue
                ? (DequeuedAt - deliveredAt)
                : null;
            // This value is reported as lock wait, while time above is reported as DB queue wait,
            // in the log, metrics and tags alike.
            var queueWaitTime = StartedAt.HasValue && DequeuedAt.HasValue
                ? (StartedAt - DequeuedAt)
                : null;
            var processingTime = CompletedAt.HasValue && DequeuedAt.HasValue
                ? (CompletedAt - DequeuedAt)
                : null;
            var handlerTime = CompletedAt.HasValue && StartedAt.HasValue
                ? (CompletedAt - StartedAt)
                : null;

            // ForContext(this) attaches this object as an enricher. The final argument asks
            // Serilog to destructure the published-or-sent list rather than log it as a string.
            logger = logger
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ServiceBusProcessing)
                .ForContext(this)
                .ForContextIfNotNull(nameof(SentAt), SentAt)
                .ForContextIfNotNull(nameof(DeliverAt), DeliverAt)
                .ForContextIfNotNull(nameof(DequeuedAt), DequeuedAt)
                .ForContextIfNotNull(nameof(StartedAt), StartedAt)
                .ForContextIfNotNull(nameof(CompletedAt), CompletedAt)
                .ForContext(ActivityTags.NServicebusIncomingMessageType, MessageType)
                .ForContext(ActivityTags.NServicebusMessageHandler, MessageHandler)
                .ForContext(ActivityTags.ServiceBusEndpointName, EndpointName)
                .ForContext(ActivityTags.NServicebusRetries, Retries)
                .ForContext(ActivityTags.NServicebusSagaId, SagaId)
                .ForContext(ActivityTags.ResilientExecutionsPublishedOrSentMessages, publishedOrSentMessages, true);

            foreach (var tag in DomainData)
                logger = logger.ForContext(tag.Key, tag.Value);

            // Both branches use the same template, so properties line up whether the message
            // succeeded (Information) or failed (Warning with the exception). The long? casts
            // truncate to whole milliseconds and log null when a timing is missing.
            if (Error == null)
                logger.Information("Message {IncomingMessageType} handled in {ProcessingTimeMs}ms after {DbQueueWaitTimeMs}ms in queue. {LockWaitTimeMs}ms waiting for lock, {HandlerTimeMs}ms in {MessageHandler} handler.",
                    MessageType,
                    (long?)processingTime?.TotalMilliseconds,
                    (long?)time?.TotalMilliseconds,
                    (long?)queueWaitTime?.TotalMilliseconds,
                    (long?)handlerTime?.TotalMilliseconds,
                    MessageHandler);
            else
                logger.Warning(Error, "Message {IncomingMessageType} failed in {ProcessingTimeMs}ms after {DbQueueWaitTimeMs}ms in queue. {LockWaitTimeMs}ms waiting for lock, {HandlerTimeMs}ms in {MessageHandler} handler.",
                    MessageType,
                    (long?)processingTime?.TotalMilliseconds,
                    (long?)time?.TotalMilliseconds,
                    (long?)queueWaitTime?.TotalMilliseconds,
                    (long?)handlerTime?.TotalMilliseconds,
                    MessageHandler);

            // Durations go to metrics only when all three are known, so partial timings are never
            // recorded. Processing time is not sent as a metric.
            if (handlerTime.HasValue && time.HasValue && queueWaitTime.HasValue)
            {
                metricProducer.RecordDuration("Handler Time", handlerTime.Value);
                metricProducer.RecordDuration("Queue Wait Time", time.Value);
                metricProducer.RecordDuration("Lock Wait Time", queueWaitTime.Value);
            }
            // Set the searchable key/value pairs
            activity?.SetTag(ActivityTags.NServicebusIncomingMessageType, MessageType);
            activity?.SetTag(ActivityTags.NServicebusMessageHandler, MessageHandler);
            if (activity is not null && CompletedAt.HasValue)
                activity.SetTag(ActivityTags.NServiceBusCompletedAt, CompletedAt.Value.ToUnixTimeMilliseconds());
            if (activity is not null && StartedAt.HasValue)
                activity.SetTag(ActivityTags.NServiceBusStartedAt, StartedAt.Value.ToUnixTimeMilliseconds());

            // Set timings
            if (time.HasValue)
                activity?.SetTag(ActivityTags.NServiceBusDbQueueWaitTime, time.Value.TotalMilliseconds);
            // Tags keep fractional milliseconds, unlike the truncated values in the log entry
            // above.
            if (queueWaitTime.HasValue)
                activity?.SetTag(ActivityTags.NServiceBusLockWaitTime, queueWaitTime.Value.TotalMilliseconds);
            if (handlerTime.HasValue)
                activity?.SetTag(ActivityTags.NServiceBusHandlerTime, handlerTime.Value.TotalMilliseconds);
            if (processingTime.HasValue)
                activity?.SetTag(ActivityTags.NServiceBusProcessingTime, processingTime.Value.TotalMilliseconds);

            if (publishedOrSentMessages.Count > 0)
            {
                activity?.SetTag(ActivityTags.ResilientExecutionsPublishedOrSentMessages, publishedOrSentMessages.Select(m => m.ToString()).StringJoin(", "));
            }
        }
        /// <summary>
        /// AddPropertyIfAbsent leaves any property the event already has untouched. Null captured
        /// values still create a null property. Among domain data, only keys in CommonTagKeys are
        /// added here; the rest appear only in the end-of-message entry.
        /// </summary>
        public void Enrich(Serilog.Events.LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Add common tags
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusMessageId, MessageId, false));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.ServiceBusMessageInvocationId, MessageInvocationId, false));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusCorrelationId, CorrelationId, false));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusConversationId, ConversationId, false));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusIncomingMessageType, MessageType, false));
            foreach (var tagKey in CommonTagKeys)
            {
                if (DomainData.TryGetValue(tagKey, out var tag))
                {
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(tagKey, tag, false));
                }
            }
        }
    }
}
