/*
 * Intercepts incoming messages carrying an Octopus.ProcessAtOrAfter header and, rather than
 * handling them now, re-sends a copy scheduled for that time. TryGetDelayedMessageMetadata decides
 * whether to delay, and builds the headers, message ID and delivery time. DelayMessageOnThisQueue
 * then performs the delayed send. Messages without the header, or with an unparsable value, go
 * straight to the next step.
 */
using Newtonsoft.Json;
using NServiceBus;
using NServiceBus.Pipeline;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.ServiceBus.Abstractions;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class DelayedMessageBehavior : Behavior<IIncomingLogicalMessageContext>
{
    /// <summary>
    /// Everything needed for the delayed re-send; MessageId is null when the incoming message had
    /// no DelayedMessageId header.
    /// </summary>
    public record DelayedMessageMetadata(string MessageId, Dictionary<string, string> Headers, DateTime DeliverAtOrAfter);

    readonly ILogger logger;

    public DelayedMessageBehavior(ILogger logger)
    {
        this.logger = logger;
    }

    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
    {
        var metadata = TryGetDelayedMessageMetadata(context.Headers, context.MessageId, DateTime.UtcNow, logger);

        if (metadata is not null)
        {
            // Returning without calling next means the handler does not run for this delivery;
            // only the scheduled copy will reach it.
            await DelayMessageOnThisQueue(context, metadata);
            return;
        }

        await next();
    }

    static async Task DelayMessageOnThisQueue(IIncomingLogicalMessageContext context, DelayedMessageMetadata delayedMessageMetadata)
    {
        var sendOptions = new SendOptions();
        // The cast follows the parsed Kind: a value ending in Z is UTC, a value with an offset was
        // converted to local time, and a value with neither is treated as local.
        sendOptions.DoNotDeliverBefore((DateTimeOffset)delayedMessageMetadata.DeliverAtOrAfter);
        foreach (var header in delayedMessageMetadata.Headers) sendOptions.SetHeader(header.Key, header.Value);

        // Preserve the message ID for deduplication
        if (delayedMessageMetadata.MessageId is not null)
            sendOptions.SetMessageId(delayedMessageMetadata.MessageId);

        await context.Send(context.Message.Instance, sendOptions);
    }

    public static DelayedMessageMetadata? TryGetDelayedMessageMetadata(Dictionary<string, string> originalMessageHeaders, string originalMessageId, DateTime nowUtc, ILogger logger)
    {
        if (!originalMessageHeaders.TryGetValue("Octopus.ProcessAtOrAfter", out var processAtRawValue))
        {
            return null;
        }

        logger = logger.ForContext("Octopus.ProcessAtOrAfter", processAtRawValue);

        // Only the round-trip ISO 8601 format is accepted; any other layout is logged and the
        // message is processed immediately.
        if (!DateTime.TryParseExact(
                processAtRawValue,
                "o",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var processAtOrAfter))
        {
            logger.Error(
                "Failed to parse {Header} value '{ProcessAtValue}' for message {MessageId}, proceeding without delay",
                "Octopus.ProcessAtOrAfter",
                processAtRawValue,
                originalMessageId);
            return null;
        }

        // Framework headers are dropped, case-insensitively, so the new send carries its own
        // NServiceBus headers rather than those of the incoming delivery.
        var proposedHeaders = originalMessageHeaders
                              .Where(keyValuePair => !keyValuePair.Key.StartsWith("NServiceBus.", StringComparison.OrdinalIgnoreCase))
                              .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        // Removing the trigger header stops the copy from being delayed again when it arrives,
        // which would otherwise repeat on every delivery.
        proposedHeaders.Remove("Octopus.ProcessAtOrAfter");
        proposedHeaders.Remove("Octopus.ProcessAtOrAfter.DelayedMessageId");

        // The DelayedMessageId becomes the copy's message ID. Without it, the send gets a
        // generated ID and the missing header is logged as an error.
        if (originalMessageHeaders.TryGetValue("Octopus.ProcessAtOrAfter.DelayedMessageId", out var delayedMessageId))
        {
            proposedHeaders.Remove("Octopus.ProcessAtOrAfter.DelayedMessageId");
            logger = logger.ForContext("Octopus.ProcessAtOrAfter.DelayedMessageId", delayedMessageId);
        }
        else
        {
            logger.Error(
                "Message {MessageId} does not have the {Header} header, will use auto-generated message ID",
                originalMessageId,
                "Octopus.ProcessAtOrAfter.DelayedMessageId");
        }

        logger.Verbose("Re-sending message {MessageId} to be delivered at or after: {DeliverAt}", originalMessageId, processAtOrAfter);

        // Records the incoming message's ID on the copy so the two deliveries can be linked.
        proposedHeaders["Octopus.ProcessAtOrAfter.OriginalMessageId"] = originalMessageId;

        return new DelayedMessageMetadata(delayedMessageId, proposedHeaders, processAtOrAfter);
    }

    public class Registration : RegisterStep
    {
        /// <summary>
        /// Registers the behavior under its name. It is built with a logger scoped to this type
        /// and, when hooks are supplied, replaced by the decorated instance those hooks return.
        /// </summary>
        public Registration(ILogger logger, EndpointBehaviorHooks? hooks = null) : base("DelayedMessageBehavior",
                                                                                        typeof(DelayedMessageBehavior),
                                                                                        "Handles messages with Octopus.DeliverAtOrAfter header by re-sending with NServiceBus delay",
                                                                                        _ => 
                                                                                        {
                                                                                            var behavior = new DelayedMessageBehavior(logger.ForContext<DelayedMessageBehavior>());

                                                                                            if (hooks is not null) return hooks.Decorate(behavior);
                                                                                            return behavior;
                                                                                        })
        {
            // Each ordering constraint only takes effect if the named step is present in the
            // pipeline.
            this.InsertAfterIfExists("LogicalLogBehaviour");
            this.InsertAfterIfExists("ClaimCheckReceive");
        }
    }
}
