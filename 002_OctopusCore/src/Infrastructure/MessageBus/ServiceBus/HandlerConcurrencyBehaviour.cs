/*
 * Wraps each handler invocation in a mutex from IThrottledClusterWideMutex, keyed by handler type,
 * so messages for the same handler type wait for one another.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Pipeline;
using Octopus.CoreUtilities;
using Octopus.Core.Threading;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class HandlerConcurrencyBehaviour : Behavior<IInvokeHandlerContext>
{
    public override async Task Invoke(IInvokeHandlerContext context, Func<Task> next)
    {
        var lockProvider = context.Builder.GetRequiredService<IThrottledClusterWideMutex>();
        // Example: handler type Foo.BarHandler gives the key MessageBusEndpoint-Foo.BarHandler.
        // Different handler types get different keys and do not block each other.
        var mutexKey = "MessageBusEndpoint-" + context.MessageHandler.HandlerType.FullName;

        using (await lockProvider.AcquireAsync(mutexKey, "The same handler is processing another event", context.CancellationToken)
                                 .ConfigureAwait(false))
        {
            await next().ConfigureAwait(false);
        }
    }
}
