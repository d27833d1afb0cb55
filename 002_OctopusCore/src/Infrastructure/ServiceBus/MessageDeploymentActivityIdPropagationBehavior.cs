/*
 * Outgoing logical step that copies two pairs of trace and span ids from the pipeline extensions
 * into message headers of the same names: one pair for process execution and one for unresponsive
 * execution detection. The message then continues down the pipeline.
 */
using System.Threading.Tasks;
using NServiceBus;
using NServiceBus.Pipeline;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class MessageDeploymentActivityIdPropagationBehavior : Behavior<IOutgoingLogicalMessageContext>
{
    public override async Task Invoke(IOutgoingLogicalMessageContext context, System.Func<Task> next)
    {
        // Each value is copied only if it is present, so an absent id leaves any header of that
        // name untouched.
        if (context.Extensions.TryGet<string>("ProcessExecutionTraceId", out var processExecutionTraceId))
        {
            context.Headers["ProcessExecutionTraceId"] = processExecutionTraceId;
        }

        if (context.Extensions.TryGet<string>("ProcessExecutionSpanId", out var processExecutionSpanId))
        {
            context.Headers["ProcessExecutionSpanId"] = processExecutionSpanId;
        }

        PropagateUnresponsiveExecutionDetectionActivityIds(context);

        await next().ConfigureAwait(false);
    }
    
    /// <summary>
    /// Applies the same copy rule to the unresponsive execution detection pair.
    /// </summary>
    private static void PropagateUnresponsiveExecutionDetectionActivityIds(IOutgoingLogicalMessageContext context)
    {
        if (context.Extensions.TryGet<string>("UnresponsiveExecutionDetectionSpanId", out var unresponsiveExecutionDetectionSpanId))
        {
            context.Headers["UnresponsiveExecutionDetectionSpanId"] = unresponsiveExecutionDetectionSpanId;
        }

        if (context.Extensions.TryGet<string>("UnresponsiveExecutionDetectionTraceId", out var unresponsiveExecutionDetectionTraceId))
        {
            context.Headers["UnresponsiveExecutionDetectionTraceId"] = unresponsiveExecutionDetectionTraceId;
        }
    }
}
