/*
 * Declares one asynchronous call that releases a package lock for a destination machine and
 * returns an ExecutionOutcome.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks
{
    public interface IReleasePackageLocksStrategy
    {
        /// <summary>
        /// Alongside its own ReleasePackageLockMachineExecutionId, this takes the task id, the
        /// correlation id, the process and step execution ids, a task log and a cancellation
        /// object.
        /// </summary>
        Task<ExecutionOutcome> ReleasePackageLock(
            ReleasePackageLockMachineExecutionId releasePackageLockMachineExecutionId,
            ExecutionsMachine destinationMachine,
            string taskId,
            CorrelationId correlationId,
            ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId,
            ITaskLog taskLog,
            IExecutionCancellation executionCancellation);
    }
}
