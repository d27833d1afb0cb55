/*
 * Adapts package retention to a planned step. Execute asks the planner for the step's parallelism
 * and forwards it, along with the acquisition plans and execution ids, to the retention runner,
 * returning the runner's side effect. Pruning acquisition plans with no targets is delegated to
 * the execution plan, which is given the stored task log factory.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;


namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public class PackageRetentionSubController : IPackageRetentionSubController
{
    private readonly IPackageRetentionRunner packageRetentionRunner;
    private readonly ITaskLogFactory taskLogFactory;

    public PackageRetentionSubController(ITaskLogFactory taskLogFactory,
        IPackageRetentionRunner packageRetentionRunner)
    {
        this.packageRetentionRunner = packageRetentionRunner;
        this.taskLogFactory = taskLogFactory;
    }

    public RunPackageRetentionSideEffect Execute(
        List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans,
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId)
    {
        // Parallelism is resolved per step from the planner rather than fixed. The retention
        // runner receives whatever value the planner returns for this step.
        var parallelism = planner.GetParallelism(step);
        return packageRetentionRunner.Execute(acquisitionTaskPlans, plan, parallelism, processExecutionId, stepExecutionId);
    }
    
    /// <summary>
    /// The list is passed to the plan, and the plan does the pruning, using the task log factory.
    /// </summary>
    public void RemovePackageAcquisitionPlansThatHaveNoTargets(ExecutionPlan plan, List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans) => 
        plan.RemovePackageAcquisitionPlansThatHaveNoTargetsFrozen(acquisitionTaskPlans, taskLogFactory);
}
