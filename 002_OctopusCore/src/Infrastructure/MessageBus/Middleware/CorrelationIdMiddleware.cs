/*
 * Reads a correlation id from the incoming message's metadata, makes the correlation id provider
 * adopt it, and adds it to the Serilog log context while the rest of the middleware pipeline runs.
 */
using Octopus.Core.Infrastructure.Correlation;
using Serilog.Context;

namespace Octopus.Core.Infrastructure.MessageBus.Middleware;

public class CorrelationIdMiddleware : IMessageBusMiddleware
{
    readonly ICorrelationIdProvider correlationIdProvider;

    public CorrelationIdMiddleware(ICorrelationIdProvider correlationIdProvider)
    {
        this.correlationIdProvider = correlationIdProvider;
    }

    public async Task Invoke(MessageContext context, Func<CancellationToken, Task> next, CancellationToken cancellationToken)
    {
        IDisposable? logContext = null;

        if (context.Metadata.TryGetValue("CorrelationId", out var correlationId))
        {
            // A missing key or a non-string value leaves the provider as it was and pushes no log
            // property.
            if (correlationId is string correlationIdString)
            {
                correlationIdProvider.AdoptCorrelationId(CorrelationId.Create<CorrelationId>(correlationIdString));
                logContext = LogContext.PushProperty("CorrelationId", correlationIdString);
            }
        }

        await next(cancellationToken);

        // Disposing removes the CorrelationId property that was pushed onto the log context.
        logContext?.Dispose();
    }
}
