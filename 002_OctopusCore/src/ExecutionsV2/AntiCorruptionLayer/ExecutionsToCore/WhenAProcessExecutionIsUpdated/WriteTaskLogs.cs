using NServiceBus;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsUpdated;

/// <summary>
/// The executions engine takes responsibility of writing the task log to the server.
/// This class has been introduced in the Anti Corruption Layer because the core repo used to append to the task log
/// immediately on deployment,runbook run creation and during the inline execution of the skeleton steps.
/// We would like to update the executions repo in small increments, rather than relying on End to End testing for
/// releases or runbook runs.
/// When the Executions Repo is switched on the following interactions between the Core and Executions repo
/// need to be disabled in Core:
/// * create deployment NSB command
/// * Writing to deployment log when creating a deployment. RunbookRunExecutor.cs
/// * Creating a deployment log in the DB when creating a deployment. DeploymentBuilder.cs
/// * Writing to deployment log when loading the skeleton steps. DeploymentExecutor.cs
/// * Creating a runbook run log in the DB when creating a runbook run. RunbookRunCreationExecutionHandler.cs
/// * Inline execution of Before and After steps for Deployments or Runbooks
/// </summary>
[Endpoint("CoreEndpoint")]
public class WriteTaskLogs(
    IEnumerable<ITaskLogAppender> appenders
) :
    IHandleMessages<AppendToTaskLogSideEffect>,
    IHandleMessages<AppendSingleEventToTaskLogSideEffect>
{
    public async Task Handle(AppendToTaskLogSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(AppendToTaskLogSideEffect)}");
        // Nothing here is awaited; this keeps the handler signature async without doing any
        // asynchronous work.
        await Task.CompletedTask;
        // Distinct log ids so each appender flushes every task log once, even when a batch holds
        // many events for the same log.
        var tasksLogIds = sideEffect.LogEvents.Select(x => x.CorrelationId).Distinct().ToList();
        var logEvents = sideEffect.LogEvents.Select(MapFromLogEventDtoToLogEvent.Map).ToList();
        // Each appender gets the whole batch before its flushes; a throw from one appender stops
        // later appenders and leaves the message to the bus retry policy.
        foreach (var appender in appenders)
        {
            appender.WriteEvents(logEvents);
            foreach (var correlationId in tasksLogIds)
            {
                appender.Flush(correlationId);
            }
        }
    }

    public async Task Handle(AppendSingleEventToTaskLogSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(AppendSingleEventToTaskLogSideEffect)}");
        await Task.CompletedTask;
        var correlationId = sideEffect.LogEvent.CorrelationId;
        var mappedLogEvent = MapFromLogEventDtoToLogEvent.Map(sideEffect.LogEvent);
        foreach (var appender in appenders)
        {
            // Single-event variant: write then flush straight away so the event reaches the task
            // log without waiting for a batch.
            appender.WriteEvent(mappedLogEvent);
            appender.Flush(correlationId);
        }
    }
}
