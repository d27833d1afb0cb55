/*
 * Handles ReleaseWorkerForStepSideEffect, the per-step counterpart of ReleaseWorker. It builds a
 * leaser for the pool, discharges the given lease, and publishes a released-for-step or
 * release-for-step-failed event. These events also carry the machine, worker-releasing, action
 * execution and action ids, and failures are sent as error DTOs, so they match the shape of the
 * step leasing events.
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
/// One message in gives one event out. The three exits are a factory failure, a successful
/// discharge, and an exception during discharge or publish.
/// </summary>
[Endpoint("ExecutionsEndpoint")]
public class ReleaseWorkerForStep : IHandleSideEffect<ReleaseWorkerForStepSideEffect>
{
    readonly NodaTime.IClock clock;
    readonly WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects;
    readonly ILogger logger;

    public ReleaseWorkerForStep(NodaTime.IClock clock,
                                WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects,
                                ILogger logger)
    {
        this.clock = clock;
        this.workerLeaserFactoryForSideEffects = workerLeaserFactoryForSideEffects;
        this.logger = logger;
    }

    public async Task Handle(ReleaseWorkerForStepSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ReleaseWorkerForStepSideEffect");
        
        // A null leaser here is an expected outcome that is reported, not thrown.
        var (workerLeaser, errorMessage) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(message.WorkerPoolId, message.ProcessExecutionId, context.CancellationToken);

        // Returning early skips the task log and the discharge entirely.
        if (workerLeaser == null)
        {
            // The factory's message, or a fixed text when it is null, is wrapped as a general
            // error DTO so it fits the failed event's error field.
            var workerAcquisitionError = KnownExecutionErrorDtoMapper.FromGeneralError(errorMessage ?? "Failed to release worker for step");
            var failedEvent = new WorkerReleasingForStepFailedServiceBusEvent(message.ProcessExecutionId,
                                                                              message.StepExecutionId,
                                                                              message.MachineExecutionId,
                                                                              message.WorkerReleasingExecutionId,
                                                                              clock.GetCurrentInstant(),
                                                                              workerAcquisitionError,
                                                                              message.ActionExecutionId,
                                                                              message.ActionId,
                                                                              message.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
            return;
        }

        
        // The log is created only when a leaser exists, and its entries are attached to the
        // success event alone.
        var taskLog =  new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        try
        {
            // Discharge must finish before the success event is built. If it throws, no success
            // event is published.
            await workerLeaser.Discharge(message.WorkerTaskLeaseId, message.WorkerId, taskLog, context.CancellationToken);
            
            // The worker-releasing execution id is carried back so the receiver can tie this reply
            // to the release it asked for.
            var successEvent = new WorkerReleasedForStepSuccessfullyServiceBusEvent(message.ProcessExecutionId, message.MachineExecutionId, message.WorkerReleasingExecutionId, clock.GetCurrentInstant(),
                                                                             message.StepExecutionId,
                                                                             message.ActionExecutionId,
                                                                             message.ActionId,
                                                                             message.DeploymentTargetOnBehalfOf,
                                                                                    taskLog.FlushToDtos());
            await context.Publish(successEvent);
        }
        catch (Exception ex)
        {
            // Logged as a warning for every exception type, unlike the lease-for-step handler,
            // which skips controlled failures.
            logger.Warning(ex, "Failed to release WorkerId: {WorkerId} with Lease:{WorkerLeaseId}", message.WorkerId, message.WorkerTaskLeaseId);
            
            // The exception is mapped to an error DTO, matching the shape of the factory-failure
            // event above.
            var failedEvent = new WorkerReleasingForStepFailedServiceBusEvent(message.ProcessExecutionId,
                                                                              message.StepExecutionId,
                                                                              message.MachineExecutionId,
                                                                              message.WorkerReleasingExecutionId,
                                                                              clock.GetCurrentInstant(),
                                                                              KnownExecutionErrorDtoMapper.FromException(ex),
                                                                              message.ActionExecutionId,
                                                                              message.ActionId,
                                                                              message.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
        }
    }
}
