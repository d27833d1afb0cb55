/*
 * Handles ReleasePackageLocksOnPackageWorkerSideEffect messages by releasing the package lock held
 * for the worker described in the message. It then publishes a success or failed event keyed by
 * the process execution ID and the worker release execution ID. The flow matches
 * ReleasePackageLockSideEffectHandler, except that there is no feature-toggled timeout and the
 * events carry no step execution ID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;
using Octopus.Core.Diagnostics;
using static Octopus.Core.Diagnostics.TaskLog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class ReleasePackageLocksOnPackageWorkerSideEffectHandler : IHandleSideEffect<ReleasePackageLocksOnPackageWorkerSideEffect>
{
    readonly IPackageLockReleaser packageLockReleaser;
    readonly IEnumerable<ITaskLogAppender> appenders;

    public ReleasePackageLocksOnPackageWorkerSideEffectHandler(IPackageLockReleaser packageLockReleaser, IEnumerable<ITaskLogAppender> appenders)
    {
        this.packageLockReleaser = packageLockReleaser;
        this.appenders = appenders;
    }

    public async Task Handle(ReleasePackageLocksOnPackageWorkerSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = Core.ExecutionsV2.ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ReleasePackageLocksOnPackageWorkerSideEffect");

        // Only the bus context's token bounds the release; nothing here adds a time limit.
        var evt = await ReleasePackageLock(message, context.CancellationToken);
        await context.Publish(evt);
    }

    private async Task<IEvent> ReleasePackageLock(ReleasePackageLocksOnPackageWorkerSideEffect message, CancellationToken cancellationToken)
    {
        // Log lines are written to the injected appenders under the message's correlation ID.
        var factory = new TaskLogFactory(appenders, new StatelessTaskLogStateProvider());
        var taskLog = factory.Create(message.CorrelationId);

        try
        {
            // The mapped worker is passed where the runner expects an ExecutionsMachine, so worker
            // locks go through the same releaser call as machine locks.
            await PackageLockReleaserRunner.ReleasePackageLock(
                packageLockReleaser,
                MapFromExecutionsWorkerDtoToExecutionsWorker.Map(message.WorkerDto),
                message.TaskId,
                taskLog,
                cancellationToken);

            return new CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker.ReleasePackageLocksOnPackageWorkerSuccessfulEvent(
                message.ProcessExecutionId,
                message.ReleasePackageLocksOnPackageWorkerExecutionId);
        }
        catch (Exception ex)
        {
            // Catching every exception turns any release error into a failed event, which Handle
            // still publishes.
            taskLog.Warn(ex.Message);

            return new CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker.ReleasePackageLocksOnPackageWorkerFailedEvent(
                message.ProcessExecutionId,
                message.ReleasePackageLocksOnPackageWorkerExecutionId,
                KnownExecutionErrorDtoMapper.FromException(ex));
        }
    }
}
