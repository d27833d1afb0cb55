/*
 * Judges whether a deployment or runbook-run server task can run on the V2 pipeline by loading its
 * deployment, release, process, environment, runbook and snapshot documents and reporting what it
 * cannot handle. Each loading step reports direct blockers, such as change request settings or
 * step package versions and inputs, and adds the variable names it accounts for to one shared,
 * case-insensitive ignore set. Only after that set is filled are the manifest variables scanned.
 * Each key the known-variable detector recognises that is missing from the set, both by exact name
 * and by its generated pattern, becomes an incompatibility reason. Machine targeting is reported
 * only as information.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;
using RuleInformation = CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.RuleInformation;
using OctopusVariablesKnownSpecialVariables = Octopus.Variables.Special.SpecialVariables;
using CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables = CalvaDor.Extensibility.JiraServiceManagementIntegration.SpecialVariables;
using CalvaDorExtensibilityServiceNowIntegrationSpecialVariables = CalvaDor.Extensibility.ServiceNowIntegration.SpecialVariables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules
{
    /// <summary>
    /// Instances hold only read-only stores and the detector, so all per-check state lives in the
    /// set and lists created inside DetectIncompatibilitiesWithV2Pipeline and is not shared between
    /// calls.
    /// </summary>
    public class RejectDeploymentsWeDontUnderstand : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// The stores are only read by this class, through GetAsync and GetOrNullAsync.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        /// <summary>
        /// Looked up by the deployment's DeploymentProcessId wrapped in
        /// DeploymentProcessDatabaseId, so it returns the process recorded for that deployment.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        private readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        /// <summary>
        /// Looked up by the run's FrozenRunbookProcessId, giving the process stored with that run.
        /// </summary>
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        /// <summary>
        /// Decides which manifest variable keys count as known for the resolved actions; only keys
        /// it calls known can raise an incompatibility.
        /// </summary>
        private readonly IKnownVariableDetector knownVariable;

        /// <summary>
        /// Only stores its dependencies; no document is read until a task is checked.
        /// </summary>
        public RejectDeploymentsWeDontUnderstand(
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IKnownVariableDetector knownVariable)
        {
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.knownVariable = knownVariable;
        }

        /// <summary>
        /// Uses nameof so the reported rule name follows any rename of the class.
        /// </summary>
        public string RuleName()
        {
            return nameof(RejectDeploymentsWeDontUnderstand);
        }

        /// <summary>
        /// The deployment and runbook branches are separate if blocks sharing one ignore set, and a
        /// task matching neither returns empty lists. Inside each branch the order matters: every
        /// helper that widens the ignore set runs before
        /// ManifestVariablesContainsElementsWeDontUnderstand, because a name added after the
        /// manifest scan would no longer exempt a manifest variable.
        /// </summary>
        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            // Collected across every helper and returned as the blocking reasons.
            var incompatibilityReasons = new List<IncompatibilityReason>();
            // Collected from the targeting checks and returned as non-blocking information.
            var ruleInformation = new List<RuleInformation>();
            // OrdinalIgnoreCase means a manifest key that differs from an ignored name only in
            // letter case is still skipped. The set is passed by reference to every helper below,
            // and each one adds to it as a side effect.
            var variablesWeNoLongerNeedToCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (serverTask.IsDeployment())
            {
                var deploymentId = serverTask.GetDeploymentId();
                var deployment = await deploymentDocumentStore.GetOrNullAsync(deploymentId, cancellationToken);
                // A missing deployment ends the check at once with an empty reason array through
                // IncompatibilitiesFound, so no release, process or manifest lookup runs after
                // this return.
                if (deployment == null)
                    return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(Array.Empty<IncompatibilityReason>());

                // Machine and target tag filters come back as rule information, while change
                // request settings come back as incompatibilities.
                var (deploymentIncompatibilities, deploymentRuleInfo) = DeploymentContainsElementsWeDontUnderstand(deployment, variablesWeNoLongerNeedToCheck);
                incompatibilityReasons.AddRange(deploymentIncompatibilities);
                ruleInformation.AddRange(deploymentRuleInfo);

                // The release is passed on to the process check so each action can ignore the
                // names for the package versions and Git resources this release selected.
                var release = await releaseDocumentStore.GetAsync(deployment.ReleaseId, cancellationToken);
                incompatibilityReasons.AddRange(ReleaseContainsElementsWeDontUnderstand(release, variablesWeNoLongerNeedToCheck));

                var deploymentProcess = await snapshotDeploymentProcessDocumentStore.GetAsync(new DeploymentProcessDatabaseId(deployment.DeploymentProcessId), cancellationToken);
                incompatibilityReasons.AddRange(ProcessContainsElementsWeDontUnderstand(deploymentProcess, release, variablesWeNoLongerNeedToCheck));

                // Loaded here but used only after the environment names and the extra ignored
                // names are added, so those names also exempt manifest variables.
                var manifestVariables = await variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(deployment.ManifestVariableSetId), cancellationToken);

                var environment = await environmentDocumentStore.GetAsync(deployment.EnvironmentId.Value, cancellationToken);
                incompatibilityReasons.AddRange(EnvironmentContainsElementsWeDontUnderstand(environment, variablesWeNoLongerNeedToCheck));

                // Adds project, space, task, web link, retention, previous-release and
                // change-request integration names that are not tied to any single document loaded
                // above.
                variablesWeNoLongerNeedToCheck.AddRange(OtherIgnoredDeploymentManifestVariables());

                // Actions are resolved from the same process walked above, so the detector judges
                // keys against the same actions whose names were added to the ignore set.
                var (variableSetIncompatibilities, variableSetRuleInfo) = ManifestVariablesContainsElementsWeDontUnderstand(manifestVariables, deploymentProcess.GetAllResolvedActions().ToList(),
                    variablesWeNoLongerNeedToCheck, knownVariable);
                incompatibilityReasons.AddRange(variableSetIncompatibilities);
                ruleInformation.AddRange(variableSetRuleInfo);
            }

            // Tested on its own rather than as an else of the deployment branch, and it fills the
            // same ignore set from the runbook documents.
            if (serverTask.IsRunbookRun())
            {
                var runbookRun = await runbookRunDocumentStore.GetAsync(serverTask.GetRunbookRunId(), cancellationToken);

                // The run document itself yields only information about machine filters; no
                // incompatibility comes from it.
                var runbookRunRuleInfo = RunbookRunContainsElementsWeDontUnderstand(runbookRun, variablesWeNoLongerNeedToCheck);
                ruleInformation.AddRange(runbookRunRuleInfo);

                // The frozen process id is wrapped in RunbookProcessDatabaseId to match the
                // store's key type.
                var process = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbookRun.FrozenRunbookProcessId), cancellationToken);
                // A runbook run has no release, so null is passed here. Per-action package and Git
                // names are added later by OtherRunbookRunVariablesToIgnore from the snapshot
                // instead.
                incompatibilityReasons.AddRange(ProcessContainsElementsWeDontUnderstand(process, null, variablesWeNoLongerNeedToCheck));

                var environment = await environmentDocumentStore.GetAsync(runbookRun.EnvironmentId.Value, cancellationToken);
                incompatibilityReasons.AddRange(EnvironmentContainsElementsWeDontUnderstand(environment, variablesWeNoLongerNeedToCheck));

                // Same extra names as in the deployment branch, added before the snapshot and
                // manifest steps that follow.
                variablesWeNoLongerNeedToCheck.AddRange(OtherIgnoredDeploymentManifestVariables());

                // The snapshot supplies the selected package versions and Git resources that a
                // release supplies for a deployment.
                var runbookSnapshot = await runbookSnapshotDocumentStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
                incompatibilityReasons.AddRange(OtherRunbookRunVariablesToIgnore(process, runbookSnapshot, variablesWeNoLongerNeedToCheck));

                // When the run has no manifest variable set, no manifest variable is checked and
                // only the reasons gathered so far are returned.
                if (runbookRun.ManifestVariableSetId != null)
                {
                    var manifestVariables = await variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(runbookRun.ManifestVariableSetId), cancellationToken);

                    // Judged against the runbook process's resolved actions, the same actions
                    // whose names were ignored above.
                    var (variableSetIncompatibilities, variableSetRuleInfo) = ManifestVariablesContainsElementsWeDontUnderstand(manifestVariables, process.GetAllResolvedActions().ToList(),
                        variablesWeNoLongerNeedToCheck, knownVariable);
                    incompatibilityReasons.AddRange(variableSetIncompatibilities);
                    ruleInformation.AddRange(variableSetRuleInfo);
                }
            }

            // ToArray copies the lists, so the result does not share the lists this method filled.
            return new V2PipelineCompatibilityRuleResult(ruleInformation.ToArray(), incompatibilityReasons.ToArray());
        }

        /// <summary>
        /// Adds the four environment names to the ignore set and returns an empty list; it never
        /// reports a reason.
        /// </summary>
        private IEnumerable<IncompatibilityReason> EnvironmentContainsElementsWeDontUnderstand(DeploymentEnvironmentBase environment, HashSet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Environment.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Environment.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Environment.Slug);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Environment.SortOrder);

            return incompatibilityReasons;
        }

        /// <summary>
        /// Each targeting filter on the deployment adds a rule information entry but never an
        /// incompatibility, and its matching variable name is ignored whether or not the filter is
        /// set. Only non-empty ChangeRequestSettings produces a blocking reason here.
        /// </summary>
        private (List<IncompatibilityReason>, List<RuleInformation>) DeploymentContainsElementsWeDontUnderstand(Deployment deployment, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();
            var ruleInformation = new List<RuleInformation>();

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.Created);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.CreatedUtc);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.ForcePackageDownload);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.Comments);

            if (deployment.SpecificMachineIds.Any())
                ruleInformation.Add(RuleInformation.Create("SpecificMachineIds contains values on the deployment"));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.SpecificMachines);

            if (deployment.ExcludedMachineIds.Any())
                ruleInformation.Add(RuleInformation.Create("ExcludedMachineIds contains values on the deployment"));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.ExcludedMachines);

            if (deployment.SpecificTargetTagIds.Any())
                ruleInformation.Add(RuleInformation.Create("SpecificTargetTagIds contains values on the deployment"));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.SpecificTargetTagIds);

            if (deployment.SpecificTargetTagIds.Any())
                ruleInformation.Add(RuleInformation.Create("SpecificTargetTagNames contains values on the deployment"));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.SpecificTargetTagNames);

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RetentionPolicyDaysToKeep);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RetentionPolicyItemsToKeep);

            // The null-conditional call compared with true treats a null settings collection the
            // same as an empty one, so neither adds a reason.
            if (deployment.ChangeRequestSettings?.Any() == true)
            {
                incompatibilityReasons.Add(IncompatibilityReason.Create("ChangeRequestSettings contains values on the deployment"));
            }

            // Work item, build information and change names are ignored regardless of the
            // deployment's contents.
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.WorkItems);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.PackageBuildInformation);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.PackageBuildMetadata);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.Changes);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.ChangesMarkdown);

            return (incompatibilityReasons, ruleInformation);
        }

        /// <summary>
        /// Static, so it needs no instance. It only ignores release identity and Git reference
        /// names and never reports a reason, so the returned list is always empty.
        /// </summary>
        public static IEnumerable<IncompatibilityReason> ReleaseContainsElementsWeDontUnderstand(Release release, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Number);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Created);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.CreatedUtc);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Notes);

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Project.Git.BasePath);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Git.CommitHash);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Git.Ref);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Git.BranchName);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Release.Git.TagName);

            return incompatibilityReasons;
        }

        /// <summary>
        /// Adds the unindexed step names once, then lets each resolved step add its own indexed
        /// names and report action-level blockers. Reasons from all steps are concatenated in step
        /// order.
        /// </summary>
        private IEnumerable<IncompatibilityReason> ProcessContainsElementsWeDontUnderstand(IProcess process, Release? release, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();

            AddVariablesToIgnoreForAllSteps(variablesWeNoLongerNeedToCheck);

            foreach (var step in process.GetResolvedSteps())
            {
                incompatibilityReasons.AddRange(StepContainsElementsWeDontUnderstand(step, release, variablesWeNoLongerNeedToCheck));
            }

            return incompatibilityReasons;
        }

        private static void AddVariablesToIgnoreForAllSteps(ISet<string> variablesWeNoLongerNeedToCheck)
        {
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Step.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Step.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Step.Number);
        }

        /// <summary>
        /// For a step named Deploy, step id and step name are ignored both in the form indexed by
        /// Deploy and in the wildcard-indexed form, so manifest keys using either index are
        /// skipped.
        /// </summary>
        public static IEnumerable<IncompatibilityReason> StepContainsElementsWeDontUnderstand(DeploymentStep step, Release? release, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexStepVariableByKey(OctopusVariablesKnownSpecialVariables.Step.Id, step.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexStepVariableByKey(OctopusVariablesKnownSpecialVariables.Step.Id, "*"));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexStepVariableByKey(OctopusVariablesKnownSpecialVariables.Step.Name, step.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexStepVariableByKey(OctopusVariablesKnownSpecialVariables.Step.Name, "*"));

            AddVariablesToIgnoreForAllActions(variablesWeNoLongerNeedToCheck);
            // Blockers from each action pass unchanged into this step's list.
            foreach (var action in step.Actions)
            {
                incompatibilityReasons.AddRange(ActionContainsElementsWeDontUnderstand(action, release, variablesWeNoLongerNeedToCheck));
            }

            // Each shared ignored name is added plain, wildcard-indexed and indexed by this step's
            // name, which gives three forms per name.
            foreach (var knownAndIgnoredVariable in KnownAndIgnoredVariables.VariablesToIgnore)
            {
                variablesWeNoLongerNeedToCheck.Add(knownAndIgnoredVariable);
                variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexStepVariableByKey(knownAndIgnoredVariable, "*"));
                variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexStepVariableByKey(knownAndIgnoredVariable, step.Name));
            }


            return incompatibilityReasons;
        }

        /// <summary>
        /// Unindexed action names, added once per step. Later calls add nothing new because the set
        /// keeps one copy of each name.
        /// </summary>
        private static void AddVariablesToIgnoreForAllActions(ISet<string> variablesWeNoLongerNeedToCheck)
        {
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.RunOnServer);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.IsSkipped);

            variablesWeNoLongerNeedToCheck.Add(KnownVariables.Action.Script.Syntax);
            variablesWeNoLongerNeedToCheck.Add(KnownVariables.Action.Script.ScriptBody);
            variablesWeNoLongerNeedToCheck.Add(KnownVariables.Action.Script.ScriptFileName);
            variablesWeNoLongerNeedToCheck.Add(KnownVariables.Action.Script.ScriptParameters);
            variablesWeNoLongerNeedToCheck.Add(KnownVariables.Action.Script.ScriptSource);
            variablesWeNoLongerNeedToCheck.Add(KnownVariables.Action.Script.ScriptFileName);
            // A bare literal key; AddVariablesToIgnoreForScriptExecutions also adds its per-action
            // indexed form.
            variablesWeNoLongerNeedToCheck.Add("Inline");
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.SkipDeploymentJournal);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Number);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.StepName);

            variablesWeNoLongerNeedToCheck.Add("Octopus.StepPackages.StepExecutorInputs");

            // Also adds every name in KnownAndIgnoredVariables.VariablesToIgnore in its unindexed
            // form.
            variablesWeNoLongerNeedToCheck.AddRange(KnownAndIgnoredVariables.VariablesToIgnore);
        }

        /// <summary>
        /// Two properties make an action incompatible on their own: an assigned step package
        /// version and non-null step package inputs. An action with both yields two reasons. All
        /// other work here only widens the ignore set.
        /// </summary>
        private static IEnumerable<IncompatibilityReason> ActionContainsElementsWeDontUnderstand(DeploymentAction action, Release? release, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Id, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Name, action.Name));
            AddVariablesToIgnoreForScriptExecutions(action, variablesWeNoLongerNeedToCheck);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.IsSkipped, action.Name));

            // Package and Git names are added only when a release is given. For runbook runs,
            // OtherRunbookRunVariablesToIgnore calls the same helpers with the snapshot.
            if (release != null)
            {
                // Nulls are filtered out so each remaining selection has a package reference name
                // to build names from.
                AddVariablesToIgnoreForPackages(release.GetSelectedPackageVersions(action).WhereNotNull() ?? Array.Empty<PackageStepVersion>(), action, variablesWeNoLongerNeedToCheck);
                var selectedGitResources = release.GetSelectedGitResourceReferences(action).WhereNotNull();
                VariablesToIgnoreForGitResources(action, variablesWeNoLongerNeedToCheck, selectedGitResources);
            }

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.StepName, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Number, action.Name));

            if (action.StepPackageVersion != null)
            {
                incompatibilityReasons.Add(IncompatibilityReason.Create("Action has step package version assigned."));
            }

            if (action.Inputs != null)
            {
                incompatibilityReasons.Add(IncompatibilityReason.Create("Action has step package inputs assigned."));
            }

            // Every shared ignored name is also added indexed by this action's name and by the
            // wildcard.
            foreach (var knownAndIgnoredVariable in KnownAndIgnoredVariables.VariablesToIgnore)
            {
                variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(knownAndIgnoredVariable, action.Name));
                variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(knownAndIgnoredVariable, "*"));
            }

            return incompatibilityReasons;
        }

        /// <summary>
        /// When the action has a script syntax property, its value is converted to ScriptSyntax to
        /// choose the syntax-specific script body name, which is ignored too.
        /// </summary>
        private static void AddVariablesToIgnoreForScriptExecutions(DeploymentAction action, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            if (action.Properties.TryGetValue(KnownVariables.Action.Script.Syntax, out var syntaxProperty))
            {
                var scriptBodyVariable = KnownVariables.Action.Script.ScriptBodyBySyntax(syntaxProperty.Value.ToEnum<ScriptSyntax>());
                variablesWeNoLongerNeedToCheck.Add(scriptBodyVariable);
            }

            // These per-action indexed script names are added whether or not the syntax property
            // exists.
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(KnownVariables.Action.Script.Syntax, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(KnownVariables.Action.Script.ScriptBody, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(KnownVariables.Action.Script.ScriptFileName, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(KnownVariables.Action.Script.ScriptParameters, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(KnownVariables.Action.Script.ScriptSource, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey("Inline", action.Name));
        }

        /// <summary>
        /// The repository source and path-filter names are ignored for every action passed in, even
        /// one that selects no Git resource. Names specific to a resource come only from the
        /// selections.
        /// </summary>
        private static void VariablesToIgnoreForGitResources(
            DeploymentAction action,
            ISet<string> variablesWeNoLongerNeedToCheck,
            IEnumerable<GitResourceStepReference> selectedGitResources)
        {
            var actionSpecificVariables = new List<string>
            {
                OctopusVariablesKnownSpecialVariables.Action.GitRepository.Source.Name,
                OctopusVariablesKnownSpecialVariables.Action.GitRepository.FilePathFilters
            };

            foreach (var variable in actionSpecificVariables)
            {
                variablesWeNoLongerNeedToCheck.Add(variable);
                variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(variable, action.Name));
                variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(variable, "*"));
            }

            foreach (var selectedGitResource in selectedGitResources)
            {
                var gitResourceReferenceName = selectedGitResource.GitResourceReferenceName;

                // Each name is added plain, indexed by the action and indexed by the wildcard. The
                // wildcard-built entries are the same for every resource, and the set collapses
                // the repeats.
                foreach (var gitResource in new List<string>
                         {
                             OctopusVariablesKnownSpecialVariables.Action.GitResource.CommitHash,
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.Prefix(gitResourceReferenceName),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.RepositoryUrl(gitResourceReferenceName),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.CommitHash(gitResourceReferenceName),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.ExtractedPath(gitResourceReferenceName),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.OriginalPath(gitResourceReferenceName),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.Prefix("*"),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.RepositoryUrl("*"),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.CommitHash("*"),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.ExtractedPath("*"),
                             OctopusVariablesKnownSpecialVariables.Action.GitResources.OriginalPath("*")
                         })
                {
                    variablesWeNoLongerNeedToCheck.Add(gitResource);
                    variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(gitResource, action.Name));
                    variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(gitResource, "*"));
                }

                // Each property key of the Git dependency with this reference name is appended
                // with a dot to that reference's prefix. Only the plain form is added here, unlike
                // package property names, which are also indexed.
                foreach (var key in action.GitDependencies.GetByName(gitResourceReferenceName).Properties.Keys)
                {
                    var variable = OctopusVariablesKnownSpecialVariables.Action.GitResources.Prefix(gitResourceReferenceName) + "." + key;
                    variablesWeNoLongerNeedToCheck.Add(variable);
                }
            }
        }

        /// <summary>
        /// Wildcard package names are added even when no package is selected. For each selection,
        /// the action's package with the same reference name supplies property keys, and each key
        /// is ignored under both the real reference name and the wildcard one.
        /// </summary>
        private static void AddVariablesToIgnoreForPackages(IEnumerable<PackageStepVersion> selectedPackageVersions, DeploymentAction action, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            PackageReferenceVariablesToIgnore("*", "*", variablesWeNoLongerNeedToCheck);
            foreach (var selectedPackageVersion in selectedPackageVersions)
            {
                var packageFromAction = action.Packages.GetByName(selectedPackageVersion.PackageReferenceName);
                PackageReferenceVariablesToIgnore(selectedPackageVersion.PackageReferenceName, action.Name, variablesWeNoLongerNeedToCheck);

                // Packages whose Properties is null add no property-based names.
                if (packageFromAction.Properties is { } properties)
                {
                    foreach (var key in properties.Keys)
                    {
                        KeyedByPropertiesPackageReferenceVariablesToIgnore(action, variablesWeNoLongerNeedToCheck, selectedPackageVersion.PackageReferenceName, key);
                        KeyedByPropertiesPackageReferenceVariablesToIgnore(action, variablesWeNoLongerNeedToCheck, "*", key);
                    }
                }
            }
        }

        /// <summary>
        /// Adds four package names (version, id, feed and original path) for the reference, each
        /// plain and indexed by the action name. Called with the wildcard for both arguments, it
        /// covers wildcard references.
        /// </summary>
        private static void PackageReferenceVariablesToIgnore(string packageReferenceName, string actionName, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Packages.PackageVersion(packageReferenceName));
            variablesWeNoLongerNeedToCheck.Add(
                OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Packages.PackageVersion(packageReferenceName), actionName));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Packages.PackageId(packageReferenceName));
            variablesWeNoLongerNeedToCheck.Add(
                OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Packages.PackageId(packageReferenceName), actionName));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Packages.FeedId(packageReferenceName));
            variablesWeNoLongerNeedToCheck.Add(
                OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Packages.FeedId(packageReferenceName), actionName));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Packages.OriginalPath(packageReferenceName));
            variablesWeNoLongerNeedToCheck.Add(
                OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(OctopusVariablesKnownSpecialVariables.Action.Packages.OriginalPath(packageReferenceName), actionName));
        }

        private static void KeyedByPropertiesPackageReferenceVariablesToIgnore(DeploymentAction action, ISet<string> variablesWeNoLongerNeedToCheck, string packageReferenceName, string key)
        {
            // The property key is appended with a dot to the package prefix, and the result is
            // added plain, indexed by this action and wildcard-indexed, which gives three entries
            // per key.
            var variable = OctopusVariablesKnownSpecialVariables.Action.Packages.Prefix(packageReferenceName) + "." + key;
            variablesWeNoLongerNeedToCheck.Add(variable);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(variable, action.Name));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.IndexActionVariableByKey(variable, "*"));
        }

        /// <summary>
        /// Builds a new list on each call, with names for feature toggles, the agent path, project,
        /// space, task, channel, web links, archive limits, the creator, previous and current
        /// releases, retention and both change-request integrations.
        /// </summary>
        private static List<string> OtherIgnoredDeploymentManifestVariables()
        {
            var ignored = new List<string>();
            ignored.Add(OctopusVariablesKnownSpecialVariables.EnabledFeatureToggles);
            ignored.Add(OctopusVariablesKnownSpecialVariables.FeatureToggles.ClientIdentifier);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Agent.ProgramDirectoryPath);
            ignored.Add(ScriptFunctionContribution.ScriptFunctionRegistrationsContributor.OctopusSashimiScriptFunctionsRegistration);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Project.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Project.Name);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Project.Slug);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ProjectGroup.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ProjectGroup.Name);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ProjectGroup.Slug);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Space.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Space.Name);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ServerTask.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ServerTask.Name);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ServerTask.QueueTime);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ServerTask.QueueTimeExpiry);
            // Task argument names are written as literal strings, one for each task kind this rule
            // handles.
            ignored.Add("Octopus.Task.Argument[DeploymentId]");
            ignored.Add("Octopus.Task.Argument[RunbookRunId]");
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.Channel.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.Channel.Name);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.BaseUrl);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.ServerUri);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.ProjectLink);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.DeploymentLink);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.ReleaseLink);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.RunbookSnapshotLink);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Web.RunbookRunLink);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Calamari.ArchiveLimits.Enabled);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Calamari.ArchiveLimits.MetricsEnabled);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Calamari.ArchiveLimits.MaximumCompressionRatio);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Calamari.ArchiveLimits.MaximumUncompressedSize);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Deployment.CreatedBy.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Deployment.CreatedBy.Username);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Deployment.CreatedBy.DisplayName);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Deployment.CreatedBy.EmailAddress);

            ignored.Add(OctopusVariablesKnownSpecialVariables.RetentionPolicySet);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Deployment.PreviousSuccessful.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.Previous.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.Previous.Number);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.PreviousForEnvironment.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.PreviousForEnvironment.Number);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.CurrentForEnvironment.Id);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Release.CurrentForEnvironment.Number);

            ignored.Add(KnownVariables.Action.UseBundledTooling);
            ignored.Add(OctopusVariablesKnownSpecialVariables.Tentacle.CurrentDeployment.RetentionPolicySubset);

            ignored.Add(OctopusVariablesKnownSpecialVariables.Action.DeployRelease.IsChildDeployment);
            ignored.Add(OctopusVariablesKnownSpecialVariables.ServerTask.ConcurrencyTag);

            // Only the variable names are listed here; for each integration, a manifest key with
            // one of these names is skipped rather than reported.
            ignored.AddRange(new[]
            {
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ChangeRequestNumber,
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ChangeRequestId,
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ConnectionParameters.Id,
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ConnectionParameters.Name,
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ConnectionParameters.BaseUrl,
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ConnectionParameters.Username,
                CalvaDorExtensibilityJiraServiceManagementIntegrationSpecialVariables.ConnectionParameters.Token
            });
            ignored.AddRange(new[]
            {
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ChangeRequestNumber,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ChangeRequestId,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.BaseUrl,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.Id,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.Name,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.OAuthClientId,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.OauthClientSecret,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.Username,
                CalvaDorExtensibilityServiceNowIntegrationSpecialVariables.ConnectionParameters.Password
            });

            return ignored;
        }

        /// <summary>
        /// Scans every variable regardless of scope. A key raises a reason only when the detector
        /// calls it known for these actions and neither the key nor its generated pattern is in the
        /// ignore set. Reasons are collected by pattern, so keys sharing one pattern yield one
        /// reason. The second tuple item is always an empty list.
        /// </summary>
        public static (List<IncompatibilityReason>, List<RuleInformation>) ManifestVariablesContainsElementsWeDontUnderstand(
            VariableSet variableSet,
            List<DeploymentAction> deploymentActions,
            HashSet<string> variablesWeNoLongerNeedToCheck,
            IKnownVariableDetector knownVariable)
        {
            var variables = variableSet.AllVariablesRegardlessOfScope();
            // Uses the default comparer, unlike the case-insensitive ignore set, so patterns that
            // differ only in letter case would give separate reasons.
            var knownInUseVariablesWhichWillRaiseAnIncompatibility = new HashSet<string>();

            foreach (var unScopedVariable in variables)
            {
                var isKnownVariable = knownVariable.IsKnownVariable(unScopedVariable.Key, deploymentActions);
                var variablePattern = VariablePatternGenerator.GetVariablePattern(unScopedVariable.Key);
                // Checking the pattern as well lets one ignored pattern cover every concrete key
                // that maps to it.
                var skipVariable = variablesWeNoLongerNeedToCheck.Contains(unScopedVariable.Key) || variablesWeNoLongerNeedToCheck.Contains(variablePattern);

                if (isKnownVariable && !skipVariable)
                {
                    knownInUseVariablesWhichWillRaiseAnIncompatibility.Add(variablePattern);
                }
            }

            return (
                LimitReasons(CreateIncompatibilityReasonsFromKnownVariables(knownInUseVariablesWhichWillRaiseAnIncompatibility)),
                new List<RuleInformation>());
        }

        private static List<IncompatibilityReason> CreateIncompatibilityReasonsFromKnownVariables(HashSet<string> knownInUseVariablesWhichWillRaiseAnIncompatibility)
        {
            var list = new List<IncompatibilityReason>();
            foreach (var fullVariableName in knownInUseVariablesWhichWillRaiseAnIncompatibility)
            {
                // The template's two placeholders are filled with the pattern and the fixed word
                // known.
                list.Add(IncompatibilityReason.Create("Manifest variable {ManifestVariableKey} is set, is {IsKnownManifestVariableKey} and is causing this deployment to be incompatible", fullVariableName, "known"));
            }

            return list;
        }

        /// <summary>
        /// Caps the reasons at 1000. With 1200 reasons, Take keeps the first 1000 and the count
        /// mismatch adds one summary reason, giving 1001. With exactly 1000, the counts match and
        /// nothing is added.
        /// </summary>
        private static List<IncompatibilityReason> LimitReasons(List<IncompatibilityReason> list)
        {
            var limit = list.Take(1000).ToList();

            if (limit.Count != list.Count)
            {
                limit.Add(IncompatibilityReason.Create("Too many known and not ignored manifest variables."));
            }

            return limit;
        }

        private static List<RuleInformation> LimitRuleInformation(List<RuleInformation> list)
        {
            var limit = list.Take(1000).ToList();

            if (limit.Count != list.Count)
            {
                limit.Add(RuleInformation.Create("Too many known and ignored manifest variables, information might be incomplete."));
            }

            return limit;
        }

        /// <summary>
        /// Runbook counterpart of the deployment helper. It ignores runbook, snapshot and run names
        /// along with the retention and Git reference names, and it reports machine filters only as
        /// information, never as incompatibilities.
        /// </summary>
        public static List<RuleInformation> RunbookRunContainsElementsWeDontUnderstand(RunbookRun runbookRun, ISet<string> variablesWeNoLongerNeedToCheck)
        {
            var informational = new List<RuleInformation>();

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Runbook.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.Notes);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.Previous.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.Previous.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.PreviousForEnvironment.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.PreviousForEnvironment.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.CurrentForEnvironment.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookSnapshot.CurrentForEnvironment.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.PreviousSuccessful.Id);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Created);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.CreatedUtc);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Runbook.Name);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.ForcePackageDownload);
            // The deployment force-download name is ignored along with the run's own name, so a
            // runbook manifest carrying either one is skipped.
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.ForcePackageDownload);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Comments);

            if (runbookRun.SpecificMachineIds.Any())
                informational.Add(RuleInformation.Create("SpecificMachineIds contains values on the runbook run"));
            // The machine filter names under Deployment are ignored for runbook runs too.
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.SpecificMachines);

            if (runbookRun.ExcludedMachineIds.Any())
                informational.Add(RuleInformation.Create("ExcludedMachineIds contains values on the runbook run"));
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Deployment.ExcludedMachines);

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RetentionPolicyDaysToKeep);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RetentionPolicyItemsToKeep);

            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Project.Git.BasePath);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Git.CommitHash);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Git.Ref);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Git.BranchName);
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.RunbookRun.Git.TagName);

            return informational;
        }

        /// <summary>
        /// Uses the snapshot's selected package versions and Git resources for each resolved
        /// action, as the release does for deployments in ActionContainsElementsWeDontUnderstand.
        /// It never adds a reason, so the returned list is always empty.
        /// </summary>
        private IEnumerable<IncompatibilityReason> OtherRunbookRunVariablesToIgnore(RunbookProcess process, RunbookSnapshot snapshot, HashSet<string> variablesWeNoLongerNeedToCheck)
        {
            var incompatibilityReasons = new List<IncompatibilityReason>();
            foreach (var action in process.GetAllResolvedActions())
            {
                // Nulls are filtered out so each remaining selection has a package reference name.
                var selectedPackageVersions = snapshot.GetSelectedPackageVersions(action).WhereNotNull() ?? Array.Empty<PackageStepVersion>();
                AddVariablesToIgnoreForPackages(selectedPackageVersions, action, variablesWeNoLongerNeedToCheck);
                var gitResources = snapshot.GetSelectedGitResourceReferences(action).WhereNotNull();
                VariablesToIgnoreForGitResources(action, variablesWeNoLongerNeedToCheck, gitResources);
            }

            // Added once after the loop, however many actions were processed.
            variablesWeNoLongerNeedToCheck.Add(OctopusVariablesKnownSpecialVariables.Action.Package.SkipIfAlreadyInstalled);

            return incompatibilityReasons;
        }
    }
}
