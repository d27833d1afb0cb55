/*
 * Outgoing send step that throws InvalidOperationException for any message whose instance is an
 * IDelayedCommand, so such a message never goes further down the pipeline. Other messages pass
 * through unchanged.
 */
using System;
using System.Threading.Tasks;
using NServiceBus.Pipeline;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class ProtectAgainstSendingDelayedCommandsBehaviour : Behavior<IOutgoingSendContext>
{
    public static readonly string Description = "Ensures we do not publish IDelayedCommand messages";

    public override async Task Invoke(IOutgoingSendContext context, Func<Task> next)
    {
        if (context.Message.Instance is IDelayedCommand)
        {
            throw new InvalidOperationException(
                "IDelayedCommand is not designed to be published.  It should be unwrapped in PublishMessageBehaviour");
        }

        await next();
    }
}
