/*
 * Runs the package acquisition step. It works out acquisition task plans for the step, applies
 * package retention to them, and then acquires the packages. Retention runs first and ends by
 * pruning plans that have no targets, so acquisition works from the list that pruning leaves. A
 * feature toggle, checked on every call, decides which acquirer method is used.
 * GetAcquisitionTaskPlans and AcquirePackages are public, so the planning and acquisition halves
 * can also be called on their own, with an optional worker-lease override for planning.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.FeatureToggles;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public class AcquirePackagesStepController : IAcquirePackagesStepController, IPlannedStepController
{
    private readonly IAcquisitionTaskPlanSubController acquisitionTaskPlanSubController;
    private readonly IPackageRetentionSubController packageRetentionSubController;
    private readonly IPackageAcquirerSubController packageAcquirerSubController;
    private readonly IIdempotentCalamariIntegrator idempotentCalamariIntegrator;
    private readonly PackageAcquisitionFrozenMethodsFeatureToggle packageAcquisitionFrozenMethodsFeatureToggle;

    public AcquirePackagesStepController(
        IAcquisitionTaskPlanSubController acquisitionTaskPlanSubController,
        IPackageRetentionSubController packageRetentionSubController,
        IPackageAcquirerSubController packageAcquirerSubController,
        IIdempotentCalamariIntegrator idempotentCalamariIntegrator,
        PackageAcquisitionFrozenMethodsFeatureToggle packageAcquisitionFrozenMethodsFeatureToggle)
    {
        this.acquisitionTaskPlanSubController = acquisitionTaskPlanSubController;
        this.packageRetentionSubController = packageRetentionSubController;
        this.packageAcquirerSubController = packageAcquirerSubController;
        this.idempotentCalamariIntegrator = idempotentCalamariIntegrator;
        this.packageAcquisitionFrozenMethodsFeatureToggle = packageAcquisitionFrozenMethodsFeatureToggle;
    }

    public async Task Execute(
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        ITaskLog rootTaskLog,
        PlannedStep step,
        CancellationToken cancellationToken)
    {
        // When the step runs as a whole, no worker-lease override is given. The same list instance
        // is then passed to retention and then to acquisition, so the order of the two calls
        // matters.
        var acquisitionTaskPlans = await GetAcquisitionTaskPlans(plan, step, null, cancellationToken);

        // individual Executions will create their own task logs as needed
        await RunRetention(acquisitionTaskPlans, plan, planner, step, cancellationToken);
        await AcquirePackages(acquisitionTaskPlans, plan, planner, step, cancellationToken);
    }

    /// <summary>
    /// Always delegates to the frozen planning method, whatever the feature toggle says.
    /// workerLeasesOverride may be null, as Execute passes it.
    /// </summary>
    public async Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlans(ExecutionPlan plan, PlannedStep step, IWorkerLeases workerLeasesOverride,
        CancellationToken cancellationToken)
    {
        return await acquisitionTaskPlanSubController.GetAcquisitionTaskPlansFrozen(plan, step, workerLeasesOverride, cancellationToken);
    }

    /// <summary>
    /// Builds the retention side effect and has the idempotent integrator carry it through to
    /// completion. Only after that does it prune plans with no targets from the shared list.
    /// </summary>
    private async Task RunRetention(List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans, ExecutionPlan plan, BaseExecutionPlanner planner, PlannedStep step,
        CancellationToken cancellationToken)
    {
        // This is a bit hacky. We need to pass a process execution ID and step execution ID to the idempotent integrator.
        // We choose this rather than calling ExecuteJob, because AcquirePackagesStepController has many parallel executions and doesn't want to save an execution for each.
        // We do want to attach exceptions to an overall process and observe their lifecycles, so we just generate an arbitrary process execution ID and step execution ID.

        var processExecutionId = ("dummy-process-execution-id-" + Guid.NewGuid()).ToProcessExecutionId();
        // A default StepExecutionId goes with the generated process execution id. The Guid suffix
        // gives each retention run a distinct process id.
        var stepExecutionId = new StepExecutionId();

        // Execute hands back a side-effect value rather than a task. The await happens on
        // HandleToCompletion below, which receives the plan and the cancellation token.
        var retentionSideEffect = packageRetentionSubController.Execute(acquisitionTaskPlans, plan, planner, step, processExecutionId, stepExecutionId);

        await idempotentCalamariIntegrator.HandleToCompletion(retentionSideEffect, plan, cancellationToken);

        // Pruning runs only after retention has completed, so plans left with no targets are gone
        // before AcquirePackages reads the list.
        packageRetentionSubController.RemovePackageAcquisitionPlansThatHaveNoTargets(plan, acquisitionTaskPlans);
    }

    /// <summary>
    /// The toggle is checked on each call. When enabled, the frozen acquirer method is used. When
    /// disabled, the older method runs and also receives the plan's ModellingExecutionId. Both are
    /// labelled with this controller's name.
    /// </summary>
    public async Task AcquirePackages(List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans, ExecutionPlan plan, BaseExecutionPlanner planner, PlannedStep step,
        CancellationToken cancellationToken)
    {
        if (await packageAcquisitionFrozenMethodsFeatureToggle.IsEnabled(cancellationToken))
        {
            // this is the new method
            await packageAcquirerSubController.AcquirePackagesFrozen(acquisitionTaskPlans, plan, planner, step, nameof(AcquirePackagesStepController), cancellationToken);
        }
        else
        {
            await packageAcquirerSubController.AcquirePackages(acquisitionTaskPlans, plan, plan.ModellingExecutionId, planner, step, nameof(AcquirePackagesStepController), cancellationToken);
        }
    }
}
