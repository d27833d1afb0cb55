/*
 * Handles ReleaseWorkersSideEffect by building a leaser for the message's worker pool, discharging
 * the given worker lease, and publishing a released or release-failed event. Failures are reported
 * as plain message strings rather than error DTOs. Task log entries travel only on the success
 * event.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool;

/// <summary>
/// Releases a worker lease on behalf of a step. Whatever the outcome, it publishes exactly one
/// event keyed by the process and step execution ids.
/// </summary>
[Endpoint("ExecutionsEndpoint")]
public class ReleaseWorker : IHandleSideEffect<ReleaseWorkersSideEffect>
{
    readonly WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects;
    readonly ILogger logger;
    readonly NodaTime.IClock clock;

    public ReleaseWorker(WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects,
                         ILogger logger,
                         NodaTime.IClock clock)
    {
        this.workerLeaserFactoryForSideEffects = workerLeaserFactoryForSideEffects;
        this.logger = logger;
        this.clock = clock;
    }

    public async Task Handle(ReleaseWorkersSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                                                                                                                context.MessageHeaders,
                                                                                                                "Handle ReleaseWorkersSideEffect");

        // The same factory call used for leasing, so a pool that cannot produce a leaser fails the
        // release in the same way.
        var (workerLeaser, errorMessage) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(
                                                                                              sideEffect.WorkerPoolId,
                                                                                              sideEffect.ProcessExecutionId,
                                                                                              context.CancellationToken);

        // No leaser means the lease cannot be discharged. The failure event carries the factory's
        // message, or a fixed fallback when that message is null, and no task log is created.
        if (workerLeaser == null)
        {
            var failedEvent = new WorkerReleasingFailedServiceBusEvent(sideEffect.ProcessExecutionId,
                                                                       sideEffect.StepExecutionId,
                                                                       clock.GetCurrentInstant(),
                                                                       errorMessage ?? "Failed to release worker",
                                                                       sideEffect.ActionId,
                                                                       sideEffect.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
            return;
        }
        
        // Created after the leaser check, so the factory-failure path never touches the
        // correlation id.
        var taskLog =  new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        try
        {
            // Discharge needs both the lease id and the worker id. Any exception it throws,
            // including one from cancellation, goes to the catch below.
            await workerLeaser.Discharge(sideEffect.WorkerTaskLeaseId, sideEffect.WorkerId, taskLog, context.CancellationToken);
            
            // Built only after Discharge completes, so a success event implies the discharge call
            // returned normally.
            var successEvent = new WorkerReleasedSuccessfullyServiceBusEvent(sideEffect.ProcessExecutionId, clock.GetCurrentInstant(),
                                                                             sideEffect.StepExecutionId,
                                                                             sideEffect.ActionId,
                                                                             sideEffect.DeploymentTargetOnBehalfOf,
                                                                             taskLog.FlushToDtos());
            await context.Publish(successEvent);
        }
        catch (Exception ex)
        {
            // Every release failure is logged as a warning with the worker and lease ids, with no
            // special case for controlled failures.
            logger.Warning(ex, "Failed to release WorkerId: {WorkerId} with Lease:{WorkerLeaseId}", sideEffect.WorkerId, sideEffect.WorkerTaskLeaseId);
            
            // Only the exception's Message reaches the receiver, so the exception type and stack
            // are seen only in the server log.
            var failedEvent = new WorkerReleasingFailedServiceBusEvent(sideEffect.ProcessExecutionId,
                                                                       sideEffect.StepExecutionId,
                                                                       clock.GetCurrentInstant(),
                                                                       ex.Message,
                                                                       sideEffect.ActionId,
                                                                       sideEffect.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
        }
    }
}
