/*
 * Turns two worker-leasing side-effect messages into published service bus events. Each handler
 * opens a diagnostic activity linked to the incoming headers, collects task log entries in a
 * remote task log, and publishes one result event. LeaseWorker hands the whole message to a single
 * leaser and publishes whatever event it returns. LeaseWorkerForStep first builds a pool-specific
 * leaser from a factory and then leases a worker. It always ends by publishing either a success
 * event with the lease, the mapped worker and the logs, or a failure event with an error DTO.
 */
using StartExecution = CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using Octopus.Shared;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool;

/// <summary>
/// Handles LeaseWorkerSideEffect by delegating to the injected leaser, which decides both the
/// outcome and the event type that gets published.
/// </summary>
[Endpoint("ExecutionsEndpoint")]
public class LeaseWorker : IHandleSideEffect<LeaseWorkerSideEffect>
{
    /// <summary>
    /// One shared leaser that takes the raw side-effect message and returns a ready-made event, so
    /// this handler builds no events itself.
    /// </summary>
    readonly WorkerLeaserForSideEffects
        workerLeaserForSideEffects;

    public LeaseWorker(WorkerLeaserForSideEffects workerLeaserForSideEffects)
    {
        this.workerLeaserForSideEffects = workerLeaserForSideEffects;
    }

    /// <summary>
    /// The result is published as-is. The only change made to it is appending the buffered task log
    /// entries when the event type can carry them.
    /// </summary>
    public async Task Handle(LeaseWorkerSideEffect message, IMessageHandlerContext context)
    {
        // Disposing the activity at the end of the method closes the trace span that covers the
        // lease and the publish.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                                                                                                                context.MessageHeaders,
                                                                                                                "Handle LeaseWorkerSideEffect");
        // The log is keyed by the message's correlation id, so the entries written during leasing
        // can be routed back to the right task log.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        // Passing the handler's cancellation token lets an abandoned message stop the lease
        // attempt.
        var result = await workerLeaserForSideEffects.LeaseWorker(message, taskLog, context.CancellationToken);
        
        // Flushing happens after leasing finishes, so every entry written by the leaser is
        // included. Events that don't implement IEventWithTaskLogs are published without these
        // entries.
        if (result is IEventWithTaskLogs hasTaskLogs)
        {
            hasTaskLogs.TaskLogs.AddRange(taskLog.FlushToDtos());
        }
        // Exactly one event is published per message, and it is whatever the leaser returned.
        await context.Publish(result);
    }
}

/// <summary>
/// Handles LeaseWorkerForStepSideEffect. Unlike LeaseWorker, this handler builds both the success
/// and failure events itself and keeps the step, machine, action and leasing execution ids on them,
/// so the receiver can match the reply to its step.
/// </summary>
[Endpoint("ExecutionsEndpoint")]
public class LeaseWorkerForStep : IHandleSideEffect<LeaseWorkerForStepSideEffect>
{
    readonly WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects;
    readonly ILogger logger;
    readonly NodaTime.IClock clock;
    readonly IEndpointService endpointService;

    public LeaseWorkerForStep(WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects,
                              ILogger logger,
                              NodaTime.IClock clock,
                              IEndpointService endpointService)
    {
        this.workerLeaserFactoryForSideEffects = workerLeaserFactoryForSideEffects;
        this.logger = logger;
        this.clock = clock;
        this.endpointService = endpointService;
    }

    public async Task Handle(LeaseWorkerForStepSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                                                                                                                context.MessageHeaders,
                                                                                                                "Handle LeaseWorkerForStepSideEffect");

        // The factory needs both the pool id and the process execution id. It returns either a
        // leaser or, when none can be built, a null leaser together with an optional error
        // message.
        var (workerLeaser, errorMessage) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(
                                                                                              message.WorkerPoolId,
                                                                                              message.ProcessExecutionId,
                                                                                              context.CancellationToken);

        // Without a leaser there is nothing to lease from. A failure event is published and the
        // handler returns before any task log is created or any lease is attempted.
        if (workerLeaser == null)
        {
            // A null message from the factory falls back to a fixed text, so the failure event
            // always carries an error.
            var workerAcquisitionError = KnownExecutionErrorDtoMapper.FromGeneralError(errorMessage ?? "Could not create WorkerLeaser");
            var failedEvent = new WorkerLeasingFailedForStepServiceBusEvent(message.ProcessExecutionId,
                                                                            message.StepExecutionId,
                                                                            message.MachineExecutionId,
                                                                            message.WorkerLeasingExecutionId,
                                                                            clock.GetCurrentInstant(),
                                                                            workerAcquisitionError,
                                                                            message.ActionExecutionId,
                                                                            message.ActionId,
                                                                            message.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
            return;
        }

        // Created only once a leaser exists. Its entries ride on the success event.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        try
        {
            // TryLeaseWorker gives back both the lease, whose id and name go on the event, and the
            // worker entity, which is mapped to a DTO below.
            var (workerLease, worker) = await workerLeaser.TryLeaseWorker(message.ServerTaskId.Value, taskLog, context.CancellationToken);
            var successEvent = new WorkerLeasedSuccessfullyForStepServiceBusEvent(message.ProcessExecutionId,
                                                                                               message.MachineExecutionId,
                                                                                               message.WorkerLeasingExecutionId,
                                                                                               worker.Id,
                                                                                               clock.GetCurrentInstant(),
                                                                                               workerLease.Id,
                                                                                               workerLease.Name,
                                                                                               message.WorkerPoolId,
                                                                                               MapWorkerToWorkerArguments(worker),
                                                                                               message.StepExecutionId,
                                                                                               message.ActionExecutionId,
                                                                                               message.ActionId,
                                                                                               message.DeploymentTargetOnBehalfOf,
                                                                                               taskLog.FlushToDtos());
            // The publish sits inside the try, so an exception here is handled like a leasing
            // failure and a failure event is published instead.
            await context.Publish(successEvent);
        }
        catch (Exception ex)
        {
            // ControlledFailureException is treated as an expected outcome and only reaches the
            // receiver through the event. Any other exception, including cancellation, is also
            // written to the error log.
            if (ex is not ControlledFailureException)
            {
                logger.Error(ex, "Worker leasing failed. Process Execution Id: {ProcessExecutionId}", message.ProcessExecutionId);
            }

            // The error DTO is built from the exception itself rather than from a message string,
            // so the receiver gets the mapped failure details.
            var failedEvent = new WorkerLeasingFailedForStepServiceBusEvent(message.ProcessExecutionId,
                                                                            message.StepExecutionId,
                                                                            message.MachineExecutionId,
                                                                            message.WorkerLeasingExecutionId,
                                                                            clock.GetCurrentInstant(),
                                                                            KnownExecutionErrorDtoMapper.FromException(ex),
                                                                            message.ActionExecutionId,
                                                                            message.ActionId,
                                                                            message.DeploymentTargetOnBehalfOf);
            await context.Publish(failedEvent);
        }
    }

    /// <summary>
    /// Builds the step's worker DTO from the worker plus endpoint mapping data, which is resolved
    /// through the endpoint service from the worker's endpoint.
    /// </summary>
    StartExecution.WorkerDto MapWorkerToWorkerArguments(Worker worker) => MapFromWorkerToWorkerDto.Map(worker, EndpointMappingData.CreateFrom(worker.Endpoint, endpointService));
}
