/*
 * Wraps the rest of each incoming logical message's pipeline so the ConcurrentMessageHandlerMetric
 * from the message's service scope counts it as a running handler.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Pipeline;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class ConcurrentMessageHandlerCountingBehavior : Behavior<IIncomingLogicalMessageContext>
    {
        public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
        {
            var concurrentMessageHandlerMetric = context.Builder.GetRequiredService<ConcurrentMessageHandlerMetric>();

            try
            {
                concurrentMessageHandlerMetric.IncrementCounter();
                await next().ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally so a handler that throws or is cancelled still releases its
                // count; without it the live count would only climb.
                concurrentMessageHandlerMetric.DecrementCounter();
            }
        }
    }
}
