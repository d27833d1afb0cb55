/*
 * Checks whether a process execution has been quiet longer than the configured timeout and, if so,
 * notifies it and schedules a follow-up check. The handler first defers itself until the server
 * has the minimum uptime, then skips missing, completed and paused executions. While the deadline,
 * LastModified plus TimeSinceLastActivityBeforeTimeout, is still ahead, the same message is resent
 * to arrive at that deadline. Once the deadline has passed, the handler publishes
 * ProcessExecutionTimedOutServiceBusEvent and sends a deferred
 * CheckIfProcessExecutionTimeoutHasBeenActedUponCommand.
 * CompleteProcessExecutionAsFailedWhenTimeoutHasNotBeenHandled handles that command and fails the
 * execution if it has not changed.
 */
using System.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Time;
using IClock = Octopus.Time.IClock;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.Logging;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

[Endpoint("ExecutionsEndpoint")]
public class NotifyProcessExecutionIfTimedOut(
    IProcessExecutionResponsivenessInfoProvider processExecutionResponsivenessInfoProvider,
    IOctopusUptimeProvider octopusUptimeProvider,
    IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider,
    TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle,
    IClock clock,
    Serilog.ILogger logger) : IHandleMessages<CheckIfProcessExecutionHasTimedOutCommand>
{
    /// <summary>
    /// Kept as a field because Handle declares a local of the same name; the field is read through
    /// this to get the toggle, and the local holds its enabled value.
    /// </summary>
    readonly TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle = terminateUnresponsiveProcessExecutionsFeatureToggle;

    public async Task Handle(CheckIfProcessExecutionHasTimedOutCommand message, IMessageHandlerContext context)
    {
        using var rootActivity = UnresponsiveExecutionsActivitySource
            .StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders,
                $"Handle {nameof(CheckIfProcessExecutionHasTimedOutCommand)}");

        rootActivity?.SetTag(ActivityTags.ResilientExecutionsProcessExecutionId, message.ProcessExecutionId);

        // One instant for the whole message, so the deadline test, overdue duration and follow-up
        // delivery time all agree.
        var now = clock.GetCurrentInstant();

        var minimumTimeSinceCalvaDorStarted = unresponsiveExecutionTimeoutProvider.MinimumServerUptime;
        var octopusUptime = octopusUptimeProvider.GetOctopusUptime();
        rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionUptimeMinutes, octopusUptime.TotalMinutes);

        // We can delay the response for 1 of 2 reasons:
        // 1. We don't know if the server was up to process the message when the incomplete command was sent
        // 2. We know the server was up when the message was sent, but we need to wait for the tasks to be able to respond
        // In either case we need to send the message back for the original sender to delay it
        if (octopusUptime < minimumTimeSinceCalvaDorStarted)
        {
            // Same arithmetic as the acted-upon handler: 4 minutes of uptime against a 10 minute
            // minimum defers the message 6 minutes from now.
            var newDeliveryTime = now + minimumTimeSinceCalvaDorStarted - octopusUptime;
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime,
                newDeliveryTime.ToDateTimeOffset());
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.ServerNotRunningLongEnough);

            logger.Information(
                "Calvador has not been running long enough ({OctopusUptime}), delaying the message until {NewDeliveryTime}",
                octopusUptime, newDeliveryTime);

            var sendOptions = new SendOptions();
            sendOptions.DoNotDeliverBefore(newDeliveryTime.ToDateTimeOffset());
            await context.Send(message, sendOptions);

            return;
        }

        var info = await processExecutionResponsivenessInfoProvider.GetInfoOrNull(message.ProcessExecutionId,
            context.CancellationToken);
        // A missing execution ends the chain: nothing is resent, and the activities get error
        // status.
        if (info is null)
        {
            logger.Information(
                "Process execution {ProcessExecutionId} not found, skipping timeout check",
                message.ProcessExecutionId);
            using var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionUptimeMinutes, octopusUptime.TotalMinutes);
            failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.NotFound);
            rootActivity?.SetStatus(ActivityStatusCode.Error);
            failExecutionRootActivity?.SetStatus(ActivityStatusCode.Error);
            return;

        }

        // Completed executions are skipped without error status and without rescheduling.
        if (info.IsCompleted)
        {
            logger.Information(
                "Process execution {ProcessExecutionId} is already completed, skipping timeout check",
                message.ProcessExecutionId);
            using var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.Completed);
            failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Completed);
            return;
        }

        // A paused execution is not timed out, and nothing is resent, so this handler's chain for
        // it stops here.
        if (info.IsPaused)
        {
            logger.Information(
                "Process execution {ProcessExecutionId} is paused, skipping timeout check",
                message.ProcessExecutionId);
            using var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);
            rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
                UnresponsiveExecutionDetectionOutcomes.Paused);
            failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Paused);
            return;
        }

        var timeout = unresponsiveExecutionTimeoutProvider.TimeSinceLastActivityBeforeTimeout;
        // LastModified 10:00 with a 15 minute timeout gives a 10:15 deadline. A message handled at
        // 10:05 is resent for 10:15, while one handled at exactly 10:15 counts as timed out
        // because the test below is strict.
        var timeoutDeadline = info.LastModified + timeout;
            // There is time remaining, delay the message so it can be processed as close to the time it is due to time out as possible.
        if (now < timeoutDeadline)
        {
            // When the resent message arrives the execution is reloaded, so any activity in the
            // meantime moves the deadline later.
            var sendOptions = new SendOptions();
            sendOptions.DoNotDeliverBefore(timeoutDeadline.ToDateTimeOffset());
            await context.Send(message, sendOptions);
            return;
        }

        rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome,
            UnresponsiveExecutionDetectionOutcomes.TimedOut);
        // How far past the deadline this check ran: at 10:20 against a 10:15 deadline it is 5
        // minutes. The value goes into both the event and the follow-up command.
        var overdueDuration = now - timeoutDeadline;
        var processExecutionTimedOutEvent =
            new ProcessExecutionTimedOutServiceBusEvent(message.ProcessExecutionId, info.LastModified, timeout, overdueDuration);

        // This always equals timeout plus overdue duration, for example 15 plus 5 is 20 minutes.
        var timeSinceLastModified = now - info.LastModified;
        rootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes,
            timeSinceLastModified.TotalMinutes);
        // The toggle does not change this handler's outcome. The event and the follow-up command
        // go out either way, and the value is only recorded in the log context.
        var terminateUnresponsiveProcessExecutionsFeatureToggle = await this.terminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(context.CancellationToken);
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ProcessExecutionUnresponsive)
            .ForContext(nameof(message.ProcessExecutionId), message.ProcessExecutionId)
            .ForContext(nameof(message.ServerTaskId), message.ServerTaskId)
            .ForContext(nameof(info.LastModified), info.LastModified)
            .ForContext("TimeSinceLastModified", timeSinceLastModified)
            .ForContext(nameof(message.ExecutionType), message.ExecutionType)
            .ForContext(nameof(TerminateUnresponsiveProcessExecutionsFeatureToggle), terminateUnresponsiveProcessExecutionsFeatureToggle)
            .Warning("Process execution {ProcessExecutionId} has timed out and will be notified.",
                message.ProcessExecutionId);

        // Carries the LastModified seen now; the follow-up handler treats any different value at
        // delivery as proof that the execution responded.
        var checkIfProcessExecutionTimeoutHasBeenActedUponSideEffect = new CheckIfProcessExecutionTimeoutHasBeenActedUponCommand(
            message.ProcessExecutionId,
            message.ServerTaskId,
            message.CreatedAt,
            message.ServerTaskCorrelationId,
            message.ModellingExecutionId,
            message.ExecutionType,
            message.ProjectId,
            info.LastModified,
            timeout, overdueDuration);

        // The execution's grace period to react to the published event before it can be failed:
        // handled at 10:20 with a 5 minute allowance, the check arrives no earlier than 10:25.
        var checkIfProcessExecutionTimeoutHasBeenActedUponDeliveryTime =
            now + unresponsiveExecutionTimeoutProvider.TimeToAllowForHandlingInitialTimeout;

        var checkIfProcessExecutionTimeoutHasBeenActedUponSendOptions = new SendOptions();
        checkIfProcessExecutionTimeoutHasBeenActedUponSendOptions.DoNotDeliverBefore(
            checkIfProcessExecutionTimeoutHasBeenActedUponDeliveryTime.ToDateTimeOffset());

        // signal to the process execution that it is overdue, and has not responded to the timeout check
        await context.Publish(processExecutionTimedOutEvent);

        //require the process execution to acknowledge the timeout
        await context.Send(checkIfProcessExecutionTimeoutHasBeenActedUponSideEffect,
            checkIfProcessExecutionTimeoutHasBeenActedUponSendOptions);
    }
}
