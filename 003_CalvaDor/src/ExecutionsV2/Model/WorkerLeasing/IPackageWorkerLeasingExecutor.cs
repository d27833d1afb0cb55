/*
 * Declares one asynchronous operation that leases a package worker from a worker pool for a single
 * step execution. Callers pass the identifiers of the process, server task, step, action, target
 * and dependency execution, together with a task log for output, and get back a leasing result.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public interface IPackageWorkerLeasingExecutor
{
    /// <summary>
    /// Callers list the workers already at their lease cap as plain string ids, and the lease key
    /// ties the returned result back to the caller's own lease tracking.
    /// </summary>
    Task<PackageWorkerLeasingResult> Execute(
        ProcessExecutionId processExecutionId,
        WorkerPoolId workerPoolId,
        string[] workerIdsAtLeaseCap,
        ServerTaskId serverTaskId, StepExecutionId stepExecutionId,
        LeaseKey leaseKey, string actionId, MachineId deploymentTargetOnBehalfOf,
        CorrelationId taskLogCorrelationId, ExecutionsDependencyActionExecutionId executionsDependencyActionExecutionId,
        ExecutionsMachineRequiringPackageExecutionId executionsMachineRequiringPackageExecutionId,
        ITaskLog taskLog, CancellationToken cancellationToken);
}
