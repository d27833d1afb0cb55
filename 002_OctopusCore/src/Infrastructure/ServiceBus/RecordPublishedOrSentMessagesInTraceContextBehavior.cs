/*
 * Outgoing logical step that records each published or sent message, along with its id, in the
 * shared ServiceBusTraceContext. If no trace context exists in the extensions yet, it creates one.
 */
using System;
using System.Threading.Tasks;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class RecordPublishedOrSentMessagesInTraceContextBehavior : Behavior<IOutgoingLogicalMessageContext>
{
    public override async System.Threading.Tasks.Task Invoke(IOutgoingLogicalMessageContext context, System.Func<System.Threading.Tasks.Task> next)
    {
        var traceContext = context.Extensions.GetOrCreate<ServiceBusTraceContext>();

        // When the delayed message id header is present, its value is recorded as well, linking
        // this message to that delayed message id.
        if (context.Headers.TryGetValue("Octopus.ProcessAtOrAfter.DelayedMessageId", out var delayedMessageId))
        {
            traceContext.RecordPublishedOrSentMessage(context.Message.Instance, context.MessageId, delayedMessageId);
        }
        else
        {
            traceContext.RecordPublishedOrSentMessage(context.Message.Instance, context.MessageId);
        }

        await next().ConfigureAwait(false);
    } 
}
