/*
 * Runs a deployment task by getting a new or resumed plan and raising a started or resumed event.
 * It then moves the plan forward batch by batch, running all current steps of each batch in
 * parallel until the plan ends or the task is paused. Each step either acquires packages, applies
 * retention policies, or runs its actions on the server or on every matching machine through
 * workers. Action errors pass through transient-error handling, which can drop an unreachable
 * machine from the deployment and take it offline instead of failing. The shared plan field is set
 * at the start of Execute and read by every helper, so the helpers only work inside Execute.
 */
using System;
using System.Linq;
using System.Threading;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy.Acquire;
using CalvaDor.Properties;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker;
using Nevermore;
using Nevermore.Transient;

namespace CalvaDor.Orchestration.Deploy
{
    [TaskController("Deploy", typeof(DeploymentTaskArguments))]
    public class DeploymentTaskController : ITaskController
    {
        readonly ILogWithContext log = Octopus.Shared.Diagnostics.Log.Octopus();
        readonly DeploymentTaskArguments arguments;
        readonly IDeploymentPlanService planService;
        readonly ITaskContext task;
        readonly IMachineFinder machineFinder;
        readonly IGuidance guidance;
        readonly IActionHandlerRegistry actionHandlers;
        readonly IAcquisitionTaskPlanner acquisitionTaskPlanner;
        /// <summary>
        /// Static and shared by all instances; it is only consulted for exceptions tied to a known
        /// machine, to decide whether that machine may be skipped.
        /// </summary>
        static readonly ITransientErrorDetectionStrategy TransientErrorDetector = new WorkerTransientErrorDetectionStrategy();
        readonly IWorkerFactory workerFactory;
        readonly IDomainEventService eventService;
        /// <summary>
        /// Not readonly because Execute assigns it; it is null until then and every helper below
        /// dereferences it.
        /// </summary>
        DeploymentPlan plan;
        readonly IDeploymentActionRegistry definitions;
        readonly IMachineService machineService;
        private readonly IRelationalStore store;

        public DeploymentTaskController(DeploymentTaskArguments arguments,
            IDeploymentPlanService planService,
            ITaskContext task,
            IMachineFinder machineFinder,
            IGuidance guidance,
            IActionHandlerRegistry actionHandlers,
            IAcquisitionTaskPlanner acquisitionTaskPlanner,
            IDomainEventService eventService,
            IDeploymentActionRegistry definitions,
            IWorkerFactory workerFactory,
            IMachineService machineService,
            IRelationalStore store
            )
        {
            this.arguments = arguments;
            this.planService = planService;
            this.task = task;
            this.machineFinder = machineFinder;
            this.guidance = guidance;
            this.actionHandlers = actionHandlers;
            this.acquisitionTaskPlanner = acquisitionTaskPlanner;
            this.definitions = definitions;
            this.workerFactory = workerFactory;
            this.eventService = eventService;
            this.machineService = machineService;
            this.store = store;
        }

