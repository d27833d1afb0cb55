using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octostache;


namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class DeploymentPlan
    {
        public const string AcquirePackagesStepId = "Octopus.AcquirePackages";
        public const string RetentionProcessingStepId = "Octopus.RetentionProcessing";
        public const string ReleaseWorkerStepId = "Octopus.ReleaseWorker";
        public const string OfflineDropArtifactsStepId = "Octopus.OfflineDropArtifacts";

        readonly ILogWithContext log = Log.Octopus();
        readonly ITenantTagTester tenantTagTester;
        readonly LogContext taskLogContext;
        readonly ITaskContext taskContext;
        readonly SyncRoot sync;
        readonly IMachinePlanner machinePlanner;
        readonly IActionHandlerRegistry actionHandlerRegistry;

        public DeploymentPlan(Deployment deployment, DeploymentProcess process, DeploymentState state, DeploymentManifest manifest, Project project, ITenantTagTester tenantTagTester, LogContext taskLogContext, ITaskContext taskContext, IMachinePlanner machinePlanner, IActionHandlerRegistry actionHandlerRegistry)
        {
            Deployment = deployment;
            Process = process;
            State = state;
            WasResumed = State.IsInitialized;
            Manifest = manifest;
            Project = project;
            this.tenantTagTester = tenantTagTester;
            this.taskLogContext = taskLogContext;
            this.taskContext = taskContext;
            this.sync = new SyncRoot("DeploymentPlan-" + Deployment.ProjectId + "-" + Deployment.ReleaseId + "-" + Deployment.EnvironmentId + "-" + (Deployment.TenantId ?? "untenanted"));
            this.machinePlanner = machinePlanner;
            this.actionHandlerRegistry = actionHandlerRegistry;
        }

        public Deployment Deployment { get; }

        public DeploymentProcess Process { get; }

        public Project Project { get; }

        public IList<PlannedStep> CurrentSteps => State.CurrentSteps;

        //When a deployment task is re-executed, so is the planning phase using the current process.
        //Therefore, thew new plan may differ from the previous one.
        //To avoid that, we keep the plan in the task details and reuse it.
        //This class holds and exposes that plan throughout the deployment.
        //The `CurrentSteps` are the steps that are being executed at the moment.
        public DeploymentState State { get; }

        public DeploymentManifest Manifest { get; }

        public bool WasResumed { get; private set; }

        public bool MoveNext()
        {
            using (OctoMonitor.Enter(sync, "Waiting to move to the next step in the deployment plan", taskContext.CancellationToken))
            {
                // State.MoveNext returning false means no planned steps remain; the recursion
                // below never runs past that point.
                if (!State.MoveNext())
                {
                    return false;
                }

                // We record the stepStatus against the manifest here, since we won't ever run some steps if something
                // previously failed. We don't want them to sit in a 'Running' state if that's the case.
                RecordCurrentStepStatusInManifest();

                // If after attempting to switch to the next step things were skipped we need to continue moving.
                // This can happen if all actions within a step have been skipped.
                // Slight recursion hack is less complex than the alternatives.
                return (CurrentSteps.Count != 0) || MoveNext();
            }
        }

        /// <summary>
        /// Runs while the monitor is held in MoveNext. It works on a snapshot because skipped steps
        /// are removed from CurrentSteps inside the loop, and removing from the live list would
        /// break the enumeration.
        /// </summary>
        void RecordCurrentStepStatusInManifest()
        {
            foreach (var currentStep in CurrentSteps.ToArray())
            {
                // Failure-conditioned steps run only once State.FailureEncountered is set.
                // RecordFailure sets that flag under the same monitor, so each step is decided
                // here against a consistent state.
                if (currentStep.Condition == DeploymentStepCondition.Failure)
                {
                    if (!State.FailureEncountered)
                    {
                        // The step will be skipped (never start) if things go OK.
                        // This means it won't ever be updated to a Failed state, and just sitting as skipped seems the right thing to do.

                        Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Skipped);
                        using (log.WithinBlock(currentStep.LogContext))
                        {
                            log.Abandon();
                            log.Info("Step \"" + currentStep.Name + "\" runs on failure and no failures have been encountered; skipping.");
                        }
                        // Removing every current step leaves CurrentSteps empty, and that is what
                        // makes MoveNext advance again.
                        CurrentSteps.Remove(currentStep);
                    }
                    else
                    {
                        Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Starting);
                        using (log.WithinBlock(currentStep.LogContext))
                        {
                            log.Info("A failure has been detected so \"" + currentStep.Name + "\" will be run.");
                        }
                    }
                }
                else if (currentStep.Condition == DeploymentStepCondition.Variable)
                {
                    // The step is set to run only if a condition variable expression evaluates to true.
                    var variables = Manifest.GetVariableDefinitions(Process.FindAction(currentStep.Actions.First().ActionId));
                    // Evaluate the expression and determine whether to run the step or not.
                    var expression = variables.GetRaw(SpecialVariables.Action.ConditionVariableExpression);              
                    if (variables.EvaluateTruthy(expression))
                    {
                        Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Starting);
                        // Unlike the other messages, this one is written outside the step's log
                        // block, so it lands in whatever log context is current.
                        log.Info("Variable run condition was evaluated as true, so \"" + currentStep.Name + "\" will be run.");
                    }
                    else
                    {
                        Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Skipped);
                        using (log.WithinBlock(currentStep.LogContext))
                        {
                            log.Abandon();
                            log.Info("Step \"" + currentStep.Name + "\" runs on a variable run condition which was evaluated as false; skipping.");
                        }
                        CurrentSteps.Remove(currentStep);
                    }
                }
                else
                {
                    Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Starting);
                }
            }
        }

        public void Initialize()
        {
            using (OctoMonitor.Enter(sync, "Waiting to initialize the deployment plan", taskContext.CancellationToken))
            {
                // A resumed task already holds its plan in State, so it is not rebuilt from the
                // process, which may have changed since. The flag is set before planning, so a
                // second call returns straight away.
                if (State.IsInitialized) return;

                using (log.WithinBlock(taskLogContext))
                {
                    State.IsInitialized = true;

                    // Both calls are materialised before anything is enqueued. PlanSteps is lazy
                    // and writes manifest statuses while it enumerates, so it must run exactly
                    // once for each list.
                    var preAcquire = PlanSteps(Process.GetPreAcquisitionSteps()).ToArray();
                    var postAcquire = PlanSteps(Process.GetPostAcquisitionSteps()).ToArray();

                    AddSteps(preAcquire);

                    //if any of the post steps are package steps, assume that all the steps should be blocked by the package acquisition
                    //we need to do this in case there are setup steps in IIS websites, which need to look at the files
                    //that are later extracted from the package
                    var blockDeploymentUntilPackagesAreAcquired = postAcquire.Any(p => p.Actions.Any(a => Process.FindAction(a.ActionId).IsPackageAction()));

                    // If any post-acquisition step has a package action, an acquisition step is
                    // inserted in front of all post-acquisition steps, not just the package ones.
                    if (blockDeploymentUntilPackagesAreAcquired)
                    {
                        //inject a package aquisition action at the end of the current task queue
                        InjectPackageStepsAndPackageAcquisitionSteps(postAcquire);
                    }
                    else
                    {
                        //nothing relies on the packages, so they can go to the end of the steps safely, and avoid any previous
                        //transient errors
                        AddSteps(postAcquire);
                    }

                    // This runs after all steps are queued, so the machine variables cover the
                    // final plan.
                    machinePlanner.EnrichManifestWithMachineVariables(Manifest, Deployment, Process, tenantTagTester);
                }
            }
        }

        void InjectPackageStepsAndPackageAcquisitionSteps(PlannedStep[] postAcquire)
        {
            // The trigger is worked out before the new step is enqueued, because
            // GetPackageAcqusitionStartTrigger looks at the current tail of PlannedSteps.
            AddSteps(PackageAquisition("Acquire packages", "Acquire Packages", GetPackageAcqusitionStartTrigger()));
            RecursivelyInjectPackageAcquisitionSteps(postAcquire);
        }

        /// <summary>
        /// This splits the steps at each health check or manual-intervention step. Acquisition runs
        /// again after such a blocker when package steps still follow it. Each pass consumes at
        /// least the blocking step, so the recursion always ends. For example, with [A, Health,
        /// B(pkg)] it queues A, then Health, then "Acquire Packages Post Health Check", then B.
        /// </summary>
        void RecursivelyInjectPackageAcquisitionSteps(PlannedStep[] steps)
        {
            //Keep adding steps until we find a blocker
            //blockers are manual intervention and health checks
            //we can't inject package steps into these, as they aren't execute-y
            var nonBlockingSteps = steps.TakeUntil(s => s.Actions.Any(a => a.ActionType == SpecialVariables.Action.HealthCheck.ActionTypeName)
                                                || s.Actions.Any(a => a.ActionType == SpecialVariables.Action.Manual.ActionTypeName)).ToArray();

            //add the steps we know are fine
            AddSteps(nonBlockingSteps);

            //did we need to insert some package aquisition blockers?
            //if we have nonBlockingSteps smaller than our steps, it means we hit a push pop, and we need to recursively handle those
            if (nonBlockingSteps.Length < steps.Length)
            {
                // TakeUntil stopped at a blocker, so the first remaining step is always a health
                // check or manual step.
                var remaningSteps = steps.Skip(nonBlockingSteps.Length).ToList();

                //the deployment had a health check or manual invervention before any execute-y steps (like deploy a package)
                //this is to support health checks happening before deployment, and to support edge cases like config transform where
                //package acquisition blocking needs to start before package aquisition. And also to prevent a manual intervention steps ending up in a task
                //on the target. The package is published to the target after manual intervention ended and the files can be transfered there
                var stepsUntilNotPackageSteps = remaningSteps.TakeWhile(s => s == remaningSteps.First() || s.StartTrigger == DeploymentStepStartTrigger.StartWithPrevious).ToArray();
                var newRemaningSteps = remaningSteps.Skip(stepsUntilNotPackageSteps.Length).ToArray();

                //we need to add these so that the acquistion can find the previous steps start trigger (!!)
                var remainingArePackageStepsAndNeedToBlockPackageSteps = newRemaningSteps.Any(p => p.Actions.Any(a => Process.FindAction(a.ActionId).Properties.ContainsKey(SpecialVariables.Action.Package.PackageId)));

                AddSteps(stepsUntilNotPackageSteps);

                if (remainingArePackageStepsAndNeedToBlockPackageSteps)
                {
                    //this is a health check pkg or a manual block pkg (or both)
                    if (stepsUntilNotPackageSteps.First().Actions.Any(a => a.ActionType == SpecialVariables.Action.HealthCheck.ActionTypeName))
                    {
                        AddSteps(PackageAquisition("Acquire packages", "Acquire Packages Post Health Check", DeploymentStepStartTrigger.StartAfterPrevious));
                    }
                    else
                    {
                        AddSteps(PackageAquisition("Acquire packages", "Packages Post Manual Intervention", DeploymentStepStartTrigger.StartAfterPrevious));
                    }

                    RecursivelyInjectPackageAcquisitionSteps(newRemaningSteps);
                }
                else
                {
                    AddSteps(newRemaningSteps);
                }
            }
        }

        /// <summary>
        /// Every acquisition step shares AcquirePackagesStepId, and GetParallelism relies on that
        /// ID. The Success condition means RecordFailure removes any acquisition step still
        /// pending.
        /// </summary>
        PlannedStep PackageAquisition(string blockname, string name, DeploymentStepStartTrigger trigger)
        {
            return new PlannedStep
            {
                LogContext = log.PlanFutureBlock(blockname),
                StepId = AcquirePackagesStepId,
                Name = name,
                Condition = DeploymentStepCondition.Success,
                StartTrigger = trigger
            };
        }

        void AddSteps(params PlannedStep[] steps)
        {
            foreach (var step in steps)
            {
                // Injected steps already carry a log block. Only process steps get the numbered
                // "Step n: name" block here.
                if (step.LogContext == null)
                {
                    step.LogContext = log.PlanFutureBlock("Step {0}: {1}", Process.GetStepNumber(step.StepId), step.Name);
                }

                State.PlannedSteps.Enqueue(step);
            }
        }

        /// <summary>
        /// Acquisition may join the previous parallel group only if every step in that group, back
        /// to and including the one that started it, does not need packages handled by the server.
        /// For example, a tail of [X(after), Y(with)] where both can run in parallel gives
        /// StartWithPrevious. If either cannot, the result is StartAfterPrevious.
        /// </summary>
        DeploymentStepStartTrigger GetPackageAcqusitionStartTrigger()
        {
            if (State.PlannedSteps.None())
            {
                return DeploymentStepStartTrigger.StartAfterPrevious;
            }

            // If the last step starts a group of its own, joining it would run acquisition
            // alongside that step alone. Waiting is kept instead.
            if (State.PlannedSteps.Last().StartTrigger == DeploymentStepStartTrigger.StartAfterPrevious)
            {
                return DeploymentStepStartTrigger.StartAfterPrevious;
            }

            var lastPostPackageSteps = State.PlannedSteps
                .Reverse()
                .TakeUntilIncluding(s => s.StartTrigger == DeploymentStepStartTrigger.StartAfterPrevious)
                .ToImmutableList();

            //if the last non pre step also doesn't have blockers build it right into the same step
            if (lastPostPackageSteps.Any())
            {
                if (lastPostPackageSteps.All(s => s.CanRunInParallelWithPackageAcquisition))
                {
                    return DeploymentStepStartTrigger.StartWithPrevious;
                }
            }

            return DeploymentStepStartTrigger.StartAfterPrevious;
        }

        public DeploymentTargetCriteria CreateDeploymentTargetCriteria(PlannedAction action)
        {
            // The roles come from the action's own scoped variables, so role values scoped to that
            // action are taken into account.
            var definitions = Manifest.GetVariableDefinitions(Process.FindAction(action.ActionId)); //because we need the roles to be scoped to the individual action
            var roles = definitions.GetStrings(SpecialVariables.Action.TargetRoles);
            return CreateDeploymentTargetCriteria(roles);
        }

        public DeploymentTargetCriteria CreateDeploymentTargetCriteria(IReadOnlyCollection<string> roles)
        {
            var variables = Manifest.ManifestVariableSet.Variables.ToDictionary();

            var deployTo = variables.GetStrings(SpecialVariables.Deployment.Machines);
            var excluded = variables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);
            var deployToDisabled = variables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines, false);
            // A null health filter means health is not used to filter targets.
            var excludeUnhealthyMachines = Project.ProjectConnectivityPolicy.ExcludeUnhealthyTargets;

            // Note:  Other criteria is applied after this, where the criteria is built. See TaskExecutor
            // We have to be careful about unhealthy machines, as at present we do not want to deploy to an unhealthy
            // machine if none are selected for redeployment
            return new DeploymentTargetCriteria()
                .LimitByRoles(roles)
                .LimitByIncludedDeploymentTargets(deployTo, ExistingItemsOptions.None)
                .LimitByExcludedDeploymentTargetsUnlessEmpty(excluded)
                .LimitByEnabledDeploymentTargets(!deployToDisabled)
                .LimitByMachineHealthStatus(excludeUnhealthyMachines ? MachineStatus.Unavailable : (MachineStatus?)null);
        }

        /// <summary>
        /// Repeated calls append to a comma-separated list. The same ID is not deduplicated and may
        /// appear more than once.
        /// </summary>
        public void RemoveMachineFromDeployment(Machine machine)
        {
            //add a variable that represents this deployment target, so we can apply a filter later if needed
            var decl = new VariableDeclaration(SpecialVariables.Deployment.AutomaticallyExcludedMachines, machine.Id);
            Manifest.ManifestVariableSet.Variables.AddOrUpdate(decl,
                existing => string.IsNullOrWhiteSpace(existing) ? machine.Id : existing + "," + machine.Id);
        }

        /// <summary>
        /// This is a lazy iterator. Its side effects on the step (the first trigger), the manifest
        /// and the log happen only when it is enumerated.
        /// </summary>
        IEnumerable<PlannedStep> PlanSteps(IList<DeploymentStep> steps)
        {
            // This flag tells us if a step needs to be skipped due to it being the first step,
            // and the step has a trigger of 'Start with previous'
            var wasPreviousBlockingStepSkipped = false;

            // Replace the StartTrigger of the first step to 'Start after previous'.
            // This allows this step to be skipped if it's unwarranted.
            if (steps.Any() && steps.First().StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
            {
                steps.First().StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;
            }

            foreach (var step in steps)
            {
                var plannedStep = new PlannedStep
                {
                    StepId = step.Id,
                    Name = step.Name,
                    Condition = step.Condition,
                    StartTrigger = step.StartTrigger,

                    Actions = new List<PlannedAction>(),
                    UseGuidance = true,
                    HasTargetRoles = step.Properties.Any(p => p.Key == SpecialVariables.Action.TargetRoles),
                    CanRunInParallelWithPackageAcquisition = step.PackageRequirement != DeploymentStepPackageRequirement.LetOctopusDecide
                };

                var allActionsAreSkipped = AddNonSkippedActionsToPlan(step, plannedStep);

                //manual intervention blocks are set to be able to run in parallel with package acquisition since the step never actually does any of the work
                plannedStep.CanRunInParallelWithPackageAcquisition |= plannedStep.Actions.Any(a => a.ActionType == SpecialVariables.Action.Manual.ActionTypeName);

                // If the previous blocking step was skipped due to this being the first step, and this step also has
                // a trigger of 'start with previous', this will cause ths step to be skipped, even if it has a valid action.
                // Therefore if the previous blocking step was skipped, and this step has a start trigger of 'start with previous', then it
                // needs to also have its trigger changed to 'start after previous'
                if (wasPreviousBlockingStepSkipped)
                {
                    // Avoid changing the underlying step - use a copy
                    plannedStep.StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;
                }

                //only record wasPreviousBlockingStepSkipped if all actions of this step were skipped
                if (allActionsAreSkipped)
                {
                    //record if this step is a blocking step and was skipped so we can change the trigger 
                    //on the next step in the plan
                    wasPreviousBlockingStepSkipped = plannedStep.StartTrigger == DeploymentStepStartTrigger.StartAfterPrevious;
                }
                else
                {
                    wasPreviousBlockingStepSkipped = false;
                }

                if (plannedStep.Actions.Any())
                {
                    //could use the flag of GuidedFailureAction, but this reads better 
                    if (plannedStep.Actions.Count == 1 && plannedStep.Actions.Single().ActionType == SpecialVariables.Action.Manual.ActionTypeName)
                    {
                        plannedStep.UseGuidance = false;
                        plannedStep.CanRunInParallelWithPackageAcquisition = false;
                    }

                    // Some of the actions may not be applicable to the current deployment, and so only update the manifest for steps and actions that will run,
                    // otherwise they will be stuck on "Running" or "Starting" forever, because we only publish the Status.Executing for the actions that do run
                    Manifest.UpdateStepStatusCode(plannedStep.Name,
                        step.Condition == DeploymentStepCondition.Failure ? StepStatus.Pending : StepStatus.Executing);

                    yield return plannedStep;
                }
                else
                {
                    //not everything's valid, so no need to update its status in the manifest either
                    Manifest.UpdateStepStatusCode(plannedStep.Name, StepStatus.Ignored);
                }
            }
        }

        /// <summary>
        /// This returns true when the step has no actions at all, or when every action was filtered
        /// out. The checks run in order, and the first one that matches decides which skip reason
        /// is logged.
        /// </summary>
        bool AddNonSkippedActionsToPlan(DeploymentStep step, PlannedStep plannedStep)
        {
            var allActionsAreSkipped = true;
            foreach (var action in step.Actions)
            {
                var ordinalText = Process.GetActionNumber(action);

                if (action.IsDisabled)
                {
                    log.InfoFormat("Step {0}: {1} is disabled, and will not be executed", ordinalText, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                    continue;
                }

                if (action.IsSkipped(Deployment.SkipActions.ToArray()))
                {
                    log.InfoFormat("Step {0}: {1} was manually skipped, and will not be executed", ordinalText, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                    continue;
                }

                if (!action.AppliesToEnvironment(Deployment.EnvironmentId))
                {
                    log.VerboseFormat("Step {0}: {1} does not apply to the current environment, and will not be executed", ordinalText, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                    continue;
                }

                if (!action.AppliesToChannel(Deployment.ChannelId))
                {
                    log.VerboseFormat("Step {0}: {1} does not apply to the current channel and will not be executed", ordinalText, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                    continue;
                }

                if(!action.AppliesToTenantTags(tenantTagTester))
                {
                    log.VerboseFormat("Step {0}: {1} does not apply to the current tenant due to missing tenant tags and will not be executed", ordinalText, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                    continue;
                }

                allActionsAreSkipped = false;

                var isPackage = action.IsPackageAction();
                var isRunsOnWorker = action.WillWholeStepOnlyRunOnAWorker(new ImmutableVariableDictionary(Manifest.GetVariableDefinitions(action)), actionHandlerRegistry);

                var plannedAction = new PlannedAction
                {
                    ActionId = action.Id,
                    Name = action.Name,
                    ActionType = action.ActionType,
                    IsPackageStep = isPackage,
                    IsRunOnWorker = isRunsOnWorker, //just for the client UI to show different server activity labels
                    WorkerPoolId = action.WorkerPoolId,
                    IsRequired = action.IsRequired
                };
                //Other information could be added as needed. The executor will assume that if a step
                //needs runtime information, it needs the deployment manifest.
                plannedStep.Actions.Add(plannedAction);
            }

            return allActionsAreSkipped;
        }

        public void ActionFailed(PlannedAction currentAction, Exception ex)
        {
            // Status is written before logging, and the message is logged only for
            // ActivityFailedException. Other exceptions are recorded in the manifest and logged as
            // a step failure by StepFailed.
            Manifest.UpdateActionStatus(currentAction.Name, SpecialVariables.Action.Status.ErrorDetail, ex.ToString());
            Manifest.UpdateActionStatus(currentAction.Name, SpecialVariables.Action.Status.Error, ex.Message);

            //no need to scare people in the logs
            if (ex is ActivityFailedException)
            {
                //can't use AsPartial as log depends upon context, which is switched by worker steps
                log.Fatal(ex.Message);
            }
        }

        public void StepCompleted(PlannedStep currentStep)
        {
            CompleteStep(log, Manifest, currentStep);
        }

        public void StepFailed(PlannedStep currentStep, Exception error, bool completeStep)
        {
            using (log.WithinBlock(currentStep.LogContext))
            {
                // The error is unwrapped from any containers so that activity failures and
                // cancellations are recognised when they arrive wrapped. Those are not logged
                // again at verbose level.
                var unpackedError = error.UnpackFromContainers();
                if (!(unpackedError is ActivityFailedException) && !(unpackedError is OperationCanceledException))
                {
                    log.VerboseFormat(error, "An operation in \"{0}\" failed", currentStep.Name);
                }

                // Several actions in one step can fail. Only the first failure logs the fatal
                // "step failed" line.
                if (!currentStep.Failed)
                {
                    currentStep.Failed = true;
                    log.Fatal("The step failed: " + error.UnpackFromContainers().Message); //can't use AsPartial as log depends upon context, which is switched by worker steps
                }

                RecordFailure(error);
            }

            // When the caller passes false, the step is left for a later StepCompleted call to
            // finalise.
            if (completeStep)
            {
                CompleteStep(log, Manifest, currentStep, error);
            }
        }

        public void MarkRemainingStepsAsCanceled()
        {
            // A snapshot is taken under the lock, and the log and manifest updates run outside it.
            PlannedStep[] steps;
            using (OctoMonitor.Enter(sync, "Waiting to mark remaining steps as canceled", taskContext.CancellationToken))
            {
                steps = State.CurrentSteps.ToArray();
            }
            foreach (var step in steps)
            {
                // A null entry stops the loop, so no step after it is marked Canceled.
                if (step == null)
                {
                    return;
                }
                using (log.WithinBlock(step.LogContext))
                {
                    log.Abandon();
                }
                Manifest.UpdateStepStatusCode(step.Name, StepStatus.Canceled);
            }
        }

        /// <summary>
        /// This is static and takes the log and manifest as arguments, so it relies on no other
        /// instance state. A step whose Failed flag was set earlier is recorded as Failed even when
        /// no exception is passed.
        /// </summary>
        static void CompleteStep(ILogWithContext log, DeploymentManifest manifest, PlannedStep currentStep, Exception exception = null)
        {
            using (log.WithinBlock(currentStep.LogContext))
            {
                log.VerboseFormat("{0} completed", currentStep.Name);
                if (currentStep.Failed)
                {
                    manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Failed);

                    if (exception != null)
                    {
                        manifest.UpdateStepStatus(currentStep.Name, SpecialVariables.Step.Status.ErrorDetail, exception.ToString());
                        manifest.UpdateStepStatus(currentStep.Name, SpecialVariables.Step.Status.Error, exception.Message);
                    }
                }
                else
                {
                    manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Success);
                }
            }
        }

        /// <summary>
        /// When there is a failure in the deployment, this method gets called.  It will update the DeploymentPlan to take into account the failure
        /// It will ensure:
        ///  * Future steps that are marked with RunOnFailure as well as any remaining actions in the current step are allowed to run
        ///  * Future steps that are not marked with RunOnFailure are Skipped
        ///  * Variables are updated in the manifest to reflect the failure, so that Step's that are RunOnFailure can pick this up
        /// </summary>
        void RecordFailure(Exception error)
        {
            using (OctoMonitor.Enter(sync, "Waiting record a failure and update the deployment plan", taskContext.CancellationToken))
            {
                // Only the first failure is recorded. Later failures do not overwrite the error
                // variables or run the re-planning again.
                if (State.FailureEncountered)
                    return;

                State.FailureEncountered = true;

                var failureVariables = new VariableCollection();
                failureVariables.Add(SpecialVariables.FailureEncountered, true.ToString());
                failureVariables.Add(SpecialVariables.Deployment.Error, error.Message);
                failureVariables.Add(SpecialVariables.Deployment.ErrorDetail, error.PrettyPrint(true));
                Manifest.UpdateWithGlobalVariables(failureVariables);

                // This covers only steps still queued. Steps already in CurrentSteps are handled
                // by RecordCurrentStepStatusInManifest or are already running.
                var runOnFailureSteps = State.PlannedSteps.Where(p => p.Condition == DeploymentStepCondition.Failure).ToList();

                foreach (var runOnFailureStep in runOnFailureSteps)
                {
                    using (log.WithinBlock(runOnFailureStep.LogContext))
                    {
                        // Reinstate undoes an earlier Abandon, so the run-on-failure step's log
                        // block shows again.
                        log.Reinstate();
                        Manifest.UpdateStepStatusCode(runOnFailureStep.Name, StepStatus.Executing);
                    }
                }

                // Steps with the Always condition match neither filter, so they stay in the plan
                // unchanged.
                var doNotRunWhenFailureSteps = State.PlannedSteps.Where(p => p.Condition == DeploymentStepCondition.Success).ToList();

                // Update the manifest with the skipped steps, and remove them from the state's list of steps
                foreach (var step in doNotRunWhenFailureSteps)
                {
                    using (log.WithinBlock(step.LogContext))
                    {
                        log.Abandon();
                        log.InfoFormat("Step \"{0}\" runs only when all previous steps succeeded; skipping", step.Name);
                    }
                    Manifest.UpdateStepStatusCode(step.Name, StepStatus.Skipped);
                }

                State.Remove(doNotRunWhenFailureSteps);
            }
        }

        public void RetentionRequired(string machineId, List<string> retentionTokens)
        {
            using (OctoMonitor.Enter(sync, "Waiting to plan retention policy processing", taskContext.CancellationToken))
            {
                // Every machine's tokens are collected, but only one retention step is ever
                // planned. Once a failure has happened, no retention step is added.
                State.RetentionProcessing.Add(new RequiredRetentionProcessing(machineId, retentionTokens));

                if (!State.IsRetentionStepPlanned && !State.FailureEncountered)
                {
                    State.IsRetentionStepPlanned = true;

                    using (log.WithinBlock(taskLogContext))
                    {
                        var step = new PlannedStep
                        {
                            LogContext = log.PlanFutureBlock("Apply retention policy on Tentacles"),
                            StepId = RetentionProcessingStepId,
                            Name = "Apply Tentacle Retention Policy",
                            Condition = DeploymentStepCondition.Success,
                            StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious
                        };

                        if (State.PlannedSteps.Count == 0)
                        {
                            //no steps, no problem!
                            State.PlannedSteps.Enqueue(step);
                        }
                        else
                        {
                            // We need to insert the retention step after the last package step if there is one
                            var afterPackageAcquisition = State.PlannedSteps.LastOrDefault(s => s.Actions != null && s.Actions.Any(a => a.IsPackageStep));

                            if (afterPackageAcquisition == null)
                            {
                                //no issues with package acquisition, so just inject it first
                                State.PlannedSteps = new Queue<PlannedStep>(new[] {step}.Concat(State.PlannedSteps));

                            }
                            else
                            {
                                //injecting the step after the package acquisition
                                var newListWithRetentionStepInIt = State.PlannedSteps.ToList();

                                var indexOfPackaging = newListWithRetentionStepInIt.IndexOf(afterPackageAcquisition);
                                // Inserting at index Count would give the same result as Add, so
                                // both branches place the step straight after the package step.
                                if (indexOfPackaging < (newListWithRetentionStepInIt.Count - 1))
                                {
                                    //packaging isn't the last thing, so insert after it's index
                                    newListWithRetentionStepInIt.Insert(indexOfPackaging + 1, step);
                                }
                                else
                                {
                                    //packaging is the last item, so just add the new step to the end
                                    newListWithRetentionStepInIt.Add(step);
                                }

                                State.PlannedSteps = new Queue<PlannedStep>(newListWithRetentionStepInIt);
                            }
                        }
                    }
                }
            }
        }

        public void OfflineArtifactRequired(string targetId)
        {
            using (OctoMonitor.Enter(sync, "Waiting to plan creation of offline-drop artifacts", taskContext.CancellationToken))
            {
                State.OfflineArtifactTargetIds.Add(targetId);

                if (!State.IsOfflineArtifactStepPlanned)
                {
                    State.IsOfflineArtifactStepPlanned = true;

                    using (log.WithinBlock(taskLogContext))
                    {
                        // The step has the Always condition, so RecordFailure never removes it. It
                        // is the only planned step that still runs after a failure. No
                        // StartTrigger is set, so it keeps the default value.
                        var step = new PlannedStep
                        {
                            StepId = OfflineDropArtifactsStepId,
                            LogContext = log.PlanFutureBlock("Creating Offline Artifacts"),
                            Name = "Create Offline Artifacts",
                            Condition = DeploymentStepCondition.Always,
                        };

                        State.PlannedSteps.Enqueue(step);
                    }
                }
            }
        }

        public void PackagesAcquired()
        {
            State.AcquiredPackages.ContributeVariables(Manifest.ManifestVariableSet.Variables);
        }

        public ActionCommand CreateCommand(PlannedStep step, PlannedAction action)
        {
            return new ActionCommand(step, action, this);
        }

        public void Complete()
        {
            // Throwing here makes the task itself fail. The failure is reported once, after all
            // remaining steps have run.
            if (State.FailureEncountered)
            {
                throw new ActivityFailedException("The deployment failed because one or more steps failed. Please see the deployment log for details.");
            }

            log.Info("The deployment completed successfully.");
        }

        public int GetParallelism(PlannedStep step)
        {
            // Server-side steps use the deployment-wide acquire setting. When it is unset, they
            // fall back to the same default as normal steps.
            if (step.StepId == AcquirePackagesStepId || step.StepId == RetentionProcessingStepId || step.StepId == OfflineDropArtifactsStepId)
            {
                var parallelism = Manifest.GetVariableDefinitions().GetInt32(SpecialVariables.Acquire.MaxParallelism);
                if (parallelism == null)
                {
                    return MaxParallelism.DefaultForDeployment;
                }
                return parallelism.Value;
            }

            // Because all actions are in the same step (eg in the same target queue)
            // grab the parallelism from the first one (in thoery they all should have the same parallelism anyway)
            var plannedAction = step.Actions.FirstOrDefault();
            // An injected step with no actions uses the default.
            if (plannedAction == null)
            {
                return MaxParallelism.DefaultForDeployment;
            }

            var parallelismIfSet = Manifest.GetVariableDefinitions(Process.FindAction(plannedAction.ActionId)).GetInt32(SpecialVariables.Action.MaxParallelism);

            if (parallelismIfSet == null)
            {
                return MaxParallelism.DefaultForDeployment;
            }

            return parallelismIfSet.Value;
        }

        /// <summary>
        /// The name is only for display in monitor wait diagnostics. Each plan gets its own
        /// instance, so locking does not cross plans even when two plans share a name.
        /// </summary>
        class SyncRoot
        {
            public SyncRoot(string name)
            {
                Name = name;
            }

            string Name { get; }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
