using System;
using System.Threading.Tasks;
using NServiceBus.Pipeline;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Infrastructure.ServiceBus;

// Grabs the SpaceId in the execution context and passes it down to the NServiceBus message headers for
// when messages are send.
public class SpaceIdPropagationBehavior : Behavior<IOutgoingLogicalMessageContext>
{
    public override async Task Invoke(IOutgoingLogicalMessageContext context, Func<Task> next)
    {
        // Without a SpaceId in the extensions no header is written and the outgoing message
        // carries no space.
        if (context.Extensions.TryGet<SpaceId>("SpaceId", out var spaceId))
        {
            context.Headers["SpaceId"] = spaceId.Value;
        }

        await next().ConfigureAwait(false);
    }
}
