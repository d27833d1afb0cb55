/*
 * A thin facade over two sub-controllers. The three planning methods pass their arguments
 * unchanged to the acquisition task plan sub-controller, and AcquirePackages passes its arguments
 * to the package acquirer sub-controller. Planning can happen in one frozen call, which leases
 * workers itself, or in two calls: dependencies are built before worker leasing, and tasks are
 * planned afterwards from the leased dependency list. The plans from either path are what
 * AcquirePackages carries out as AcquisitionTaskPlanExecution items.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public class AcquirePackagesHelper : IAcquirePackagesHelper
{
    readonly IAcquisitionTaskPlanSubController acquisitionTaskPlanSubController;
    readonly IPackageAcquirerSubController packageAcquirerSubController;
    readonly IIdempotentCalamariIntegrator idempotentCalamariIntegrator;

    public AcquirePackagesHelper(
        IAcquisitionTaskPlanSubController acquisitionTaskPlanSubController,
        IPackageAcquirerSubController packageAcquirerSubController,
        IIdempotentCalamariIntegrator idempotentCalamariIntegrator)
    {
        this.acquisitionTaskPlanSubController = acquisitionTaskPlanSubController;
        this.packageAcquirerSubController = packageAcquirerSubController;
        this.idempotentCalamariIntegrator = idempotentCalamariIntegrator;
    }

    /// <summary>
    /// Single-call path: it resolves dependencies, leases workers through workerLeasesOverride and
    /// plans tasks, all inside one unit of work of the sub-controller.
    /// </summary>
    public async Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(ExecutionPlan plan, PlannedStep step, IWorkerLeases workerLeasesOverride, CancellationToken cancellationToken)
    {
        return await acquisitionTaskPlanSubController.GetAcquisitionTaskPlansFrozen(plan, step, workerLeasesOverride, cancellationToken);
    }

    /// <summary>
    /// First half of the split path. The result still needs worker leasing outside this class
    /// before it can be passed to PlanAcquisitionTasksAfterWorkerLeasing.
    /// </summary>
    public async Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(
        ExecutionPlan plan,
        PlannedStep step,
        CancellationToken cancellationToken)
    {
        return await acquisitionTaskPlanSubController.BuildDependenciesBeforeWorkerLeasing(plan, step, cancellationToken);
    }

    /// <summary>
    /// Second half of the split path. It takes dependencies that already have leased workers, so it
    /// expects the before-leasing call and the leasing to have run first.
    /// </summary>
    public async Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(
        ExecutionPlan plan,
        PlannedStep step,
        IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
        CancellationToken cancellationToken)
    {
        return await acquisitionTaskPlanSubController.PlanAcquisitionTasksAfterWorkerLeasing(plan, step, dependenciesRequiredByActions, cancellationToken);
    }

    public async Task<ExecutionOutcome> AcquirePackages(
        List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        StepExecutionProps stepExecutionProps,
        PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
        List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
        ExecutionsOctoParallel executionsOctoParallel,
        StepExecutionId stepExecutionId,
        IExecutionCancellation executionCancellation)
    {
        // The modelling execution id is taken from the plan rather than being a parameter, and the
        // class name is passed as the caller label.
        return await packageAcquirerSubController.AcquirePackages(
            acquisitionTaskPlans,
            plan,
            plan.ModellingExecutionId,
            planner,
            step,
            nameof(AcquirePackagesHelper),
            stepExecutionProps,
            packageAcquisitionSinglePackageProps,
            octoParallelForPackageAcquisitionSinglePackageExecution,
            executionsOctoParallel,
            stepExecutionId,
            executionCancellation);
    }
}
