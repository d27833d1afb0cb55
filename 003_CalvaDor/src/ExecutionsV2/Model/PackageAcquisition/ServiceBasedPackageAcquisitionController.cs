/*
 * Serves package acquisition by running each request inside a unit of work through
 * IUnitOfWorkExecutor. An AcquirePackagesHelper is resolved within that unit and receives the call
 * together with the deployment plan from the props. Each of the four working methods opens a
 * tracing activity that is disposed when the method returns. Each also passes its own name to the
 * executor. Planning is split into BuildDependenciesBeforeWorkerLeasing and
 * PlanAcquisitionTasksAfterWorkerLeasing, plus a frozen variant that accepts an optional
 * worker-lease override. Start does nothing and reports completion.
 */
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;


namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class ServiceBasedPackageAcquisitionController : IPackageAcquisitionController
{
    /// <summary>
    /// The only dependency; every helper call goes through it, so the helper's work shares one unit
    /// of work per call.
    /// </summary>
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedPackageAcquisitionController(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// No work is done at start; the step completes at once, and acquisition happens only through
    /// the other methods.
    /// </summary>
    public ExecutionOutcome Start(StepExecutionProps stepExecutionProps, StepExecutionId stepExecutionId)
    {
        return ExecutionOutcome.Complete();
    }

    public async Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(StepExecutionProps stepExecutionProps, PlannedStep plannedStep, IWorkerLeases? workerLeasesOverride, IExecutionCancellation executionCancellation)
    {
        using var activity = ExecutionsActivitySources.Packages.StartActivity("ServiceBasedPackageAcquisitionController.GetAcquisitionTaskPlansFrozen");
        // The executor's own token ct2 is passed to the helper here, whereas the other methods
        // ignore it and pass the operation token directly.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, List<Planned<AcquisitionTaskPlan>>>(async (acquirePackagesStepController,
            ct2)
            => await acquirePackagesStepController.GetAcquisitionTaskPlansFrozen(
                stepExecutionProps.DeploymentPlan,
                plannedStep,
                workerLeasesOverride,
                ct2),
            executionCancellation.OperationCancellationToken, "GetAcquisitionTaskPlansFrozen");
    }

    public async Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(StepExecutionProps stepExecutionProps, PlannedStep plannedStep, IExecutionCancellation executionCancellation)
    {
        using var activity = ExecutionsActivitySources.Packages.StartActivity("ServiceBasedPackageAcquisitionController.BuildDependenciesBeforeWorkerLeasing");
        // The helper receives the DeploymentPlan from the props, not the whole props object.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, IReadOnlyList<DependencyRequiredByActionBeforeLeasing>>(
            async (acquirePackagesStepController, _)
                => await acquirePackagesStepController.BuildDependenciesBeforeWorkerLeasing(
                    stepExecutionProps.DeploymentPlan,
                    plannedStep,
                    executionCancellation.OperationCancellationToken),
            executionCancellation.OperationCancellationToken, "BuildDependenciesBeforeWorkerLeasing");
    }

    public async Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(
        StepExecutionProps stepExecutionProps,
        PlannedStep plannedStep,
        IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions,
        IExecutionCancellation executionCancellation)
    {
        using var activity = ExecutionsActivitySources.Packages.StartActivity("ServiceBasedPackageAcquisitionController.PlanAcquisitionTasksAfterWorkerLeasing");
        // The dependencies passed in are handed on unchanged; the helper turns them into the
        // acquisition task plans returned here.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, List<Planned<AcquisitionTaskPlan>>>(
            async (acquirePackagesStepController, _)
                => await acquirePackagesStepController.PlanAcquisitionTasksAfterWorkerLeasing(
                    stepExecutionProps.DeploymentPlan,
                    plannedStep,
                    dependenciesRequiredByActions,
                    executionCancellation.OperationCancellationToken),
            executionCancellation.OperationCancellationToken, "PlanAcquisitionTasksAfterWorkerLeasing");
    }

    public async Task<ExecutionOutcome> AcquirePackages(StepExecutionProps stepExecutionProps,
        PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
        PlannedStep plannedStep,
        List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
        List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
        ExecutionsOctoParallel executionsOctoParallel,
        StepExecutionId stepExecutionId,
        IExecutionCancellation executionCancellation)
    {
        using var _ = ExecutionsActivitySources.Packages.StartActivity("ServiceBasedPackageAcquisitionController.AcquirePackages");
        // Every argument is forwarded as given, including the shared ExecutionsOctoParallel and
        // its execution list. The outcome therefore comes entirely from the helper, and any state
        // it changes lives in objects owned by the caller.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, ExecutionOutcome>(async (acquirePackagesStepController, _)
            => await acquirePackagesStepController.AcquirePackages(acquisitionTaskPlans,
                stepExecutionProps.DeploymentPlan,
                stepExecutionProps.DeploymentPlanner,
                plannedStep,
                stepExecutionProps,
                packageAcquisitionSinglePackageProps,
                octoParallelForPackageAcquisitionSinglePackageExecution,
                executionsOctoParallel,
                stepExecutionId,
                executionCancellation), executionCancellation.OperationCancellationToken, "AcquirePackages");
    }
}
