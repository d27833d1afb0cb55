/*
 * Each deployment-orchestration operation runs inside a unit of work through IUnitOfWorkExecutor.
 * The executor supplies instances of the generic type arguments to a lambda, along with a
 * cancellation token and the calling method's name. Several methods take a caller-supplied
 * delegate and only hand it those instances, so the real work stays with the caller.
 * ExecuteNextSteps runs a batch of planned steps in parallel and picks a controller for each one
 * from the injected factory. It then reports every outcome to the planner, which decides whether a
 * failed step becomes a thrown error or is absorbed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Variables;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using CalvaDor.Orchestration.Workers;
// ReSharper disable UnusedMember.Global

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class FROZEN_ExecutionTaskControllerService : IFROZEN_ExecutionTaskControllerService
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IFROZEN_PlannedStepControllerFactory plannedStepControllers;

        public FROZEN_ExecutionTaskControllerService(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IFROZEN_PlannedStepControllerFactory plannedStepControllers)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.plannedStepControllers = plannedStepControllers;
        }

        /// <summary>
        /// The caller's delegate does the removal; this method only gives it the action registry
        /// and target finder resolved for one unit of work, and names the operation with nameof.
        /// </summary>
        public async Task RemoveStepsThatHaveNoTargets(Func<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder, CancellationToken, Task> removeStepsThatHaveNoTargets, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IDeploymentActionRegistry, IExecutionsDeploymentTargetFinder>(async (deploymentActionRegistry, machineFinder, ct) =>
            {
                await removeStepsThatHaveNoTargets(deploymentActionRegistry, machineFinder, ct);
            }, cancellationToken, nameof(RemoveStepsThatHaveNoTargets));
        }

        /// <summary>
        /// Queries the read-only deployment target store through its full-table cache, filtered to
        /// the given ids, then maps each stored target to an ExecutionsDeploymentTarget using the
        /// endpoint service from the same unit of work.
        /// </summary>
        public async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(IReadOnlyList<string> targetIds, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<DeploymentTarget, string>, IEndpointService, IReadOnlyCollection<ExecutionsDeploymentTarget>>(async (deploymentTargetDocumentStore, endpointService, ct) =>
            {
                var machineReferences = targetIds.ToReferenceCollection();
                var deploymentTargets = await deploymentTargetDocumentStore
                    .WithFullTableCache()
                    .Query()
                    .FilterByIds(machineReferences)
                    .ToListAsync(ct);

                var executionsDeploymentTargets = deploymentTargets
                    .Select(t => MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(t, endpointService))
                    .ToList();

                return executionsDeploymentTargets;
            }, cancellationToken, nameof(GetTargetsForReadingOnly));
        }

        public async Task ConfigureGuidance(
            bool useGuidedFailure,
            string deploymentId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IGuidanceState>(async (guidanceState, _) =>
            {
                // The lambda must return a Task but both guidance calls are synchronous, so
                // awaiting a completed task only satisfies the async signature.
                await Task.CompletedTask;
                // Both settings are applied to the same guidance state within one unit of work:
                // the guided-failure flag first, then the deployment, project and environment it
                // relates to.
                guidanceState.SetMaintenanceModeIsEnabled(useGuidedFailure, taskLog);
                guidanceState.SetRelatedTo(deploymentId, projectId.Value, environmentId.Value);
            }, cancellationToken, nameof(ConfigureGuidance));
        }

        /// <summary>
        /// Like RemoveStepsThatHaveNoTargets, this passes the resolved action handler factory,
        /// transient-error executor and guidance into the caller's delegate.
        /// </summary>
        public async Task ResumeAnyPausedSteps(Func<IActionHandlerFactory, ITransientErrorDetectionExecutor, IGuidance, CancellationToken, Task> resumeAnyPausedSteps, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<
                IActionHandlerFactory,
                ITransientErrorDetectionExecutor,
                IGuidance>(async (actionHandlers, transientErrorDetectionExecutor, guidance, ct) =>
            {
                await resumeAnyPausedSteps(actionHandlers, transientErrorDetectionExecutor, guidance, ct);
            }, cancellationToken, nameof(ResumeAnyPausedSteps));
        }

        public async Task ReleaseWorkers(
            DeploymentState deploymentState,
            ITaskLog taskLog,
            IWorkerLeases? workerLeasesOverride,
            CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IWorkerReleaser>(async (workerReleaser, ct) =>
            {
                // The releaser returned by WithWorkerLeasesOverride replaces the resolved one, so
                // both Release calls below use the override whenever one was given.
                workerReleaser = workerReleaser.WithWorkerLeasesOverride(workerLeasesOverride);
                // Leases held for acquired packages are released before those held for acquired
                // Git resources, both with the same task log.
                await workerReleaser.Release(taskLog, deploymentState.AcquiredPackages, ct);
                await workerReleaser.Release(taskLog, deploymentState.AcquiredGitResources, ct);
            }, cancellationToken, nameof(ReleaseWorkers));
        }

        public async Task ExecuteNextSteps(
            IEnumerable<Planned<PlannedStep>> currentSteps,
            ExecutionPlan plan,
            BaseExecutionPlanner planner,
            ITaskContext taskContext,
            ITaskLog taskLog,
            ITaskLogFactory taskLogFactory,
            CancellationToken cancellationToken)
        {
            // Steps run with unlimited parallelism, and ContinueStartingNewTasks lets the
            // remaining steps start even after one of them fails.
            await OctoParallel.ForEach(currentSteps, MaxParallelism.Unlimited, async (plannedStep, ct) =>
            {
                var step = plannedStep.WorkItem;
                // Each step gets its own activity tagged with its StepId; StartActivity can return
                // null when nothing listens, hence the null-conditional calls.
                using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Tasks
                    .StartActivity("ExecuteNextSteps");
                activity?.SetTag("octopus.task.step.id", step.StepId);
                try
                {
                    var controller = plannedStepControllers.GetFor(step);
                    // A missing controller is thrown inside the try, so it goes through the same
                    // StepFailed handling as an execution error, with the StepId attached as
                    // exception data.
                    if (controller is null)
                        throw new PlannedStepControllerNotFoundException("Unable to find a controller for the planned step")
                            .WithData("StepId", step.StepId);

                    await controller
                        .Execute(plan, planner, taskLog, step, cancellationToken);

                    // The planner marks the step completed only when the controller returned
                    // without throwing.
                    planner.StepCompleted(step);
                }
                catch (Exception ex)
                {
                    // The planner gets the exception, a flag that is true while the task is not
                    // paused, the step's own task log, and a cancellation wrapper around the
                    // token.
                    var executionError = await planner.StepFailed(
                        step,
                        ex,
                        !taskContext.IsPaused(),
                        taskLogFactory.GetTaskLog(step),
                        new NonResilientExecutionCancellation(cancellationToken));
                    // If StepFailed returns an error, its known exception is rethrown and reaches
                    // OctoParallel; if it returns null, the failure is absorbed here and only
                    // recorded as an error status on the activity.
                    if (executionError != null)
                    {
                        throw executionError.GetKnownExecutionException();
                    }
                    else
                    {
                        activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                    }
                }
            }, taskLogFactory, cancellationToken, OctoParallel.OnTaskFailure.ContinueStartingNewTasks, true);
        }
    }
}
