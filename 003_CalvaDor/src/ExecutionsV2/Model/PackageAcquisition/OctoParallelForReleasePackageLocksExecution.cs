/*
 * Releases the package lock on one destination machine as one branch of a parallel foreach
 * execution. Start finds its machine plan in the props by ReleasePackageLockMachineExecutionId and
 * creates a task log from that plan's correlation id. It then asks the props' release strategy to
 * release the lock on the plan's destination machine and returns whatever outcome the strategy
 * gives. Handle waits for a success or failure event that carries the same machine execution id.
 * Either event completes the branch; any other message leaves it executing.
 */
using CalvaDor.ExecutionsV2.Model.Executions;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class OctoParallelForReleasePackageLocksExecution : IOctoParallelExecution<ReleasePackageLocksProps>
{
    public OctoParallelForReleasePackageLocksExecutionId Id { get; private set; }
    public ReleasePackageLockMachineExecutionId ReleasePackageLockMachineExecutionId { get; private set; }
    /// <summary>
    /// Exposes the typed id's string value as the identifier the parallel execution interface uses.
    /// </summary>
    public string OctoParallelExecutionId => Id.Value;
    public CorrelationId OctoParallelCorrelationId { get; private set; }
    public byte[] DataVersion { get; private set; }

    public OctoParallelForReleasePackageLocksExecution(OctoParallelForReleasePackageLocksExecutionId id, ReleasePackageLockMachineExecutionId releasePackageLockMachineExecutionId, CorrelationId octoParallelCorrelationId)
    {
        Id = id;
        ReleasePackageLockMachineExecutionId = releasePackageLockMachineExecutionId;
        OctoParallelCorrelationId = octoParallelCorrelationId;
    }

    public async Task<ExecutionOutcome> Start(ReleasePackageLocksProps releasePackageLocksProps, IExecutionCancellation executionCancellation)
    {
        // First throws InvalidOperationException when no plan has this branch's id, so the props
        // must contain the plan this branch was created for.
        var machinePlanExecution = releasePackageLocksProps.MachinePlanExecutions.First(x => x.Id == ReleasePackageLockMachineExecutionId);
        var destinationMachine = machinePlanExecution.ReleasePackageLockPlan.WorkItem.DestinationMachine;
        // The log is scoped to the plan's correlation id, and that id, converted, is what the
        // strategy receives as its correlation id.
        var taskLog = releasePackageLocksProps.TaskLogFactory.Create(machinePlanExecution.ReleasePackageLockPlan.CorrelationId);
        
        return await releasePackageLocksProps.ReleasePackageLocksStrategy.ReleasePackageLock(
            ReleasePackageLockMachineExecutionId,
            destinationMachine,
            releasePackageLocksProps.TaskContext.TaskId,
            taskLog.CorrelationId.ToCorrelationId(),
            releasePackageLocksProps.ProcessExecutionId,
            releasePackageLocksProps.StepExecutionId,
            taskLog,
            executionCancellation);
    }

    public async Task<ExecutionOutcome> Handle(ReleasePackageLocksProps releasePackageLocksProps, IMessage message, IExecutionCancellation executionCancellation)
    {
        // Keeps the method asynchronous; the decision below is made synchronously.
        await Task.CompletedTask;
        
        // A failed release completes the branch just as a success does, so failure never keeps it
        // running. Events for other machines' executions return Executing and are otherwise
        // ignored.
        return message switch
        {
            ReleasePackageLockSuccessfulEvent releasePackageLockSuccessfulEvent =>
                releasePackageLockSuccessfulEvent.ReleasePackageLockMachineExecutionId == ReleasePackageLockMachineExecutionId ? ExecutionOutcome.Complete() : ExecutionOutcome.Executing(),
            ReleasePackageLockFailedEvent releasePackageLockFailedEvent =>
                releasePackageLockFailedEvent.ReleasePackageLockMachineExecutionId == ReleasePackageLockMachineExecutionId ? ExecutionOutcome.Complete() : ExecutionOutcome.Executing(),
            _ => ExecutionOutcome.Executing()
        };
    }
}
