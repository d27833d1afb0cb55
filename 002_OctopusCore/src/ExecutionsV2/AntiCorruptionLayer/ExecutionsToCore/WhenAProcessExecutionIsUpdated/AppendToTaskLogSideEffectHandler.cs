/*
 * Two core endpoint handlers feed process execution log events into the task log through
 * BaseAppendTaskLogsHandler.WriteLogs. One handles a side effect carrying a single event and wraps
 * it in a one-element collection; the other handles a side effect carrying a list. The writing
 * itself is synchronous: each Handle awaits a completed task only to fit the async signature, and
 * the tracing activity spans the write.
 */
using NServiceBus;
using Octopus.Core.Diagnostics;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsUpdated;

[Endpoint("CoreEndpoint")]
public class AppendSingleEventToTaskLogSideEffectHandler : BaseAppendTaskLogsHandler, IHandleMessages<AppendSingleEventToTaskLogSideEffect>
{
    public AppendSingleEventToTaskLogSideEffectHandler(IEnumerable<ITaskLogAppender> appenders)
        : base(appenders)
    {
    }

    public async Task Handle(AppendSingleEventToTaskLogSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle AppendSingleEventToTaskLogSideEffect");
#pragma warning disable CS1998
        await Task.CompletedTask;
        // The collection expression builds a one-item list, so a single event takes the same
        // write-and-flush path as a batch.
        WriteLogs([sideEffect.LogEvent]);
    }
}

[Endpoint("CoreEndpoint")]
public class AppendToTaskLogSideEffectHandler : BaseAppendTaskLogsHandler, IHandleMessages<AppendToTaskLogSideEffect>
{
    public AppendToTaskLogSideEffectHandler(IEnumerable<ITaskLogAppender> appenders)
        : base(appenders)
    {
    }

    public async Task Handle(AppendToTaskLogSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle AppendToTaskLogSideEffect");
#pragma warning disable CS1998
        await Task.CompletedTask;
        WriteLogs(sideEffect.LogEvents);
    }
}
