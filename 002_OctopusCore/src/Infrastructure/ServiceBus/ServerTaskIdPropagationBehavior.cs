/*
 * Outgoing logical step that copies a ServerTaskId found in the extensions into the ServerTaskId
 * header. ServerTaskIdResolutionBehavior reads that header back on the receiving side, so the key
 * strings must match.
 */
using System;
using System.Threading.Tasks;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class ServerTaskIdPropagationBehavior : Behavior<IOutgoingLogicalMessageContext>
{
    public override async Task Invoke(IOutgoingLogicalMessageContext context, Func<Task> next)
    {
        if (context.Extensions.TryGet<ServerTaskId>("ServerTaskId", out var serverTaskId))
        {
            context.Headers["ServerTaskId"] = serverTaskId.Value;
        }

        await next().ConfigureAwait(false);
    }
}
