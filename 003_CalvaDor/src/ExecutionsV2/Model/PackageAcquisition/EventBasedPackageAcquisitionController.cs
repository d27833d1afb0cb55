/*
 * Connects package acquisition to the event-based execution model. Start does no acquisition
 * itself. It returns an Executing outcome that carries a StartV1PackageAcquisitionInV2SideEffect
 * message, keyed by the process and step execution ids. Each planning and acquisition method runs
 * inside a unit of work from the injected executor. The executor hands an AcquirePackagesHelper to
 * a delegate, which forwards the caller's arguments (mostly the deployment plan taken from
 * StepExecutionProps) and returns the helper's result unchanged. Every unit of work is bound to
 * the operation cancellation token and labelled with the calling method's name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class EventBasedPackageAcquisitionController : IPackageAcquisitionController
{
    /// <summary>
    /// Opens the unit of work for every helper call; the helper instance is supplied by this
    /// executor rather than injected into the controller.
    /// </summary>
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public EventBasedPackageAcquisitionController(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public ExecutionOutcome Start(StepExecutionProps stepExecutionProps, StepExecutionId stepExecutionId)
    {
        // Only the process execution id is read from the resilient step props, and it is paired
        // with this step's id to identify which step the side effect starts acquisition for.
        var startV1PackageAcquisitionInV2SideEffect = new StartV1PackageAcquisitionInV2SideEffect(stepExecutionProps.GetResilientStepExecutionPropsOrThrow().ProcessExecutionId, stepExecutionId);
        // Returning Executing rather than Complete leaves the step running after the side effect
        // message is emitted.
        return ExecutionOutcome.Executing().WithMessages(startV1PackageAcquisitionInV2SideEffect);
    }

    public async Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlansFrozen(StepExecutionProps stepExecutionProps, PlannedStep plannedStep, IWorkerLeases workerLeasesOverride, IExecutionCancellation executionCancellation)
    {
        // Disposed when the method returns, so the activity spans the whole awaited unit of work.
        using var activity = ExecutionsActivitySources.Packages.StartActivity("EventBasedPackageAcquisitionController.GetAcquisitionTaskPlansFrozen");

        // The helper computes the frozen task plans; this controller only supplies the worker
        // lease override and the plan from the props.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, List<Planned<AcquisitionTaskPlan>>>(
            async (acquirePackagesStepController, ct) =>
            {
                // Here the token handed in by the executor is forwarded, so the helper sees the
                // unit of work's cancellation.
                return await acquirePackagesStepController.GetAcquisitionTaskPlansFrozen(stepExecutionProps.DeploymentPlan, plannedStep, workerLeasesOverride, ct);
            },
            executionCancellation.OperationCancellationToken,
            nameof(GetAcquisitionTaskPlansFrozen));
    }

    public async Task<IReadOnlyList<DependencyRequiredByActionBeforeLeasing>> BuildDependenciesBeforeWorkerLeasing(StepExecutionProps stepExecutionProps, PlannedStep plannedStep, IExecutionCancellation executionCancellation)
    {
        // Same wrapping as the other helper calls: the helper builds the pre-leasing dependencies
        // from the deployment plan and planned step.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, IReadOnlyList<DependencyRequiredByActionBeforeLeasing>>(
            async (acquirePackagesStepController, ct) =>
            {
                return await acquirePackagesStepController.BuildDependenciesBeforeWorkerLeasing(stepExecutionProps.DeploymentPlan, plannedStep, executionCancellation.OperationCancellationToken);
            },
            executionCancellation.OperationCancellationToken,
            nameof(BuildDependenciesBeforeWorkerLeasing));
    }

    public async Task<List<Planned<AcquisitionTaskPlan>>> PlanAcquisitionTasksAfterWorkerLeasing(StepExecutionProps stepExecutionProps, PlannedStep plannedStep, IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions, IExecutionCancellation executionCancellation)
    {
        // The dependency list passed in by the caller is forwarded untouched together with the
        // deployment plan and planned step.
        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, List<Planned<AcquisitionTaskPlan>>>(
            async (acquirePackagesStepController, ct) =>
            {
                return await acquirePackagesStepController.PlanAcquisitionTasksAfterWorkerLeasing(stepExecutionProps.DeploymentPlan, plannedStep, dependenciesRequiredByActions, executionCancellation.OperationCancellationToken);
            },
            executionCancellation.OperationCancellationToken,
            nameof(PlanAcquisitionTasksAfterWorkerLeasing));
    }

    public async Task<ExecutionOutcome> AcquirePackages(
        StepExecutionProps stepExecutionProps,
        PackageAcquisitionSinglePackageProps packageAcquisitionSinglePackageProps,
        PlannedStep plannedStep,
        List<AcquisitionTaskPlanExecution> acquisitionTaskPlans,
        List<OctoParallelForPackageAcquisitionExecution> octoParallelForPackageAcquisitionSinglePackageExecution,
        ExecutionsOctoParallel executionsOctoParallel,
        StepExecutionId stepExecutionId,
        IExecutionCancellation executionCancellation)
    {
        // The span covers the whole acquisition call, including the awaited helper work.
        using var activity = ExecutionsActivitySources.Packages.StartActivity("EventBasedPackageAcquisitionController.AcquirePackages");

        return await unitOfWorkExecutor.Execute<AcquirePackagesHelper, ExecutionOutcome>(
            async (acquirePackagesStepController, _) =>
            {
                // The executor's token is discarded here. The helper instead gets the whole
                // IExecutionCancellation, the deployment plan and planner taken from the props,
                // the props themselves, and the parallel execution state.
                return await acquirePackagesStepController.AcquirePackages(
                    acquisitionTaskPlans,
                    stepExecutionProps.DeploymentPlan,
                    stepExecutionProps.DeploymentPlanner,
                    plannedStep,
                    stepExecutionProps,
                    packageAcquisitionSinglePackageProps,
                    octoParallelForPackageAcquisitionSinglePackageExecution,
                    executionsOctoParallel,
                    stepExecutionId,
                    executionCancellation);
            },
            executionCancellation.OperationCancellationToken,
            nameof(AcquirePackages));
    }
}
