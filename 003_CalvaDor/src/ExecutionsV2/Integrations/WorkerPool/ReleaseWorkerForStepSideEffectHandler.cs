/*
 * Releases the worker leased for a step action and reports the outcome with timestamps from the
 * clock. The handler builds a leaser for the pool, discharges the lease while writing to a task
 * log, and publishes a released-for-step event. When no leaser can be built or a later step
 * throws, it publishes a failed-for-step event instead. Unlike the package release handler, the
 * failed event here takes no task log lines, so lines written during a failed discharge are not
 * sent.
 */
namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool;

using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using NodaTime;
using NServiceBus;
using Serilog;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class ReleaseWorkerForStepSideEffectHandler(
    IClock clock,
    WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects,
    ILogger logger) : IHandleSideEffect<ReleaseWorkerForStepSideEffect>
{
    public async Task Handle(ReleaseWorkerForStepSideEffect message, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ReleaseWorkerForStepSideEffect");

        var (workerLeaser, leaserError) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(message.WorkerPoolId, message.ProcessExecutionId, context.CancellationToken);

        if (workerLeaser == null)
        {
            // A null error text from the factory falls back to a fixed message naming the step
            // release.
            var errorDto = KnownExecutionErrorDtoMapper.FromGeneralError(leaserError ?? "Failed to release worker for step");
            var failedEvent = new WorkerReleasingForStepFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.WorkerReleasingExecutionId,
                clock.GetCurrentInstant(),
                errorDto,
                message.ActionExecutionId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
            // Returns before any task log is made or any discharge is attempted.
            return;
        }

        // Created outside the try, so an exception here leaves the handler without publishing a
        // failed event.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        try
        {

            await workerLeaser.Discharge(message.WorkerTaskLeaseId, message.WorkerId, taskLog, context.CancellationToken);

            // The success event carries the current timestamp, the step, machine and action ids,
            // and the task log lines flushed after Discharge completed.
            var successfullyReleasedEvent = new WorkerReleasedForStepSuccessfullyServiceBusEvent(
                message.ProcessExecutionId,
                message.MachineExecutionId,
                message.WorkerReleasingExecutionId,
                clock.GetCurrentInstant(),
                message.StepExecutionId,
                message.ActionExecutionId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos());

            await context.Publish(successfullyReleasedEvent);
        }
        catch (Exception ex)
        {
            // Reached when Discharge throws or when publishing the success event throws; the
            // warning names both the worker and the lease.
            logger.Warning(ex, "Failed to release WorkerId: {WorkerId} with Lease:{WorkerLeaseId}", message.WorkerId, message.WorkerTaskLeaseId);
            var errorDto = KnownExecutionErrorDtoMapper.FromException(ex);
            // Built from the exception with the same ids as the early failure, so subscribers see
            // both failure paths in the same shape apart from the error.
            var failedEvent = new WorkerReleasingForStepFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.WorkerReleasingExecutionId,
                clock.GetCurrentInstant(),
                errorDto,
                message.ActionExecutionId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
        }
    }
}
