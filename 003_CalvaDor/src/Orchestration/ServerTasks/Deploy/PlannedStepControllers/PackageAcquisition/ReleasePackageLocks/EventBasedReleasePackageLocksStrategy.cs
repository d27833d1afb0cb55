/*
 * Defers a package-lock release by returning a ReleasePackageLockSideEffect instead of releasing
 * anything itself. The destination machine is mapped to a DTO so it can travel in the message, and
 * ReleasePackageLockSideEffectHandler performs the release later.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

public class EventBasedReleasePackageLocksStrategy : IReleasePackageLocksStrategy
{
    public async Task<ExecutionOutcome> ReleasePackageLock(
        ReleasePackageLockMachineExecutionId releasePackageLockMachineExecutionId,
        Core.ExecutionsV2.Machines.ExecutionsMachine destinationMachine,
        string taskId,
        CorrelationId correlationId,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation)
    {
        // No asynchronous work happens here; awaiting a completed task only satisfies the async
        // signature.
        await Task.CompletedTask;
        // Executing rather than Complete keeps the execution open until the handler publishes a
        // success or failed event carrying these same process, step and release execution IDs.
        return ExecutionOutcome.Executing().WithMessages(
            new ReleasePackageLockSideEffect(
                MapFromExecutionsMachineToExecutionsMachineDto.Map(destinationMachine),
                processExecutionId,
                stepExecutionId,
                taskLog.CorrelationId.ToCorrelationId(),
                taskId,
                releasePackageLockMachineExecutionId)
        );
    }
}
