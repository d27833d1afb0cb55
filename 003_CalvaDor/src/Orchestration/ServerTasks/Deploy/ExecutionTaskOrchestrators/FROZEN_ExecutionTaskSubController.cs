/*
 * Drives one execution plan from start to finish inside a server task. It logs start-up details,
 * raises a started-or-resumed event, configures guided failure and resumes paused steps. It then
 * repeatedly asks the planner for the next batch of steps and hands them to the controller
 * service, until the planner reports nothing more or the task is paused. The planner and plan are
 * held together as shared state that every stage reads and edits, for example by removing steps
 * from CurrentSteps. Whatever happens, workers are released and, on cancellation, a cancelled
 * event is raised before the execution is either paused or completed.
 */
using NodaTime;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators
{
    public class FROZEN_ExecutionTaskSubController
    {
        /// <summary>
        /// Does the heavy work: running steps, releasing workers, looking up targets and guidance,
        /// while this class supplies callbacks that act on the plan.
        /// </summary>
        readonly IFROZEN_ExecutionTaskControllerService executionTaskControllerService;
        /// <summary>
        /// Planner and plan travel as a pair. The planner advances and records step outcomes, while
        /// the plan's CurrentSteps and Manifest are read and changed by the loop and callbacks.
        /// </summary>
        readonly (BaseExecutionPlanner planner, ExecutionPlan plan) state;
        /// <summary>
        /// Raises the started, resumed and cancelled events, and records the final pause or
        /// completion.
        /// </summary>
        readonly IFROZEN_ExecutionUpdatingStrategy executionUpdatingStrategy;
        readonly ITaskContext task;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLog taskLog;

        public FROZEN_ExecutionTaskSubController(ExecutionPlan plan,
            BaseExecutionPlanner planner,
            ITaskContext task,
            ITaskLogFactory taskLogFactory,
            ITaskLog taskLog,
            IFROZEN_ExecutionTaskControllerService executionTaskControllerService,
            IFROZEN_ExecutionUpdatingStrategy executionUpdatingStrategy)
        {
            state = (planner, plan);
            this.task = task;
            this.taskLogFactory = taskLogFactory;
            this.taskLog = taskLog;
            this.executionTaskControllerService = executionTaskControllerService;
            this.executionUpdatingStrategy = executionUpdatingStrategy;
        }

        /// <summary>
        /// The finally blocks are nested so PostExecution still runs if releasing workers or
        /// raising the cancelled event throws, and both run even if initialisation or a step
        /// throws.
        /// </summary>
        public async Task RunExecutionToCompletion(CancellationToken cancellationToken)
        {
            try
            {
                // The loop that follows has an empty body because ExecuteNextSteps does all the
                // work and returns false to stop.
                await Initialize(cancellationToken);
                while (await ExecuteNextSteps(cancellationToken)) ;
            }
            finally
            {
                try
                {
                    await FinaliseDeploymentCancellation(cancellationToken);
                }
                finally
                {
                    // The timestamp is taken after workers are released, so the recorded finish
                    // time includes cleanup.
                    var finishedTimestamp = SystemClock.Instance.GetCurrentInstant();
                    await PostExecution(finishedTimestamp, cancellationToken);
                }
            }
        }

        async Task FinaliseDeploymentCancellation(CancellationToken cancellationToken)
        {
            // A separate token source lets cleanup keep running after the caller's token is
            // cancelled. Cancelling the caller starts a five-minute grace window, and if the
            // caller never cancels this token never fires. The registration is disposed when the
            // method exits.
            var cancelReleaseTimeout = new CancellationTokenSource();
            await using var _ = cancellationToken.Register(() => cancelReleaseTimeout.CancelAfter(TimeSpan.FromMinutes(5)));
            await ReleaseWorkers(cancelReleaseTimeout.Token);
            // The cancelled event is raised only when the caller actually cancelled, not when the
            // loop ended normally or by pause.
            if (cancellationToken.IsCancellationRequested)
            {
                await executionUpdatingStrategy.RaiseCancelledEvent(cancelReleaseTimeout.Token);
            }
        }

        public async Task Initialize(CancellationToken cancellationToken)
        {
            LogInitiatorOnExecutionStart(state.plan);
            await executionUpdatingStrategy.RaiseStartedOrResumedEvent(cancellationToken);
            await LogSpecificMachines(cancellationToken);
            await ConfigureGuidance(state.plan.Execution, cancellationToken);
            await ResumeAnyPausedSteps(cancellationToken);
        }

        /// <returns>true if the execution should continue, or false if the execution should stop</returns>
        public async Task<bool> ExecuteNextSteps(CancellationToken cancellationToken)
        {
            // The pause check runs first and short-circuits, so a paused task never advances the
            // planner.
            if (task.IsPaused() || !PlannerMoveNext(cancellationToken))
            {
                return false;
            }

            // Pruning runs before the batch is built, so abandoned steps are never handed to the
            // service.
            await RemoveStepsThatHaveNoTargets(cancellationToken);

            // Select is lazy, so each Planned item and its step log are created when the service
            // enumerates the sequence, after pruning.
            var currentSteps = state.plan.CurrentSteps.Select(step => Planned.Create(step, step.Name, taskLogFactory.GetTaskLog(step)));
            await executionTaskControllerService.ExecuteNextSteps(currentSteps, state.plan, state.planner, task, taskLog, taskLogFactory, cancellationToken);
            return true;
        }

        bool PlannerMoveNext(CancellationToken cancellationToken)
        {
            // A planner error becomes a thrown known-execution exception. Otherwise Value tells
            // whether a further batch of steps is available.
            var moveNextResult = state.planner.MoveNext(taskLog, new NonResilientExecutionCancellation(cancellationToken));
            if (moveNextResult.HasError)
            {
                throw moveNextResult.Error.GetKnownExecutionException();
            }

            return moveNextResult.Value;
        }

        public async Task PostExecution(Instant timestamp, CancellationToken cancellationToken)
        {
            // On cancellation, steps that never ran are marked canceled first. An error result
            // throws here, which skips both pausing and completion.
            if (cancellationToken.IsCancellationRequested)
            {
                var result = state.planner.MarkRemainingStepsAsCanceled(taskLog, new NonResilientExecutionCancellation(cancellationToken));
                if (result is not null)
                {
                    throw result.GetKnownExecutionException();
                }
            }

            // A paused task is stored through Pause, and the planner is not completed, leaving
            // remaining steps unfinished.
            if (task.IsPaused())
            {
                await executionUpdatingStrategy.Pause(cancellationToken);
            }
            else
            {
                await executionUpdatingStrategy.CompleteExecution(timestamp, cancellationToken);
                state.planner.FROZEN_Complete(taskLog);
            }
        }

        public async Task ReleaseWorkers(CancellationToken cancellationToken)
        {
            // Releases whatever workers the plan's state holds, passing null for the third
            // argument.
            await executionTaskControllerService.ReleaseWorkers(state.plan.State, taskLog, null, cancellationToken);
        }

        /// <summary>
        /// Remove any steps that have no targets/workers
        /// </summary>
        async Task RemoveStepsThatHaveNoTargets(CancellationToken cancellationToken)
        {
            // The service supplies the action-definition lookup and a machine finder, and this
            // callback decides which current steps to drop.
            await executionTaskControllerService.RemoveStepsThatHaveNoTargets(async (definition, machineFinder, ct) =>
            {
                // ToArray takes a snapshot so removing a step inside the loop does not break
                // enumeration of CurrentSteps.
                foreach (var plannedStep in state.plan.CurrentSteps.ToArray())
                {
                    // Only the first action with Standard machine selection decides. A step with
                    // null Actions or no such action is left untouched.
                    var plannedAction = plannedStep.Actions?.FirstOrDefault(a => definition.GetDefinition(a).GetMachineSelection(plannedStep, a) == MachineSelection.Standard);
                    if (plannedAction is not null)
                    {
                        var deploymentTargetCriteria = state.planner.CreateDeploymentTargetCriteria(plannedAction);
                        var machinesForStep = await machineFinder.FindAll(deploymentTargetCriteria, ct);

                        // If no machine matches, the step is set to Abandoned, logged on its own
                        // step log and removed from the current batch.
                        if (machinesForStep.None())
                        {
                            state.plan.Manifest.UpdateStepStatusCode(plannedStep.Name, StepStatus.Abandoned);
                            LogStepIsSkippedDueToNoMachines(deploymentTargetCriteria, plannedStep.LogContext.CorrelationId);
                            state.plan.CurrentSteps.Remove(plannedStep);
                        }
                    }
                }
            }, cancellationToken);
        }

        void LogStepIsSkippedDueToNoMachines(DeploymentTargetCriteria deploymentTargetCriteria, Server.MessageContracts.Diagnostics.CorrelationId correlationId)
        {
            // The step-specific log is keyed by the step's correlation id and marked abandoned
            // before the search criteria and skip message are written.
            var stepLog = taskLogFactory.Create(correlationId);
            stepLog.Abandon();
            stepLog.Verbose("Searched for targets: ");
            stepLog.Verbose(deploymentTargetCriteria.Describe());
            stepLog.Info("Skipping this step as no matching targets were found");
        }

        void LogInitiatorOnExecutionStart(ExecutionPlan plan)
        {
            // Resumed executions skip this, so the initiator line appears only on the first start.
            if (plan.WasResumed)
                return;

            var releaseVariables = state.plan.Manifest.Variables.ToDictionary();
            var initiator = releaseVariables.GetRaw(Variables.Special.SpecialVariables.Deployment.CreatedBy.DisplayName);
            // If the created-by variable is absent, nothing is logged.
            if (initiator != null)
            {
                taskLog.Verbose("Initiated by: " + initiator);
            }
        }

        async Task LogSpecificMachines(CancellationToken cancellationToken)
        {
            var deploymentVariables = state.plan.Manifest.Variables.ToDictionary();
            var specificMachineIds = deploymentVariables.GetStrings(Variables.Special.SpecialVariables.Deployment.SpecificMachines);
            // Included targets are listed only when the deployment names specific machine ids.
            if (specificMachineIds.Any())
            {
                var machines = await GetTargetsForReadingOnly(specificMachineIds, cancellationToken);
                var machineNames = string.Join(", ", machines.Select(m => m.Name));

                taskLog.Info("Deploying only to these specifically included deployment targets: " + machineNames);

                // Disabled-target warnings appear only when deploying to disabled machines is not
                // allowed. One disabled target gets the singular message and two or more get the
                // plural one. For example, disabled "web-b" and "web-a" give the plural message
                // ending "web-a, web-b".
                var logDisabledMachines = !deploymentVariables.GetFlag(Variables.Special.SpecialVariables.Deployment.DeployToDisabledMachines);
                if (logDisabledMachines)
                {
                    var disabledMachines = machines.Where(m => m.IsDisabled).ToArray();
                    if (disabledMachines.Length == 1)
                    {
                        taskLog.Warn("The following specifically included deployment target is disabled and will not receive the deployment: " + ToCommaDelimitedNames(disabledMachines));
                    }
                    else if (disabledMachines.Length > 1)
                    {
                        taskLog.Warn("The following specifically included deployment targets are disabled and will not receive the deployment: " + ToCommaDelimitedNames(disabledMachines));
                    }
                }
            }

            // Exclusions are checked independently of inclusions, so both messages can appear.
            var specificExcludedMachineIds = deploymentVariables.GetStrings(Variables.Special.SpecialVariables.Deployment.ExcludedMachines);
            if (specificExcludedMachineIds.Any())
            {
                var machines = await GetTargetsForReadingOnly(specificExcludedMachineIds, cancellationToken);
                var machineNames = string.Join(", ", machines.Select(m => m.Name));

                taskLog.Info("These deployment targets were specifically excluded from the deployment: " + machineNames);
            }
        }

        async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(IReadOnlyList<string> targetIds, CancellationToken cancellationToken)
        {
            return await executionTaskControllerService.GetTargetsForReadingOnly(targetIds, cancellationToken);
        }

        async Task ConfigureGuidance(IExecution execution, CancellationToken cancellationToken)
        {
            // Passes the execution's guided-failure flag and ids, so the service can set up
            // failure guidance for this project and environment.
            await executionTaskControllerService.ConfigureGuidance(execution.UseGuidedFailure, execution.Id.Value, execution.ProjectId, execution.EnvironmentId, taskLog, cancellationToken);
        }

        async Task ResumeAnyPausedSteps(CancellationToken cancellationToken)
        {
            // For each current step, every action gets a resume handler. Actions it says should
            // resume run inside guidance, which runs inside the transient-error executor, with
            // each layer passing its own token inward.
            await executionTaskControllerService.ResumeAnyPausedSteps(async (actionHandlers, transientErrorDetectionExecutor, guidance, ct) =>
            {
                foreach (var step in state.plan.CurrentSteps)
                {
                    try
                    {
                        foreach (var action in step.Actions)
                        {
                            var handler = actionHandlers.CreateResumeHandler(action);
                            var command = state.planner.CreateCommand(action);
                            // Actions that do not need resuming are skipped, yet the step is still
                            // reported completed if nothing throws.
                            if (await handler.ShouldResume(command, ct))
                            {
                                await transientErrorDetectionExecutor.Execute(async ct2 => await guidance.Execute(async ct3 =>
                                    {
                                        await handler.Resume(command, taskLogFactory.GetTaskLog(step), ct3);
                                    },
                                    action.Name ?? "",
                                    action.IsRequired,
                                    taskLog,
                                    guidanceObjectId: null,
                                    cancellationToken: ct2), state.plan, taskLog, ct);
                            }
                        }

                        // Reached only when every action of the step finished without throwing.
                        state.planner.StepCompleted(step);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from a step's actions is reported to the planner. A null
                        // result means the failure was absorbed and the loop moves to the next
                        // step, while a non-null result is thrown and stops resuming the remaining
                        // steps.
                        var result = state.planner.StepFailed(step,
                            ex,
                            isAnyStepInfoLogged: true,
                            taskLog,
                            cancellation: new NonResilientExecutionCancellation(ct));

                        if (result is not null)
                        {
                            throw result.GetKnownExecutionException();
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Names are sorted with the default string comparer before joining, so warning text has a
        /// stable order regardless of lookup order.
        /// </summary>
        static string ToCommaDelimitedNames(IEnumerable<ExecutionsDeploymentTarget> machines)
        {
            var commaDelimited = machines
                .Select(m => m.Name)
                .OrderBy(s => s);

            return string.Join(", ", commaDelimited);
        }
    }
}
