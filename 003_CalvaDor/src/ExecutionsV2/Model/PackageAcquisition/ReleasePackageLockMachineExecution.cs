/*
 * Holds one machine's share of the release-package-locks work: its own id, the owning step
 * execution, and the planned work item. A second constructor accepts the older Planned form and
 * converts it to PlannedV2 by copying WorkItem, Name and CorrelationId.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class ReleasePackageLockMachineExecution
{
    public ReleasePackageLockMachineExecutionId Id { get; private set; }
    public StepExecutionId StepExecutionId { get; private set; }
    public PlannedV2<ReleasePackageLocksPlan> ReleasePackageLockPlan { get; private set; }
    
    public ReleasePackageLockMachineExecution(ReleasePackageLockMachineExecutionId id, StepExecutionId stepExecutionId, PlannedV2<ReleasePackageLocksPlan> releasePackageLockPlan)
    {
        Id = id;
        StepExecutionId = stepExecutionId;
        ReleasePackageLockPlan = releasePackageLockPlan;
    }
    
    /// <summary>
    /// Delegates to the main constructor. Only these three values are carried over into the new
    /// PlannedV2.
    /// </summary>
    public ReleasePackageLockMachineExecution(ReleasePackageLockMachineExecutionId id, StepExecutionId stepExecutionId, Planned<ReleasePackageLocksPlan> plannedMachinePlan): this(id, stepExecutionId, new PlannedV2<ReleasePackageLocksPlan>(plannedMachinePlan.WorkItem, plannedMachinePlan.Name, plannedMachinePlan.CorrelationId))
    {
    }
}
