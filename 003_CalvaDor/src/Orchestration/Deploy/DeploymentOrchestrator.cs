/*
 * Runs one deployment as a persistent actor, from a start command to success or failure, keeping
 * its progress in the persisted `Data` state. A `DeploymentPlan` built over `Data` decides which
 * steps come next. It must be rebuilt in `OnAttaching` or on the start command before any other
 * message is handled. `StartNextStep` advances the plan and starts a supervised operation: package
 * download, retention processing, or step execution, either guided or dispatched directly. The
 * completion callbacks registered in the constructor call back into `StartNextStep` or
 * `CurrentStepCompleted`, which loops until the plan has no steps left. Each advance reloads the
 * deployment manifest and stores its variable set back to the document store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Guidance;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy;
using Octopus.Platform.Deployment.Messages.Deploy.Acquire;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Messages.TentaclePackageRetention;
using Octopus.Platform.Deployment.Server;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Conventions;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;
using Pipefish;
using Pipefish.Core;
using Pipefish.Messages;
using Pipefish.Messages.Supervision;
using Pipefish.Supervision;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Orchestration.Deploy
{
    /// <summary>
    /// The actor is created by a `StartDeploymentCommand`, which also starts it. The other handled
    /// messages are events reported back by the operations it dispatches.
    /// </summary>
    [Description("Deployment")]
    public class DeploymentOrchestrator : PersistentActor<DeploymentOrchestrationState>,
        ICreatedByAsync<StartDeploymentCommand>,
        IReceiveAsync<StartDeploymentCommand>,
        IReceive<PackagesAcquiredEvent>,
        IReceiveAsync<OutputVariablesCollectedEvent>,
        IReceive<RetentionProcessingRequiredEvent>,
        IReceive<RetentionProcessingCompleteEvent>
    {
        /// <summary>
        /// These operation names tie each `BeginOperation` call to the callbacks registered for
        /// that name in the constructor.
        /// </summary>
        const string ExecuteStep = "Execute Step";
        const string ExecuteNonGuidedStep = "Execute Non Guided Step";
        const string DownloadPackages = "Download Packages";
        const string ApplyTentacleRetentionPolicies = "Apply Tentacle Retention Policies";

        readonly IDeploymentManifestLoader deploymentManifestLoader;
        readonly IDocumentStore store;
        readonly IDeploymentActionRegistry deploymentActionRegistry;
        readonly IMasterKeyEncryption encryption;
        /// <summary>
        /// The supervised aspect owns the activity log and tracks running operations. The guided
        /// aspect wraps it.
        /// </summary>
        readonly ISupervisedActivity supervised;
        readonly IGuided guided;

        /// <summary>
        /// The plan is not persisted itself. It is rebuilt over the current `Data` object whenever
        /// `Data` is attached or replaced.
        /// </summary>
        DeploymentPlan plan;

        public DeploymentOrchestrator(
            IDeploymentManifestLoader deploymentManifestLoader,
            IDocumentStore store,
            IDeploymentActionRegistry deploymentActionRegistry,
            IMasterKeyEncryption encryption)
        {
            this.deploymentManifestLoader = deploymentManifestLoader;
            this.store = store;
            this.deploymentActionRegistry = deploymentActionRegistry;
            this.encryption = encryption;

            // Completion of a download or retention operation advances to the next step.
            // Completion of either step operation first marks the current step completed.
            // `ExecuteStep` has no item failure handler here; failures of guided operations reach
            // `CurrentOperationFailed` through the guided aspect instead.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config.Operation(DownloadPackages).OnItemFailure(CurrentOperationFailed).OnCompletion(StartNextStep);
                config.Operation(ApplyTentacleRetentionPolicies).OnItemFailure(CurrentOperationFailed).OnCompletion(StartNextStep);
                config.Operation(ExecuteStep).OnCompletion(CurrentStepCompleted);
                config.Operation(ExecuteNonGuidedStep).OnItemFailure(CurrentOperationFailed).OnCompletion(CurrentStepCompleted);
                config.OnCancelled(Cancelled);
            }));

            // The guided aspect is built on the supervised aspect, so guided operations are
            // tracked by the same supervised activity.
            var guidedAspect = new Guided(supervised);
            guidedAspect.OnOperationFailure(CurrentOperationFailed);
            guided = RegisterAspect(guidedAspect);
        }

        /// <summary>
        /// On attach, `Data` holds the persisted state, so the plan is recreated over it before any
        /// message is handled.
        /// </summary>
        public override void OnAttaching(IActivitySpace space, ActorId id)
        {
            base.OnAttaching(space, id);
            plan = new DeploymentPlan(Data, supervised.Activity, deploymentActionRegistry);
        }

        public async Task ReceiveAsync(StartDeploymentCommand message)
        {
            // A fresh state replaces any earlier one. `RetentionProcessing` starts empty so that
            // `RetentionRequired` calls can add to it later.
            Data = new DeploymentOrchestrationState
            {
                DeploymentId = message.DeploymentId,
                RetentionProcessing = new List<RequiredRetentionProcessing>()
            };

            // The plan is rebuilt here because the one made in `OnAttaching` refers to the
            // replaced `Data` object.
            plan = new DeploymentPlan(Data, supervised.Activity, deploymentActionRegistry);

            var manifest = await deploymentManifestLoader.LoadAsync(message.DeploymentId);

            using (var session = store.SafeOpenSession())
            {
                // This picks the newest other deployment of the same project and environment whose
                // server task succeeded. Filtering runs in the index query, while ordering and the
                // success check run in memory. `FirstOrDefault` stops at the first match, so tasks
                // are loaded only up to it. For example, with a failed newest deployment and an
                // older successful one, the older one is chosen.
                var deploymentToUseForPackageVariables = session.Query<Deployment, DeploymentsIndex>()
                    .Where(d => d.ProjectId == manifest.Deployment.ProjectId &&
                                d.EnvironmentId == manifest.Deployment.EnvironmentId &&
                                d.Id != manifest.Deployment.Id)
                    .WaitForAges()
                    .FetchAllUnsynchronized()
                    .OrderByDescending(d => d.Created)
                    .FirstOrDefault(d => WasSuccessful(session, d));

                // The previous-successful id variable is set only when such a deployment exists;
                // otherwise it is left out of the manifest.
                if (deploymentToUseForPackageVariables != null)
                    manifest.UpdateWithGlobalVariables(new VariableCollection
                    {
                        {SpecialVariables.Deployment.PreviousSuccessful.Id, deploymentToUseForPackageVariables.Id}
                    });

                // The target roles are used here only to decide which unconnected machines to warn
                // about.
                var roles = manifest.Process.GetTargetRoles(encryption);
                WarnIfMachinesWithMissingSquidsArePresent(session, manifest.Deployment.EnvironmentId, roles);

                // The initial plan is built before the variable set is stored, so any variables
                // the plan writes into the manifest are saved in the same session.
                plan.CreateInitialPlan(manifest);

                session.Store(manifest.ManifestVariableSet, manifest.ManifestVariableSet.Id);
                session.SaveChanges();
            }

            // The machines variable is a comma-separated list, so its size is the comma count plus
            // one. For example, "m1,m2" gives 2 and the plural message.
            var targetMachines = manifest.GetVariableDefinitions().Get(SpecialVariables.Deployment.Machines);

            if (!string.IsNullOrEmpty(targetMachines))
            {
                var count = targetMachines.Count(x => x == ',') + 1;
                var hasMultipleTargets = count > 1;

                supervised.Activity.VerboseFormat(hasMultipleTargets
                    ? "Deploying to machines: {0}"
                    : "Deploying to machine: {0}", targetMachines);
            }

            // With no planned steps, the deployment succeeds at once with a warning instead of
            // entering the step loop.
            if (!Data.PlannedSteps.Any())
            {
                supervised.Activity.Warn("No steps can be executed.");
                supervised.Succeed();
                return;
            }
            StartNextStep();
        }

        /// <summary>
        /// A missing server task counts as unsuccessful.
        /// </summary>
        bool WasSuccessful(IDocumentSession session, Deployment deployment)
        {
            var task = session.Load<ServerTask>(deployment.TaskId);
            return task != null && task.State == TaskState.Success;
        }

        /// <summary>
        /// This warns once for each machine in the environment with a null `Squid` whose roles
        /// share at least one target role, compared ignoring case, so "Web" matches "web". With no
        /// target roles, no query is run.
        /// </summary>
        void WarnIfMachinesWithMissingSquidsArePresent(IDocumentSession session, string environmentId, ReferenceCollection roles)
        {
            if (!roles.Any())
                return;

            // Environment and `Squid` are filtered in the index query, and the role intersection
            // runs in memory after fetching.
            var missingSquids = session.Query<MachinesByEnvironment.Result, MachinesByEnvironment>()
                .AsProjection<MachinesByEnvironment.Result>()
                .WaitForAges()
                .Where(m => m.EnvironmentId == environmentId && m.Squid == null)
                .FetchAllUnsynchronized()
                .Where(m => m.Roles.Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
                .Select(r => r.MachineName)
                .ToList();

            foreach (var machine in missingSquids)
            {
                supervised.Activity.WarnFormat("The target environment contains machine '{0}', which has not yet successfully connected to the server. This machine was ignored when determining machines in target roles, and will not be included. To stop seeing this warning, either repair, disable or delete the machine.", machine);
            }
        }

        void UpdateStepStatusCode(IDeploymentManifest manifest, string stepName, StepStatus statusCode)
        {
            UpdateStepStatus(manifest, stepName, SpecialVariables.Step.Status.Code, statusCode.ToString());
        }

        void UpdateStepStatus(IDeploymentManifest manifest, string stepName, string unscopedVariableName, string value)
        {
            // The key combines the variable name with the step name, so each step gets its own
            // status variable.
            var key = SpecialVariables.IndexStepVariableByKey(unscopedVariableName, stepName);
            manifest.UpdateWithStatusVariable(key, value);
        }

        /// <summary>
        /// This is the core of the step loop. It reloads the manifest, lets the plan advance and
        /// write into it, and saves the variable set. It then starts an operation for the new
        /// current steps. Every completion path leads back here.
        /// </summary>
        void StartNextStep()
        {
            var requiresFurtherProcessing = false;

            using (var session = store.SafeOpenSession())
            {
                // The manifest is reloaded on each advance so the plan sees variables written
                // since the last load, such as collected output variables.
                var manifest = deploymentManifestLoader.LoadAsync(Data.DeploymentId).Result;
                requiresFurtherProcessing = plan.MoveNext(manifest);
                session.Store(manifest.ManifestVariableSet, manifest.ManifestVariableSet.Id);
                session.SaveChanges();
            }

            // A false result from `MoveNext` means no steps remain, so the deployment is finished
            // as success or failure.
            if (!requiresFurtherProcessing)
            {
                AllStepsCompleted();
                return;
            }

            // Several steps can be current at once. Only the first is checked for the special
            // acquire and retention ids, and when it matches, only that step is started.
            var steps = Data.CurrentSteps.ToList();

            var step = steps.First();

            if (step.StepId == "Octopus.AcquirePackages")
            {
                StartDownloadOperation(step);
                return;
            }

            if (step.StepId == "Octopus.RetentionProcessing")
            {
                StartRetentionOperation(step);
                return;
            }

            StartStepOperation(steps);
        }

        void StartDownloadOperation(PlannedStep step)
        {
            supervised.Activity.Info(step.Logger, "Downloading packages");

            // The download covers the actions of every planned step, not only the current ones.
            var downloads = new AcquirePackagesCommand(step.Logger, Data.DeploymentId,
                Data.PlannedSteps.SelectMany(s => s.Actions.Select(a => a.ActionId)).ToList());
            var send = Dispatch(downloads);

            // The operation is tracked by the sent message id. An item failure goes to
            // `CurrentOperationFailed`, and completion goes to `StartNextStep`.
            supervised.BeginOperation(DownloadPackages, send.Id);
        }

        /// <summary>
        /// The acquired packages are passed to the plan, then each package id is added to the
        /// project's used packages and the project is saved.
        /// </summary>
        public void Receive(PackagesAcquiredEvent message)
        {
            plan.PackagesAcquired(message.AcquiredPackages);
            using var session = store.SafeOpenSession();
            var manifest = deploymentManifestLoader.LoadAsync(Data.DeploymentId).Result;
            var project = session.Load<Project>(manifest.Deployment.ProjectId);
            foreach (var packageReference in message.AcquiredPackages)
            {
                project.UsedPackages.Add(packageReference.Package.PackageId);
            }
            session.Store(project, project.Id);
            session.SaveChanges();
        }

        void StartRetentionOperation(PlannedStep step)
        {
            supervised.Activity.Info(step.Logger, "Applying the retention policy to appropriate Tentacles");

            // This sends every retention request gathered through `RetentionRequired` since the
            // deployment started.
            var message = new PerformRetentionProcessingCommand(step.Logger, Data.RetentionProcessing);
            var send = Dispatch(message);

            supervised.BeginOperation(DownloadPackages, send.Id);
        }

        /// <summary>
        /// Only logs the event. Advancing past the retention step happens through operation
        /// completion.
        /// </summary>
        public void Receive(RetentionProcessingCompleteEvent message)
        {
            supervised.Activity.Verbose("Retention policy applied");
        }

        /// <summary>
        /// Builds one operation item per unit of work across all current steps. It then runs them
        /// either as one guided operation or by direct dispatch tracked as one supervised
        /// operation.
        /// </summary>
        void StartStepOperation(List<PlannedStep> steps)
        {
            var runStepItems = new List<GuidedOperationItem>();
            // If any step in the batch uses guidance, the whole batch runs guided.
            var usesGuidance = steps.Any(s => s.UseGuidance);

            foreach (var step in steps)
            {
                {
                    var localStep = step; // local scope needed for closure
                    // Clearing the ids means the step records only the activity ids of this run.
                    // The tracker closures add them as each command is dispatched.
                    localStep.ActivityIds.Clear();

                    supervised.Activity.InfoFormat(step.Logger, "Executing step: {0}", step.Name);

                    switch (step.MachineSelection)
                    {
                        // One command is made per existing machine, holding only the actions that
                        // target that machine. For example, if action A targets m1 and m2 and
                        // action B targets m2, then m1 runs [A] and m2 runs [A, B]. Missing
                        // machines are logged as errors and skipped. Each command logs under a
                        // child activity named after its machine.
                        case MachineSelection.EachMachine:
                            {
                                using (var session = store.SafeOpenSession())
                                {
                                    var machineIds = step.Actions.SelectMany(a => a.TargetMachines).Distinct().ToList();
                                    session.Load<Octopus.Platform.Documents.Model.Environments.Machine>(machineIds);

                                    foreach (var machineId in machineIds)
                                    {
                                        var machine = session.Load<Octopus.Platform.Documents.Model.Environments.Machine>(machineId);
                                        if (machine == null)
                                        {
                                            supervised.Activity.ErrorFormat("Machine \"{0}\" does not exist at the time of deployment", machineId);
                                            continue;
                                        }
                                        var actions = step.Actions
                                            .Where(a => a.TargetMachines.Contains(machine.Id))
                                            .Select(a => new StepAction(a.ActionId, a.Name, a.ActionType, a.Package)).ToList();

                                        var command = new RunStepCommand(supervised.Activity.CreateChild(step.Logger, machine.Name), Data.DeploymentId, step.StepId, actions, machine.Id);

                                        var operationMesage = string.Format("Running step \"{0}\" on \"{1}\"", step.Name, machine.Name);


                                        runStepItems.Add(new GuidedOperationItem(operationMesage, command, activityIdTracker: id => localStep.ActivityIds.Add(id)));
                                    }
                                }
                            }
                            break;
                        // Only the first machine id, in distinct order, that still exists gets a
                        // command, and that command carries all of the step's actions. If none
                        // exist, an error is logged and the step adds no item.
                        case MachineSelection.OnlyOnFirstMachine:
                            {
                                using (var session = store.SafeOpenSession())
                                {
                                    var machineIds = step.Actions.SelectMany(a => a.TargetMachines).Distinct().ToList();
                                    var foundMachine = false;
                                    foreach (var machineId in machineIds)
                                    {
                                        var machine = session.Load<Octopus.Platform.Documents.Model.Environments.Machine>(machineId);
                                        if (machine == null) continue;

                                        var operationMesage = string.Format("Run step \"{0}\"", step.Name);
                                        runStepItems.Add(new GuidedOperationItem(operationMesage, new RunStepCommand(step.Logger, Data.DeploymentId, step.StepId,
                                            step.Actions.Select(a => new StepAction(a.ActionId, a.Name, a.ActionType, a.Package)).ToList(),
                                            machine.Id), activityIdTracker: id => localStep.ActivityIds.Add(id)));
                                        foundMachine = true;
                                        break;
                                    }
                                    if (!foundMachine)
                                    {
                                        supervised.Activity.ErrorFormat("None of the target machines exist at time of deployment.");
                                    }
                                }
                            }
                            break;
                        // A single command is made with all actions and no machine id, and no
                        // machine lookup is done.
                        case MachineSelection.AllMachines:
                            var operationMessage = string.Format("Run step \"{0}\"", step.Name);
                            runStepItems.Add(new GuidedOperationItem(operationMessage, new RunStepCommand(step.Logger, Data.DeploymentId, step.StepId,
                                step.Actions.Select(a => new StepAction(a.ActionId, a.Name, a.ActionType, a.Package)).ToList()),
                                activityIdTracker: id => localStep.ActivityIds.Add(id)));
                            break;
                        // A selection value without a case above stops the operation with an
                        // exception.
                        default:
                            throw new NotSupportedException("Machine selection policy '" + step.MachineSelection + "' is not supported.");
                    }
                }
            }

            if (usesGuidance)
            {
                var withManifest = deploymentManifestLoader.LoadAsync(Data.DeploymentId).Result;
                // The parallelism limit for the whole batch comes from the variables of the first
                // step's first action.
                var maxParallelism = GetMaxParallelism(withManifest, steps.First());

                guided
                    .BeginOperation(withManifest.Deployment.TaskId,
                        withManifest.Deployment.Id,
                        ExecuteStep,
                        runStepItems,
                        maxParallelism);

                return;
            }

            // Without guidance, each item is dispatched directly, to its `DispatcherSquid` when
            // set and otherwise to this actor's space.
            supervised.Activity.VerboseFormat("One or more steps are configured to bypass guided failure: '{0}.", String.Join(", ", steps.Select(s => s.Name)));

            var outstanding = new List<Guid>();

            foreach (var guidedItem in runStepItems)
            {
                supervised.Activity.Verbose(guidedItem.InitiatingMessage.Logger, "Starting " + guidedItem.Description);
                var sent = Dispatch(guidedItem.DispatcherSquid ?? Space.Name, guidedItem.InitiatingMessage);
                // The tracker adds the sent id to the step's `ActivityIds`, as the guided path
                // does through its items.
                guidedItem.ActivityIdTracker(sent.Id);
                outstanding.Add(sent.Id);
            }

            // All sent ids form one operation. Its completion calls `CurrentStepCompleted`, and
            // each item failure calls `CurrentOperationFailed`.
            supervised.BeginOperation(ExecuteNonGuidedStep, outstanding);
        }

        /// <summary>
        /// Returns null when the step has no actions. Otherwise the first action's variables are
        /// evaluated before the integer is read.
        /// </summary>
        static int? GetMaxParallelism(IDeploymentManifest manifest, PlannedStep step)
        {
            if (step.Actions.Count == 0)
                return null;

            var action = manifest.Process.FindAction(step.Actions.First().ActionId);
            var variables = manifest.GetVariableDefinitions(action);
            variables.Evaluate();
            return variables.GetInt32(SpecialVariables.Action.MaxParallelism);
        }

        /// <summary>
        /// The step is marked completed and saved before advancing, so `MoveNext` starts from the
        /// updated plan.
        /// </summary>
        void CurrentStepCompleted()
        {
            WithManifest(manifest => plan.StepCompleted(manifest));
            StartNextStep();
        }

        /// <summary>
        /// Follows a load, change, save pattern: the callback's changes to the manifest variable
        /// set are stored in one session.
        /// </summary>
        void WithManifest(Action<IDeploymentManifest> callback)
        {
            using (var session = store.SafeOpenSession())
            {
                var manifest = deploymentManifestLoader.LoadAsync(Data.DeploymentId).Result;

                callback(manifest);

                session.Store(manifest.ManifestVariableSet, manifest.ManifestVariableSet.Id);
                session.SaveChanges();
            }
        }

        /// <summary>
        /// The failure is recorded in the plan against the activity id that failed. Returning
        /// `Continue` lets supervision carry on with the operation.
        /// </summary>
        Intervention CurrentOperationFailed(Guid activityId, Error error)
        {
            WithManifest(manifest => plan.StepFailed(manifest, activityId, error));
            return Intervention.Continue;
        }

        /// <summary>
        /// The outcome depends only on `Data.FailureEncountered` at the time no steps remain.
        /// </summary>
        void AllStepsCompleted()
        {
            if (!Data.FailureEncountered)
            {
                supervised.Activity.Verbose("All steps completed");
                supervised.Succeed();
            }
            else
                supervised.Fail("A step failed");
        }

        /// <summary>
        /// On cancellation, the plan records the current steps as cancelled, and no next step is
        /// started here.
        /// </summary>
        void Cancelled()
        {
            WithManifest(manifest => plan.StepCancelled(manifest));
        }

        /// <summary>
        /// Applies output variables from a finished action to the running manifest, saves the
        /// variable set, and then replies with `NotifiedEvent`.
        /// </summary>
        public async Task ReceiveAsync(OutputVariablesCollectedEvent outputVariablesCollected)
        {
            IDeploymentManifest manifest = await deploymentManifestLoader.LoadAsync(Data.DeploymentId);

            using (var session = store.SafeOpenSession())
            {
                // The machine stays null when the event has no machine id. It is then logged under
                // a fixed label and passed as null when the variables are applied.
                Octopus.Platform.Documents.Model.Environments.Machine machine = null;

                if (outputVariablesCollected.MachineId != null)
                {
                    machine = session.LoadRequired<Octopus.Platform.Documents.Model.Environments.Machine>(outputVariablesCollected.MachineId);
                }

                var action = manifest.Process.FindAction(outputVariablesCollected.DeploymentActionId);

                // The collected variables are listed one per line, sorted by name.
                var outputVariableDetails = string.Join(Environment.NewLine,
                                                        outputVariablesCollected.Variables.OrderBy(v => v.Name)
                                                                                .Select(v => $"[...].{v.ToString()}"));
                supervised.Activity.VerboseFormat("Updating the running deployment's variable set with output from '{0}' on {1}:{2}{3}",
                                                  action,
                                                  machine ?? (object)"the Calvador",
                                                  Environment.NewLine,
                                                  outputVariableDetails);

                manifest.UpdateWithOutputVariables(action, outputVariablesCollected.Variables, machine);

                session.Store(manifest.ManifestVariableSet, manifest.ManifestVariableSet.Id);

                session.SaveChanges();
            }

            // The reply is sent only after the variable set has been saved.
            Reply(outputVariablesCollected, new NotifiedEvent());
        }

        /// <summary>
        /// Retention requests are only gathered here. They are sent together when the retention
        /// step starts.
        /// </summary>
        public void Receive(RetentionProcessingRequiredEvent message)
        {
            plan.RetentionRequired(message.MachineId, message.RetentionTokens);
        }
    }
}
