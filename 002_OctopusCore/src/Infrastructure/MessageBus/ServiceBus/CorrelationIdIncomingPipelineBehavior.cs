/*
 * Runs around each message handler invocation. When the incoming message carries an
 * Octopus.CorrelationId header, the handler's scoped ICorrelationIdProvider adopts it, and
 * Serilog's log context gets a CorrelationId property while the handler runs.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Extensibility;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.TinyTypes;
using Serilog.Context;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class CorrelationIdIncomingPipelineBehavior : Behavior<IInvokeHandlerContext>
{
    public override async Task Invoke(IInvokeHandlerContext context, Func<Task> next)
    {
        IDisposable? logContext = null;
        if (context.Headers.TryGetValue("Octopus.CorrelationId", out var correlationId))
        {
            context.Builder.GetRequiredService<ICorrelationIdProvider>().AdoptCorrelationId(TinyType<string>.Create<CorrelationId>(correlationId));
            logContext = LogContext.PushProperty("CorrelationId", correlationId);
        }

        await next().ConfigureAwait(false);
        // Null when the header was absent, because nothing was pushed, so there is nothing to pop.
        logContext?.Dispose();
    }
}
