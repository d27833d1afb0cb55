/*
 * Declares the package-acquisition contract for a step. The first three methods have the same
 * signatures as the three planning methods of IAcquisitionTaskPlanSubController. AcquirePackages
 * adds execution of acquisition work, and it takes AcquisitionTaskPlanExecution records rather
 * than the Planned<AcquisitionTaskPlan> values the planning methods return.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public interface IAcquirePackagesHelper
{
    /// <summary>
    /// This takes an IWorkerLeases override instead of a dependency list, unlike the method that
    /// plans after worker leasing.
    /// </summary>
    Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(
        ExecutionPlan plan,
        PlannedStep step,
        IWorkerLeases workerLeasesOverride,
        CancellationToken cancellationToken);

    /// <summary>
    /// This returns DependencyRequiredByActionBeforeLeasing values, a different type from the
    /// DependencyRequiredByAction list that the post-leasing planner accepts.
    /// </summary>
    Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(
        ExecutionPlan plan,
        PlannedStep step,
        CancellationToken cancellationToken);
    /// <summary>
    /// This takes the dependencies as a read-only list but returns a mutable List of planned
    /// acquisition task plans.
    /// </summary>
    Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(
        ExecutionPlan plan,
        PlannedStep step,
        IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
        CancellationToken cancellationToken);

    /// <summary>
    /// This takes both StepExecutionProps and single-package props, a list of parallel
    /// single-package acquisition executions, an optional ExecutionsOctoParallel and the step
    /// execution id. It returns an ExecutionOutcome rather than plans.
    /// </summary>
    Task<ExecutionOutcome> AcquirePackages(
        List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        StepExecutionProps stepExecutionProps,
        PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
        List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
        ExecutionsOctoParallel? executionsOctoParallel,
        StepExecutionId stepExecutionId,
        IExecutionCancellation executionCancellation);
}
