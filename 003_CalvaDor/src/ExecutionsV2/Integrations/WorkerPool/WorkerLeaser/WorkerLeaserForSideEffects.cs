/*
 * Leases a worker from a pool for either a package step or a regular step and returns a bus event
 * rather than publishing it. Both methods get a leaser from the factory and return a failed event
 * if none comes back. Otherwise they call TryLeaseWorker with the server task id and the supplied
 * task log. They then build a success event from the lease id, the worker id and a worker DTO made
 * with the endpoint service. Any exception thrown while leasing or building the event becomes a
 * failed event carrying only its message.
 */
#nullable enable

namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;

using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Orchestration.Workers;
using Octopus.Shared;
using NodaTime;
using NServiceBus;
using Serilog;

/// <summary>
/// The endpoint service is used only to map the leased worker into its DTO.
/// </summary>
public class WorkerLeaserForSideEffects(IEndpointService endpointService, IClock clock, ILogger logger, WorkerLeaserFactoryForSideEffects workerLeaserFactoryForSideEffects)
{
    public async Task<IEvent> LeasePackageWorker(LeasePackageWorkerSideEffect message, Octopus.Diagnostics.ILog taskLog, CancellationToken cancellationToken)
    {
        var (workerLeaser, leaserError) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(
            message.WorkerPoolId,
            message.ProcessExecutionId,
            cancellationToken);

        // A null leaser with a null error still yields a failed event, using a fixed message.
        if (workerLeaser is null)
        {
            return new PackageWorkerLeasingFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                clock.GetCurrentInstant(),
                leaserError ?? "Could not create WorkerLeaser",
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
        }

        try
        {
            // The returned pair is used directly: the lease supplies the lease id, and the worker
            // supplies its id and DTO.
            var (workerTaskLease, gotWorker) = await workerLeaser.TryLeaseWorker(
                message.ServerTaskId.Value,
                taskLog,
                cancellationToken
            );

            // Besides the lease, the event echoes the request's pool id, worker ids at lease cap
            // and lease key, plus two dependency execution ids that only the package event has;
            // its log-line collection is empty.
            return new PackageWorkerLeasedSuccessfullyServiceBusEvent(
                message.ProcessExecutionId,
                workerTaskLease.Id,
                gotWorker.Id,
                message.StepExecutionId,
                clock.GetCurrentInstant(),
                MapFromWorkerToWorkerDto.Map(gotWorker, endpointService),
                message.WorkerPoolId,
                message.WorkerIdsAtLeaseCap,
                message.LeaseKey,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                [],
                message.ExecutionsDependencyActionExecutionId,
                message.ExecutionsMachineRequiringPackageExecutionId);
        }
        catch (Exception e)
        {
            // ControlledFailureException is not written to the error log, while every other
            // exception is logged with the process execution id; both kinds still return a failed
            // event.
            if (e is not ControlledFailureException)
            {
                logger.Error(e,
                    "Worker leasing failed. Process Execution Id: {ProcessExecutionId}",
                    message.ProcessExecutionId);
            }

            // Only e.Message reaches the event, not the stack trace or any inner exception.
            return new PackageWorkerLeasingFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                clock.GetCurrentInstant(),
                e.Message,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
        }
    }

    /// <summary>
    /// Leases a worker for a step's request, as LeasePackageWorker does, and answers with the
    /// step's leased or failed event; the caller adds the task log lines and publishes it.
    /// </summary>
    public async Task<IEvent> LeaseWorker(LeaseWorkerSideEffect message, Octopus.Diagnostics.ILog taskLog, CancellationToken cancellationToken)
    {
        var (workerLeaser, leaserError) = await workerLeaserFactoryForSideEffects.CreateWorkerLeaser(
            message.WorkerPoolId,
            message.ProcessExecutionId,
            cancellationToken);

        // As in the package path, a null error text falls back to a fixed message.
        if (workerLeaser is null)
        {
            return new WorkerLeasingFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                clock.GetCurrentInstant(),
                leaserError ?? "Could not create WorkerLeaser",
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
        }

        try
        {
            var (workerTaskLease, gotWorker) = await workerLeaser.TryLeaseWorker(
                message.ServerTaskId.Value,
                taskLog,
                cancellationToken
            );

            // Carries the same fields as the package success event except the two dependency
            // execution ids, with an empty log-line collection.
            return new WorkerLeasedSuccessfullyServiceBusEvent(
                message.ProcessExecutionId,
                workerTaskLease.Id,
                gotWorker.Id,
                message.StepExecutionId,
                clock.GetCurrentInstant(),
                MapFromWorkerToWorkerDto.Map(gotWorker, endpointService),
                message.WorkerPoolId,
                message.WorkerIdsAtLeaseCap,
                message.LeaseKey,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                []);
        }
        catch (Exception e)
        {
            // Same logging rule as the package path: controlled failures stay out of the error
            // log.
            if (e is not ControlledFailureException)
            {
                logger.Error(e,
                    "Worker leasing failed. Process Execution Id: {ProcessExecutionId}",
                    message.ProcessExecutionId);
            }

            // Returns the step's failed event with only the exception message as its reason.
            return new WorkerLeasingFailedServiceBusEvent(
                message.ProcessExecutionId,
                message.StepExecutionId,
                clock.GetCurrentInstant(),
                e.Message,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf);
        }
    }
}
