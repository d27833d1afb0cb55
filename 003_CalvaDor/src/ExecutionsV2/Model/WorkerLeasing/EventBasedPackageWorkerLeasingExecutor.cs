/*
 * Starts a package worker lease by packing all of its inputs into a LeasePackageWorkerSideEffect
 * message. It does not lease a worker directly. The message rides on an Executing outcome wrapped
 * in a PackageWorkerLeasingResult, so the step stays in progress.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using System.Threading;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public class EventBasedPackageWorkerLeasingExecutor : IPackageWorkerLeasingExecutor
{
    public async Task<PackageWorkerLeasingResult> Execute(ProcessExecutionId processExecutionId,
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
        await Task.CompletedTask;
        // Everything except the task log and cancellation token is copied onto the message,
        // including the list of workers already at their lease cap.
        var message = new LeasePackageWorkerSideEffect(processExecutionId,
            workerPoolId,
            workerIdsAtLeaseCap,
            serverTaskId,
            stepExecutionId,
            leaseKey,
            actionId,
            deploymentTargetOnBehalfOf!,
            taskLogCorrelationId,
            executionsDependencyActionExecutionId,
            executionsMachineRequiringPackageExecutionId);
        // Executing rather than Complete means StepExecutionBase's completion check passes it
        // through without marking the step finished.
        var outcome = ExecutionOutcome.Executing().WithMessages(message);
        return new PackageWorkerLeasingResult(outcome);
    }
}
