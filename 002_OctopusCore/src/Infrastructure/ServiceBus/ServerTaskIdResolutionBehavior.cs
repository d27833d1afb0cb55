/*
 * Incoming physical step that converts a ServerTaskId header into a ServerTaskId and stores it in
 * the extensions under the same key. If the header is absent, nothing is stored here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class ServerTaskIdResolutionBehavior : Behavior<IIncomingPhysicalMessageContext>
{
    public override async Task Invoke(IIncomingPhysicalMessageContext context, Func<Task> next)
    {
        var serverTaskId = context.Message.Headers.GetValueOrDefault("ServerTaskId");
        if (serverTaskId != null)
        {
            context.Extensions.Set("ServerTaskId", serverTaskId.ToServerTaskId());
        }

        await next().ConfigureAwait(false);
    }
}
