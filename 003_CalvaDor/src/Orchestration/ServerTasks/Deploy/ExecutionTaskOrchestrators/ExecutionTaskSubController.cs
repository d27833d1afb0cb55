/*
 * Runs one deployment execution task through its lifecycle. Initialize raises the started or
 * resumed event, logs the initiator, license messages and the targeted and excluded machines,
 * configures guided failure, and resumes any paused steps. Each call to ExecuteNextSteps advances
 * the planner, drops current steps that have no matching targets, and turns the rest into step
 * executions. PostExecution then cancels, pauses or completes the execution. The planner and the
 * plan's CurrentSteps list are shared state: MoveNext fills that list, target pruning removes
 * entries from it, and resuming walks it in order.
 */
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables.Special;
using Cancellation = CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators
{
    public class ExecutionTaskSubController
    {
        /// <summary>
        /// Tracks step progress. It supplies the current steps, builds target criteria and
        /// commands, and records completed, failed, cancelled and completed-execution states.
        /// </summary>
        readonly ExecutionsV2.Model.BaseExecutionPlanner planner;
        readonly ITaskContext task;
        readonly ITaskLogFactory taskLogFactory;
        /// <summary>
        /// Execution-level log. Per-step output goes through taskLogFactory instead, keyed by a
        /// step's correlation id or by the step itself.
        /// </summary>
        readonly ITaskLog taskLog;
        readonly IExecutionTaskControllerService executionTaskControllerService;
        readonly IExecutionUpdatingStrategy executionUpdatingStrategy;

        public ExecutionTaskSubController(BaseExecutionPlanner planner, ITaskContext task, ITaskLogFactory taskLogFactory, ITaskLog taskLog, IExecutionTaskControllerService executionTaskControllerService, IExecutionUpdatingStrategy executionUpdatingStrategy)
        {
            this.planner = planner;
            this.task = task;
            this.taskLogFactory = taskLogFactory;
            this.taskLog = taskLog;
            this.executionTaskControllerService = executionTaskControllerService;
            this.executionUpdatingStrategy = executionUpdatingStrategy;
        }

        /// <summary>
        /// The started or resumed event is raised first. If it fails, the outcome is returned at
        /// once, and nothing is logged, configured or resumed. The returned outcome combines only
        /// the event and resume outcomes; the logging and guidance calls add nothing to it.
        /// </summary>
        public async Task<ExecutionOutcome> Initialize(ExecutionTaskControllerServiceProps props, Cancellation.IExecutionCancellation executionCancellation)
        {
            var plan = props.DeploymentPlan;
            LogInitiatorOnExecutionStart(plan);

            // Emit the correct event
            var raiseEventOutcome = await executionUpdatingStrategy.RaiseStartedOrResumedEvent(plan, taskLog.CorrelationId.ToCorrelationId(), executionCancellation);
            if (raiseEventOutcome.HasError)
            {
                return raiseEventOutcome;
            }

            await LogCurrentLicenseMessages(props.LicenseCheckerFacade, executionCancellation);

            await LogSpecificMachines(props, executionCancellation);
            await ConfigureGuidance(plan.Execution, executionCancellation);
            var resumeOutcome = await ResumeAnyPausedSteps(plan, executionCancellation);

            return ExecutionOutcome.Aggregate(raiseEventOutcome, resumeOutcome);
        }

        /// <summary>
        /// Each license message is written at a level mapped from its disposition. Any disposition
        /// other than Warning or Error is logged as Info.
        /// </summary>
        async Task LogCurrentLicenseMessages(LicenseCheckerFacade licenseChecker, Cancellation.IExecutionCancellation executionCancellation)
        {
            var result = await licenseChecker.CheckCurrentLicense(executionCancellation.OperationCancellationToken);
            foreach (var message in result.LicenseMessages)
            {
                var category = message.Disposition switch
                {
                    ExecutionsLicenseMessageDisposition.Warning => Diagnostics.LogCategory.Warning,
                    ExecutionsLicenseMessageDisposition.Error => Diagnostics.LogCategory.Error,
                    _ => Diagnostics.LogCategory.Info
                };
                taskLog.Write(category, message.Message);
            }
        }

        /// <summary>
        /// Returns a success with a null value in two cases: when the task is paused, and when
        /// MoveNext reports false because there is nothing more to start. A planner error is passed
        /// on as an error result. Otherwise every remaining current step becomes one execution.
        /// They may all run in parallel, and new steps keep starting even if one fails.
        /// </summary>
        public async Task<Result<CurrentlyExecutingStepsExecution>> ExecuteNextSteps(ExecutionTaskControllerServiceProps props, Cancellation.IExecutionCancellation executionCancellation)
        {
            if (task.IsPaused())
                return Result<CurrentlyExecutingStepsExecution>.CreateSuccess(null);

            var nextSteps = planner.MoveNext(taskLog, executionCancellation);
            if (nextSteps.HasError)
                return Result<CurrentlyExecutingStepsExecution>.CreateError(nextSteps.Error);

            if (!nextSteps.Value)
                return Result<CurrentlyExecutingStepsExecution>.CreateSuccess(null);

            // Pruning must happen before the executions are built, so an abandoned step is never
            // started.
            await RemoveStepsThatHaveNoTargets(props, executionCancellation);

            // ToList runs the projection once. Each step therefore gets exactly one execution,
            // with its own new StepExecutionId.
            var steps = props.DeploymentPlan.CurrentSteps.Select(currentStep => CreatePlannedStepExecution(currentStep, props, executionCancellation)).ToList();

            return Result<CurrentlyExecutingStepsExecution>.CreateSuccess(CurrentlyExecutingStepsExecution.Create(MaxParallelism.Unlimited, OctoParallel.OnTaskFailure.ContinueStartingNewTasks, steps));
        }

        PlannedExecution<StepExecutionBase> CreatePlannedStepExecution(Core.ExecutionsV2.Planning.PlannedStep plannedStep, ExecutionTaskControllerServiceProps props, Cancellation.IExecutionCancellation executionCancellation)
        {
            return PlannedExecution.Create(CreateStepExecution(plannedStep, props, executionCancellation), plannedStep.Name, plannedStep.LogContext.CorrelationId);
        }

        /// <summary>
        /// Picks the step execution type in order of precedence. A pipeline-specific execution from
        /// the factory wins if one is returned. Next, the retention step id maps to a retention
        /// execution. Every other step becomes a generic process step.
        /// </summary>
        StepExecutionBase CreateStepExecution(Core.ExecutionsV2.Planning.PlannedStep plannedStep, ExecutionTaskControllerServiceProps props, Cancellation.IExecutionCancellation executionCancellation)
        {
            var pipelineSpecificStep = props.StepExecutionFactory.CreatePipelineSpecificStepExecution(props, plannedStep, taskLog, executionCancellation);
            if(pipelineSpecificStep != null) return pipelineSpecificStep;

            if (plannedStep.StepId == "Octopus.RetentionProcessing")
            {
                return new ApplyRetentionStepExecution(new StepExecutionId(), plannedStep);
            }

            return new ProcessStepExecution(new StepExecutionId(), plannedStep);
        }

        /// <summary>
        /// When cancelling, the remaining steps are first marked cancelled. If that fails, a Failed
        /// outcome is returned with no messages, and the execution is neither paused nor completed.
        /// A cancelling task that is also paused still goes on to pause after the marking.
        /// </summary>
        public async Task<ExecutionOutcome> PostExecution(ExecutionPlan plan, Instant completedAt, Instant createdAt, Cancellation.IExecutionCancellation executionCancellation)
        {
            if (executionCancellation.IsExecutionCancelling())
            {
                var markCanceledError = planner.MarkRemainingStepsAsCanceled(taskLog, executionCancellation);
                if (markCanceledError is not null)
                {
                    return ExecutionOutcome.Failed(markCanceledError, Array.Empty<IMessage>());
                }
            }

            // Pausing returns Complete without calling CompleteExecution or planner.Complete, so
            // the execution stays open for a later resume.
            if (task.IsPaused())
            {
                await executionUpdatingStrategy.Pause(plan, executionCancellation);
                return ExecutionOutcome.Complete();
            }

            // Both the updating strategy and the planner are completed. Their outcomes are
            // combined, so a failure in either shows in the result.
            var completedOutcome = await executionUpdatingStrategy.CompleteExecution(plan, task.TaskId.ToServerTaskId(), taskLog.CorrelationId.ToCorrelationId(), completedAt, createdAt, executionCancellation);
            var completedPlanner = planner.Complete(taskLog);
            return ExecutionOutcome.Aggregate(completedOutcome, completedPlanner);
        }

        /// <summary>
        /// The removal logic is a callback. The service supplies the step definitions, a machine
        /// finder and a cancellation to it.
        /// </summary>
        async Task RemoveStepsThatHaveNoTargets(ExecutionTaskControllerServiceProps props, Cancellation.IExecutionCancellation executionCancellation)
        {
            var plan = props.DeploymentPlan;
            await executionTaskControllerService.RemoveStepsThatHaveNoTargets(props,
                async (definition, machineFinder, ct) =>
                {
                    // Create a copy of the steps that we can alter
                    var steps = plan.CurrentSteps.ToArray();

                    for (var i = 0; i < steps.Length; i++)
                    {
                        var plannedStep = steps[i];
                        // Only steps with an action whose machine selection is All are checked,
                        // and only the first such action's criteria are used. A step with null
                        // Actions, or with no such action, is always kept.
                        var plannedAction = plannedStep.Actions?.FirstOrDefault(a => definition.GetDefinition(a).GetMachineSelection(plannedStep, a) == MachineSelection.All);
                        if (plannedAction is not null)
                        {
                            var criteria = planner.CreateDeploymentTargetCriteria(plannedAction);
                            // The step counts as targetable if the finder returns at least one
                            // machine. An empty result leads to abandonment.
                            var isAnyMachineAvailable = (await machineFinder.FindAll(criteria, ct.OperationCancellationToken)).Any();
                            // If no matching machines were found, abandon the step
                            if (!isAnyMachineAvailable)
                            {
                                // The manifest is marked Abandoned and the skip is logged before
                                // the step is removed from the current steps.
                                plan.Manifest.UpdateStepStatusCode(plannedStep.Name, StepStatus.Abandoned);
                                LogStepIsSkippedDueToNoMachines(criteria, plannedStep.LogContext.CorrelationId);
                                plan.CurrentSteps.Remove(plannedStep);
                            }
                        }
                    }
                },
                executionCancellation);
        }

        /// <summary>
        /// The log is created under the step's correlation id, so these messages appear with that
        /// step rather than in the execution log. The local variable hides the field of the same
        /// name.
        /// </summary>
        void LogStepIsSkippedDueToNoMachines(DeploymentTargetCriteria deploymentTargetCriteria, CorrelationId correlationId)
        {
            var taskLog = taskLogFactory.Create(correlationId);
            taskLog.Abandon();
            taskLog.Verbose("Searched for targets: ");
            taskLog.Verbose(deploymentTargetCriteria.Describe());
            taskLog.Info("Skipping this step as no matching targets were found");
        }

        /// <summary>
        /// Returns at once for a resumed plan, so the initiator line is written only on a fresh
        /// start. If the created-by variable is not set, nothing is logged.
        /// </summary>
        void LogInitiatorOnExecutionStart(ExecutionPlan plan)
        {
            if (plan.WasResumed)
                return;

            var createdBy = plan.Manifest.Variables.ToDictionary().GetRaw(SpecialVariables.Deployment.CreatedBy.DisplayName);

            if (createdBy is not null)
                taskLog.Verbose("Initiated by: " + createdBy);
        }

        /// <summary>
        /// Only logs; it changes no plan state. The specific-machines and excluded-machines checks
        /// run independently, so exclusions are reported even when no specific machines were given.
        /// </summary>
        async Task LogSpecificMachines(ExecutionTaskControllerServiceProps props, Cancellation.IExecutionCancellation executionCancellation)
        {
            var deploymentVariables = props.DeploymentPlan.Manifest.Variables.ToDictionary();

            var specificMachinesArray = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            if (specificMachinesArray.Any())
            {
                var specificMachines = await GetTargetsForReadingOnly(props, specificMachinesArray, executionCancellation);

                // These names keep the order in which the service returned the targets. The
                // disabled-target warnings below are sorted by name instead.
                var deploymentTargetNames = string.Join(", ", specificMachines.Select(m => m.Name));
                taskLog.Info("Deploying only to these specifically included deployment targets: " + deploymentTargetNames);

                // When deploying to disabled machines is allowed, disabled targets are not warned
                // about.
                var deployToDisabledMachines = deploymentVariables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines);
                if (!deployToDisabledMachines)
                {
                    var disabledMachines = specificMachines.Where(m => m.IsDisabled).ToArray();
                    // Zero disabled targets matches no case and writes no warning. One uses the
                    // singular wording, and two or more use the plural.
                    switch (disabledMachines.Length)
                    {
                        case 1:
                            taskLog.Warn("The following specifically included deployment target is disabled and will not receive the deployment: " + ToCommaDelimitedNames(disabledMachines));
                            break;
                        case > 1:
                            taskLog.Warn("The following specifically included deployment targets are disabled and will not receive the deployment: " + ToCommaDelimitedNames(disabledMachines));
                            break;
                    }
                }
            }

            var excludedMachineArray = deploymentVariables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
            if (!excludedMachineArray.Any())
                return;

            var excludedMachines = await GetTargetsForReadingOnly(props, excludedMachineArray, executionCancellation);

            var excludedDeploymentTargetNames = string.Join(", ", excludedMachines.Select(m => m.Name));
            taskLog.Info("These deployment targets were specifically excluded from the deployment: " + excludedDeploymentTargetNames);
        }

        async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(ExecutionTaskControllerServiceProps props, IReadOnlyList<string> targetIds, Cancellation.IExecutionCancellation executionCancellation)
        {
            return await executionTaskControllerService.GetTargetsForReadingOnly(props, targetIds, executionCancellation);
        }

        /// <summary>
        /// Passes the execution's guided-failure setting with its id, project and environment, so
        /// the service can set up failure guidance for this execution.
        /// </summary>
        async Task ConfigureGuidance(Core.ExecutionsV2.Executions.IExecution execution, Cancellation.IExecutionCancellation executionCancellation)
        {
            await executionTaskControllerService.ConfigureGuidance(execution.UseGuidedFailure, execution.Id.Value, execution.ProjectId, execution.EnvironmentId, taskLog, executionCancellation);
        }

        /// <summary>
        /// The service supplies action handlers, a transient error executor and failure guidance to
        /// the callback. Current steps are resumed in order, and each success is reported to the
        /// planner as completed. At the first exception the planner records the failure. If
        /// StepFailed returns an error, it is thrown as its known exception. Otherwise the loop
        /// stops, and any later steps are left unresumed.
        /// </summary>
        async Task<ExecutionOutcome> ResumeAnyPausedSteps(ExecutionPlan plan, Cancellation.IExecutionCancellation executionCancellation)
        {
            return await executionTaskControllerService.ResumeAnyPausedSteps(async (actionHandlers, transientErrorDetectionExecutor, guidance, ct) =>
            {
                foreach (var step in plan.CurrentSteps)
                {
                    try
                    {
                        await ResumeStep(step);
                        planner.StepCompleted(step);
                    }
                    catch (Exception ex)
                    {
                        var error = planner.StepFailed(step, ex, true, taskLog, ct);
                        if (error is not null)
                        {
                            throw error.GetKnownExecutionException();
                        }

                        return;
                    }
                }

                // Each action of the step gets its own resume handler and command. Actions whose
                // handler says they need no resuming are skipped.
                async Task ResumeStep(Core.ExecutionsV2.Planning.PlannedStep step)
                {
                    foreach (var action in step.Actions)
                    {
                        var handler = actionHandlers.CreateResumeHandler(action);
                        var command = planner.CreateCommand(action);

                        if (await handler.ShouldResume(command, ct.OperationCancellationToken))
                        {
                            // Resume runs inside failure guidance, which is inside transient error
                            // detection. It receives the action's name, or an empty string when
                            // the name is null, along with whether the action is required, and it
                            // writes to the step's own log.
                            await transientErrorDetectionExecutor.Execute(async ct2 =>
                            {
                                await guidance.Execute(
                                    async ct3 => await handler.Resume(command, taskLogFactory.GetTaskLog(step), ct3),
                                    action.Name ?? "",
                                    action.IsRequired,
                                    taskLog,
                                    correlationId: null,
                                    ct2);
                            },
                            plan,
                            taskLog,
                            ct.OperationCancellationToken);
                        }
                    }
                }
            },
            executionCancellation);
        }

        /// <summary>
        /// Names are sorted with the default string ordering. For example, targets "web2" and "db1"
        /// are listed as "db1, web2".
        /// </summary>
        static string ToCommaDelimitedNames(IEnumerable<ExecutionsDeploymentTarget> machines)
        {
            return string.Join(", ",
                machines.Select(m => m.Name)
                    .OrderBy(s => s)
            );
        }
    }
}
