/*
 * Releases a worker held for a package step by discharging its lease through a leaser built for
 * the worker pool. If no leaser can be built, a failed event with an empty log list is published.
 * Otherwise the lease is discharged while writing to a task log. Then either a released event or,
 * after a logged warning, a failed event is published, each with the task log lines.
 */
namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool;

using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using NServiceBus;
using Serilog;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class ReleasePackageWorkerSideEffectHandler(
    WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects,
    ILogger logger) : IHandleSideEffect<ReleasePackageWorkerSideEffect>
{
    public async Task Handle(ReleasePackageWorkerSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ReleasePackageWorkerSideEffect");

        var (workerLeaser, leaserError) =  await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(sideEffect.WorkerPoolId, sideEffect.ProcessExecutionId, context.CancellationToken);

        if (workerLeaser == null)
        {
            // The factory's error may be null; the fallback text keeps the failed event's error
            // meaningful.
            var errorDto = KnownExecutionErrorDtoMapper.FromGeneralError(leaserError ?? "Failed to release worker");
            // No task log exists yet on this path, so the event gets an empty collection of log
            // lines.
            var failedEvent = new PackageWorkerReleasingFailedServiceBusEvent(
                sideEffect.ProcessExecutionId,
                sideEffect.DischargePackageWorkerExecutionId,
                errorDto,
                []);
            await context.Publish(failedEvent);
            return;
        }

        // Created outside the try, so an exception here escapes the handler instead of producing a
        // failed event.
        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        try
        {

            // Discharge gets the lease id and worker id together with the task log and the
            // handler's cancellation token.
            await workerLeaser.Discharge(sideEffect.WorkerTaskLeaseId, sideEffect.WorkerId, taskLog, context.CancellationToken);

            var successfullyReleasedEvent = new PackageWorkerReleasedSuccessfullyServiceBusEvent(
                sideEffect.ProcessExecutionId,
                sideEffect.DischargePackageWorkerExecutionId,
                taskLog.FlushToDtos());

            await context.Publish(successfullyReleasedEvent);
        }
        catch (Exception ex)
        {
            // Reached when Discharge throws or when publishing the released event throws; in both
            // cases a failed event follows.
            logger.Warning(ex, "Failed to release WorkerId: {WorkerId} with Lease:{WorkerLeaseId}", sideEffect.WorkerId, sideEffect.WorkerTaskLeaseId);
            var errorDto = KnownExecutionErrorDtoMapper.FromException(ex);
            var failedEvent = new PackageWorkerReleasingFailedServiceBusEvent(
                sideEffect.ProcessExecutionId,
                sideEffect.DischargePackageWorkerExecutionId,
                errorDto,
                taskLog.FlushToDtos());
            await context.Publish(failedEvent);
        }
    }
}
