/*
 * Re-examines a process execution after its timeout was announced and the grace period has passed.
 * It defers on low server uptime in the same way as the first check. A missing or completed
 * execution is treated as handled. If its LastModified differs from the value carried in the
 * message, the execution has progressed, and a fresh timeout check is scheduled, which restarts
 * the cycle. Otherwise it is treated as failed. A task-log error and a completed event are built,
 * but they are only sent and published when the terminate feature toggle is enabled; otherwise the
 * handler only logs.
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
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;
using Serilog.Context;
using ILogger = Serilog.ILogger;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions
{
    [Endpoint("ExecutionsEndpoint")]
    public class CheckIfProcessExecutionTimeoutHasBeenActedUponCommandHandler : IHandleMessages<CheckIfProcessExecutionTimeoutHasBeenActedUponCommand>
    {
        private readonly IProcessExecutionResponsivenessInfoProvider processExecutionResponsivenessInfoProvider;
        private readonly TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutions;
        private readonly IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider;
        private readonly ILogger logger;
        private readonly IOctopusUptimeProvider octopusUptimeProvider;
        private readonly NodaTime.IClock clock;

        public CheckIfProcessExecutionTimeoutHasBeenActedUponCommandHandler(
            IProcessExecutionResponsivenessInfoProvider processExecutionResponsivenessInfoProvider,
            TerminateUnresponsiveProcessExecutionsFeatureToggle terminateUnresponsiveProcessExecutionsFeatureToggle,
            IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider,
            ILogger logger,
            IOctopusUptimeProvider octopusUptimeProvider,
            NodaTime.IClock clock)
        {
            this.processExecutionResponsivenessInfoProvider = processExecutionResponsivenessInfoProvider;
            terminateUnresponsiveProcessExecutions = terminateUnresponsiveProcessExecutionsFeatureToggle;
            this.unresponsiveExecutionTimeoutProvider = unresponsiveExecutionTimeoutProvider;
            this.logger = logger;
            this.octopusUptimeProvider = octopusUptimeProvider;
            this.clock = clock;
        }

        public async Task Handle(CheckIfProcessExecutionTimeoutHasBeenActedUponCommand message, IMessageHandlerContext context)
        {
            using var activity = UnresponsiveExecutionsActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CheckIfProcessExecutionTimeoutHasBeenActedUponCommand");
            activity?.SetTag(ActivityTags.ResilientExecutionsProcessExecutionId, message.ProcessExecutionId);

            // Example: minimum 10 min and uptime 4 min defer the message to now + 6 min,
            // unchanged, so the LastModified it carries is still the one seen at timeout
            // detection.
            var minimumUptimeRequired = unresponsiveExecutionTimeoutProvider.MinimumServerUptime;
            var serverUptime = octopusUptimeProvider.GetOctopusUptime();

            activity?.SetTag("octopus.executions.unresponsive.uptime.minutes", serverUptime.TotalMinutes);

            if (serverUptime < minimumUptimeRequired)
            {
                var currentTime = clock.GetCurrentInstant();
                var deliveryTime = currentTime + minimumUptimeRequired - serverUptime;

                activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime, deliveryTime.ToString());
                activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.ServerNotRunningLongEnough);

                logger.Information("Calvador has not been running long enough ({OctopusUptime}), delaying the message until {NewDeliveryTime}", serverUptime, deliveryTime);
                var sendOptions = new SendOptions();
                sendOptions.DoNotDeliverBefore(deliveryTime.ToDateTimeOffset());
                await context.Send(message, sendOptions);
                return;
            }

            // Loaded again rather than trusted from the message, because the execution may have
            // finished or moved on since the timed-out event was published.
            var info = await processExecutionResponsivenessInfoProvider.GetInfoOrNull(message.ProcessExecutionId, context.CancellationToken);
            // Not found counts as handled: no further command is sent for this id, and both
            // activities are marked as errors.
            if (info == null)
            {
                logger.Information("Process execution {ProcessExecutionId} not found, treating as handled", message.ProcessExecutionId);
                using (var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId))
                {
                    activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.NotFound);
                    failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.NotFound);
                    activity?.SetStatus(ActivityStatusCode.Error);
                    failExecutionRootActivity?.SetStatus(ActivityStatusCode.Error);
                }

                return;
            }

            // Completion during the grace period ends the chain without failing anything.
            if (info.IsCompleted)
            {
                logger.Information("Process execution {ProcessExecutionId} is completed, treating as handled", message.ProcessExecutionId);
                using (var failExecutionRootActivity = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId))

                {
                    activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Completed);
                    failExecutionRootActivity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Completed);
                }

                return;
            }

            // Exact equality: any modification since detection counts as a response. Example: the
            // message carries 12:00 and the store now says 12:20, so the execution is treated as
            // responsive.
            if (info.LastModified != message.LastModified)
            {
                logger.Information("Process execution {ProcessExecutionId} has been modified since the timeout was detected, treating as handled", message.ProcessExecutionId);
                activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Responsive);
                // Rebuilt from this message's ids without the timing fields, so the next
                // first-stage check starts from the stored LastModified alone.
                var message2 = new CheckIfProcessExecutionHasTimedOutCommand(
                    message.ProcessExecutionId,
                    message.ServerTaskId,
                    message.CreatedAt,
                    message.ServerTaskCorrelationId,
                    message.ModellingExecutionId,
                    message.ExecutionType,
                    message.ProjectId
                );

                var sendOptions3 = new SendOptions();
                // Uses the initial delay, not the inactivity timeout; the first-stage handler then
                // defers again to LastModified + timeout if that is still ahead.
                var deliveryTime2 = clock.GetCurrentInstant() + unresponsiveExecutionTimeoutProvider.InitialDelayBeforeFirstTimeoutCheck;
                activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionNewDeliveryTime, deliveryTime2.ToString());
                sendOptions3.DoNotDeliverBefore(deliveryTime2.ToDateTimeOffset());

                await context.Send(message2, sendOptions3);
                return;
            }

            // A using declaration, so this root activity stays open across the sends and publish
            // below and ends with the method.
            using var failExecutionRootActivity2 = UnresponsiveExecutionsActivitySource.StartNewRootActivity(context.MessageHeaders, message.CreatedAt, message.ProcessExecutionId);

            activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Failed);
            failExecutionRootActivity2?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionOutcome, UnresponsiveExecutionDetectionOutcomes.Failed);


            // The same text goes into the task log entry, the Deployment.Error variable and the
            // completed event, so all three report the failure identically.
            var errorMessage = $"Process execution {message.ProcessExecutionId} has become unresponsive and has been marked as failed.";
            var appendSingleEventToTaskLogCommand = new AppendSingleEventToTaskLogSideEffect(
                new LogEventDto(
                    message.ServerTaskCorrelationId.Value,
                    LogCategory.Error,
                    errorMessage,
                    null,
                    clock.GetCurrentInstant().ToDateTimeOffset()
                )
            );

            // Holds only the error variable, which travels in the persistence details of the
            // completed event.
            var variables = new VariableCollection(
            [
                new VariableDeclaration(SpecialVariables.Deployment.Error, errorMessage)
            ]);

            // The persistence details carry the ids from the message plus empty collections and
            // the error variable; the execution id passed last ties the event to this run.
            var processExecutionCompletedEvent = new ProcessExecutionCompletedServiceBusEvent(
                message.ServerTaskId,
                clock.GetCurrentInstant(),
                message.CreatedAt,
                message.ServerTaskCorrelationId,
                new ExecutionPlanPersistenceDetailsDto(
                    message.ModellingExecutionId,
                    message.ExecutionType,
                    message.ProjectId,
                    [],
                    [],
                    new ExecutionPlanLogContextDto([]),
                    variables,
                    null
                ),
                errorMessage,
                false,
                message.ProcessExecutionId
            );

            // message.LastModified equals the stored value at this point, because any difference
            // returned above.
            var timeSinceLastModified = clock.GetCurrentInstant() - message.LastModified;
            activity?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes, timeSinceLastModified.TotalMinutes);
            failExecutionRootActivity2?.SetTag(ActivityTags.ResilientExecutionsUnresponsiveExecutionDetectionTimeSinceLastModifiedMinutes, timeSinceLastModified.TotalMinutes);

            // Unlike the first stage, the toggle here decides whether anything is sent at all.
            var terminateProcessExecutionsFeatureToggle = await terminateUnresponsiveProcessExecutions.IsEnabled(context.CancellationToken);

            var loggerWithContext = logger
                .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ProcessExecutionUnresponsive)
                .ForContext("ProcessExecutionId", message.ProcessExecutionId)
                .ForContext("ServerTaskId", message.ServerTaskId)
                .ForContext("LastModified", message.LastModified)
                .ForContext("TimeSinceLastModified", timeSinceLastModified)
                .ForContext("ExecutionType", message.ExecutionType);

            if (terminateProcessExecutionsFeatureToggle)
            {
                loggerWithContext
                    .ForContext("TerminateUnresponsiveProcessExecutionsFeatureToggle", true)
                    .Warning("Process execution {ProcessExecutionId} has not responded to a timeout and the server task {ServerTaskId} will be notified to fail.", message.ProcessExecutionId, message.ServerTaskId);
                // Only this publish actually fails the run, so the task log entry saying so is
                // written only here. With the toggle off, the handler only logs and the chain of
                // checks ends here.
                await context.Send(appendSingleEventToTaskLogCommand);
                await context.Publish(processExecutionCompletedEvent);
            }
            else
            {
                loggerWithContext
                    .ForContext("TerminateUnresponsiveProcessExecutionsFeatureToggle", false)
                    .Information("Process execution {ProcessExecutionId} has not responded to a timeout, but the server task {ServerTaskId} will not be failed as the TerminateUnresponsiveProcessExecutions feature toggle is disabled.", message.ProcessExecutionId, message.ServerTaskId);
            }
        }
    }
}
