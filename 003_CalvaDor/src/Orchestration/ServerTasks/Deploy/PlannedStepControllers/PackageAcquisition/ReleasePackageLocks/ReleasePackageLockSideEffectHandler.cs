/*
 * Consumes ReleasePackageLockSideEffect messages: it releases the package lock on the machine
 * described in the message and publishes a success or failed event carrying the message's process,
 * step and release execution IDs. Handle sets up tracing and chooses the cancellation token.
 * ReleasePackageLock then builds a task log for the message's correlation ID, maps the machine DTO
 * back to a machine and runs PackageLockReleaserRunner. An exception from the release becomes a
 * failed event instead of escaping, so an event is published on both paths.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using Octopus.Core.Diagnostics;
using static Octopus.Core.Diagnostics.TaskLog;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.Orchestration.PipelineSelector;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class ReleasePackageLockSideEffectHandler : IHandleSideEffect<ReleasePackageLockSideEffect>
{
    readonly IPackageLockReleaser packageLockReleaser;
    private readonly IEnumerable<ITaskLogAppender> appenders;
    private readonly EnableMessageHandlerTimeoutsFeatureToggle enableMessageHandlerTimeoutsFeatureToggle;

    public ReleasePackageLockSideEffectHandler(IPackageLockReleaser packageLockReleaser,
        IEnumerable<ITaskLogAppender> appenders,
        EnableMessageHandlerTimeoutsFeatureToggle enableMessageHandlerTimeoutsFeatureToggle)
    {
        this.packageLockReleaser = packageLockReleaser;
        this.appenders = appenders;
        this.enableMessageHandlerTimeoutsFeatureToggle = enableMessageHandlerTimeoutsFeatureToggle;
    }

    public async Task Handle(ReleasePackageLockSideEffect message, IMessageHandlerContext context)
    {
        // The activity is linked to the trace in the incoming headers and stops when Handle
        // returns.
        using var deploymentActivity = Core.ExecutionsV2.ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ReleasePackageLockSideEffect");
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        // The linked token cancels after five minutes or when the bus cancels the context,
        // whichever comes first.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, context.CancellationToken);

        // The toggle lookup uses only the context token, so the five-minute limit does not cover
        // it. When the toggle is off, the release gets no time limit of its own.
        var useMessageHandlerTimeout = await enableMessageHandlerTimeoutsFeatureToggle.IsEnabled(context.CancellationToken);
        var evt = await ReleasePackageLock(message, useMessageHandlerTimeout ? linkedCts.Token : context.CancellationToken);
        await context.Publish(evt);
    }

    private async Task<IEvent> ReleasePackageLock(ReleasePackageLockSideEffect message, CancellationToken cancellationToken)
    {
        // A new factory is built for each message, with a stateless state provider, and writes to
        // the injected appenders.
        var factory = new TaskLogFactory(appenders, new StatelessTaskLogStateProvider());
        var taskLog = factory.Create(message.CorrelationId);

        try
        {
            await PackageLockReleaserRunner.ReleasePackageLock(
                packageLockReleaser,
                MapFromExecutionsMachineDtoToExecutionsMachine.Map(message.DestinationMachineDto),
                message.TaskId,
                taskLog,
                cancellationToken);

            // Also reached when the releaser returned false, since the runner only logs a warning
            // in that case.
            return new CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.ReleasePackageLockSuccessfulEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.ReleasePackageLockMachineExecutionId);
        }
        catch (Exception ex)
        {
            // Only the exception message goes to the task log; the full exception is mapped into
            // the failed event.
            taskLog.Warn(ex.Message);

            return new CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.ReleasePackageLockFailedEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.ReleasePackageLockMachineExecutionId,
                KnownExecutionErrorDtoMapper.FromException(ex));
        }
    }
}
