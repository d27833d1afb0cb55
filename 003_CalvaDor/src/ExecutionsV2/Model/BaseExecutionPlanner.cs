/*
 * Builds and then drives an execution plan: Initialize turns the process's pre- and
 * post-acquisition steps into planned steps, inserts package acquisition, release and discovery
 * steps where needed, and enriches the manifest with machine variables. The orchestrator then
 * calls MoveNext to advance through batches of current steps. For each step and action it asks the
 * Record*StatusInManifestAndProceed methods whether to run, and reports outcomes through
 * StepCompleted, StepFailed and ActionFailed. All mutable state lives in the shared ExecutionPlan.
 * Methods that other threads may call concurrently (advancing, recording failures, adding
 * retention or artifact work, reading current steps) first enter ExecutionPlanLock on Plan.Sync.
 * Subclasses supply worker pool resolution and may override tag preloading and the guidance
 * exclude callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.MessageContracts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Core.Model.Variables;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace CalvaDor.ExecutionsV2.Model
{
    /// <summary>
    /// Abstract planner over one ExecutionPlan; the same instance is handed to every ActionCommand
    /// it creates, so all steps and actions of an execution read and update one plan.
    /// </summary>
    public abstract class BaseExecutionPlanner
    {
        /// <summary>
        /// Holds steps, manifest, failure state and the Sync object used with ExecutionPlanLock;
        /// every status update in this class goes through it.
        /// </summary>
        protected readonly ExecutionPlan Plan;
        /// <summary>
        /// Resolves the per-step task log from a PlannedStep and plans future log blocks whose
        /// correlation ids become step correlation ids.
        /// </summary>
        protected readonly ITaskLogFactory TaskLogFactory;
        private readonly ITaskLogStackFactory taskLogStackFactory;
        private readonly BaseTagTesterFactory baseTagTesterFactory;
        private readonly IMachinePlanner machinePlanner;
        private readonly IPackageAcquisitionStepFactory packageAcquisitionStepFactory;
        private readonly ITargetDiscoveryStepInjector targetDiscoveryStepInjector;
        private readonly IStepInjectorRegistry stepInjectorRegistry;

        /// <summary>
        /// The step ids declared here are matched in GetParallelism so these built-in steps use the
        /// acquisition parallelism setting instead of a rolling deployment window.
        /// </summary>
        public const string AcquirePackagesStepId = "Octopus.AcquirePackages";
        public const string RetentionProcessingStepId = "Octopus.RetentionProcessing";
        public const string CollectOfflineDropsAsArtifactStepId = "Octopus.OfflineDropArtifacts";
        public const string TargetDiscoveryStepId = "Octopus.DiscoverTargets";
        public const string ReleasePackageLocksStepId = "Octopus.ReleasePackageLocks";
        protected BaseExecutionPlanner(ExecutionPlan plan,
            IMachinePlanner machinePlanner,
            BaseTagTesterFactory baseTagTesterFactory,
            ITaskLogFactory taskLogFactory,
            IPackageAcquisitionStepFactory packageAcquisitionStepFactory,
            ITargetDiscoveryStepInjector targetDiscoveryStepInjector,
            IStepInjectorRegistry stepInjectorRegistry,
            ITaskLogStackFactory taskLogStackFactory)
        {
            this.machinePlanner = machinePlanner;
            this.packageAcquisitionStepFactory = packageAcquisitionStepFactory;
            this.targetDiscoveryStepInjector = targetDiscoveryStepInjector;
            this.stepInjectorRegistry = stepInjectorRegistry;
            this.taskLogStackFactory = taskLogStackFactory;
            this.baseTagTesterFactory = baseTagTesterFactory;
            TaskLogFactory = taskLogFactory;
            Plan = plan;
        }

        /// <summary>
        /// Serialises advancing the plan so concurrent callers cannot move past the same batch
        /// twice; returns true while there are steps to run and false once the plan is exhausted.
        /// </summary>
        public async Task<Result<bool>> MoveNext(ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            // If waiting for the lock is cancelled, the plan is left untouched and a cancelled
            // error is returned rather than a boolean.
            using var lockResult = await ExecutionPlanLock.Enter(Plan.Sync, "Waiting to move to the next step in the deployment plan", taskLog, executionCancellation);
            if (lockResult.LockAcquisitionCancelled)
            {
                return Result<bool>.CreateError(KnownExecutionError.CreateCancelledError());
            }

            // The lock handle is disposed only after the whole recursive advance finishes, so
            // skipping over empty batches happens atomically.
            return await MoveNextNoLock(executionCancellation);
        }

        /// <summary>
        /// Loops by recursion: each pass moves to the next batch, drops failure-only steps when
        /// nothing has failed, and recurses only when that emptied the batch. Example: batches
        /// [Cleanup (failure only)], [Deploy] with no failure: the first pass removes Cleanup,
        /// finds no current steps, and the second pass returns true for Deploy.
        /// </summary>
        private async Task<Result<bool>> MoveNextNoLock(IExecutionCancellation executionCancellation)
        {
            // Plan.MoveNext returning false means no batches remain, which the caller reads as a
            // successful end of the plan.
            if (!Plan.MoveNext())
            {
                return Result<bool>.CreateSuccess(false);
            }

            RemoveStepsThatHaveNotPassedTheirFailureRunCondition();

            if (Plan.HasCurrentSteps())
            {
                return Result<bool>.CreateSuccess(true);
            }
            
            // Don't move to the next step if we're canceled
            if (executionCancellation.OperationCancellationToken.IsCancellationRequested)
            {
                return Result<bool>.CreateError(KnownExecutionError.CreateCancelledError());    
            }

            return await MoveNextNoLock(executionCancellation);
        }

        /// <summary>
        /// Only current steps with a failure run condition are visited; each either becomes
        /// Abandoned and is removed from the batch, or is marked Running when a failure was already
        /// recorded.
        /// </summary>
        private void RemoveStepsThatHaveNotPassedTheirFailureRunCondition()
        {
            foreach (var plannedStep in Plan.CurrentStepsWithFailureRunConditions())
            {
                var plannedStepTaskLog = TaskLogFactory.GetTaskLog(plannedStep);
                if (!Plan.FailureEncountered)
                {
                    Plan.UpdateStepStatusCode(plannedStep.Name, StepStatus.Abandoned);
                    plannedStepTaskLog.Abandon();
                    plannedStepTaskLog.Info($"Step \"{plannedStep.Name}\" runs on failure and no failures have been encountered; skipping.");
                    // Removal happens while iterating the result of
                    // CurrentStepsWithFailureRunConditions, so that call must return a sequence
                    // that is not invalidated by RemoveCurrentStep.
                    Plan.RemoveCurrentStep(plannedStep);
                }
                else
                {
                    Plan.UpdateStepStatusCode(plannedStep.Name, StepStatus.Running);
                    plannedStepTaskLog.Info($"A failure has been detected so \"{plannedStep.Name}\" will be run.");
                }
            }
        }

        /// <summary>
        /// Wraps VariableDictionary.Evaluate so that thrown exceptions become an error result,
        /// while non-throwing evaluation problems are reported through the out error string
        /// alongside a success.
        /// </summary>
        public static Result<string> EvaluateWithResult(VariableDictionary variables, string value, out string error)
        {
            // Assigned up front because the catch path returns without Evaluate having assigned
            // the out parameter.
            error = null;
            try
            {
                var evaluatedValue = variables.Evaluate(value, out error);
                return Result<string>.CreateSuccess(evaluatedValue);
            }
            catch (Exception e)
            {
                return Result<string>.CreateError(KnownExecutionError.Create(e));
            }
        }

        /// <summary>
        /// Decides whether a step should run; with includeLoggingAndUpdateManifest false it only
        /// returns the decision, with no manifest update or logging. Steps without a variable
        /// expression condition always proceed and, when updating, are marked Running.
        /// </summary>
        public Result<bool> RecordStepStatusInManifestAndProceed(PlannedStep step, VariableDictionary actionVariables, bool includeLoggingAndUpdateManifest, ITaskLog taskLog)
        {
            if (step.Condition == ExecutionStepCondition.VariableExpression)
            {
                // The raw expression is read from the action-scoped variables so the step
                // condition is evaluated in the same scope as its actions.
                var containsEvaluationResult = actionVariables.GetRaw(SpecialVariables.Step.ConditionVariableExpression);
                // Evaluate is used only to obtain the resolved text and any error message for
                // logging; the run decision itself comes from EvaluateTruthy below.
                var conditionEvaluation = EvaluateWithResult(actionVariables, containsEvaluationResult, out var error);
                if (conditionEvaluation.HasError)
                {
                    return Result<bool>.CreateError(conditionEvaluation.Error);
                }

                var evaluatedValue = conditionEvaluation.Value;
                // True when Evaluate reported no error message, which selects the verbose
                // "resolved to" log; otherwise the evaluation error is logged as a warning.
                var evaluationHasError = string.IsNullOrWhiteSpace(error);

                // EvaluateTruthy on the raw expression decides the outcome, so for example an
                // expression resolving to "False" skips the step and one resolving to "True" runs
                // it.
                if (actionVariables.EvaluateTruthy(containsEvaluationResult))
                {
                    if (includeLoggingAndUpdateManifest)
                    {
                        Plan.UpdateStepStatusCode(step.Name, StepStatus.Running);
                        taskLog.Verbose($"Variable run condition resolved to '{evaluatedValue}'");
                        taskLog.Info($"Variable run condition was evaluated as true, so \"{step.Name}\" will be run.");
                    }

                    return Result<bool>.CreateSuccess(true);
                }
                
                if (includeLoggingAndUpdateManifest)
                {
                    // A false condition records Skipped, which later makes CanSetSucceededStatus
                    // keep the step from being overwritten with Succeeded.
                    Plan.UpdateStepStatusCode(step.Name, StepStatus.Skipped);
                    taskLog.Abandon();
                    if (evaluationHasError)
                    {
                        taskLog.Verbose($"Variable run condition resolved to '{evaluatedValue}'");
                    }
                    else
                    {
                        taskLog.Warn($"Unable to resolve variable run condition: {error}");
                    }
                    taskLog.Info($"Step \"{step.Name}\" runs on a variable run condition which was evaluated as false; skipping.");
                }

                return Result<bool>.CreateSuccess(false);
            }

            if (includeLoggingAndUpdateManifest)
            {
                Plan.UpdateStepStatusCode(step.Name, StepStatus.Running);
            }

            return Result<bool>.CreateSuccess(true);
        }

        /// <summary>
        /// Decides whether a child action runs; a false parent step outcome skips it before its own
        /// condition is looked at, so an action can never run under a skipped parent.
        /// </summary>
        public Result<bool> RecordActionStatusInManifestAndProceed(PlannedAction action, VariableDictionary actionVariables, ITaskLog taskLog, bool parentConditionOutcome)
        {
            if (!parentConditionOutcome)
            {
                Plan.UpdateActionStatusCode(action.Name, ActionStatus.Skipped);
                taskLog.Abandon();
                taskLog.Info($"Parent step of action \"{action.Name}\" runs on a variable run condition which evaluated to false; skipping.");
                return Result<bool>.CreateSuccess(false);
            }

            // Only VariableExpression conditions are evaluated here; any other action condition
            // simply marks the action Running.
            if (action.Condition == ExecutionActionCondition.VariableExpression)
            {
                bool conditionEvaluation;
                // Exceptions from reading or evaluating the expression are turned into an error
                // result instead of propagating to the caller.
                try
                {
                    var containsEvaluationResult = actionVariables.GetRaw(SpecialVariables.Action.ConditionVariableExpression);
                    conditionEvaluation = actionVariables.EvaluateTruthy(containsEvaluationResult);
                }
                catch (Exception e)
                {
                    return Result<bool>.CreateError(KnownExecutionError.Create(e));
                }

                if (conditionEvaluation)
                {
                    Plan.UpdateActionStatusCode(action.Name, ActionStatus.Running);
                    taskLog.Info($"Variable run condition was evaluated as true, so child step \"{action.Name}\" will be run.");
                }
                else
                {
                    Plan.UpdateActionStatusCode(action.Name, ActionStatus.Skipped);
                    taskLog.Abandon();
                    taskLog.Info($"Child step \"{action.Name}\" runs on a variable run condition which was evaluated as false; skipping.");

                    return Result<bool>.CreateSuccess(false);
                }
            }
            else
            {
                Plan.UpdateActionStatusCode(action.Name, ActionStatus.Running);
            }

            return Result<bool>.CreateSuccess(true);
        }

        /// <summary>
        /// Returns null on success or the first planning error; when rehydrating an already
        /// initialized plan it skips all planning and only preloads tags.
        /// </summary>
        public virtual async Task<KnownExecutionError> Initialize(ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            if (Plan.IsInitialized)
            {
                // If we're being rehydrated we've already done all this work before
                // So we just need to preload the tags for fast calculation of target criteria
                return await PreLoadTags(executionCancellation);
            }

            // Plan.Initialize must run before planning so that later calls see an initialized plan
            // and a rehydrated run takes the early return.
            Plan.Initialize();

            // Both groups are planned before any step is added, so a planning error in either
            // group leaves the plan without added steps.
            var preAcquireResult = await PlanSteps(Plan, Plan.GetPreAcquisitionSteps(), taskLog, executionCancellation);
            if (preAcquireResult.HasError)
                return preAcquireResult.Error;

            var postAcquireResult = await PlanSteps(Plan, Plan.GetPostAcquisitionSteps(), taskLog, executionCancellation);
            if (postAcquireResult.HasError)
                return postAcquireResult.Error;
            
            // Pre-acquisition steps are added first, so GetPackageAcquisitionStartTrigger later
            // inspects them as the already planned steps.
            await AddSteps(preAcquireResult.Value, executionCancellation);

            // Acquisition and lock release are injected only when some post-acquisition action is
            // a dependency action; otherwise the post steps are added unchanged with no
            // acquisition step at all.
            if (postAcquireResult.Value.Any(p => p.Actions.Any(a => Plan.HasDependencyAction(a.ActionId))))
            {
                await InjectPackageStepsAndPackageAcquisitionSteps(postAcquireResult.Value, executionCancellation);
                // The release step is appended after every post-acquisition step with an Always
                // condition and Wait trigger, so locks are released even when earlier steps fail.
                await AddSteps(new[] { ReleasePackageLocks(taskLog) }, executionCancellation);
            }
            else
            {
                await AddSteps(postAcquireResult.Value, executionCancellation);
            }

            // Runs after all steps are added, as the last planning action, on both the fresh and
            // injected paths.
            await machinePlanner.EnrichManifestWithMachineVariables(Plan.Manifest, Plan.Execution, Plan.Process, Plan.Tenant, Plan.Environment, executionCancellation);
            return null;
        }

        /// <summary>
        /// If tag loading is required to build the plan,
        /// for example during <see cref="Initialize(ITaskLog, IExecutionCancellation)"/>,
        /// this method should be overridden to preload the tags.
        /// </summary>
        protected virtual async Task<KnownExecutionError> PreLoadTags(IExecutionCancellation executionCancellation)
        {
            // A null KnownExecutionError means success to Initialize, so the default lets
            // rehydration proceed with nothing preloaded.
            await Task.CompletedTask;
            return null;
        }

        /// <summary>
        /// Adds one up-front acquisition step ahead of the post-acquisition steps, then adds those
        /// steps with further acquisition steps after manual interventions and health checks.
        /// </summary>
        private async Task InjectPackageStepsAndPackageAcquisitionSteps(PlannedStep[] postAcquire, IExecutionCancellation executionCancellation)
        {
            // The start trigger and condition are computed before the steps that follow are added,
            // so they reflect only the pre-acquisition steps already in the plan.
            await AddSteps(new PlannedStep[] {
                packageAcquisitionStepFactory.CreatePackageAcquisitionStep(
                    "Acquire packages",
                    "Acquire Packages",
                    GetPackageAcquisitionStartTrigger(),
                    GetPackageAcquisitionDeploymentStepCondition(postAcquire))
            }, executionCancellation);

            await RecursivelyInjectPackageAcquisitionSteps(postAcquire, executionCancellation);
        }

        /// <summary>
        /// Chooses when an acquisition step must run from the conditions of the steps that need its
        /// packages. Any Always or VariableExpression step returns Always immediately. Only Success
        /// steps gives Success; only Failure steps gives Failure. A mix of Success and Failure
        /// gives Always. An empty set gives Success.
        /// </summary>
        private ExecutionStepCondition GetPackageAcquisitionDeploymentStepCondition(IEnumerable<PlannedStep> postAcquire)
        {
            var outcome = ExecutionStepCondition.Success;
            var sawSuccessOnlyStep = false;
            // Only steps with at least one dependency action count; steps without packages do not
            // influence when acquisition runs.
            foreach (var s in postAcquire.Where(p => p.Actions.Any(a => Plan.HasDependencyAction(a.ActionId))))
            {
                switch (s.Condition)
                {
                    case ExecutionStepCondition.Always:
                    case ExecutionStepCondition.VariableExpression:
                        return ExecutionStepCondition.Always;
                    case ExecutionStepCondition.Failure:
                        outcome = ExecutionStepCondition.Failure;
                        break;
                    case ExecutionStepCondition.Success:
                        sawSuccessOnlyStep = true;
                        break;
                }
            }

            // If Failure ended up with the highest value but a previous step was Success only, Always will give the same behaviour
            // if there are no failures and more efficiently when failures occur.
            if (outcome == ExecutionStepCondition.Failure && sawSuccessOnlyStep)
            {
                outcome = ExecutionStepCondition.Always;
            }

            return outcome;
        }

        /// <summary>
        /// Adds steps in runs separated by health check or manual steps, inserting a new
        /// acquisition step after each such block when later steps still need packages. Example:
        /// [A, B manual, C start-with-previous, D package]: A is added, then B and C as one block,
        /// then "Acquire Packages Post Manual Intervention", then recursion on [D].
        /// </summary>
        private async Task RecursivelyInjectPackageAcquisitionSteps(PlannedStep[] steps, IExecutionCancellation executionCancellation)
        {
            // Any before the first manual step can simply be applied
            var toAdd = steps
                .TakeUntil(s => s.Actions.Any(a => a.ActionType == SpecialVariables.Action.HealthCheck.ActionTypeName) ||
                    s.Actions.Any(a => a.ActionType == SpecialVariables.Action.Manual.ActionTypeName))
                .ToArray();

            await AddSteps(toAdd, executionCancellation);

            // Equal lengths mean no manual or health check step was found and every step was
            // already added.
            if (toAdd.Length < steps.Length)
            {
                // A manual step was found
                var remainingSteps = steps.Skip(toAdd.Length).ToList();

                // This will take us up until the next deployment target step,
                // or up until the beginning of anything else that is running in parallel
                var parallelBlock = remainingSteps
                    .TakeWhile(s => s == remainingSteps.First() || s.StartTrigger == ExecutionStepStartTrigger.StartWithPrevious)
                    .ToArray();

                var afterParallel = remainingSteps.Skip(parallelBlock.Length).ToArray();
                // Uses ActionHasPackage rather than the dependency-action check used elsewhere, so
                // package references, containers and git-sourced scripts also count here.
                var hasFuturePackageStep = afterParallel.Any(p =>
                    p.Actions.Any(ActionHasPackage) // if an action is not a part of the deployment process, or if it does not have a package, additional packages need not be acquired
                );

                await AddSteps(parallelBlock, executionCancellation); // add the parallel block that includes the offending manual or health check step

                if (hasFuturePackageStep)
                {
                    // A future step will trigger a release, and that step will again need packages injected
                    var manualPackageCondition = GetPackageAcquisitionDeploymentStepCondition(remainingSteps);

                    // Only the display name differs between these two branches; both use a Wait
                    // trigger so acquisition starts after the block completes.
                    if (parallelBlock.First().Actions.Any(a => a.ActionType == SpecialVariables.Action.HealthCheck.ActionTypeName))
                    {
                        await AddSteps(new[] { packageAcquisitionStepFactory.CreatePackageAcquisitionStep("Acquire packages", "Acquire Packages Post Health Check", ExecutionStepStartTrigger.Wait, manualPackageCondition) }, executionCancellation);
                    }
                    else
                    {
                        await AddSteps(new[] { packageAcquisitionStepFactory.CreatePackageAcquisitionStep("Acquire packages", "Acquire Packages Post Manual Intervention", ExecutionStepStartTrigger.Wait, manualPackageCondition) }, executionCancellation);
                    }

                    // Recursion continues on the steps after the block, so each later manual or
                    // health check step can get its own acquisition step.
                    await RecursivelyInjectPackageAcquisitionSteps(afterParallel, executionCancellation);
                }
                else
                {
                    // Manuals without a subsequent package requirement can just be added now
                    await AddSteps(afterParallel, executionCancellation);
                }
            }
        }

        /// <summary>
        /// An action counts as needing packages if it names a package id, is a git-sourced script,
        /// lists package references, or has a configured container.
        /// </summary>
        private bool ActionHasPackage(PlannedAction action)
        {
            // Looks up the full ExecutionAction by id, because PlannedAction does not carry
            // properties, packages or container settings.
            var actualAction = Plan.FindAction(action.ActionId);

            var hasPackage = actualAction.Properties.ContainsKey(SpecialVariables.Action.Package.PackageId) || IsGitSourcedScript(actualAction);
            var hasPackageReference = actualAction.Packages.Any();
            var hasImageContainer = actualAction.Container.IsConfigured();

            return hasPackage || hasPackageReference || hasImageContainer;
        }

        /// <summary>
        /// True only when the script source is "GitRepository" and the repository source is either
        /// "Project" or "External" with at least one git dependency; any other combination is not
        /// treated as a package requirement.
        /// </summary>
        private bool IsGitSourcedScript(ExecutionAction action)
        {
            var gitScriptSource = action.Properties.ContainsKey(SpecialVariables.Action.Script.ScriptSource) && action.Properties[SpecialVariables.Action.Script.ScriptSource].Value == "GitRepository";

            var externalGitRepository = action.Properties.ContainsKey(SpecialVariables.Action.GitRepository.Source) && action.Properties[SpecialVariables.Action.GitRepository.Source].Value == "External" && action.GitDependencies.Count > 0;
            var hostedGitRepository = action.Properties.ContainsKey(SpecialVariables.Action.GitRepository.Source) && action.Properties[SpecialVariables.Action.GitRepository.Source].Value == "Project";

            var gitScriptSourceType = externalGitRepository || hostedGitRepository;
            
            return gitScriptSource && gitScriptSourceType;
        }

        /// <summary>
        /// The single point where steps enter the plan; empty arrays are ignored so no discovery
        /// work is triggered for them.
        /// </summary>
        private async Task AddSteps(PlannedStep[] steps, IExecutionCancellation executionCancellation)
        {
            if (!steps.Any())
            {
                return;
            }

            // With dynamic infrastructure allowed, the injector may return a different array, for
            // example with discovery steps inserted, and that array is what gets added.
            if (Plan.Environment.AllowDynamicInfrastructure)
            {
                steps = await targetDiscoveryStepInjector
                    .InjectDiscoveryStepsIfRequired(
                        TaskLogFactory,
                        taskLogStackFactory,
                        new ExecutionPlanDiscoveryContext(baseTagTesterFactory, Plan),
                        steps,
                        executionCancellation.OperationCancellationToken);
            }

            Plan.AddSteps(steps);
        }

        /// <summary>
        /// Looks for the first action whose type has a registered step injector and returns the
        /// extra planned steps it produces, or an empty sequence for normal actions.
        /// </summary>
        private async Task<IEnumerable<PlannedStep>> InjectActionSpecificSteps(ExecutionStep step, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            var foundInjector = step.Actions
                .Select(a => (stepInjectorRegistry.Get(a.ActionType), a))
                .FirstOrDefault(x => x.Item1 != null);

            var (injector, action) = foundInjector;

            // Because no step injector was found this is a normal action
            if (injector == null)
            {
                return Array.Empty<PlannedStep>();
            }

            // Injection only proceeds for single-action steps; for a step with several actions it
            // logs an error and adds nothing.
            if (step.Actions.Count != 1)
            {
                taskLog.Error("Step injection is not supported for child actions, please contact support");
                return Array.Empty<PlannedStep>();

            }


            taskLog.Verbose($"Injecting steps for action {action.Name}");

            // Each injected step gets its own future log block, created on demand through the
            // display name callback, under the current task log.
            var plannedSteps = await injector.GetInjectedSteps(
                step,
                Plan.Environment,
                executionCancellation.OperationCancellationToken,
                displayName => TaskLogFactory.PlanFutureBlock(taskLog, displayName).CorrelationId.ToCorrelationId());

            // Every injected action records the action that caused it, so its origin can be traced
            // back to the triggering action.
            foreach (var futureStep in plannedSteps)
            {
                foreach (var plannedAction in futureStep.Actions)
                {
                    plannedAction.TriggeringActionId = action.Id;
                    plannedAction.TriggeringActionName = action.Name;
                }
            }

            return plannedSteps;

        }

        /// <summary>
        /// Picks the trigger for the first acquisition step from the steps already in the plan:
        /// Wait with no steps or when the last step starts after its previous step,
        /// StartWithPrevious only when the planned steps can run in parallel with acquisition.
        /// </summary>
        private ExecutionStepStartTrigger GetPackageAcquisitionStartTrigger()
        {
            if (!Plan.HasPlannedSteps())
            {
                return ExecutionStepStartTrigger.Wait;
            }

            if (Plan.LastPlannedStepStartsAfterPrevious())
            {
                return ExecutionStepStartTrigger.Wait;
            }

            if (Plan.CanRunPlannedStepsInParallel())
            {
                return ExecutionStepStartTrigger.StartWithPrevious;
            }

            return ExecutionStepStartTrigger.Wait;
        }

        /// <summary>
        /// Reads target roles from the action-scoped manifest variables with no target and no
        /// process, and lets the plan build the criteria from them.
        /// </summary>
        public DeploymentTargetCriteria CreateDeploymentTargetCriteria(PlannedAction action)
        {
            var variables = Plan.Manifest.GetVariableDefinitions(baseTagTesterFactory, Plan.FindAction(action.ActionId), deploymentTarget: null, process: null);
            var targetRoles = variables.GetStrings(SpecialVariables.Action.TargetRoles).ToList();

            return Plan.CreateDeploymentTargetCriteria(targetRoles);
        }

        /// <summary>
        /// Converts process steps into planned steps, recording each step's initial status and
        /// appending any injector-produced steps directly after their source step.
        /// </summary>
        private async Task<Result<PlannedStep[]>> PlanSteps(ExecutionPlan plan, IList<ExecutionStep> steps, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            // Tracks whether the previous step was entirely skipped while having a Wait trigger,
            // in which case the next step must also wait instead of starting with an earlier step.
            var wasPreviousBlockingStepSkipped = false;

            // The first step cannot start with a previous one within this group, so its trigger is
            // forced to Wait; this changes the ExecutionStep itself.
            if (steps.Any() && steps.First().StartTrigger == ExecutionStepStartTrigger.StartWithPrevious)
            {
                steps.First().StartTrigger = ExecutionStepStartTrigger.Wait;
            }

            var plannedSteps = new List<PlannedStep>();
            foreach (var step in steps)
            {
                // The correlation id is supplied as a callback, so the log block is planned
                // through TaskLogFactory by that callback rather than while the PlannedStep is
                // built.
                var plannedStep = new PlannedStep(() => TaskLogFactory.PlanFutureBlock(taskLog, "Step {0}: {1}", step.StepNumber, step.Name).CorrelationId.ToCorrelationId())
                {
                    StepId = step.Id,
                    Slug = step.Slug,
                    Name = step.Name,
                    Condition = step.Condition,
                    StartTrigger = step.StartTrigger,
                    Actions = new List<PlannedAction>(),
                    UseGuidance = true,
                    HasTargetRoles = step.Properties.Any(p => p.Key == SpecialVariables.Action.TargetRoles),
                    CanRunInParallelWithPackageAcquisition = step.PackageRequirement != ExecutionStepPackageRequirement.LetOctopusDecide
                };

                // Fills plannedStep.Actions with the actions that are not skipped and returns true
                // when every action was skipped; a worker pool error aborts planning of the whole
                // group.
                var addNonSkippedActionsToPlanResult = await AddNonSkippedActionsToPlan(plan, step, plannedStep, taskLog, executionCancellation);

                if (addNonSkippedActionsToPlanResult.HasError)
                {
                    return Result<PlannedStep[]>.CreateError(addNonSkippedActionsToPlanResult.Error);
                }

                // A step with a manual action may run alongside acquisition even if its package
                // requirement is LetOctopusDecide.
                plannedStep.CanRunInParallelWithPackageAcquisition |= plannedStep.Actions.Any(a => a.ActionType == SpecialVariables.Action.Manual.ActionTypeName);

                // Example: step 2 waits but all its actions are disabled, so step 3, set to start
                // with previous, is switched to Wait and does not run alongside step 1.
                if(wasPreviousBlockingStepSkipped)
                {
                    plannedStep.StartTrigger = ExecutionStepStartTrigger.Wait;
                }

                if(addNonSkippedActionsToPlanResult.Value)
                {
                    // Uses the possibly forced trigger, so a chain of skipped steps keeps passing
                    // the Wait requirement forward.
                    wasPreviousBlockingStepSkipped = plannedStep.StartTrigger == ExecutionStepStartTrigger.Wait;
                }
                else
                {
                    wasPreviousBlockingStepSkipped = false;
                }

                if (plannedStep.Actions.Any())
                {
                    // A step consisting only of a manual action gets no guidance and does not run
                    // in parallel with acquisition, overriding the flag set above.
                    if (plannedStep.Actions.Count == 1 && plannedStep.Actions.Single().ActionType == SpecialVariables.Action.Manual.ActionTypeName)
                    {
                        plannedStep.UseGuidance = false;
                        plannedStep.CanRunInParallelWithPackageAcquisition = false;
                    }

                    // Failure-only steps start as Conditional and are moved to Pending by
                    // RecordFailure if a failure happens.
                    plan.UpdateStepStatusCode(plannedStep.Name, step.Condition == ExecutionStepCondition.Failure ? StepStatus.Conditional : StepStatus.Pending);
                    plannedSteps.Add(plannedStep);
                    var additionalSteps = await InjectActionSpecificSteps(step, taskLog, executionCancellation);
                    plannedSteps.AddRange(additionalSteps);
                }
                else
                {
                    // A step with no remaining actions is recorded as Skipped and never added to
                    // the returned planned steps.
                    plan.UpdateStepStatusCode(plannedStep.Name, StepStatus.Skipped);
                }
            }

            return Result<PlannedStep[]>.CreateSuccess(plannedSteps.ToArray());
        }

        /// <summary>
        /// Builds the final lock-release step; its id matches ReleasePackageLocksStepId so
        /// GetParallelism treats it as a built-in step.
        /// </summary>
        private PlannedStep ReleasePackageLocks(ITaskLog taskLog)
        {
            return new PlannedStep(() => TaskLogFactory.PlanFutureBlock(taskLog, "Release packages").CorrelationId.ToCorrelationId())
            {
                StepId = ReleasePackageLocksStepId,
                Name = "Release Packages",
                Condition = ExecutionStepCondition.Always,
                StartTrigger = ExecutionStepStartTrigger.Wait
            };
        }

        /// <summary>
        /// Checks skip reasons in order: disabled, manually skipped, wrong environment, wrong
        /// channel (deployments only), and missing tenant tags. The first match records a skip
        /// status and logs why. Every other action becomes a PlannedAction with a resolved worker
        /// pool.
        /// </summary>
        private async Task<Result<bool>> AddNonSkippedActionsToPlan(ExecutionPlan plan, ExecutionStep step, PlannedStep plannedStep, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            // Starts true so a step whose actions are all skipped, or that has no actions, reports
            // as entirely skipped.
            var entireActionWasSkipped = true;
            foreach (var action in step.Actions)
            {
                var actionNumber = action.ActionNumber;

                if (action.IsDisabled)
                {
                    taskLog.InfoFormat("Step {0}: {1} is disabled, and will not be executed", actionNumber, action.Name);
                    plan.SetActionSkipStatus(action.Name);
                }
                else if (action.IsSkipped)
                {
                    taskLog.InfoFormat("Step {0}: {1} was manually skipped, and will not be executed", actionNumber, action.Name);
                    plan.SetActionSkipStatus(action.Name);
                }
                else if (!action.AppliesToEnvironment)
                {
                    taskLog.VerboseFormat("Step {0}: {1} does not apply to the current environment, and will not be executed", actionNumber, action.Name);
                    plan.SetActionSkipStatus(action.Name);
                }
                else if (plan.Execution.ExecutionType == MessageContracts.ServiceBus.TinyType.ExecutionType.Deployment && !action.AppliesToChannel)
                {
                    taskLog.VerboseFormat("Step {0}: {1} does not apply to the current channel and will not be executed", actionNumber, action.Name);
                    plan.SetActionSkipStatus(action.Name);
                }
                else if (!action.AppliesToTenantTags)
                {
                    taskLog.VerboseFormat("Step {0}: {1} does not apply to the current tenant due to missing tenant tags and will not be executed", actionNumber, action.Name);
                    plan.SetActionSkipStatus(action.Name);
                }
                else
                {
                    entireActionWasSkipped = false;
                    var isPackageAction = action.IsDependencyAction;
                    var plannedAction = new PlannedAction
                    {
                        ActionId = action.Id,
                        Name = action.Name,
                        ActionType = action.ActionType,
                        Version = action.StepPackageVersion,
                        IsPackageStep = isPackageAction,
                        IsRequired = action.IsRequired,
                        Condition = action.Condition,
                        IsFromStepPackage = action.IsFromStepPackage,
                        ProcessTemplateConsumingActionName = action.ProcessTemplateConsumingActionName
                    };

                    // Variables are scoped to the action and process with no deployment target,
                    // since targets are not known at planning time.
                    var actionVariables = new ImmutableVariableDictionary(plan.Manifest.GetVariableDefinitions(
                        baseTagTesterFactory,
                        action,
                        deploymentTarget: null, plan.Process));
                    plannedAction.WorkerPoolId = null;

                    // The subclass decides the worker pool; a null value leaves the action without
                    // one, while an error stops planning.
                    var workerPoolIdFromActionResult = await GetWorkerPoolIdFromAction(action, actionVariables, executionCancellation);

                    if (workerPoolIdFromActionResult.HasError)
                    {
                        return Result<bool>.CreateError(workerPoolIdFromActionResult.Error);
                    }

                    if (workerPoolIdFromActionResult.Value is not null)
                        plannedAction.WorkerPoolId = workerPoolIdFromActionResult.Value;

                    plannedStep.Actions.Add(plannedAction);
                }
            }

            return Result<bool>.CreateSuccess(entireActionWasSkipped);
        }

        /// <summary>
        /// Implemented by each concrete planner; a success with a null value means the action gets
        /// no worker pool.
        /// </summary>
        protected abstract Task<Result<WorkerPoolId>> GetWorkerPoolIdFromAction(ExecutionAction action, IImmutableVariableDictionary actionVariables, IExecutionCancellation executionCancellation);

        private static async Task<PlannedAction[]> EnrichActionsToInject(ExecutionAction action, ExecutionPlan plan, Func<ExecutionAction, ExecutionEnvironment, CancellationToken, Task<PlannedAction[]>> getActionsToInject, IExecutionCancellation executionCancellation)
        {
            var actionsToInject = await getActionsToInject(action, plan.Environment, executionCancellation.OperationCancellationToken);
            foreach (var subAction in actionsToInject)
            {
                subAction.TriggeringActionId = action.Id;
                subAction.TriggeringActionName = action.Name;
            }

            return actionsToInject;
        }

        /// <summary>
        /// Records the action failure on the plan; agent crashes are also logged as fatal on the
        /// supplied log.
        /// </summary>
        public void ActionFailed(PlannedAction currentAction, KnownExecutionError knownExecutionError, ITaskLog taskLog)
        {
            Plan.ActionFailed(currentAction, knownExecutionError);

            if (knownExecutionError.ErrorType == KnownExecutionErrorType.AgentCrashed)
            {
                taskLog.Fatal(knownExecutionError.Message);
            }
        }

        /// <summary>
        /// Logs completion to the step's own log and marks it Succeeded unless its status in the
        /// manifest is Skipped.
        /// </summary>
        public void StepCompleted(PlannedStep currentStep)
        {
            TaskLogFactory.GetTaskLog(currentStep).VerboseFormat("{0} completed", currentStep.Name);

            if (CanSetSucceededStatus(currentStep))
            {
                Plan.Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Succeeded);
            }
        }

        /// <summary>
        /// Convenience overload that wraps the exception in a KnownExecutionError before applying
        /// the same failure handling.
        /// </summary>
        public async Task<KnownExecutionError> StepFailed(PlannedStep currentStep, Exception error, bool completeStep, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            return await StepFailed(currentStep, KnownExecutionError.Create(error), completeStep, taskLog, executionCancellation);
        }

        /// <summary>
        /// Logs the failure, marks the step failed once, records the plan-wide failure, and
        /// completes the step when requested. Returns a cancelled error only if the plan lock could
        /// not be taken.
        /// </summary>
        public async Task<KnownExecutionError> StepFailed(PlannedStep currentStep, KnownExecutionError knownExecutionError, bool completeStep, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            // Error types are checked after unpacking, so a crash or cancellation wrapped in a
            // container error is still recognised and not logged verbosely.
            var unpacked = knownExecutionError.UnpackFromContainers();
            if (unpacked.ErrorType != KnownExecutionErrorType.AgentCrashed &&
                !unpacked.ErrorType.IsOperationCanceledException())
                TaskLogFactory.GetTaskLog(currentStep).VerboseFormat(knownExecutionError.GetKnownExecutionException(), "An operation in \"{0}\" failed", currentStep.Name);

            // The Failed flag makes the fatal "The step failed" message appear only once per step
            // even if several actions fail.
            if (!currentStep.Failed)
            {
                currentStep.Failed = true;
                TaskLogFactory.GetTaskLog(currentStep).Fatal($"The step failed: {unpacked.Message}");
            }

            var recordFailureResult = await RecordFailure(knownExecutionError, taskLog, executionCancellation);
            // On a non-null error the step is not completed, so completeStep has no effect when
            // recording the failure was cancelled.
            if (recordFailureResult != null)
            {
                return recordFailureResult;
            }

            if (completeStep)
            {
                CompleteFailedStep(currentStep, knownExecutionError);
            }

            return null;
        }

        /// <summary>
        /// Marks every current step as Canceled and abandons its log; the current steps are copied
        /// under the lock but updated after it is released.
        /// </summary>
        public async Task<KnownExecutionError> MarkRemainingStepsAsCanceled(ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            var remainingCurrentSteps = await GetCurrentPlannedSteps(taskLog, executionCancellation);
            if (remainingCurrentSteps.HasError)
                return remainingCurrentSteps.Error;

            foreach (var currentStep in remainingCurrentSteps.Value)
            {
                // A null entry ends the loop early, leaving any later steps unmarked.
                if (currentStep == null)
                    return null;
                TaskLogFactory.GetTaskLog(currentStep).Abandon();
                Plan.UpdateStepStatusCode(currentStep.Name, StepStatus.Canceled);
            }
            return null;
        }

        private async Task<Result<PlannedStep[]>> GetCurrentPlannedSteps(ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            // Grab the lock when accessing the current steps
            // as we might get cancelled, and another thread is busy moving to the next step
            using var lockResult = await ExecutionPlanLock.Enter(Plan.Sync, "Waiting to mark remaining steps as canceled", taskLog, executionCancellation);
            
            // Unlikely to be cancelled given the grace period, but just in case we check
            if (lockResult.LockAcquisitionCancelled)
            {
                return Result<PlannedStep[]>.CreateError(KnownExecutionError.CreateCancelledError());
            }

            // The lock is released when this method returns, so callers work on this snapshot
            // rather than on the live collection.
            return Result<PlannedStep[]>.CreateSuccess(Plan.CurrentSteps.ToArray()); // copy this before enumerating as we'll get an InvalidOperationException if we remove+RePlan currentSteps items in other threads during the enumeration of it
        }

        /// <summary>
        /// Reads the step's status code from the manifest variables indexed by step name and
        /// compares it to the Skipped status as a string.
        /// </summary>
        private bool CanSetSucceededStatus(PlannedStep currentStep)
        {
            var manifestVariables = Plan.Manifest.GetVariableDefinitions(baseTagTesterFactory, null, null, null);
            var step = manifestVariables.Get(SpecialVariables.IndexStepVariableByKey(SpecialVariables.Step.Status.Code, currentStep.Name));

            return step != StepStatus.Skipped.ToString();
        }

        /// <summary>
        /// Logs completion before the plan records the failed step with its error.
        /// </summary>
        private void CompleteFailedStep(PlannedStep currentStep, KnownExecutionError knownExecutionError)
        {
            TaskLogFactory.GetTaskLog(currentStep).VerboseFormat("{0} completed", currentStep.Name);
            Plan.CompleteFailedStep(currentStep, knownExecutionError);
        }

        /// <summary>
        /// Under the plan lock, records the first failure of the plan and reshapes the remaining
        /// plan: failure-only steps become Pending and success-only steps are abandoned.
        /// </summary>
        protected async Task<KnownExecutionError> RecordFailure(KnownExecutionError knownExecutionError, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            using var lockResult = await ExecutionPlanLock.Enter(Plan.Sync, "Waiting to record a failure and update the deployment plan", taskLog, executionCancellation);
            
            // Don't let ourselves be cancelled due to cancelling the orchestration. This would leave the plan in a bad state.
            if (lockResult.LockAcquisitionCancelled)
            {
                return KnownExecutionError.CreateCancelledError();
            }

            // If the failure was already recorded, then another thread is on step failed
            // We'll leave it to that thread to mark the execution as a failure
            if (Plan.FailureEncountered)
            {
                return null;
            }

            Plan.RecordFailure(knownExecutionError);

            // Failure-only steps were logged and recorded as Conditional during planning;
            // reinstating their logs and setting Pending lets MoveNext run them.
            foreach (var plannedStep in Plan.PlannedStepsWithCondition(ExecutionStepCondition.Failure))
            {   
                // reinstate any failure steps
                TaskLogFactory.GetTaskLog(plannedStep).Reinstate();
                Plan.UpdateStepStatusCode(plannedStep.Name, StepStatus.Pending);
                
            }

            // Success-only steps are collected once and used both for logging and for
            // AbandonPlannedSteps, so both act on the same set.
            var stepsToAbandon = Plan.PlannedStepsWithCondition(ExecutionStepCondition.Success);

            // remove any planned steps that are waiting on success as the deployment has failed
            foreach (var plannedStep in stepsToAbandon)
            {
                var plannedStepTaskLog = TaskLogFactory.GetTaskLog(plannedStep);
                plannedStepTaskLog.Abandon();
                plannedStepTaskLog.InfoFormat("Step \"{0}\" runs only when all previous steps succeeded; skipping", plannedStep.Name);
                Plan.UpdateStepStatusCode(plannedStep.Name, StepStatus.Abandoned);
            }

            Plan.AbandonPlannedSteps(stepsToAbandon);

            return null;
        }

        /// <summary>
        /// Adds each machine's retention tokens to the plan state on every call, but plans the
        /// retention step at most once and not after a failure has been recorded.
        /// </summary>
        public async Task<KnownExecutionError> RetentionRequired(string machineId, List<string> retentionTokens, ITaskLog taskLogRoot, IExecutionCancellation executionCancellation)
        {
            using var lockHandle = await ExecutionPlanLock.Enter(Plan.Sync, "Waiting to plan retention policy processing", taskLogRoot, executionCancellation);
            if (lockHandle.LockAcquisitionCancelled)
            {
                return KnownExecutionError.CreateCancelledError();
            }

            // Entries are added even when no new step is planned, so an already planned retention
            // step also covers later machines.
            Plan.State.RetentionProcessing.Add(new RequiredRetentionProcessing(machineId, retentionTokens));
            
            if (!Plan.State.IsRetentionStepPlanned && !Plan.State.FailureEncountered)
            {
                var taskLog = TaskLogFactory.PlanFutureBlock(taskLogRoot, "Apply retention policy on Tentacles");
                Plan.RetentionRequired(taskLog.CorrelationId.ToCorrelationId());
            }

            return null;
        }

        /// <summary>
        /// Collects target ids for offline drop artifacts and plans the collection step only the
        /// first time; later targets are just appended to the state.
        /// </summary>
        public async Task<KnownExecutionError> AddCollectOfflineDropAsArtifactStepIfRequired(string targetId, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            using var lockHandle = await ExecutionPlanLock.Enter(Plan.Sync, "Waiting to plan creation of offline-drop artifacts", taskLog, executionCancellation);
            if (lockHandle.LockAcquisitionCancelled)
            {
                return KnownExecutionError.CreateCancelledError();
            }

            Plan.State.OfflineArtifactTargetIds.Add(targetId);
            if (!Plan.State.IsOfflineArtifactStepPlanned)
            {
                var childTask = TaskLogFactory.PlanFutureBlock(taskLog, "Creating Artifacts from Offline Drops");
                Plan.AddCollectOfflineDropAsArtifactStepIfRequired(childTask.CorrelationId.ToCorrelationId());
            }

            return null;
        }

        /// <summary>
        /// Commands get both the shared plan and this planner, so their status and failure reports
        /// come back through these methods.
        /// </summary>
        public ActionCommand CreateCommand(PlannedAction action)
        {
            return new ActionCommand(action, Plan, this);
        }

        /// <summary>
        /// The outcome depends only on whether a failure was recorded on the plan, not on
        /// individual step statuses.
        /// </summary>
        public ExecutionOutcome Complete(ITaskLog taskLog)
        {
            if (Plan.FailureEncountered)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.Create(new ActivityFailedException($"The {Plan.Label} failed because one or more steps failed.")));
            }

            taskLog.Info($"The {Plan.Label} completed successfully.");
            return ExecutionOutcome.Complete();
        }

        /// <summary>
        /// Returns null when either the machine name or id is missing; otherwise the callback logs
        /// the exclusion and removes the machine from the rest of the plan when invoked.
        /// </summary>
        public virtual Action GetGuidanceExcludeCallback(string machineName, string machineId, ITaskLog taskLog)
        {
            return machineName is not null &&
                   machineId is not null
                ? () =>
                {
                    taskLog.Info($"Guidance was received to exclude machine '{machineName}' from the rest of this deployment");
                    Plan.RemoveMachineFromDeployment(machineId.ToMachineId());
                }
                : null;
        }

        /// <summary>
        /// Built-in steps use the Acquire.MaxParallelism manifest variable, other steps use their
        /// first action's rolling window, and either falls back to the deployment default when
        /// unset.
        /// </summary>
        public int GetParallelism(PlannedStep step)
        {
            switch (step.StepId)
            {
                case AcquirePackagesStepId:
                case RetentionProcessingStepId:
                case CollectOfflineDropsAsArtifactStepId:
                case ReleasePackageLocksStepId:
                {
                    var manifestVariables = Plan.Manifest.GetVariableDefinitions(baseTagTesterFactory, null, null, null);
                    var maxParallelism = manifestVariables.GetInt32(SpecialVariables.Acquire.MaxParallelism);
                    return maxParallelism ?? MaxParallelism.DefaultForDeployment;
                }
                default:
                {
                    // Only the first action is consulted, so other actions in a multi-action step
                    // do not affect the step's parallelism.
                    var firstAction = step.Actions.FirstOrDefault();
                    if (firstAction == null)
                    {
                        return MaxParallelism.DefaultForDeployment;
                    }

                    var maxParallelism = TryGetRollingDeploymentWindowSize(firstAction);
                    return maxParallelism ?? MaxParallelism.DefaultForDeployment;
                }
            }
        }

        /// <summary>
        /// Reads Action.MaxParallelism from variables scoped to the action and process with no
        /// target; a null return lets callers fall back to the default.
        /// </summary>
        public int? TryGetRollingDeploymentWindowSize(PlannedAction action)
        {
            var variables = Plan.Manifest.GetVariableDefinitions(baseTagTesterFactory, Plan.FindAction(action.ActionId), deploymentTarget: null, process: Plan.Process);
            return variables.GetInt32(SpecialVariables.Action.MaxParallelism);
        }
    }
}
