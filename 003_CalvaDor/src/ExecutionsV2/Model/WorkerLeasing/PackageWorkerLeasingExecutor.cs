/*
 * Leases a worker from a worker pool for a package step and reports the outcome as a result value
 * instead of letting exceptions escape. The leasing runs inside a unit of work that supplies a
 * leaser factory and an endpoint service. The factory builds a leaser for the pool, the leaser
 * grants a lease and a worker, and both are mapped into execution-model types. Any exception
 * becomes a failed outcome with no lease or worker, so callers must check the outcome before
 * reading Lease or Worker.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

/// <summary>
/// Lease and Worker are set only on success; both failure paths leave them at their null defaults.
/// </summary>
public record PackageWorkerLeasingResult(
    ExecutionOutcome ExecutionOutcome,
    ExecutionsWorkerLease? Lease = null,
    ExecutionsWorker? Worker = null);

public interface IPackageWorkerLeasingExecutor
{
    Task<PackageWorkerLeasingResult> Execute(
        ProcessExecutionId processExecutionId,
        WorkerPoolId workerPoolId,
        string[] workerIdsAtLeaseCap,
        ServerTaskId serverTaskId,
        StepExecutionId stepExecutionId,
        LeaseKey leaseKey,
        string actionId,
        MachineId deploymentTargetOnBehalfOf,
        CorrelationId taskLogCorrelationId,
        ExecutionsDependencyActionExecutionId executionsDependencyActionExecutionId,
        ExecutionsMachineRequiringPackageExecutionId executionsMachineRequiringPackageExecutionId,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}

public class ServiceBasedPackageWorkerLeasingExecutor : IPackageWorkerLeasingExecutor
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedPackageWorkerLeasingExecutor(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<PackageWorkerLeasingResult> Execute(
        ProcessExecutionId processExecutionId,
        WorkerPoolId workerPoolId,
        string[] workerIdsAtLeaseCap,
        ServerTaskId serverTaskId,
        StepExecutionId stepExecutionId,
        LeaseKey leaseKey,
        string actionId,
        MachineId deploymentTargetOnBehalfOf,
        CorrelationId taskLogCorrelationId,
        ExecutionsDependencyActionExecutionId executionsDependencyActionExecutionId,
        ExecutionsMachineRequiringPackageExecutionId executionsMachineRequiringPackageExecutionId,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        try
        {
            // The unit-of-work executor supplies the factory and endpoint service to the lambda
            // and returns the tuple it produces, which is deconstructed into the new lease and the
            // worker.
            var (newLease, worker) = await unitOfWorkExecutor.Execute<WorkerLeaserFactoryForSideEffects, IEndpointService, (ExecutionsWorkerLease, ExecutionsWorker)>(
                async (factory, endpointService, ct) =>
                {
                    var (workerLeaser, error) = await factory.CreateWorkerLeaser(workerPoolId, processExecutionId, ct);
                    {
                        // A null leaser means no leaser could be built for this pool. The thrown
                        // ControlledFailureException carries the factory's error text, or a fixed
                        // message when that error is null.
                        if (workerLeaser == null)
                        {
                            throw new ControlledFailureException(error ?? "Could not create WorkerLeaser");
                        }

                        // The lease is requested against the server task's raw id value.
                        var leasedWorker = await workerLeaser.TryLeaseWorker(serverTaskId.Value, taskLog, ct);
                        var workerTaskLease = leasedWorker.Item1;
                        var worker = leasedWorker.Item2;
                        // The execution lease is built from the lease id, the lease's pool
                        // converted to a WorkerPoolId, and the worker id. The worker is mapped
                        // with the endpoint service from the same unit of work.
                        return (new ExecutionsWorkerLease(workerTaskLease.Id, workerTaskLease.PoolId.ToWorkerPoolId(), worker.Id),
                            MapFromWorkerToExecutionsWorker.Map(worker, endpointService));
                    }
                },
                cancellationToken,
                nameof(Execute));
            
            return new PackageWorkerLeasingResult(ExecutionOutcome.Complete(), newLease, worker);
        }
        catch (Exception e)
        {
            // Controlled failures are passed on as they are, so their own message reaches the
            // execution error.
            if (e is ControlledFailureException controlledFailureException)
            {
                return new PackageWorkerLeasingResult(
                    ExecutionOutcome.Failed(
                        KnownExecutionError.Create(controlledFailureException)));
            }

            // Any other exception, including a cancellation, is wrapped in a new
            // ControlledFailureException that keeps only its message; the original type and stack
            // trace are dropped.
            return new PackageWorkerLeasingResult(
                ExecutionOutcome.Failed(
                    KnownExecutionError.Create(new ControlledFailureException(e.Message))));
        }
    }
}
