/*
 * A middleware step in message bus handling. It receives the message context and a next delegate,
 * which it calls to continue the chain.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.MessageBus.Middleware
{
    public interface IMessageBusMiddleware
    {
        Task Invoke(
            MessageContext context,
            Func<CancellationToken, Task> next,
            CancellationToken cancellationToken
        );
    }
}
