using System;
using System.Collections.Generic;
using System.Diagnostics;
using NServiceBus;
using NServiceBus.Extensibility;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging;

/// <summary>
/// Captures contextual information about a message in some way so that we can generate meaningful
/// logs and otel tracing information.  Generally this class gets used at
/// 1.  Incoming pipeline context to capture switch controlled information like a traceId or
///     correlationId that we need to attach to the message once we start processing it.
/// 2.  Invoke pipeline context to capture the String message type that gets used in Otel naming and Logging context.
///     NOTE: This effectively means when people changed their message name (like saga end messages) to add data
///         that it can effect the existing Otel naming scheme so it's important to use this to capture the name.
///         Ideally this will not change over time, just the serialization used.
/// 3.  Message handling to capture processing results (success/fail) times (incoming) queued, started and completed
///     and generate Otel data for the processing pipeline invocation.
/// 4.  The Lease consumers because by their very nature they stand outside the normal pipeline, and it would be difficult (if possible at all)
///     to put this into the standard pipelines. For these guys we'll capture all the details from the message and create the Otel data and if needed
///     the metrics for them.
///
/// The idea with this is over time the MessageBusTraceContext will be injected into each MessageHandler for the purposes
/// of adding any useful details/context/meta tagging that you would need to use to explain how
/// a message was handled and processed.
/// </summary>
public class MessageBusTraceContext : ILogEventEnricher
{
    /// <summary>
    /// NServiceBus correlation id use to join multiple distinct (incoming) message handling
    /// back up to one logical thing.  Will also be attached to logs with the key NServicebus.CorrelationId
    /// </summary>
    public string? CorrelationId { get; private set; }

    /// <summary>
    /// NServiceBus message id used to uniquely identify _this_ incoming message
    /// Will also be attached to logs with the key NServicebus.MessageId
    /// </summary>
    public string? MessageId { get; private set; }

    /// <summary>
    /// NServiceBus unique identifier used to track multiple (in and out) related message handlers together
    /// Will also be attached to logs with the key NServicebus.ConversationId
    /// </summary>
    public string? ConversationId { get; private set; }


    /// <summary>
    /// If a message is retrying we'll log how many retries it has done before succeeding or failing again
    /// Will also be attached to logs with the key NServicebus.Retries
    /// </summary>
    public string? Retries { get; private set; }

    /// <summary>
    /// If this is a saga found/not found then we'll log this id.
    /// Will also be attached to logs with the key NServicebus.SagaId
    /// </summary>
    public string? SagaId { get; private set; }

    /// <summary>
    /// The type of the _incoming_ message.  To include in the logging with the key NServiceBus.IncomingMessageType
    /// Will also be attached to logs with the key NServicebus.IncomingMessageType
    /// </summary>
    public string? MessageType { get; private set; }

    /// <summary>
    /// Additional domain specific data that we want to attach to a message.  Could be process ids or ProjectId's etc.
    /// </summary>
    public IReadOnlyDictionary<string, string> DomainData => domainData;

    /// <summary>
    /// The time when a message was sent to the queue. Generally corresponds to the NServiceBus.TimeSent message header
    /// </summary>
    public DateTimeOffset? SentAt { get; private set; }


    /// <summary>
    /// The time when a message can be delivered. This will be used for any deferred messages.
    /// </summary>
    public DateTimeOffset? DeliverAt { get; private set; }

    /// <summary>
    /// The time when a message was _removed_ from the queue for processing.  Probably corresponds to when the database
    /// transaction ended (same ones as at SentAt) if we're using a transactional queue.  This allows us to calculate
    /// how long this message was just waiting sitting in the queue.
    /// </summary>
    public DateTimeOffset? DequeuedAt { get; private set; }

    /// <summary>
    /// The time when a message actually comes out of the queue to be processed/started.  If we're using some kind of
    /// concurrent handling pattern then this might differ quite a bit from DequeuedAt because that message
    /// might be "dequeued" but waiting its turn for processing based on handling concurrency limits.  Probably this is
    /// where we also take a database lock to prevent processing on multiple nodes.
    /// </summary>
    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>
    /// The time when a message stopped being processed.  There is no guarantee that this is success we should log
    /// failed/cancelled times too and calculate the duration of time the system comes up with.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; private set; }


    /// <summary>
    /// If a message handled it should capture the processing error/log the stack trace and exception details to help with analyzing the log and event.
    /// </summary>
    public Exception? Error { get; private set; }

