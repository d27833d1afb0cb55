using NServiceBus.Pipeline;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using System.Diagnostics;

// ReSharper disable CheckNamespace - the ExecutionEndpoints namespace is imported by another project to enable re-use

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

/// <summary>
/// Puts process execution and unresponsive execution detection trace and span IDs into the context
/// extensions and, when first created, into the headers so later messages inherit them.
/// </summary>
public class MessageDeploymentActivityResolutionBehavior : Behavior<IIncomingLogicalMessageContext>
{
    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
    {
        // Set the process execution activity consistently as it doesn't have header propagation unlike the task cap timer service bus code
        var possibleProcessExecutionSpanId = context.Headers.GetValueOrDefault("ProcessExecutionSpanId");
        // An incoming header always wins; values are only taken from the message when the header
        // is absent.
        if (possibleProcessExecutionSpanId is not null)
        {
            context.Extensions.Set("ProcessExecutionSpanId", possibleProcessExecutionSpanId);
        }
        else
        {
            // Only StartExecutionCommand seeds the IDs; any other message without the header
            // leaves the key unset in the extensions.
            if (context.Message.Instance is StartExecutionCommand startExecutionCommand)
            {
                context.Extensions.Set("ProcessExecutionSpanId", startExecutionCommand.ActivitySpanId);
                // Propagate the span ID down the rest of the process execution flow
                context.Headers.Add("ProcessExecutionSpanId", startExecutionCommand.ActivitySpanId);
            }
        }

        var possibleProcessExecutionTraceId = context.Headers.GetValueOrDefault("ProcessExecutionTraceId");
        if (possibleProcessExecutionTraceId is not null)
        {
            context.Extensions.Set("ProcessExecutionTraceId", possibleProcessExecutionTraceId);
        }
        else
        {
            if (context.Message.Instance is StartExecutionCommand startExecutionCommand)
            {
                context.Extensions.Set("ProcessExecutionTraceId", startExecutionCommand.ActivityTraceId);

                // Propagate the trace ID down the rest of the process execution flow
                context.Headers.Add("ProcessExecutionTraceId", startExecutionCommand.ActivityTraceId);
            }
        }

        SetUnresponsiveExecutionDetectionActivityHeaders(context);

        await next().ConfigureAwait(false);
    }

    /// <summary>
    /// CheckIfProcessExecutionHasTimedOutCommand without headers starts a fresh random trace and
    /// span, a 16-character hex span ID and 32-character hex trace ID, kept for the rest of that
    /// flow via the headers.
    /// </summary>
    static void SetUnresponsiveExecutionDetectionActivityHeaders(IIncomingLogicalMessageContext context)
    {
        var possibleUnresponsiveExecutionDetectionSpanId = context.Headers.GetValueOrDefault("UnresponsiveExecutionDetectionSpanId");
        if (possibleUnresponsiveExecutionDetectionSpanId is not null)
        {
            context.Extensions.Set("UnresponsiveExecutionDetectionSpanId", possibleUnresponsiveExecutionDetectionSpanId);
        }
        else
        {
            if (context.Message.Instance is CheckIfProcessExecutionHasTimedOutCommand)
            {
                possibleUnresponsiveExecutionDetectionSpanId = ActivitySpanId.CreateRandom().ToHexString();
                context.Extensions.Set("UnresponsiveExecutionDetectionSpanId", possibleUnresponsiveExecutionDetectionSpanId);

                // Propagate the span ID down the rest of the process execution flow
                context.Headers.Add("UnresponsiveExecutionDetectionSpanId", possibleUnresponsiveExecutionDetectionSpanId);
            }
        }

        var possibleUnresponsiveExecutionDetectionTraceId = context.Headers.GetValueOrDefault("UnresponsiveExecutionDetectionTraceId");
        if (possibleUnresponsiveExecutionDetectionTraceId is not null)
        {
            context.Extensions.Set("UnresponsiveExecutionDetectionTraceId", possibleUnresponsiveExecutionDetectionTraceId);
        }
        else
        {
            if (context.Message.Instance is CheckIfProcessExecutionHasTimedOutCommand)
            {
                possibleUnresponsiveExecutionDetectionTraceId = ActivityTraceId.CreateRandom().ToHexString();
                context.Extensions.Set("UnresponsiveExecutionDetectionTraceId", possibleUnresponsiveExecutionDetectionTraceId);

                // Propagate the trace ID down the rest of the process execution flow
                context.Headers.Add("UnresponsiveExecutionDetectionTraceId", possibleUnresponsiveExecutionDetectionTraceId);
            }
        }
    }
}
