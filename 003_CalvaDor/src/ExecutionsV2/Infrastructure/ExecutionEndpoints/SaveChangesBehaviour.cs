using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using CalvaDor.ExecutionsV2.Persistence;

// ReSharper disable CheckNamespace - the ExecutionEndpoints namespace is imported by another project to enable re-use
namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

/// <summary>
/// Saves ExecutionsDbContext changes after the rest of the pipeline has run, so all handler changes
/// go in one save on the shared transaction.
/// </summary>
public class SaveChangesBehaviour : Behavior<IIncomingLogicalMessageContext>
{
    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
    {
        var spanName = $"{nameof(SaveChangesBehaviour)},{nameof(Invoke)}";
        using var _ = ServiceBusActivitySource.Source.StartActivity(spanName);

        await next().ConfigureAwait(false);

        using var activity = ServiceBusActivitySource.Source.StartActivity($"{nameof(SaveChangesBehaviour)},SaveChanges");
        var executionsDbContext = context.Builder.GetRequiredService<ExecutionsDbContext>();
        try
        {
            // Uses the message's cancellation token, so a cancelled receive abandons the save.
            await executionsDbContext.SaveChangesAsync(context.CancellationToken);
        }
        catch (Exception ex)
        {
            // NServiceBus SQL Server transport disposes the SqlTransaction in the TransportTransaction when a handler fails,
            // so SaveChangesAsync fails with "This SqlTransaction has completed; it is no longer usable.".
            // Catch it here before the exception propagates and triggers rollback/retry, preserving the original
            // exception in OpenTelemetry for diagnostics. The activity will also end in error automatically in the Dispose with ex as the thrown error.
            if (activity != null)
            {
                // Records the error against the trace context only when a tracing activity exists;
                // the exception is always rethrown so the message still fails.
                var traceContext = context.Extensions.GetOrCreate<ServiceBusTraceContext>();
                traceContext.CaptureAndHandleError(activity, ex);
            }
            throw;
        }
    }
}