    /// <summary>
    /// Unique id of this message invocation, used to join up service bus messages with their activities and logs.
    /// </summary>
    public string MessageInvocationId { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// The first value captured for a key is kept, and later captures for the same key are ignored.
    /// </summary>
    readonly Dictionary<string, string> domainData = new();

    public MessageBusTraceContext()
    {
    }

    /// <summary>
    /// Attach information captured at the Incoming context.  Generally this is anything NServiceBus maintains
    /// in the context of processing rather than on a specific message.
    /// </summary>
    /// <param name="incomingContext">NServiceBus pipeline incoming message context</param>
    public void CaptureFromIncomingPhysicalContext(IIncomingPhysicalMessageContext incomingContext)
    {
        CaptureHeaderValues(incomingContext.MessageHeaders);
    }

    /// <summary>
    /// Attach information about an an incoming message.  This means any message unpacked in the pipeline.
    /// </summary>
    /// <param name="incomingContext">NServiceBus pipeline incoming message context.</param>
    public void CaptureFromIncomingLogicalContext(IIncomingLogicalMessageContext incomingContext)
    {
        CaptureHeaderValues(incomingContext.MessageHeaders);
        // The incoming logical context sets the message type. A later invoke-context capture
        // overwrites it, so the name of the handled message wins.
        CaptureMessageType(incomingContext.Message.MessageType.Name);
    }

    /// <summary>
    /// Attach information captured at the InvokeContext.  This means any information about messages
    /// that are being returned into a concrete instance.
    /// </summary>
    /// <param name="invokeContext">NServiceBus pipeline invoke message context.</param>
    public void CaptureFromInvokeContext(IInvokeHandlerContext invokeContext)
    {
        CaptureHeaderValues(invokeContext.MessageHeaders);
        CaptureMessageType(invokeContext.MessageMetadata.MessageType.Name);
    }

    /// <summary>
    /// Adds a value only when the message implements T, the key is new and the value is not blank.
    /// Blank or null values leave the key free for a later message.
    /// </summary>
    public void CaptureNonEmptyDomainData<T>(object message, string key, Func<T, string?> valueSelector)
    {
        if (!domainData.ContainsKey(key) && message is T typedMessage)
        {
            var value = valueSelector(typedMessage);
            if (!string.IsNullOrWhiteSpace(value))
                domainData.Add(key, value);
        }
    }

    void CaptureHeaderValues(IReadOnlyDictionary<string, string> headers)
    {
        // Each header is kept from the first context that has it, because ??= only fills null.
        // Later pipeline stages cannot overwrite these values.
        CorrelationId ??= headers.GetValueOrDefault(Headers.CorrelationId);
        MessageId ??= headers.GetValueOrDefault(Headers.MessageId);
        ConversationId ??= headers.GetValueOrDefault(Headers.ConversationId);
        Retries ??= headers.GetValueOrDefault("NServiceBus.Retries");
        SagaId ??= headers.GetValueOrDefault(NServiceBus.Headers.SagaId);

        // Timestamps follow the same first-one-wins rule. An absent header leaves the value null.
        if (!SentAt.HasValue
            && headers.TryGetValue(Headers.TimeSent, out var sentAtString))
            SentAt = DateTimeOffsetHelper.ToDateTimeOffset(sentAtString);

        if (!DeliverAt.HasValue
            && headers.TryGetValue("NServiceBus.DeliverAt", out var deliverAtString))
            DeliverAt = DateTimeOffsetHelper.ToDateTimeOffset(deliverAtString);
    }

    void CaptureMessageType(string messageType)
    {
        // Unlike the header values, this always replaces the earlier value.
        MessageType = messageType;
    }

    public void CaptureDequeuedTime(DateTimeOffset dequeuedAt)
    {
        DequeuedAt = dequeuedAt;
    }

    public void CaptureStarted(DateTimeOffset startedAt)
    {
        StartedAt = startedAt;
    }

    public void CaptureCompleted(DateTimeOffset completedAt)
    {
        CompletedAt = completedAt;
    }

    void CaptureError(Exception error)
    {
        Error = error;
    }

    /// <summary>
    /// When there is an error we should add errors, make new activity events/messages etc.  Everything related to error handling should be done here.
    /// </summary>
    public void CaptureAndHandleError(Activity? activity, Exception error)
    {
        // Tags are attached before the error status, so a failed activity still carries the
        // message context. With no activity, only the error is recorded.
        if (activity is not null)
        {
            AttachTags(activity);
            activity.SetStatus(ActivityStatusCode.Error, error.ToString());
            activity.AddException(error);
        }

        CaptureError(error);
    }

    public Dictionary<string, object?> GenerateOTelTags()
    {
        // These four tags are always present, even when null. Conversation, retries and saga tags
        // are added only when not blank.
        var tags = new Dictionary<string, object?>
        {
            // always add the message invocation id for service bus so we can join up the service bus messages and trigger activities
            { ActivityTags.ServiceBusMessageInvocationId, MessageInvocationId },
            { ActivityTags.NServicebusIncomingMessageType, MessageType },
            { ActivityTags.NServicebusCorrelationId, CorrelationId },
            { ActivityTags.NServicebusMessageId, MessageId }
        };

        if (!string.IsNullOrWhiteSpace(ConversationId))
            tags.Add(ActivityTags.NServicebusConversationId, ConversationId);
        if (!string.IsNullOrWhiteSpace(Retries))
            tags.Add(ActivityTags.NServicebusRetries, Retries);
        if (!string.IsNullOrWhiteSpace(SagaId))
            tags.Add(ActivityTags.NServicebusSagaId, SagaId);

        // Add throws if a domain data key matches one of the tags above.
        foreach (var r in DomainData)
            tags.Add(r.Key, r.Value);

        return tags;
    }

    public void AttachTags(Activity activity)
    {
        var tags = GenerateOTelTags();
        foreach (var (key, value) in tags)
            activity.AddTag(key, value);
    }

    /// <summary>
    /// Centered special logging at the end of a message pipeline.  Since we can make assumptions we can make this logging incredibly useful
    /// and contextual for anyone who needs to really dig down and analyze messages.  Logs some of the processing timings along with the message type and important headers.
    /// </summary>
    /// <param name="logger">A logger to attach the messages pipeline context to.  Generally produced by the IServiceLocator from autofac, but could be created by Structure logger static too.</param>
    public void LogMessageEnd(ILogger logger)
    {
        // All four timings are needed to work out the three durations. Without them, one warning
        // is written and nothing more is logged.
        logger = logger.ForContext<MessageBusTraceContext>();

        // Don't spend ages figuring out the message context and bail early if we don't have sufficient timings, warn people that we should have timings
        if (!SentAt.HasValue || !DequeuedAt.HasValue || !StartedAt.HasValue || !CompletedAt.HasValue)
        {
            logger.Warning("Message context logging requires timings for at least sent, dequeued, started, and completed.  We have {@Timings}", this);
            return;
        }

        // For a deferred message, lag runs from delivery time, not send time. Sent 10:00 and
        // deliver 10:05, then dequeued 10:06, gives a lag of 1 minute rather than 6.
        var deliverAt = DeliverAt ?? SentAt.Value; // For the original message, we should calculate the lag based on when the message was delivered
        var lagTime = DequeuedAt.Value - deliverAt;
        // Waiting for lock if we have any processing limitations
        var waitTime = StartedAt.Value - DequeuedAt.Value;
        // Spend on actual message processing
        var processingTime = CompletedAt.Value - StartedAt.Value;

        // Attach as many fields as "logical/standard" fields to the log as possible, with useful names for ELK
        logger = logger.ForContext(this)
            .ForContext("SentAt", SentAt, false)
            .ForContext("DeliverAt", DeliverAt, false)
            .ForContext("DequeuedAt", DequeuedAt, false)
            .ForContext("StartedAt", StartedAt, false)
            .ForContext("CompletedAt", CompletedAt, false)
            .ForContext(ActivityTags.NServicebusIncomingMessageType, MessageType, false)
            .ForContext(ActivityTags.NServicebusRetries, Retries, false)
            .ForContext(ActivityTags.NServicebusSagaId, SagaId, false);

        // For each domain data item add it to the log context.
        foreach (var d in DomainData)
        {
            // Each domain data key becomes its own log property.
            logger = logger.ForContext(d.Key, d.Value, false);
        }

        // If we have an error then log as a warning and attach the exception
        if (Error != null)
        {
            // A failure is logged at Warning level with the exception attached, not at Error
            // level.
            logger
                .Warning(Error,
                    "Message {IncomingMessageType} failed in {ProcessingTime} after waiting in queue for {DbQueueWaitTime} and locking for {LockWaitTime}",
                    MessageType,
                    processingTime,
                    lagTime,
                    waitTime);
        }
        else
        {
            logger
                .Information(
                    "Message {IncomingMessageType} handled in {ProcessingTime} after waiting in queue for {DbQueueWaitTime} and locking for {LockWaitTime}",
                    MessageType,
                    processingTime,
                    lagTime,
                    waitTime);
        }
    }

    /// <summary>
    /// Allows us to utilize this class as a LogMessage enricher with Serilog.
    /// </summary>
    /// <param name="logEvent">The existing serilog logevent that we will attach more properties to.</param>
    /// <param name="propertyFactory">A property factory for creating new properties from Serilog</param>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // AddPropertyIfAbsent keeps any property already on the event, so explicit values win over
        // these.
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusMessageId, MessageId, false));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.ServiceBusMessageInvocationId, MessageInvocationId, false));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusCorrelationId, CorrelationId, false));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(ActivityTags.NServicebusConversationId, ConversationId, false));
    }
}

public static class MessageBusTraceContextExtensionMethods
{
    /// <summary>
    /// Each id is captured only if the message implements that interface. A null machine execution
    /// id adds nothing.
    /// </summary>
    public static void CaptureResilientExecutionsDomainData(this MessageBusTraceContext context, object message)
    {
        context.CaptureNonEmptyDomainData<IHaveProcessExecutionId>(message, ActivityTags.ResilientExecutionsProcessExecutionId, x => x.ProcessExecutionId.Value);
        context.CaptureNonEmptyDomainData<IHaveStepExecutionId>(message, ActivityTags.ResilientExecutionsStepExecutionId, x => x.StepExecutionId.Value);
        context.CaptureNonEmptyDomainData<ICanHaveMachineExecutionId>(message, ActivityTags.ResilientExecutionsMachineExecutionId, x => x.MachineExecutionId?.Value);
    }
}
