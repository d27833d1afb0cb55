/*
 * Decides, after a process execution has been told it timed out, whether it reacted, and fails its
 * server task when it did not. The handler receives the follow-up check that
 * NotifyProcessExecutionIfTimedOut sends with a delay. It first defers itself until the server has
 * been up for the configured minimum, then reloads the execution's responsiveness info. A missing
 * or completed execution ends the check, and a LastModified that differs from the one captured at
 * detection counts as a response and restarts the cycle with a fresh
 * CheckIfProcessExecutionHasTimedOutCommand. Only an unchanged, incomplete execution is failed,
 * and only when the termination feature toggle is enabled.
 */
using System.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using Octopus.Time;
using IClock = Octopus.Time.IClock;
using Octopus.Variables;
using Octopus.Variables.Special;
using NodaTime;
using NServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

[Endpoint("ExecutionsEndpoint")]
public class CompleteProcessExecutionAsFailedWhenTimeoutHasNotBeenHandled(
    IProcessExecutionResponsivenessInfoProvider processExecutionResponsivenessInfoProvider,
    TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle,
    IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider,
    ILogger logger,
    IOctopusUptimeProvider octopusUptimeProvider,
    IClock clock)
    : IHandleMessages<CheckIfProcessExecutionTimeoutHasBeenActedUponCommand>
{
    /// <summary>
    /// Copy of the toggle under a shorter name; Handle queries this field, not the constructor
    /// parameter, when an execution reaches the failure decision.
    /// </summary>
    readonly TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutions = terminateUnresponsiveProcessExecutionsFeatureToggle;

    /// <summary>
    /// Each exit ends the current message. The uptime and modified branches send a new deferred
    /// message, the not-found and completed branches send nothing, and the failure branch sends and
    /// publishes only when the toggle is on.
    /// </summary>
    public async Task Handle(
        CheckIfProcessExecutionTimeoutHasBeenActedUponCommand message,
        IMessageHandlerContext context)
    {
        // Handler-wide activity linked through the message headers; it may be null, so every use
        // below goes through the null-conditional operator.
        using var rootActivity = UnresponsiveExecutionsActivitySource
            .StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders,
                $"Handle {nameof(CheckIfProcessExecutionTimeoutHasBeenActedUponCommand)}");

        rootActivity?.SetTag(ActivityTags.ResilientExecutionsProcessExecutionId, message.ProcessExecutionId);

        // The minimum uptime the server must have before a silent execution can be judged; the
        // current uptime is compared against it below.
        var minimumTimeSinceCalvaDorStarted = unresponsiveExecutionTimeoutProvider.MinimumServerUptime;
        var octopusUptime = octopusUptimeProvider.GetOctopusUptime();
        rootActivity?.SetTag("octopus.executions.unresponsive.uptime.minutes", octopusUptime.TotalMinutes);

        // We can delay the response for 1 of 2 reasons:
        // 1. We don't know if the server was up to process the message when the incomplete command was sent
        // 2. We know the server was up when the message was sent, but we need to wait for the tasks to be able to respond
        // In either case we need to send the message back for the original sender to delay it
        if (octopusUptime < minimumTimeSinceCalvaDorStarted)
        {
            // Defers by exactly the missing uptime, so the message returns once the server reaches
            // the minimum: with a 10 minute minimum and 3 minutes of uptime, delivery is now plus
            // 7 minutes.
            var newDeliveryTime = clock.GetCurrentInstant() + minimumTimeSinceCalvaDorStarted - octopusUptime;
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime,
                newDeliveryTime.ToString());
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.ServerNotRunningLongEnough);

            logger.Information(
                "Calvador has not been running long enough ({OctopusUptime}), delaying the message until {NewDeliveryTime}",
                octopusUptime, newDeliveryTime);

            var sendOptions = new SendOptions();
            sendOptions.DoNotDeliverBefore(newDeliveryTime.ToDateTimeOffset());
            // The unchanged message is sent again rather than failed or retried, so every check
            // below runs afresh when it arrives.
            await context.Send(message, sendOptions);

            return;
        }

        // Fresh lookup, because the message only carries the state seen when the timeout was
        // detected.
        var info = await processExecutionResponsivenessInfoProvider.GetInfoOrNull(message.ProcessExecutionId,
            context.CancellationToken);
        // A missing execution is logged as handled, but both activities get error status, unlike
        // the completed case below.
        if (info is null)
        {
            logger.Information(
                "Process execution {ProcessExecutionId} not found, treating as handled",
                message.ProcessExecutionId);
            // A second root activity, built from the headers, the message's CreatedAt and the
            // execution id, also records the outcome outside the handler activity.
            using var handledExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);
                rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.NotFound);
            handledExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.NotFound);
            rootActivity?.SetStatus(ActivityStatusCode.Error);
            handledExecutionRootActivity?.SetStatus(ActivityStatusCode.Error);
            return;

        }

        // Completed executions need no action and get no error status; nothing is resent, so this
        // handler stops watching the execution.
        if (info.IsCompleted)
        {
            logger.Information(
                "Process execution {ProcessExecutionId} is completed, treating as handled",
                message.ProcessExecutionId);
            using var handledExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.Completed);
            handledExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Completed);
            return;
        }

        // Any difference, not only a later time, counts as the execution having responded since
        // NotifyProcessExecutionIfTimedOut copied LastModified into the message.
        if (info.LastModified != message.LastModified)
        {
            logger.Information(
                "Process execution {ProcessExecutionId} has been modified since the timeout was detected, treating as handled",
                message.ProcessExecutionId);

            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.Responsive);

            // Re-enqueue a new timeout message. If the ProcessExecution is still stalled, we want to give it a new opportunity to time out, otherwise it will never get another chance
            // in the case where the timeout messages sit delivered to the handler unhandled for several minutes
            var enqueueNextCheckIfTimedOutMessage =
                new CheckIfProcessExecutionHasTimedOutCommand(
                    message.ProcessExecutionId,
                    message.ServerTaskId,
                    message.CreatedAt,
                    message.ServerTaskCorrelationId,
                    message.ModellingExecutionId,
                    message.ExecutionType,
                    message.ProjectId
                );
            var enqueueNextCheckIfTimedOutSendMessageOptions = new SendOptions();
            // At 10:30 with a 5 minute initial delay, the fresh check is not delivered before
            // 10:35. That handler then measures its deadline from the execution's new
            // LastModified.
            var enqueueNextCheckIfTimedOutDeliveryTime =
                clock.GetCurrentInstant() + unresponsiveExecutionTimeoutProvider.InitialDelayBeforeFirstTimeoutCheck;
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime,
                enqueueNextCheckIfTimedOutDeliveryTime.ToString());
            enqueueNextCheckIfTimedOutSendMessageOptions.DoNotDeliverBefore(
                enqueueNextCheckIfTimedOutDeliveryTime.ToDateTimeOffset());
            await context.Send(enqueueNextCheckIfTimedOutMessage, enqueueNextCheckIfTimedOutSendMessageOptions);

            return;
        }

        // Reaching here means the execution exists, is not completed and has not changed since the
        // timeout was detected. The outcome is tagged Failed even when the toggle later prevents
        // any action.
        using var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);
        rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
            UnresponsiveExecutionDetectionOutcomes.Failed);
        failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Failed);

        // The same text is used for the task log entry, the Deployment.Error variable and the
        // completion event's error.
        var errorMessage =
            $"Process execution {message.ProcessExecutionId} has become unresponsive and has been marked as failed.";

        // write an entry to the log
        var sideEffect =
            new AppendSingleEventToTaskLogSideEffect(new LogEventDto(message.ServerTaskCorrelationId.Value,
                LogCategory.Error, errorMessage, null, clock.GetCurrentInstant().ToDateTimeOffset(), 0));

        // The error travels as a special variable inside the completion event's persistence
        // details. Those details otherwise hold empty sets and an empty step log context, and the
        // event is stamped with the current instant.
        var executionUpdatedVariables =
            new VariableCollection(new[] { new VariableDeclaration(SpecialVariables.Deployment.Error, errorMessage) });

        // fail the task
        var processExecutionCompletedEvent = new ProcessExecutionCompletedServiceBusEvent(
            message.ServerTaskId,
            clock.GetCurrentInstant(),
            message.CreatedAt,
            message.ServerTaskCorrelationId,
            new ExecutionPlanPersistenceDetailsDto(
                message.ModellingExecutionId,
                message.ExecutionType,
                message.ProjectId,
                new HashSet<string>(),
                new HashSet<string>(),
                new ExecutionPlanLogContextDto(new List<StepLogContextDto>()),
                executionUpdatedVariables,
                null),
            errorMessage,
            false,
            message.ProcessExecutionId);

        // Uses message.LastModified, which equals info.LastModified here because any difference
        // returned earlier; LastModified 10:00 and now 10:25 give 25 minutes.
        var timeSinceLastModified = clock.GetCurrentInstant() - message.LastModified;
        rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes,
            timeSinceLastModified.TotalMinutes);
        failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes, timeSinceLastModified.TotalMinutes);

        // Shared structured context for both toggle outcomes, so the two log entries carry the
        // same identifying properties and differ only in the toggle flag.
        var loggerWithContext =
            logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ProcessExecutionUnresponsive)
                .ForContext(nameof(message.ProcessExecutionId), message.ProcessExecutionId)
                .ForContext(nameof(message.ServerTaskId), message.ServerTaskId)
                .ForContext(nameof(info.LastModified), message.LastModified)
                .ForContext("TimeSinceLastModified", timeSinceLastModified)
                .ForContext(nameof(message.ExecutionType), message.ExecutionType);
        // Only when the toggle is enabled is the task log entry written, the completion event
        // published and the task actually failed; otherwise the outcome is only logged.
        if (await terminateUnresponsiveProcessExecutions.IsEnabled(context.CancellationToken))
        {
            loggerWithContext.ForContext(nameof(TerminateUnresponsiveProcessExecutionsFeatureToggle), true)
                .Warning(
                    "Process execution {ProcessExecutionId} has not responded to a timeout and the server task {ServerTaskId} will be notified to fail.",
                    message.ProcessExecutionId,
                    message.ServerTaskId);
            // Both outgoing messages were built before the toggle check but are dispatched only on
            // this path.
            await context.Send(sideEffect);
            await context.Publish(processExecutionCompletedEvent);
        }
        else
        {
            // With the toggle off nothing is sent or published and this handler schedules no
            // further check, so the execution is left running.
            loggerWithContext.ForContext(nameof(TerminateUnresponsiveProcessExecutionsFeatureToggle), false).Information(
                "Process execution {ProcessExecutionId} has not responded to a timeout, but the server task {ServerTaskId} will not be failed as the TerminateUnresponsiveProcessExecutions feature toggle is disabled.",
                message.ProcessExecutionId,
                message.ServerTaskId);
        }
    }
}
