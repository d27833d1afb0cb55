/*
 * Validates a request to create a deployment and, once the deployment document is stored, creates
 * the background server task and the frozen variable set that drive it. AfterMapBeforeStore loads
 * the release, project, group, environment and process snapshot, copies their ids onto the
 * deployment, checks steps and queue time, and picks a unique name. AfterStore reads the ProjectId
 * and DeploymentProcessId set there, resolves target machines by role, rejects bad machines,
 * disallowed environments and missing prompts, then stores the task and manifest variables and
 * checks package feeds. Each failure sets context.VetoResponse and returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Platform.Documents;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;
using Octopus.Platform.Variables;
using Octopus.Platform.Web.Api;
using Octopus.Platform.Web.Security;
using CalvaDor.Web.Api.Actions;
using Octopus.Shared.Time;
using Octopus.Platform.Deployment.Server.Manifest;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Web.Api.Rules
{
    public class DeploymentTaskWillBeCreatedRule : PersistenceRule<Deployment, DeploymentResource>
    {
        public override string Description
        {
            get { return "The deployment will be executed in the background using a task. You can fetch the task and monitor the progress of the deployment by following the `Task` link returned by the created deployment."; }
        }

        /// <summary>
        /// Shared by both hooks; every load, query and store in this rule goes through this
        /// session.
        /// </summary>
        public Raven.Client.IDocumentSession Session { get; set; }
        /// <summary>
        /// Supplies the current UTC time for queue-time checks and for the default queue time of
        /// the task.
        /// </summary>
        public IClock Clock { get; set; }
        /// <summary>
        /// Used to resolve target roles, to apply variables, and to encrypt prompted values bound
        /// to encrypted variables.
        /// </summary>
        public IMasterKeyEncryption Encryption { get; set; }

        protected override void AfterMapBeforeStore(Deployment deployment, DeploymentResource resource, ISpecialRuleContext context)
        {
            var release = Session.LoadRequired<Release>(deployment.ReleaseId);
            var project = Session.LoadRequired<Project>(release.ProjectId);
            var projectGroup = Session.LoadRequired<ProjectGroup>(project.ProjectGroupId);
            var environment = Session.LoadRequired<DeploymentEnvironment>(deployment.EnvironmentId);
            // The process comes from the snapshot id held by the release, so the deployment uses
            // the steps recorded with that release.
            var process = Session.LoadRequired<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);

            if (project.IsDisabled)
            {
                context.VetoResponse = ErrorResponse.BadRequest("This project is disabled, so it cannot be deployed. Please modify the project settings to re-enable the project and try again.");
                return;
            }

            // AfterStore reloads the project and process from these fields, so they must be set
            // here, before the deployment is stored.
            deployment.ProjectId = project.Id;
            deployment.ProjectGroupId = projectGroup.Id;
            deployment.DeploymentProcessId = release.ProjectDeploymentProcessSnapshotId;

            // Steps left after removing skipped ones; for example three actions with all three ids
            // skipped gives zero steps and a veto.
            var steps = process.AllActions.Where(a => !deployment.SkipActions.Contains(a.Id)).ToList();

            if (steps.Count == 0)
            {
                context.VetoResponse = ErrorResponse.BadRequest("At least one step must be enabled");
                return;
            }

            // Each skipped id is looked up in the process, and the first action that cannot be
            // skipped vetoes the request.
            foreach (var actionId in deployment.SkipActions)
            {
                var action = process.FindAction(actionId);
                if (!DeploymentActionRules.CanBeSkipped(action))
                {
                    context.VetoResponse = ErrorResponse.BadRequest(string.Format("The action '{0}' cannot be skipped.", action.Name));
                    return;
                }
            }

            // ValidateQueueTime returns true only after it has set a veto, so returning here
            // leaves that response in place.
            if (ValidateQueueTime(context, resource.QueueTime))
                return;

            // Deployments of this same release to this same environment; their names are the ones
            // the new name must not repeat.
            var priorDeployments = Session.Query<Deployment, DeploymentsIndex>()
                .Where(d => d.ReleaseId == release.Id && d.EnvironmentId == environment.Id)
                .WaitForAges()
                .FetchAllUnsynchronized();

            // The predicate tells the uniquifier whether a candidate name is already taken by one
            // of those prior deployments.
            deployment.Name = Uniquifier.UniquifyStringFriendly($"Deploy to {environment.Name}", s => priorDeployments.Any(p => p.Name == s));
        }

        protected override void AfterStore(Deployment deployment, DeploymentResource resource, ISpecialRuleContext context)
        {
            var project = Session.LoadRequired<Project>(deployment.ProjectId);
            var environment = Session.LoadRequired<DeploymentEnvironment>(deployment.EnvironmentId);
            var release = Session.LoadRequired<Release>(deployment.ReleaseId);
            var process = Session.LoadRequired<DeploymentProcess>(deployment.DeploymentProcessId);
            // All feeds are streamed here and used only by ValidateFeeds at the end.
            var feeds = Session.Advanced.StreamAll<Feed, Feed>(Session.Query<Feed, FeedsIndex>(), f => f);

            // Ids of enabled machines in the target environment, projected from the index and then
            // streamed and loaded as full machine documents.
            var enabledMachineIds = Session.Query<EnabledMachinesByEnvironment.Result, EnabledMachinesByEnvironment>()
                .AsProjection<EnabledMachinesByEnvironment.Result>()
                .WaitForAges()
                .Include(m => m.MachineId)
                .Where(m => m.EnvironmentId == environment.Id);

            var enabledMachineIdsList = Session.Advanced.StreamAll(enabledMachineIds, r => r.MachineId);

            var allMachinesInEnvironment = Session.LoadCurrent<Machine>(enabledMachineIdsList);

            var projectGroup = Session.Load<ProjectGroup>(project.ProjectGroupId);

            // A null or empty SpecificMachineIds means all enabled machines; otherwise only listed
            // ids are kept, so an environment with A, B, C and a list of B and X gives just B.
            var specificMachineFilteredMachineCollection = allMachinesInEnvironment;

            if(deployment.SpecificMachineIds != null && deployment.SpecificMachineIds.Count > 0)
                specificMachineFilteredMachineCollection = allMachinesInEnvironment.Where(m => deployment.SpecificMachineIds.Contains(m.Id)).ToList();

            // Union of the target roles of every step that is not skipped; a null SkipActions
            // counts as nothing skipped.
            var targetRoles = new ReferenceCollection();
            foreach (var action in process.AllActions)
            {
                //assert the step was included in the deployment
                if (deployment.SkipActions == null || !deployment.SkipActions.Contains(action.Id))
                    targetRoles.AddRange(process.GetTargetRoles(action.Id, Encryption));
            }

            // A machine is a target only if at least one of its roles is among those step roles.
            var machines = specificMachineFilteredMachineCollection.Where(m => m.Roles.Overlaps(targetRoles)).ToList();

            var incompatibleMachines = machines.Where(m => !m.IsCompatible).ToList();
            if (incompatibleMachines.Count > 0)
            {
                context.VetoResponse = ErrorResponse.BadRequest("One or more machines in the selected environment are running outdated versions of the Tentacle agent, and they must be upgraded before deployment can proceed. " +
                    "The following machines need to be upgraded: " + String.Join(", ", incompatibleMachines.Select(m => m.Name)));
                return;
            }

            // Despite its name this is the most recently assembled other release of the same
            // project, or null if there is none; it is passed to the manifest factory.
            var lastDeployment = Session.Query<Release, ReleasesIndex>()
                .Where(r => r.Id != release.Id && r.ProjectId == project.Id)
                .OrderByDescending(r => r.Assembled)
                .WaitForAges()
                .FirstOrDefault();

            // Machines with a blank Squid are left out, so they never count as duplicates;
            // machines A and B sharing a value appear in the message as "(A, B)".
            var duplicateSquids = machines.Where(m => !string.IsNullOrWhiteSpace(m.Squid))
                .GroupBy(m => m.Squid)
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicateSquids.Any())
            {
                context.VetoResponse = ErrorResponse.BadRequest("Pre-deployment validation failed, the following machines in the target environment are duplicates: "
                    + string.Join(", ", duplicateSquids.Select(g => "(" + string.Join(", ", g.Select(m => m.Name)) + ")"))
                    + ".");
                return;
            }

            // A null or empty environment list on the group permits every environment.
            if (projectGroup.EnvironmentIds != null
                && projectGroup.EnvironmentIds.Any()
                && !projectGroup.EnvironmentIds.Contains(environment.Id))
            {
                context.VetoResponse = ErrorResponse.BadRequest("Pre-deployment validation failed: the target environment is not permitted by the project's group.");
                return;
            }

            // Falls back to the keep-all policy when the group names no retention policy.
            var retentionPolicy = !string.IsNullOrWhiteSpace(projectGroup.RetentionPolicyId)
                ? Session.Load<RetentionPolicy>(projectGroup.RetentionPolicyId)
                : Session.Load<RetentionPolicy>(RetentionPolicy.KeepAllId);

            // Project variables and the variables of every library set snapshot on the release are
            // merged into two collections for the manifest.
            var projectVariableSet = new VariableCollection();
            projectVariableSet.Extend(Session.Load<VariableSet>(release.ProjectVariableSetSnapshotId).Variables);

            var libraryVariableSet = new VariableCollection();
            foreach (var set in release.LibraryVariableSetSnapshots)
            {
                var variableSet = Session.LoadRequired<VariableSet>(set.VariableSetSnapshotId);
                libraryVariableSet.Extend(variableSet.Variables);
            }

            // A request without a queue time is queued at the current UTC time.
            var queueTime = resource.QueueTime ?? Clock.GetUtcTime();

            var serverTask = new ServerTask(BuiltInTasks.Deploy.Name, $"Deploy {project.Name} release {release.Version} to {environment.Name}", queueTime);
            serverTask.Arguments.Add(BuiltInTasks.Deploy.Arguments.DeploymentId, deployment.Id);
            // Tag is the project id and environment id joined by a slash.
            serverTask.ConcurrencyTag = $"{project.Id}/{environment.Id}";
            // Grants DeploymentCreate scoped to this project and environment, with an empty second
            // permission list.
            serverTask.SaveExtendedPermissions(project.Id, environment.Id, new[] { Permission.DeploymentCreate }, new Permission[0]);
            Session.Store(serverTask);

            // Set after Session.Store because storing is what gives the task its id.
            deployment.TaskId = serverTask.Id;

            var currentUser = Session.LoadRequired<User>(OctopusPrincipal.Current.Id);

            var projectVariableSetSnapshot = Session.LoadRequired<VariableSet>(release.ProjectVariableSetSnapshotId);

            // Prompted values are matched from the request against the environment and both the
            // project snapshot and library variables.
            var promptedValues = PromptedValue.GetPromptedValues(resource, environment, projectVariableSetSnapshot, libraryVariableSet);

            //at this time, we only support required prompts
            var promptedWithoutValue = promptedValues
                .Where(e => e.Declaration.Prompt.Required && string.IsNullOrWhiteSpace(e.ProvidedValue))
                .ToList();

            if(promptedWithoutValue.Count > 0)
            {
                // One message per missing prompt, using its label when set and otherwise the
                // variable name.
                context.VetoResponse = ErrorResponse.BadRequest(promptedWithoutValue.Select(p => "Please provide a value for " +
                (string.IsNullOrWhiteSpace(p.Declaration.Prompt.Label) ? p.Declaration.Name : p.Declaration.Prompt.Label)).ToArray());

                return;
            }

            // Each prompted value with a non-blank input overwrites every manifest variable with
            // the same id; encrypted variables get ciphertext and the rest get cleartext, while
            // blank inputs leave the variable as built.
            var manifestVariables = DeploymentManifestFactory.CreateManifestVariables(Encryption, deployment, project, process, environment, release, serverTask, machines, retentionPolicy, projectGroup, currentUser, projectVariableSet, libraryVariableSet, lastDeployment);
            foreach (var pv in promptedValues)
            {
                var variables = manifestVariables.Where(v => v.Id == pv.Declaration.Id).ToList();
                if (!string.IsNullOrWhiteSpace(pv.ProvidedValue))
                {
                    foreach (var variable in variables)
                    {
                        if (variable.IsEncrypted)
                        {
                            variable.EncryptedValue = Encryption.StringToCiphertext(pv.ProvidedValue);
                        }
                        else
                        {
                            variable.CleartextValue = pv.ProvidedValue;
                        }
                    }
                }
            }

            // Stored under "variableset-" plus the deployment id, so each deployment owns exactly
            // one frozen manifest set, which the deployment then links to.
            var manifestVariableSet = new VariableSet {IsFrozen = true, OwnerId = deployment.Id, Variables = manifestVariables};
            Session.Store(manifestVariableSet, "variableset-" + manifestVariableSet.OwnerId);
            deployment.ManifestVariableSetId = manifestVariableSet.Id;

            if (!ValidateFeeds(process, manifestVariables, project, feeds))
            {
                context.VetoResponse = ErrorResponse.BadRequest("Pre-deployment validation failed: one or more feeds referenced by steps in this project no longer exist. You will need to create a new release.");
                return;
            }
        }

        /// <summary>
        /// Returns true when it has set a veto. A time 30 seconds ahead is under the one-minute
        /// margin and is refused; 15 days 2 hours ahead has Days 15 and is refused; 14 days 23
        /// hours has Days 14 and is allowed.
        /// </summary>
        private bool ValidateQueueTime(ISpecialRuleContext context, DateTimeOffset? queueTime)
        {
            if (queueTime == null) return false;

            var almostNow = new TimeSpan(0, 1, 0);

            var futureTime = queueTime.Value - Clock.GetUtcTime();

            if (futureTime < almostNow)
            {
                context.VetoResponse = ErrorResponse.BadRequest("Octopus Deploy is capable of many things, but not time travel. Please schedule your deployment to begin in the future.");
                return true;
            }

            if (futureTime.Days > 14)
            {
                context.VetoResponse = ErrorResponse.BadRequest("Deployments cannot be scheduled more than 14 days in advance.");
                return true;
            }

            return false;
        }

        // Validates that the feed referenced by each package step still exists.
        bool ValidateFeeds(DeploymentProcess process, VariableCollection variables, Project project, IEnumerable<Feed> feeds)
        {
            // For each package step, variables are applied with that step's action, project and
            // process scope, evaluated, and the step's feed id is read out.
            var feedIds = new List<string>();

            foreach (var action in process.GetPackageActions())
            {
                var target = variables.Apply(new Dictionary<ScopeField, ScopeValue>()
				{
					{ ScopeField.Action, new ScopeValue(action.Id) },
					{ ScopeField.Project, new ScopeValue(project.Id) },
					{ ScopeField.Process, new ScopeValue("True") }
				}, Encryption);

                target.Evaluate();

                feedIds.Add(target.Get(SpecialVariables.Action.Package.NuGetFeedId));
            }

            var feedList = feeds.Select(f => f.Id).ToList();
            // True when every collected feed id is among the existing feeds; a process with no
            // package steps passes.
            return !feedIds.Except(feedList).Any();
        }
    }
}
