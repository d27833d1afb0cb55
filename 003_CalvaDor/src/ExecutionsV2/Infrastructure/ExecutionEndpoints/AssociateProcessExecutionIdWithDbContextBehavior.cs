using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Pipeline;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Orchestrators;
using CalvaDor.ExecutionsV2.Persistence;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

public class AssociateProcessExecutionIdWithDbContextBehavior : Behavior<IInvokeHandlerContext>
{
    /// <summary>
    /// A pipeline behavior that associates the incoming message with the execution-
    /// tracking db contexts. Entities tracked by the contexts after the message is handled
    /// are marked with the associated process execution in the ProcessExecutionId column.
    /// </summary>
    public override async Task Invoke(IInvokeHandlerContext context, Func<Task> next)
    {
        // Runs the handler first so the lookup below sees saga data loaded or created during
        // handling, and the tag applies to entities tracked afterwards.
        await next().ConfigureAwait(false);

        var processExecutionId = GetProcessExecutionIdForMessage(context);
        // Messages with no resolvable id leave the db context untouched.
        if (processExecutionId != null)
            SetProcessExecutionIdToAssociateWithNewEntities(context, processExecutionId);
    }

    ProcessExecutionId? GetProcessExecutionIdForMessage(IInvokeHandlerContext context)
    {
        // Saga data takes precedence over the message's own id when the handler is a
        // ProcessExecutionSaga; a saga with no data or no id yields null and the message is not
        // consulted.
        if (context.MessageHandler.Instance is ProcessExecutionSaga saga)
            return saga.Data?.ProcessExecutionId?.ToProcessExecutionId();

        if (context.MessageBeingHandled is IHaveProcessExecutionId processExecutionMessage)
            return processExecutionMessage.ProcessExecutionId;

        return null;
    }

    static void SetProcessExecutionIdToAssociateWithNewEntities(
        IInvokeHandlerContext context,
        ProcessExecutionId processExecutionId)
    {
        // Resolved from the message's scoped builder, so the context tagged is the one the handler
        // used.
        var executionsDbContext = context.Builder.GetRequiredService<ExecutionsDbContext>();
        executionsDbContext.SetProcessExecutionIdToAssociateWithNewEntities(processExecutionId);
    }
}
