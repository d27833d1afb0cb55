/*
 * Leases a worker from a pool for one step and reports the outcome as a service bus event. A
 * leaser is first created for the pool and process execution. If none is available, a failure
 * event with a general error is published. Otherwise the lease is attempted, and a success event
 * with the lease, the mapped worker and the flushed task logs is published. Any exception from
 * leasing, mapping or publishing the success event instead publishes a failure event built from
 * that exception. Exactly one event is published per message unless publishing the failure itself
 * throws.
 */
using System;
using System.Threading.Tasks;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model;
using Octopus.Shared;
using Octopus.Shared.Util;
using NServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class LeaseWorkerForStepSideEffectHandler : IHandleSideEffect<LeaseWorkerForStepSideEffect>
{
    readonly WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects;
    readonly ILogger logger;
    readonly NodaTime.IClock clock;
    readonly IEndpointService endpointService;

    public LeaseWorkerForStepSideEffectHandler(
        WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects,
        ILogger logger,
        NodaTime.IClock clock,
        IEndpointService endpointService)
    {
        this.workerLeaserFactoryForSideEffects = workerLeaserFactoryForSideEffects;
        this.logger = logger;
        this.clock = clock;
        this.endpointService = endpointService;
    }

    public async Task Handle(LeaseWorkerForStepSideEffect message, NServiceBus.IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(LeaseWorkerForStepSideEffect)}");

        var (workerLeaser, failureMessage) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(message.WorkerPoolId, message.ProcessExecutionId, context.CancellationToken);

        if (workerLeaser is null)
        {
            // Uses the factory's message when one is given, or a fixed fallback text.
            var error = failureMessage is null ? KnownExecutionErrorDtoMapper.FromGeneralError("Could not create WorkerLeaser") : KnownExecutionErrorDtoMapper.FromGeneralError(failureMessage);
            var failure = new WorkerLeasingFailedForStepServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.WorkerLeasingExecutionId,
                clock.GetCurrentInstant(),
                error,
                message.ActionExecutionId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
            await context.Publish(failure);
            return;
        }

        // Created only once a leaser exists, because only the success event carries its flushed
        // lines.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        try
        {
            var (lease, worker) = await workerLeaser.TryLeaseWorker(message.ServerTaskId.Value, taskLog, context.CancellationToken);

            var success = new WorkerLeasedSuccessfullyForStepServiceBusEvent(
                message.ProcessExecutionId,
                message.MachineExecutionId,
                message.WorkerLeasingExecutionId,
                worker.Id,
                clock.GetCurrentInstant(),
                lease.Id,
                lease.Name,
                message.WorkerPoolId,
                MapWorkerToWorkerArguments(worker),
                message.StepExecutionId,
                message.ActionExecutionId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos());

            await context.Publish(success);
        }
        catch (Exception ex)
        {
            // Controlled failures are reported only through the event and not logged as errors.
            if (ex is not ControlledFailureException)
                logger.Error(ex, "Worker leasing failed. Process Execution Id: {ProcessExecutionId}", message.ProcessExecutionId);

            var failure = new WorkerLeasingFailedForStepServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.WorkerLeasingExecutionId,
                clock.GetCurrentInstant(),
                KnownExecutionErrorDtoMapper.FromException(ex),
                message.ActionExecutionId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
            await context.Publish(failure);
        }
    }

    /// <summary>
    /// Endpoint mapping data depends on the worker's endpoint type, resolved through the endpoint
    /// service.
    /// </summary>
    WorkerDto MapWorkerToWorkerArguments(Worker worker) => MapFromWorkerToWorkerDto.Map(worker, EndpointMappingData.CreateFrom(worker.Endpoint, endpointService));
}
