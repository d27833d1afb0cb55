/*
 * Checks whether a process execution has gone quiet for too long, and reschedules itself until
 * that can be decided. The message is first deferred until server uptime reaches a configured
 * minimum. Then the execution's responsiveness info is loaded. A missing, completed or paused
 * execution ends the chain, with the outcome recorded on trace activities. If the last
 * modification plus the allowed inactivity is still ahead, the same message is resent for delivery
 * at that deadline. Otherwise a timed-out event is published and a follow-up command, carrying the
 * LastModified seen here, is scheduled after a grace period.
 */
using System.Diagnostics;
using NServiceBus;
using NServiceBus.Logging;
#pragma warning disable CS0618
using Octopus.Core.Infrastructure.OpenTelemetry;
#pragma warning restore CS0618
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Serilog;
using static CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions.UnresponsiveExecutionDetectionOutcomes;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions
{
    [Endpoint("ExecutionsEndpoint")]
    public class CheckIfProcessExecutionHasTimedOutCommandHandler : IHandleMessages<CheckIfProcessExecutionHasTimedOutCommand>
    {
        private readonly IProcessExecutionResponsivenessInfoProvider processExecutionResponsivenessInfoProvider;
        private readonly IOctopusUptimeProvider octopusUptimeProvider;
        /// <summary>
        /// Supplies the three durations this handler reads: the minimum server uptime, the
        /// inactivity allowed before a timeout, and the grace period before the follow-up check.
        /// </summary>
        private readonly IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider;
        private readonly TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle;
        private readonly NodaTime.IClock clock;
        private readonly ILogger logger;

        public CheckIfProcessExecutionHasTimedOutCommandHandler(
            IProcessExecutionResponsivenessInfoProvider processExecutionResponsivenessInfoProvider,
            IOctopusUptimeProvider octopusUptimeProvider,
            IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider,
            TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle,
            NodaTime.IClock clock,
            ILogger logger)
        {
            this.processExecutionResponsivenessInfoProvider = processExecutionResponsivenessInfoProvider;
            this.octopusUptimeProvider = octopusUptimeProvider;
            this.unresponsiveExecutionTimeoutProvider = unresponsiveExecutionTimeoutProvider;
            this.terminateUnresponsiveProcessExecutionsFeatureToggle = terminateUnresponsiveProcessExecutionsFeatureToggle;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task Handle(CheckIfProcessExecutionHasTimedOutCommand message, IMessageHandlerContext context)
        {
            // The activity can be null, so every tag is set through ?.; the using declaration ends
            // it on every return path below.
            using var activity = UnresponsiveExecutionsActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CheckIfProcessExecutionHasTimedOutCommand");
            activity?.SetTag(ActivityTags.ResilientExecutionsProcessExecutionId, message.ProcessExecutionId);

            // Read once, so the uptime deferral, the deadline comparison and every duration
            // derived below all use the same instant.
            var currentInstant = clock.GetCurrentInstant();
            var minimumUptimeRequired = unresponsiveExecutionTimeoutProvider.MinimumServerUptime;
            var octopusUptime = octopusUptimeProvider.GetOctopusUptime();
            activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionUptimeMinutes, octopusUptime.TotalMinutes);

            // Example: minimum 10 min and uptime 3 min give delivery at now + 7 min, the moment
            // uptime would reach the minimum. No responsiveness decision is made before then; the
            // unchanged message is just resent.
            if (octopusUptime < minimumUptimeRequired)
            {
                var deliveryTime = currentInstant + minimumUptimeRequired - octopusUptime;
                activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime, deliveryTime.ToDateTimeOffset());
                activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, ServerNotRunningLongEnough);

                logger.Information("Calvador has not been running long enough ({OctopusUptime}), delaying the message until {NewDeliveryTime}", octopusUptime, deliveryTime);
                var sendOptions = new SendOptions();
                sendOptions.DoNotDeliverBefore(deliveryTime.ToDateTimeOffset());
                await context.Send(message, sendOptions);
                return;
            }

            // A null result means no record exists for this id; the check then ends without
            // resending, so nothing further is scheduled for it.
            var info = await processExecutionResponsivenessInfoProvider.GetInfoOrNull(message.ProcessExecutionId, context.CancellationToken);
            if (info == null)
            {
                logger.Information("Process execution {ProcessExecutionId} not found, skipping timeout check", message.ProcessExecutionId);
                // A separate root activity, built from the message's CreatedAt and execution id,
                // records the outcome apart from the handling activity and is closed at the end of
                // this block.
                using (var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId))
                {
                    activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionUptimeMinutes, octopusUptime.TotalMinutes);
                    failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, NotFound);
                    activity?.SetStatus(ActivityStatusCode.Error);
                    failExecutionRootActivity?.SetStatus(ActivityStatusCode.Error);
                }

                return;
            }

            // A completed execution ends the chain here: nothing is resent, so it is never checked
            // again by this path.
            if (info.IsCompleted)
            {
                logger.Information("Process execution {ProcessExecutionId} is already completed, skipping timeout check", message.ProcessExecutionId);
                using (var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId))
                {
                    activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, Completed);
                    failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, Completed);
                }

                return;
            }

            // Paused executions also end the chain without a resend; only a new command for this
            // id would restart the checks.
            if (info.IsPaused)
            {
                logger.Information("Process execution {ProcessExecutionId} is paused, skipping timeout check", message.ProcessExecutionId);
                using (var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId))
                {
                    activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, Paused);
                    failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, Paused);
                }

                return;
            }

            // Example: LastModified 12:00 and timeout 30 min give a deadline of 12:30. At 12:10
            // the message is resent for 12:30; at 12:45 the execution has timed out and is 15 min
            // overdue.
            var timeout = unresponsiveExecutionTimeoutProvider.TimeSinceLastActivityBeforeTimeout;
            var deadline = info.LastModified + timeout;

            // Not yet due, so the check is resent for the deadline. If the execution is modified
            // in the meantime, the next run derives a later deadline from the new LastModified and
            // defers again.
            if (currentInstant < deadline)
            {
                var sendOptions2 = new SendOptions();
                sendOptions2.DoNotDeliverBefore(deadline.ToDateTimeOffset());
                await context.Send(message, sendOptions2);
                return;
            }

            activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, TimedOut);

            // Never negative here, because this point is only reached when currentInstant is at or
            // past the deadline.
            var overdueDuration = currentInstant - deadline;

            var processExecutionTimedOutEvent = new ProcessExecutionTimedOutServiceBusEvent(
                message.ProcessExecutionId,
                info.LastModified,
                timeout,
                overdueDuration
            );

            // Equals timeout plus overdueDuration; in the example, 30 + 15 = 45 min.
            var timeSinceLastModified = currentInstant - info.LastModified;
            activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes, timeSinceLastModified.TotalMinutes);

            // Read only to be recorded in the warning; it does not change what is published or
            // sent by this handler.
            var terminateProcessExecutionsFeatureToggle = await terminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(context.CancellationToken);

            logger
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ProcessExecutionUnresponsive)
                .ForContext("ProcessExecutionId", message.ProcessExecutionId)
                .ForContext("ServerTaskId", message.ServerTaskId)
                .ForContext("LastModified", info.LastModified)
                .ForContext("TimeSinceLastModified", timeSinceLastModified)
                .ForContext("ExecutionType", message.ExecutionType)
                .ForContext("TerminateUnresponsiveProcessExecutionsFeatureToggle", terminateProcessExecutionsFeatureToggle)
                .Warning("Process execution {ProcessExecutionId} has timed out and will be notified.", message.ProcessExecutionId);

            // Carries info.LastModified as observed now, so the follow-up handler can tell whether
            // the execution changed during the grace period.
            var checkIfProcessExecutionTimeoutHasBeenActedUponSideEffect = new CheckIfProcessExecutionTimeoutHasBeenActedUponCommand(
                message.ProcessExecutionId,
                message.ServerTaskId,
                message.CreatedAt,
                message.ServerTaskCorrelationId,
                message.ModellingExecutionId,
                message.ExecutionType,
                message.ProjectId,
                info.LastModified,
                timeout,
                overdueDuration
            );

            // The follow-up is held back by the grace period, giving subscribers to the timed-out
            // event time to act before the execution is re-examined.
            var deliveryTime2 = currentInstant + unresponsiveExecutionTimeoutProvider.TimeToAllowForHandlingInitialTimeout;
            var checkIfProcessExecutionTimeoutHasBeenActedUponSendOptions = new SendOptions();
            checkIfProcessExecutionTimeoutHasBeenActedUponSendOptions.DoNotDeliverBefore(deliveryTime2.ToDateTimeOffset());

            // The event is published first; the follow-up command is then scheduled for delivery
            // no earlier than deliveryTime2.
            await context.Publish(processExecutionTimedOutEvent);
            await context.Send(checkIfProcessExecutionTimeoutHasBeenActedUponSideEffect, checkIfProcessExecutionTimeoutHasBeenActedUponSendOptions);
        }
    }
}
