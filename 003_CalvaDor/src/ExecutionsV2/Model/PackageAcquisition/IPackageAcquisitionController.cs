/*
 * Drives package acquisition for a step. It plans acquisition tasks, builds dependencies before
 * workers are leased, plans again after leasing, and acquires the packages with parallel
 * executions. Start is synchronous and returns an outcome for a step execution id. The other
 * methods are asynchronous and take the step props, the planned step and an execution
 * cancellation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public interface IPackageAcquisitionController
{
    ExecutionOutcome Start(StepExecutionProps stepExecutionProps, StepExecutionId stepExecutionId);

    /// <summary>
    /// Takes worker leases passed as an override and returns a list of planned acquisition tasks.
    /// </summary>
    Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(
        StepExecutionProps stepExecutionProps,
        PlannedStep plannedStep,
        IWorkerLeases workerLeasesOverride,
        IExecutionCancellation executionCancellation);

    /// <summary>
    /// Produces dependencies of type DependencyRequiredByActionBeforeLeasing, a different type from
    /// the DependencyRequiredByAction list that PlanAcquisitionTasksAfterWorkerLeasing takes.
    /// </summary>
    Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(StepExecutionProps stepExecutionProps,
        PlannedStep plannedStep,
        IExecutionCancellation executionCancellation);

    Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(
        StepExecutionProps stepExecutionProps,
        PlannedStep plannedStep,
        IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
        IExecutionCancellation executionCancellation);

    /// <summary>
    /// Takes the task plan executions and the per-package parallel executions as mutable lists,
    /// together with the parallel settings, and returns one outcome for the step.
    /// </summary>
    Task<ExecutionOutcome> AcquirePackages(StepExecutionProps stepExecutionProps,
        PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
        PlannedStep plannedStep,
        List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
        List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
        ExecutionsOctoParallel executionsOctoParallel,
        StepExecutionId stepExecutionId,
        IExecutionCancellation executionCancellation);
}
