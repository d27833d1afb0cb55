/*
 * Turns a deployment process into a queue of planned steps kept in DeploymentState, then walks
 * that queue batch by batch while recording step and action status in the DeploymentManifest.
 * Initialize builds the queue once: pre-acquisition steps, then post-acquisition steps, with
 * "Acquire Packages" steps added when any remaining action deploys a package. MoveNext loads the
 * next batch into CurrentSteps and applies each step's run condition. StepFailed feeds
 * RecordFailure, which sets the shared FailureEncountered flag, brings back failure-only steps and
 * drops queued success-only steps. Methods that read or rebuild the queue hold a monitor on this
 * instance's SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentPlan
    {
        /// <summary>
        /// Ids of the two synthetic steps this class creates. GetParallelism matches on them to
        /// pick the acquisition parallelism variable instead of an action's own setting.
        /// </summary>
        public const string AcquirePackagesStepId = "Octopus.AcquirePackages";
        public const string RetentionProcessingStepId = "Octopus.RetentionProcessing";

        readonly ITenantTagTester tenantTagTester;
        readonly LogContext taskLogContext;
        readonly ITaskContext taskContext;
        readonly SyncRoot sync;
        readonly ILogWithContext log = Log.Octopus();

        public DeploymentPlan(Deployment deployment, DeploymentProcess process, DeploymentState state, DeploymentManifest manifest, Project project, ITenantTagTester tenantTagTester, LogContext taskLogContext, ITaskContext taskContext)
        {
            Deployment = deployment;
            Process = process;
            State = state;
            // Read before Initialize can set IsInitialized, so this is true only when the state
            // given to the constructor was already initialized.
            WasResumed = State.IsInitialized;
            Manifest = manifest;
            Project = project;
            this.tenantTagTester = tenantTagTester;
            this.taskLogContext = taskLogContext;
            this.taskContext = taskContext;
            // The lock object is named from the deployment's project, release, environment and
            // tenant ids, with "untenanted" when TenantId is null.
            sync = new SyncRoot(string.Format("{0}-{1}-{2}-{3}-{4}", "DeploymentPlan", Deployment.ProjectId, Deployment.ReleaseId, Deployment.EnvironmentId, Deployment.TenantId ?? "untenanted"));
        }

        public Deployment Deployment { get; }
        public DeploymentProcess Process { get; }
        public Project Project { get; }
        public IList<PlannedStep> CurrentSteps => State.CurrentSteps;
        public DeploymentState State { get; }
        public DeploymentManifest Manifest { get; }
        public bool WasResumed { get; private set; }

        /// <summary>
        /// Returns false once State.MoveNext reports nothing left. After a batch is loaded, the run
        /// conditions may remove every step in it; in that case the method recurses to the next
        /// batch, so a true result always comes with at least one current step.
        /// </summary>
        public bool MoveNext()
        {
            using (OctoMonitor.Enter(sync, "Waiting to move to the next step in the deployment plan", taskContext.CancellationToken))
            {
                if (!State.MoveNext())
                    return false;

                RecordCurrentStepStatusInManifest();
                return CurrentSteps.Count != 0 || MoveNext();
            }
        }

        /// <summary>
        /// Sets each current step's manifest status from its condition. Failure steps run only
        /// after a failure has been recorded. Variable steps run only when their condition
        /// expression evaluates truthy. Every other step is marked Running. Steps that will not run
        /// are marked SkippedByCondition and removed from CurrentSteps.
        /// </summary>
        void RecordCurrentStepStatusInManifest()
        {
            // Iterates over a copy because skipped steps are removed from CurrentSteps inside the
            // loop.
            foreach (var step in CurrentSteps.ToArray())
            {
                if (step.Condition == DeploymentStepCondition.Failure)
                {
                    if (!State.FailureEncountered)
                    {
                        Manifest.UpdateStepStatusCode(step.Name, StepStatus.SkippedByCondition);
                        log.Info(string.Format("Step \"{0}\" runs on failure and no failures have been encountered; skipping.", step.Name));
                        CurrentSteps.Remove(step);
                    }
                    else
                    {
                        Manifest.UpdateStepStatusCode(step.Name, StepStatus.Running);
                        log.Info(string.Format("A failure has been detected so \"{0}\" will be run.", step.Name));
                    }
                }
                else if (step.Condition == DeploymentStepCondition.Variable)
                {
                    // The condition expression is read from the variables of the step's first
                    // action only, so the other actions in the step do not affect the decision.
                    var variables = Manifest.GetVariableDefinitions(Process.FindAction(step.Actions.First().ActionId), null);
                    var expression = variables.GetRaw(SpecialVariables.Action.ConditionVariableExpression);
                    if (variables.EvaluateTruthy(expression))
                    {
                        Manifest.UpdateStepStatusCode(step.Name, StepStatus.Running);
                        log.Info(string.Format("Variable run condition was evaluated as true, so \"{0}\" will be run.", step.Name));
                    }
                    else
                    {
                        Manifest.UpdateStepStatusCode(step.Name, StepStatus.SkippedByCondition);
                        log.Info(string.Format("Step \"{0}\" runs on a variable run condition which was evaluated as false; skipping.", step.Name));
                        CurrentSteps.Remove(step);
                    }
                }
                else
                {
                    Manifest.UpdateStepStatusCode(step.Name, StepStatus.Running);
                }
            }
        }

        /// <summary>
        /// Builds the planned-step queue at most once. A second call, or a call on resumed state,
        /// returns without changing the queue.
        /// </summary>
        public void Initialize()
        {
            using (OctoMonitor.Enter(sync, "Waiting to initialize the deployment plan", taskContext.CancellationToken))
            {
                if (State.IsInitialized)
                    return;

                // The block carries the manifest's sensitive variable values so that logging done
                // while planning runs under that context.
                using (log.WithinBlock(taskLogContext.WithSensitiveValues(Manifest.GetAllSensitiveVariableValues())))
                {
                    // Set inside the lock before planning starts, so a concurrent caller waiting
                    // on the monitor sees the flag and returns early.
                    State.IsInitialized = true;

                    // ToArray forces the lazy PlanSteps iterator to run at this point. Its
                    // manifest status updates and skip logging therefore happen here, before any
                    // step is queued.
                    var preAcquire = PlanSteps(Process.GetPreAcquisitionSteps()).ToArray();
                    var postAcquire = PlanSteps(Process.GetPostAcquisitionSteps()).ToArray();

                    AddSteps(preAcquire);

                    // The acquisition step is added only when at least one planned
                    // post-acquisition action has a package id property. Otherwise the
                    // post-acquisition steps are queued unchanged.
                    if (postAcquire.Any(p => p.Actions.Any(a => Process.FindAction(a.ActionId).Properties.ContainsKey(SpecialVariables.Action.Package.PackageId))))
                    {
                        InjectPackageStepsAndPackageAcquisitionSteps(postAcquire);
                    }
                    else
                    {
                        AddSteps(postAcquire);
                    }

                    // Failure-only steps have their future log blocks abandoned up front.
                    // RecordFailure reinstates them if a failure occurs.
                    foreach (var step in State.PlannedSteps)
                    {
                        if (step.Condition == DeploymentStepCondition.Failure)
                        {
                            using (log.WithinBlock(step.LogContext))
                            {
                                log.Abandon();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues an "Acquire Packages" step, then each post-acquisition step, with a further
        /// acquisition step after every step that contains a health-check action. For example, post
        /// steps A, H (health check) and B are queued as Acquire, A, H, Acquire, B.
        /// </summary>
        void InjectPackageStepsAndPackageAcquisitionSteps(PlannedStep[] postAcquire)
        {
            AddSteps(new PlannedStep
            {
                LogContext = log.PlanFutureBlock("Acquire packages"),
                StepId = AcquirePackagesStepId,
                Name = "Acquire Packages",
                Condition = DeploymentStepCondition.Success,
                StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious
            });

            foreach (var step in postAcquire)
            {
                AddSteps(step);

                if (step.Actions.Any(a => a.ActionType == SpecialVariables.Action.HealthCheck.ActionTypeName))
                {
                    AddSteps(new PlannedStep
                    {
                        LogContext = log.PlanFutureBlock("Acquire packages"),
                        StepId = AcquirePackagesStepId,
                        Name = "Acquire Packages",
                        Condition = DeploymentStepCondition.Success,
                        StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious
                    });
                }
            }
        }

        /// <summary>
        /// Steps without a log context get a future block titled "Step n: name", where n is the
        /// process step number. The synthetic steps already carry their own titled blocks and keep
        /// them.
        /// </summary>
        void AddSteps(params PlannedStep[] steps)
        {
            foreach (var step in steps)
            {
                if (step.LogContext == null)
                {
                    step.LogContext = log.PlanFutureBlock("Step {0}: {1}", Process.GetStepNumber(step.StepId), step.Name);
                }

                State.PlannedSteps.Enqueue(step);
            }
        }

        public MachineCriteria CreateMachineCriteria(PlannedAction action)
        {
            // Target roles come from the action's evaluated variables, so they can differ per
            // action even within one step.
            var roles = Manifest.GetVariableDefinitions(Process.FindAction(action.ActionId), null).GetStrings(SpecialVariables.Action.TargetRoles);
            return CreateMachineCriteria((IReadOnlyCollection<string>)roles);
        }

        /// <summary>
        /// Machines are limited to the deployment environment and the given roles, and then
        /// intersected with the Machines variable. The specific-machine list applies only when it
        /// is not empty. Both the excluded and the automatically excluded lists are removed when
        /// they are not empty.
        /// </summary>
        public MachineCriteria CreateMachineCriteria(IReadOnlyCollection<string> roles)
        {
            var variables = Manifest.ManifestVariableSet.Variables.ToDictionary();
            var machines = variables.GetStrings(SpecialVariables.Deployment.Machines);
            var automaticallyExcludedMachines = variables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);
            var specificMachines = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            var excludedMachines = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);

            return new MachineCriteria()
                .LimitByEnvironments(new[] { Deployment.EnvironmentId })
                .LimitByRoles(roles)
                .LimitByIncludedMachines(machines, ExistingItemsOptions.Intersect)
                .LimitByIncludedMachinesUnlessEmpty(specificMachines, ExistingItemsOptions.Intersect)
                .LimitByExcludedMachinesUnlessEmpty(excludedMachines)
                .LimitByExcludedMachinesUnlessEmpty(automaticallyExcludedMachines);
        }

        /// <summary>
        /// Appends the machine id to the comma-separated automatically excluded list. For example,
        /// existing "m1" plus machine m2 gives "m1,m2", and a blank existing value gives just "m2".
        /// Later CreateMachineCriteria calls then exclude the machine.
        /// </summary>
        public void RemoveMachineFromDeployment(Machine machine)
        {
            var declaration = new VariableDeclaration(SpecialVariables.Deployment.AutomaticallyExcludedMachines, machine.Id, false, (ScopeSpecification)null);
            Manifest.ManifestVariableSet.Variables.AddOrUpdate(declaration, existing => string.IsNullOrWhiteSpace(existing) ? machine.Id : string.Format("{0},{1}", existing, machine.Id));
        }

        /// <summary>
        /// A lazy iterator that converts process steps into planned steps, yielding only steps that
        /// still have an action after filtering. Each step receives a Pending or Skipped status in
        /// the manifest as it is enumerated.
        /// </summary>
        IEnumerable<PlannedStep> PlanSteps(IList<DeploymentStep> steps)
        {
            var wasPreviousBlockingStepSkipped = false;

            // The first step in the list has nothing before it to start with, so a
            // StartWithPrevious trigger is rewritten to StartAfterPrevious. This change is made on
            // the DeploymentStep object itself, not only on the planned copy.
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
                    HasTargetRoles = step.Properties.Any(p => p.Key == SpecialVariables.Action.TargetRoles)
                };

                var allActionsSkipped = AddNonSkippedActionsToPlan(step, plannedStep);

                // If the preceding step blocked and had every action skipped, this step is forced
                // to wait. For example, with X (StartAfterPrevious, all actions skipped) followed
                // by Y (StartWithPrevious), Y is planned as StartAfterPrevious.
                if (wasPreviousBlockingStepSkipped)
                {
                    plannedStep.StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;
                }

                if (allActionsSkipped)
                {
                    // The flag carries forward. A fully skipped step whose trigger is now
                    // StartAfterPrevious, including one forced above, makes the next step wait as
                    // well.
                    wasPreviousBlockingStepSkipped = plannedStep.StartTrigger == DeploymentStepStartTrigger.StartAfterPrevious;
                }
                else
                {
                    wasPreviousBlockingStepSkipped = false;
                }

                if (plannedStep.Actions.Any())
                {
                    // A step whose only action is a manual intervention is planned with
                    // UseGuidance turned off.
                    if (plannedStep.Actions.Count == 1 && plannedStep.Actions.Single().ActionType == SpecialVariables.Action.Manual.ActionTypeName)
                    {
                        plannedStep.UseGuidance = false;
                    }

                    // Failure-only steps are recorded as PendingOnFailure. RecordFailure later
                    // changes them to Pending when a failure occurs.
                    Manifest.UpdateStepStatusCode(plannedStep.Name, step.Condition == DeploymentStepCondition.Failure ? StepStatus.PendingOnFailure : StepStatus.Pending);
                    yield return plannedStep;
                }
                else
                {
                    Manifest.UpdateStepStatusCode(plannedStep.Name, StepStatus.Skipped);
                }
            }
        }

        /// <summary>
        /// Copies every action that passes the filters into the planned step. The checks run in
        /// order: disabled, manually skipped, environment, channel, then tenant tags. The first
        /// check that matches logs the reason and marks the action skipped in the manifest. Returns
        /// true when no action was added, which includes a step with no actions.
        /// </summary>
        bool AddNonSkippedActionsToPlan(DeploymentStep step, PlannedStep plannedStep)
        {
            var allSkipped = true;
            foreach (var action in step.Actions)
            {
                var actionNumber = Process.GetActionNumber(action);
                if (action.IsDisabled)
                {
                    log.InfoFormat("Step {0}: {1} is disabled, and will not be executed", actionNumber, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                }
                else if (action.IsSkipped(Deployment.SkipActions.ToArray()))
                {
                    log.InfoFormat("Step {0}: {1} was manually skipped, and will not be executed", actionNumber, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                }
                else if (!action.AppliesToEnvironment(Deployment.EnvironmentId))
                {
                    log.VerboseFormat("Step {0}: {1} does not apply to the current environment, and will not be executed", actionNumber, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                }
                else if (!action.AppliesToChannel(Deployment.ChannelId))
                {
                    log.VerboseFormat("Step {0}: {1} does not apply to the current channel and will not be executed", actionNumber, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                }
                else if (!action.AppliesToTenantTags(tenantTagTester))
                {
                    log.VerboseFormat("Step {0}: {1} does not apply to the current tenant due to missing tenant tags and will not be executed", actionNumber, action.Name);
                    Manifest.SetActionSkipStatus(action.Name);
                }
                else
                {
                    allSkipped = false;
                    plannedStep.Actions.Add(new PlannedAction
                    {
                        ActionId = action.Id,
                        Name = action.Name,
                        ActionType = action.ActionType,
                        IsPackageStep = action.Properties.Any(p => p.Key == SpecialVariables.Action.Package.PackageId),
                        IsRunOnServer = action.Properties.Any(p => p.Key == SpecialVariables.Action.RunOnServer && p.Value.Value.Equals(true.ToString(), StringComparison.OrdinalIgnoreCase))
                    });
                }
            }

            return allSkipped;
        }

        /// <summary>
        /// Stores the full exception text and the message on the action's status. A fatal log entry
        /// with the stack trace is written only for ActivityFailedException.
        /// </summary>
        public void ActionFailed(PlannedAction currentAction, Exception ex)
        {
            Manifest.UpdateActionStatus(currentAction.Name, SpecialVariables.Action.Status.ErrorDetail, ex.ToString());
            Manifest.UpdateActionStatus(currentAction.Name, SpecialVariables.Action.Status.Error, ex.Message);

            if (ex is ActivityFailedException)
            {
                log.Fatal(ex.Message);
                log.Verbose(ex.StackTrace);
            }
        }

        public void StepCompleted(PlannedStep currentStep)
        {
            CompleteStep(log, Manifest, currentStep, null);
        }

        /// <summary>
        /// Inside the step's log block, the exception is logged verbosely unless it unpacks to an
        /// activity failure or a cancellation. The fatal "step failed" line is written only once
        /// per step, guarded by the Failed flag. RecordFailure always runs. Completion is skipped
        /// when completeStep is false.
        /// </summary>
        public void StepFailed(PlannedStep currentStep, Exception error, bool completeStep)
        {
            using (log.WithinBlock(currentStep.LogContext))
            {
                var unpacked = error.UnpackFromContainers();
                if (!(unpacked is ActivityFailedException) && !(unpacked is OperationCanceledException))
                {
                    log.VerboseFormat(error, "An operation in \"{0}\" failed", currentStep.Name);
                }

                if (!currentStep.Failed)
                {
                    currentStep.Failed = true;
                    log.Fatal("The step failed: " + error.UnpackFromContainers().Message);
                }

                RecordFailure(error);
            }

            if (completeStep)
            {
                CompleteStep(log, Manifest, currentStep, error);
            }
        }

        /// <summary>
        /// Takes a snapshot of the current steps under the lock, then abandons their log blocks and
        /// marks them Canceled outside it. A null entry ends the loop and leaves any later entries
        /// unchanged.
        /// </summary>
        public void MarkRemainingStepsAsCanceled()
        {
            PlannedStep[] remaining;
            using (OctoMonitor.Enter(sync, "Waiting to mark remaining steps as canceled", taskContext.CancellationToken))
            {
                remaining = State.CurrentSteps.ToArray();
            }

            foreach (var step in remaining)
            {
                if (step == null)
                    return;

                using (log.WithinBlock(step.LogContext))
                {
                    log.Abandon();
                }

                Manifest.UpdateStepStatusCode(step.Name, StepStatus.Canceled);
            }
        }

        /// <summary>
        /// A step flagged Failed gets the Failed status, plus error detail and message when an
        /// exception is given. StepCompleted passes null, so a step marked failed earlier is
        /// recorded as Failed with no error fields.
        /// </summary>
        static void CompleteStep(ILogWithContext log, DeploymentManifest manifest, PlannedStep currentStep, Exception exception)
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
        /// Only the first failure of the deployment changes the plan. Later calls return as soon as
        /// they see FailureEncountered.
        /// </summary>
        void RecordFailure(Exception error)
        {
            using (OctoMonitor.Enter(sync, "Waiting record a failure and update the deployment plan", taskContext.CancellationToken))
            {
                if (State.FailureEncountered)
                    return;

                State.FailureEncountered = true;

                var variables = new VariableCollection();
                variables.Add(SpecialVariables.FailureEncountered, true.ToString(), false);
                variables.Add(SpecialVariables.Deployment.Error, error.Message, false);
                variables.Add(SpecialVariables.Deployment.ErrorDetail, error.PrettyPrint(true), false);
                // Publishes the failure flag, the error message and the pretty-printed detail as
                // global variables, so that variable run conditions evaluated later can refer to
                // them.
                Manifest.UpdateWithGlobalVariables(variables);

                // Failure-only steps still in the queue get their abandoned log blocks back and
                // move from PendingOnFailure to Pending.
                foreach (var step in State.PlannedSteps.Where(p => p.Condition == DeploymentStepCondition.Failure).ToList())
                {
                    using (log.WithinBlock(step.LogContext))
                    {
                        log.Reinstate();
                    }
                    Manifest.UpdateStepStatusCode(step.Name, StepStatus.Pending);
                }

                // Only queued success-only steps are dropped. Steps with other conditions, such as
                // Variable, stay queued, and steps already in CurrentSteps are not touched.
                var skipped = State.PlannedSteps.Where(p => p.Condition == DeploymentStepCondition.Success).ToList();
                foreach (var step in skipped)
                {
                    using (log.WithinBlock(step.LogContext))
                    {
                        log.VerboseFormat("Step \"{0}\" runs only when all previous steps succeeded; skipping", step.Name);
                        log.Abandon();
                    }

                    Manifest.UpdateStepStatusCode(step.Name, StepStatus.SkippedByCondition);
                }

                State.Remove(skipped);
            }
        }

        /// <summary>
        /// Each request is recorded, even after a failure or once the retention step exists. At
        /// most one retention step is ever planned, and none is planned after a failure.
        /// </summary>
        public void RetentionRequired(string machineId, List<string> retentionTokens)
        {
            using (OctoMonitor.Enter(sync, "Waiting to plan retention policy processing", taskContext.CancellationToken))
            {
                State.RetentionProcessing.Add(new RequiredRetentionProcessing(machineId, retentionTokens));

                if (State.IsRetentionStepPlanned || State.FailureEncountered)
                    return;

                State.IsRetentionStepPlanned = true;

                using (log.WithinBlock(taskLogContext.WithSensitiveValues(Manifest.GetAllSensitiveVariableValues())))
                {
                    var retentionStep = new PlannedStep
                    {
                        LogContext = log.PlanFutureBlock("Apply retention policy on Tentacles"),
                        StepId = RetentionProcessingStepId,
                        Name = "Apply Tentacle Retention Policy",
                        Condition = DeploymentStepCondition.Success,
                        StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious
                    };

                    // Placement rules: on an empty queue the retention step is the only entry.
                    // When no queued step deploys a package, it goes to the front. Otherwise it
                    // goes directly after the last queued package step.
                    if (State.PlannedSteps.Count == 0)
                    {
                        State.PlannedSteps.Enqueue(retentionStep);
                        return;
                    }

                    var lastPackageStep = State.PlannedSteps.LastOrDefault(s => s.Actions != null && s.Actions.Any(a => a.IsPackageStep));
                    if (lastPackageStep == null)
                    {
                        State.PlannedSteps = new Queue<PlannedStep>(new[] { retentionStep }.Concat(State.PlannedSteps));
                        return;
                    }

                    var plannedSteps = State.PlannedSteps.ToList();
                    var index = plannedSteps.IndexOf(lastPackageStep);
                    // Both branches place the step right after the last package step. Add covers
                    // the case where that package step is the final entry in the queue.
                    if (index < plannedSteps.Count - 1)
                    {
                        plannedSteps.Insert(index + 1, retentionStep);
                    }
                    else
                    {
                        plannedSteps.Add(retentionStep);
                    }

                    State.PlannedSteps = new Queue<PlannedStep>(plannedSteps);
                }
            }
        }

        /// <summary>
        /// Adds variables for the packages recorded as acquired in State to the manifest's variable
        /// set.
        /// </summary>
        public void PackagesAcquired()
        {
            State.AcquiredPackages.ContributeVariables(Manifest.ManifestVariableSet.Variables);
        }

        public ActionCommand CreateCommand(PlannedStep step, PlannedAction action)
        {
            return new ActionCommand(step, action, this);
        }

        /// <summary>
        /// Throws when any failure was recorded during the deployment. Otherwise it logs success.
        /// </summary>
        public void Complete()
        {
            if (State.FailureEncountered)
                throw new ActivityFailedException("The deployment failed because one or more steps failed. Please see the deployment log for details.");

            log.Info("The deployment completed successfully.");
        }

        /// <summary>
        /// Acquisition steps use the acquire max-parallelism variable, defaulting to 10. The
        /// retention step reads the same variable but defaults to unlimited. Other steps use the
        /// first action's MaxParallelism setting, and a step with no actions is unlimited.
        /// </summary>
        public int GetParallelism(PlannedStep step)
        {
            if (step.StepId == AcquirePackagesStepId)
            {
                return Manifest.GetVariableDefinitions((DeploymentAction)null, null).GetInt32(SpecialVariables.Acquire.MaxParallelism) ?? 10;
            }

            if (step.StepId == RetentionProcessingStepId)
            {
                return Manifest.GetVariableDefinitions((DeploymentAction)null, null).GetInt32(SpecialVariables.Acquire.MaxParallelism) ?? MaxParallelism.Unlimited;
            }

            var firstAction = step.Actions.FirstOrDefault();
            if (firstAction == null)
                return MaxParallelism.Unlimited;

            return Manifest.GetVariableDefinitions(Process.FindAction(firstAction.ActionId), null).GetInt32(SpecialVariables.Action.MaxParallelism) ?? MaxParallelism.Unlimited;
        }

        /// <summary>
        /// A named lock object for OctoMonitor. ToString returns the name built in the constructor.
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
