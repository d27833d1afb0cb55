/*
 * Incoming logical step that looks up the message's server task id. If it finds one, it configures
 * the scoped TaskContextFactory with that id and the message's cancellation token, then stores the
 * id in the extensions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Pipeline;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class TaskContextConfiguringBehavior : Behavior<IIncomingLogicalMessageContext>
{
    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
    {
        // An id on the message instance takes precedence, and the ServerTaskId header is the
        // fallback. If neither is present, the factory stays unconfigured and its Build throws.
        var serverTaskId = (context.Message.Instance as IHaveServerTaskId)?.ServerTaskId ??
                           context.Headers.GetValueOrDefault("ServerTaskId")
                               .ToServerTaskId();

        if (serverTaskId != null)
        {
            context.Builder.GetRequiredService<TaskContextFactory>().ConfigureServerTaskContext(serverTaskId, context.CancellationToken);
            context.Extensions.Set("ServerTaskId", serverTaskId);
        }

        await next().ConfigureAwait(false);
    }
}