        public void Execute()
        {
            var logContext = log.CurrentContext;
            // The plan may come from persisted state, and WasResumed then selects the resumed
            // event instead of the started one.
            plan = planService.CreateOrResumePlan(arguments.DeploymentId, task, logContext);
            eventService.RaiseDeploymentEvent(plan.WasResumed ? DeploymentEventType.DeploymentResumed : DeploymentEventType.DeploymentStarted, plan.Deployment);
            LogSpecificMachines();
            ConfigureGuidance(plan.Deployment);
            // Runs before the first MoveNext, so the steps the plan is positioned at when created
            // or resumed are finished through their resume handlers before any new batch starts.
            ResumeAnyPausedSteps();

            // The pause check comes before MoveNext, so a pause requested during a batch stops
            // further batches without advancing the plan past the current one.
            while (!task.IsPaused() && plan.MoveNext())
            {
                // Every step in the batch runs at once; DispatchStep catches step errors so one
                // failing step does not stop its siblings.
                plan.CurrentSteps.Select(step => Shared.Tasks.Planned.Create(step, step.Name, step.LogContext))
                    .ForEach(MaxParallelism.Unlimited, DispatchStep, task);
            }

            // Steps that never ran because of cancellation are marked canceled so the persisted
            // plan records them.
            if (task.IsCancellationRequested)
                plan.MarkRemainingStepsAsCanceled();

            // Persisted before the pause check so a paused task can later be resumed from exactly
            // this state.
            planService.Persist(plan);

            // A paused task raises no final event and skips cleanup and completion, leaving the
            // plan resumable.
            if (task.IsPaused()) return;

            if (plan.State.FailureEncountered)
                eventService.RaiseDeploymentEvent(DeploymentEventType.DeploymentFailed, plan.Deployment);
            else
                eventService.RaiseDeploymentEvent(DeploymentEventType.DeploymentSucceeded, plan.Deployment);

            // Cleanup and completion run only after the final success or failure event has been
            // raised.
            planService.Cleanup(plan);
            plan.Complete();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        /// <summary>
        /// Only logs: the included and excluded machine ids come from the manifest's special
        /// variables and are resolved to names, and an empty list logs nothing.
        /// </summary>
        void LogSpecificMachines()
        {
            var variables = plan.Manifest.ManifestVariableSet.Variables.ToDictionary();
            var includedMachines = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            if (includedMachines.Any())
            {
                var machines = machineFinder.FindFromIds(includedMachines);
                var machineNames = string.Join(", ", machines.Select(m => m.Name));
                log.Info("Deploying only to these specifically included machines: " + machineNames);
            }

            var excludedMachines = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
            if (excludedMachines.Any())
            {
                var machines = machineFinder.FindFromIds(excludedMachines);
                var machineNames = string.Join(", ", machines.Select(m => m.Name));
                log.Info("These machines were specifically excluded from the deployment: " + machineNames);
            }
        }

        /// <summary>
        /// Any exception is recorded on the plan rather than rethrown; the third argument to
        /// StepFailed is false when the task has been paused.
        /// </summary>
        void DispatchStep(PlannedStep step)
        {
            try
            {
                ExecuteStep(step);
                plan.StepCompleted(step);
            }
            catch (Exception ex)
            {
                plan.StepFailed(step, ex, !task.IsPaused());
            }
        }

        void ExecuteStep(PlannedStep step)
        {
            // The AcquirePackages and RetentionProcessing steps are special tasks that are handled
            // by calling core code directly
            switch (step.StepId)
            {
                case "Octopus.AcquirePackages":
                    AcquirePackages(step);
                    break;
                case "Octopus.RetentionProcessing":
                    ApplyRetention(step);
                    break;
                default:
                    // Every other step id runs its actions on matching machines or on the server.
                    DistributeStepAcrossMachines(step);
                    break;
            }
        }

        void AcquirePackages(PlannedStep step)
        {
            using (log.WithinBlock(step.LogContext))
            {
                // Package acquisition is numbered as step 0, ahead of the process steps.
                AddStepVariablesToManifest(step, 0);
                log.Info("Acquiring packages");
                var acquistions = acquisitionTaskPlanner.PlanTasks(plan).ToList();
                // Every planned work item is listed at verbose level before any acquisition
                // starts.
                log.Verbose(acquistions.Select(t => t.WorkItem).ToArray().NewLineSeperate());

                var parallelism = plan.GetParallelism(step);
                // Acquisitions run up to the step's parallelism; with no machine passed, only a
                // TransientMachineException is absorbed (using the machine it carries), and any
                // other error fails the step.
                acquistions.ForEach(parallelism, acquisitionTask => ExecuteWithTransientErrorDetection(
                    () => guidance.Execute(() => acquisitionTask.Acquire(plan.State.AcquiredPackages, task, step.LogContext))
                ), task);
                log.Info("All packages have been acquired");
                // Acquisition is marked done on the plan before the step's log block is finished.
                plan.PackagesAcquired();
                log.Finish();
            }
        }

        void ApplyRetention(PlannedStep step)
        {
            using (log.WithinBlock(step.LogContext))
            {
                // Retention is numbered one past the process step count, so a 5-step process logs
                // it as step 6.
                AddStepVariablesToManifest(step, plan.Process.Steps.Count + 1);
                log.Info("Apply retention policies...");

                var tentacleRetentionPolicy = plan.Deployment.TentacleRetentionPeriod;
                // With a keep-forever policy there is nothing to clean, so the step returns
                // without contacting any machine.
                if (tentacleRetentionPolicy.ShouldKeepForever)
                {
                    log.Info("Tentacle retention policy set to 'keep all'");
                    return;
                }

                // Group the roles (sets) by machine id so that we get 1 task per machine with a list of role sets
                // The roles will be obsoleted together.
                var machineRetentionPolicyPlans = plan.State.RetentionProcessing
                    .GroupBy(x => x.MachineId, x => x.RetentionTokens.Distinct(),
                        (key, group) => new
                        {
                            Machine = machineFinder.FindFirst(new MachineCriteria().LimitByIncludedMachines(key)),
                            RetentionPolicySets = group.SelectMany(x => x.ToList())
                        })
                    .Select(machineSets => Shared.Tasks.Planned.CreateUnplanned(machineSets, machineSets.Machine.Name));

                // Machines are cleaned in parallel, while the role sets of one machine are cleaned
                // one after another.
                var parallelism = plan.GetParallelism(step);
                machineRetentionPolicyPlans.ForEach(parallelism, machinePlan =>
                {
                    foreach (var retentionPolicySet in machinePlan.RetentionPolicySets)
                    {
                        using (
                            log.OpenBlock(
                                "Applying retention policy using {0} {1} to set {2}",
                                tentacleRetentionPolicy.QuantityToKeep.ToString(),
                                tentacleRetentionPolicy.Unit.ToString(),
                                retentionPolicySet))
                        {
                            try
                            {
                                // The machine is passed so that a skippable transient error
                                // removes it from the deployment; any other error reaches the
                                // catch below and only logs a warning, so retention never fails
                                // the step.
                                ExecuteWithTransientErrorDetection(()
                                    => guidance.Execute(()
                                    => workerFactory.CreateWorker(machinePlan.Machine).Clean(retentionPolicySet,
                                        tentacleRetentionPolicy.Unit,
                                        tentacleRetentionPolicy.QuantityToKeep,
                                        plan.Manifest.GetTargetManifest(null, machinePlan.Machine))), machinePlan.Machine);
                            }
                            catch (Exception ex)
                            {
                                // don't treat this as a fatal error, just log it
                                log.Warn(ex.Message);
                            }
                            // Closes the block opened for this role set, whether cleaning
                            // succeeded or not.
                            log.Finish();
                        }
                    }
                }, task);

                log.Finish();
            }
        }

        /// <summary>
        /// Writes the step name and number as global variables keyed by step name, replacing
        /// earlier values; the number uses the current culture's group separators and no decimals,
        /// so 1234 becomes "1,234" in an English culture.
        /// </summary>
        void AddStepVariablesToManifest(PlannedStep step, int stepNumber)
        {
            plan.Manifest.ReplaceGlobalVariable(SpecialVariables.IndexStepVariableByKey(SpecialVariables.Step.Name, step.Name), step.Name);
            plan.Manifest.ReplaceGlobalVariable(SpecialVariables.IndexStepVariableByKey(SpecialVariables.Step.Number, step.Name), string.Format("{0:n0}", stepNumber));
        }

        void DistributeStepAcrossMachines(PlannedStep step)
        {
            var parallelism = plan.GetParallelism(step);
            // The first action whose definition asks for specific machines supplies the machine
            // criteria for the whole step; if no action does, the step runs once on the server.
            var recognitionAction = step.Actions.FirstOrDefault(a => definitions.GetDefinition(a).GetMachineSelection(step, a) == MachineSelection.Specific);
            var selection = recognitionAction == null ? MachineSelection.AllServer : MachineSelection.Specific;
            var machineCriteria = recognitionAction == null ? null : plan.CreateMachineCriteria(recognitionAction);
            DistributeStepAcrossMachinesForOneOrMoreActions(step, selection, parallelism, machineCriteria);
        }

        void DistributeStepAcrossMachinesForOneOrMoreActions(PlannedStep step, MachineSelection selection, int parallelism,
            MachineCriteria machineCriteria)
        {
            Planned<Machine>[] plannedMachines;
            switch (selection)
            {
                case MachineSelection.Specific:
                    var machines = machineFinder.FindAll(machineCriteria);
                    // Finding no matching machines is not an error: the step is skipped with a log
                    // message, and the message names the tenant when the deployment has one.
                    if (!machines.Any())
                    {
                        var roleNames = string.Join(", ", machineCriteria.Roles);
                        var tenantId = plan.Deployment.TenantId;
                        if (string.IsNullOrEmpty(tenantId))
                        {
                            // The word "role" gets an "s" only when the criteria hold more than
                            // one role.
                            log.Info($"Skipping this step as no machines were found in the role{(machineCriteria.Roles.Count > 1 ? "s" : "")}: {roleNames}");
                        }
                        else
                        {
                            // The transaction is opened only to load the tenant's name for the
                            // message.
                            using (var tx = store.BeginTransaction())
                            {
                                var tenant = tx.Load<Tenant>(tenantId);
                                log.Info($"Skipping this step as no machines were found for the tenant {tenant.Name} in the role{(machineCriteria.Roles.Count > 1 ? "s" : "")}: {roleNames}");
                            }
                        }
                        return;
                    }

                    // A single server-run action on matched machines is labelled as the CalvaDor
                    // acting on behalf of each machine.
                    var onBehalfOf = step.Actions.Count == 1 && step.Actions[0].IsRunOnServer;                    
                    plannedMachines = machines.Select(m => Planned.CreateUnplanned(m, onBehalfOf ? "CalvaDor on behalf of " + m.Name : m.Name)).ToArray();
                    break;
                case MachineSelection.AllServer:
                    // A null machine means the actions run on the CalvaDor instead of
                    // through a worker.
                    plannedMachines = new[] {Planned.CreateUnplanned<Machine>(null, "CalvaDor")}; // Running on the server - no machine
                    break;
                default:
                    // DistributeStepAcrossMachines only passes Specific or AllServer, so this
                    // branch fails the step for any other value.
                    throw new NotSupportedException($"{selection} is not a supported {nameof(MachineSelection)}");
            }
            // Each machine, or the single server entry, runs all of the step's actions, with up to
            // parallelism targets at a time.
            plannedMachines.ForEach(parallelism, m => ExecuteOneOrMoreActions(step, m), task);
        }

        void ExecuteOneOrMoreActions(PlannedStep step, Machine machine)
        {
            foreach (var action in step.Actions)
            {
                // Actions run in order on one target; an exception from one action stops the
                // remaining actions on that target.
                var machineOverrideForChildSteps = GetMachineOverrideForChildSteps(step, machine, action);
                ExecuteActionAndInitLoggingContext(step, machineOverrideForChildSteps, action);
            }
        }

        // This is used when an action is actually a parent step that has several child steps
        // the child steps need to be executed against a specific machine if they don't work this out 
        // themselves
        Machine GetMachineOverrideForChildSteps(PlannedStep step, Machine machine, PlannedAction action)
        {
            // For a single action this override is not necessary because the action will know
            // what the correct selection is.
            var isMultiAction = step.Actions.Count > 1;
            var definition = definitions.GetDefinition(action);

            // If the action specifies the machine, then they are totally in control
            var actionDefinitionMachineSelection = definition.GetMachineSelection(step, action);
            // Any selection other than AllServer keeps the given machine, and AllServer yields
            // null (run on the server); for example, in a two-action step an AllServer action
            // whose definition sets OverrideMachineForChildActions still gets the machine.
            var machineOverrideForChildSteps = actionDefinitionMachineSelection != MachineSelection.AllServer ? machine : null;
            if (machineOverrideForChildSteps == null && isMultiAction && definition.OverrideMachineForChildActions)
            {
                machineOverrideForChildSteps = machine;
            }
            return machineOverrideForChildSteps;
        }

        void ExecuteActionAndInitLoggingContext(PlannedStep step, Machine machine, PlannedAction action)
        {
            using (SelectAppropriateLoggingLevel(step, action))
            {
                try
                {
                    // Version and environment details are logged at verbose level before each
                    // action runs.
                    log.Verbose($"CalvaDor version: {CalvaDor.InformationalVersion}");
                    log.Verbose($"Environment Information:{Environment.NewLine}" + $"  {string.Join($"{Environment.NewLine}  ", CalvaDor.EnvironmentInformation)}");

                    ExecuteWithTransientErrorDetection(() =>
                    {
                        // A command is built for each action; if a skippable machine has a
                        // transient failure, the error is absorbed here, so the action is not
                        // recorded as failed.
                        ExecuteAction(plan.CreateCommand(step, action), machine);
                        log.Verbose($"Successfully finished {action.Name} on {machine?.Name ?? "the CalvaDor"}");
                    }, machine);
                }
                catch (Exception ex)
                {
                    // Records the failure on the plan, then rethrows wrapped with the action and
                    // target names so the failure reaches the step.
                    plan.ActionFailed(action, ex);
                    throw new ActionFailedException($"{action.Name} on {machine?.Name ?? "the CalvaDor"}", ex);
                }
                finally
                {
                    // Runs on success and on failure, so the block opened by
                    // SelectAppropriateLoggingLevel is closed in both cases.
                    CompleteLog(step);
                }
            }
        }

        void ExecuteAction(ActionCommand command, Machine machine)
        {
            if (machine == null)
                DispatchServerAction(command);
            else DispatchWorkerAction(command, machine);
        }

        /// <summary>
        /// Server and worker actions both go through guidance.Execute, so the guided-failure
        /// setting from ConfigureGuidance applies to each.
        /// </summary>
        void DispatchServerAction(ActionCommand command) =>
            guidance.Execute(() => actionHandlers.CreateServerAction(command.Action).Execute(command));

        void DispatchWorkerAction(ActionCommand command, Machine machine) =>
            guidance.Execute(() => actionHandlers.CreateWorkerAction(command.Action).Execute(command, machine));

        void CompleteLog(PlannedStep step)
        {
            // Unless there is exactly one action, we need to "block" the log. Otherwise it just contains 
            // the output from the single action, which we don't need to treat as an explicit block
            if (step.Actions.Count != 1)
                log.Finish();
        }

        /// <summary>
        /// Multi-action steps get one named block per action, which CompleteLog later finishes; a
        /// single action logs straight into the current context, with nothing to finish.
        /// </summary>
        IDisposable SelectAppropriateLoggingLevel(PlannedStep step, PlannedAction action)
        {
            return step.Actions.Count != 1
                ? log.OpenBlock(action.Name + (action.IsRunOnServer ? " (on CalvaDor)" : ""))
                : log.WithinBlock(log.CurrentContext);
        }

        /// <summary>
        /// Guided failure is switched on or off per deployment and tied to its deployment, project
        /// and environment ids.
        /// </summary>
        void ConfigureGuidance(Deployment deployment)
        {
            guidance.Enabled(deployment.UseGuidedFailure);
            guidance.RelatedTo(deployment.Id, deployment.ProjectId, deployment.EnvironmentId);
        }

        void ResumeAnyPausedSteps()
        {
            foreach (var pausedStep in plan.CurrentSteps)
            {
                using (log.WithinBlock(pausedStep.LogContext))
                {
                    try
                    {
                        foreach (var action in pausedStep.Actions)
                        {
                            // Each action is continued by its resume handler; the step counts as
                            // completed only if every action resumes without throwing.
                            actionHandlers.CreateResumeHandler(action).Resume(plan.CreateCommand(pausedStep, action));
                        }
                        plan.StepCompleted(pausedStep);
                    }
                    catch (Exception ex)
                    {
                        // Here the third argument is always true, unlike DispatchStep, which
                        // passes the inverse of the paused state.
                        plan.StepFailed(pausedStep, ex, true);
                    }

                }
            }
        }

        /// <summary>
        /// The machine is null for server work; then only a TransientMachineException is absorbed,
        /// using the machine it carries, and every other exception is rethrown.
        /// </summary>
        void ExecuteWithTransientErrorDetection(Action action, Machine machine = null)
        {
            try
            {
                action();
            }
            catch (TransientMachineException ex)
            {
                LogExceptionAndRemoveMachineFromDeployment(machine ?? ex.Machine, ex.InnerException);
            }
            catch (Exception ex)
            {
                if (machine == null)
                    throw;

                // A machine is skipped only when all three checks pass: a machine is known, the
                // error is transient, and the project allows skipping that machine; otherwise the
                // original exception is rethrown.
                if (!TransientErrorDetector.IsTransient(ex))
                    throw;

                //if we hit a transient error then we see if we can skip this machine
                if (!machineService.CanMachineBeSkippedDuringDeployment(machine, plan.Project))
                    throw;

                LogExceptionAndRemoveMachineFromDeployment(machine, ex);
            }
        }

        void LogExceptionAndRemoveMachineFromDeployment(Machine machine, Exception exception)
        {
            log.Warn("The target machine is unavailable and the project allows skipping unavailable machines.");
            // The full exception is written only at verbose level; the warning above is the
            // visible message.
            log.Verbose(exception);

            // The machine is removed from the plan before the machine service takes it offline.
            plan.RemoveMachineFromDeployment(machine);
            machineService.TakeMachineOfflineAndCommit(machine);
        }
    }
}
