using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NServiceBus.Pipeline;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Infrastructure.ServiceBus;

// Grabs the SpaceId header out of the message headers and stores it in the execution context for use
// by other NServiceBus behaviors.
public class SpaceIdResolutionBehavior : Behavior<IIncomingPhysicalMessageContext>
{
    public override async Task Invoke(IIncomingPhysicalMessageContext context, Func<Task> next)
    {
        var spaceId = context.Message.Headers.GetValueOrDefault("SpaceId");
        // Runs on the physical message, so the id is available before the logical message is
        // deserialised.
        if (spaceId != null)
        {
            context.Extensions.Set("SpaceId", spaceId.ToSpaceId());
        }

        await next().ConfigureAwait(false);
    }
}
