/*
 * Wraps one planned action together with the execution plan it belongs to, and gives task code a
 * view of the deployment manifest, process and acquired artifacts scoped to that action. Every
 * manifest, process and package property is read through the plan on each access rather than
 * cached. Variables can be read in masked or unmasked form, and writes (output variables, global
 * variables, skip status) go into the plan's manifest. PersistManifestVariables then copies the
 * manifest's variables into the stored variable set. Retention-policy and offline-artifact
 * planning are handed on to the planner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Configuration;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Security;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model;
using DeploymentManifest = CalvaDor.ExecutionsV2.Model.DeploymentManifest;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Observability;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class ActionCommand
    {
        /// <summary>
        /// Used only by PlanRetentionPolicy and PlanOfflineArtifactCollection.
        /// </summary>
        readonly BaseExecutionPlanner planner;
        /// <summary>
        /// Holds all state this command reads and writes; the expression-bodied properties below
        /// re-read it each time, so they reflect the plan's current manifest and acquired-artifact
        /// state.
        /// </summary>
        readonly ExecutionPlan plan;

        public ActionCommand(PlannedAction action, ExecutionPlan plan, BaseExecutionPlanner planner)
        {
            this.planner = planner;
            this.plan = plan;
            Action = action;
        }

        public PlannedAction Action { get; }
        public IExecution Deployment => plan.Execution;
        public DeploymentConnectivityPolicy ConnectivityPolicy => plan.ConnectivityPolicy;
        public DeploymentEnvironmentId ParentEnvironmentId => plan.Environment.ParentEnvironmentId;
        ExecutionsV2.Model.Process.ExecutionProcess Process => plan.Process;
        DeploymentManifest DeploymentManifest => plan.Manifest;
        AcquiredArtifactMap AcquiredPackages => plan.State.AcquiredPackages;
        AcquiredArtifactMap AcquiredGitResourceMap => plan.State.AcquiredGitResources;

        public ActionCustomProperties? CustomProperties
        { 
            get
            {
                // A planned action created on behalf of another one uses the triggering action's
                // custom properties, so the lookup prefers TriggeringActionId and falls back to
                // the action's own id.
                var actionId = Action.TriggeringActionId ?? Action.ActionId;
                var process = Process;
                var action =process.FindAction(actionId);
                // Null when the process has no action with that id.
                return action?.CustomProperties;
            }
        }

        public TargetManifest GetTargetManifest(
            BaseTagTesterFactory tagTesterFactory,
            ITaskLog taskLog,
            ExecutionsDeploymentTarget? deploymentTarget = null)
        {
            // The target manifest is built first because the conflict logging below reads its
            // variables to decide whether the warning is suppressed.
            var targetManifest = DeploymentManifest
                .GetTargetManifest(Action, deploymentTarget, Process, tagTesterFactory);

            LogUserVariableNamesThatOverrideNonUserActionVariables(Action, deploymentTarget, targetManifest, tagTesterFactory, taskLog);

            return targetManifest;
        }

        /// <summary>
        /// Untenanted deployments yield null; otherwise the manifest's tenant id is paired with its
        /// tenant tags.
        /// </summary>
        public TenantTags? GetTenantTags() =>
            DeploymentManifest.TenantId is null ? null : new TenantTags(DeploymentManifest.TenantId, DeploymentManifest.TenantTags);

        public VariableCollection GetVariables(
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsDeploymentTarget? deploymentTarget = null)
        {
            return DeploymentManifest.GetTargetVariables(tagTesterFactory, Action, deploymentTarget, Process);
        }

        public Octostache.VariableDictionary EvaluateVariables(BaseTagTesterFactory tagTesterFactory,
            ExecutionsDeploymentTarget? deploymentTarget = null)
        {
            // We only use EvaluateVariables to write to the task log, which can only see masked variables.
            return DeploymentManifest.GetMaskedVariableDefinitions(tagTesterFactory, Action, deploymentTarget, Process);
        }

        /// <summary>
        /// Unlike EvaluateVariables, this returns unmasked definitions, so its result must not
        /// reach the task log.
        /// </summary>
        public Octostache.VariableDictionary DangerousSensitiveValueExposingEvaluateVariables(
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsDeploymentTarget? deploymentTarget = null)
        {

            return DeploymentManifest.GetVariableDefinitions(tagTesterFactory, Action, deploymentTarget, Process);
        }

        public Exception StoreOutputVariables(IEnumerable<OutputVariable> output, BaseTagTesterFactory tagTesterFactory, ITaskLog taskLog, ExecutionsDeploymentTarget? executionsDeploymentTarget = null)
        {
            // Output variables are written before the action-evaluated variables are recomputed,
            // so that recomputation can see the new outputs.
            taskLog.Verbose("Updating manifest with output variables");
            DeploymentManifest.UpdateWithOutputVariables(Action, output, executionsDeploymentTarget);
            taskLog.Verbose("Updating manifest with action evaluated variables");
            // Returns whatever the manifest's evaluated-variable update returns; no exception is
            // thrown from here.
            return DeploymentManifest.UpdateWithActionEvaluatedVariables(Action, tagTesterFactory, executionsDeploymentTarget, Process);
        }

        public void ReplaceGlobalVariables(IReadOnlyCollection<VariableDeclaration> variables)
        {
            DeploymentManifest.ReplaceGlobalVariables(variables);
        }

        public void ReplaceGlobalVariable(string name, string value, bool isSensitive = false, ScopeSpecification? scope = null)
        {
            DeploymentManifest.ReplaceGlobalVariable(name, value, isSensitive, scope);
        }

        /// <summary>
        /// Forwarded with isSensitive ahead of updateCurrentValue, which is the manifest method's
        /// parameter order.
        /// </summary>
        public void AddOrUpdateGlobalVariable(string name, string value, Func<string, string> updateCurrentValue, bool isSensitive = false, ScopeSpecification? scope = null)
        {
            DeploymentManifest.AddOrUpdateGlobalVariable(name, value, isSensitive, updateCurrentValue, scope);
        }

        public void SetActionSkipStatus(string name)
        {
            DeploymentManifest.SetActionSkipStatus(name);
        }

        public ExecutionsV2.Model.Planning.StoredPackage? GetServerPackage()
        {
            // Regular packages are checked before Git resources, and the first default match wins;
            // null when neither map has one for this action.
            if (AcquiredPackages.TryGetDefaultPackageForAction(Action.ActionId, out var package)) return package;
            if (AcquiredGitResourceMap.TryGetDefaultPackageForAction(Action.ActionId, out package)) return package;
            return null;
        }

        public ExecutionsV2.Model.Planning.StagedPackage? GetStagedPackage(MachineId machineId)
        {
            // Same lookup order as GetServerPackage, but keyed by machine as well, giving the copy
            // staged on that target.
            if (AcquiredPackages.TryGetDefaultPackageForAction(Action.ActionId, machineId.Value, out var package)) return package;
            if (AcquiredGitResourceMap.TryGetDefaultPackageForAction(Action.ActionId, machineId.Value, out package)) return package;
            return null;
        }

        public IEnumerable<PackageAcquisitionInformation> GetPackageAcquisitionInformation(MachineId? machineId = null)
        {
            // A null machineId is passed straight through to both maps; Git resource entries are
            // appended after package entries, and the sequence is built lazily.
            var packageInformation = AcquiredPackages.GetPackageAcquisitionInformationForAction(Action.ActionId, machineId?.Value);
            packageInformation = packageInformation.Concat(AcquiredGitResourceMap.GetPackageAcquisitionInformationForAction(Action.ActionId, machineId?.Value));
            return packageInformation;
        }

        public async Task PersistManifestVariables(IWriteQueryExecutor transaction, OctopusDbContext dbContext, CancellationToken cancellationToken)
        {
            // Does nothing when the execution has no manifest variable set id, or when no stored
            // set exists for that id.
            if (Deployment.ManifestVariableSetId is not null)
            {
                var variableSet =
                    await dbContext.FindAsync<VariableSet>(new VariableSetDatabaseId(Deployment.ManifestVariableSetId), cancellationToken);
                if (variableSet is not null)
                {
                    // The stored set's variables are replaced wholesale with the manifest's, and
                    // the change goes through the caller's transaction rather than being saved
                    // here.
                    variableSet.ReplaceAllVariables(DeploymentManifest.Variables);
                    transaction.Update(variableSet);
                }
            }
        }

        void LogUserVariableNamesThatOverrideNonUserActionVariables(
            PlannedAction action,
            ExecutionsDeploymentTarget? deploymentTarget,
            TargetManifest targetManifest,
            BaseTagTesterFactory tagTesterFactory,
            ITaskLog taskLog)
        {
            var conflictingUserPropertyNames = DeploymentManifest.GetUserVariableNamesThatOverrideNonUserActionVariables(tagTesterFactory, action, deploymentTarget);

            // Nothing is logged when no project variable overrides a step variable.
            if (conflictingUserPropertyNames.None())
                return;

            // The flag defaults to false, so the conflict is a warning unless the suppress
            // variable is set in the target manifest.
            var suppressWarning = targetManifest.GetVariables()
                .GetFlag(SpecialVariables.SuppressDuplicateVariableWarning, false);

            // Conflicting names are comma-joined, e.g. "A, B".
            var printedVariableNames = string.Join(", ", conflictingUserPropertyNames);
            const string docs = "UserVariablesOverridingStepVariables";
                
            var message =
                $"You have defined variables either on this project or in a variable set used by this project that override the values entered in the setup of this step. " +
                $"The most likely cause is that you are using a step template or process template that has variables with the same name in its definition. We recommend either adding a prefix to your step template or process template variables, or changing the names of the variables on your project. " +
                $"The conflicting variables are '{printedVariableNames}'. For more information, see {Octopus.Shared.Links.OctoLink.Create(docs)}.";

            // When suppressed, the same message is logged at verbose level without the hint about
            // how to suppress it.
            if (suppressWarning)
            {
                taskLog.Verbose(message);
            }
            else
            {
                taskLog.Warn(message +
                             $"{Environment.NewLine}" +
                             $"To log this warning as verbose instead, add the '{SpecialVariables.SuppressDuplicateVariableWarning}' variable to your project with a value of 'true'.");
            }
        }

        public bool RequiresRetentionPolicyPlanning(ExecutionsDeploymentTarget? deploymentTarget, IActionAndTargetScopedVariables variablesSnapshot)
            => Action.RequiresRetentionPolicyPlanning(deploymentTarget, variablesSnapshot);

        /// <summary>
        /// Requires a non-null deploymentTarget, since its Id is read with the null-forgiving
        /// operator.
        /// </summary>
        public async Task<KnownExecutionError?> PlanRetentionPolicy(
            ExecutionsDeploymentTarget? deploymentTarget,
            BaseTagTesterFactory tagTesterFactory,
            ITaskLog taskLogRoot,
            ITaskLog taskLogForTarget,
            IExecutionCancellation executionCancellation)
        {
            taskLogForTarget.Verbose("Planning retention policy");
            // Masked variables are enough here because only the retention policy set value is
            // read.
            var evaluatedVariables = EvaluateVariables(tagTesterFactory, deploymentTarget);
            var retentionPolicySet = evaluatedVariables.Get(SpecialVariables.RetentionPolicySet);

            var currentMachineId = deploymentTarget!.Id;
            // The single policy set value is wrapped in a one-item list for the planner, which
            // decides whether retention is needed on this machine.
            return await planner.RetentionRequired(currentMachineId, new List<string> { retentionPolicySet }, taskLogRoot, executionCancellation);
        }

        public async Task<KnownExecutionError?> PlanOfflineArtifactCollection(ExecutionsDeploymentTarget? deploymentTarget, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            // Also requires a non-null deploymentTarget.
            return await planner.AddCollectOfflineDropAsArtifactStepIfRequired(deploymentTarget!.Id, taskLog, executionCancellation);
        }

        public void VerboseLogPathsForPackagesReferencedByActionFromDeploymentManifest(
            TargetManifest targetManifestScopedToAction,
            ExecutionsDeploymentTarget? inContextOf,
            string machineName,
            ILogger logger)
        {
            // Package names come from the action-scoped target manifest, but the OriginalPath
            // variables are searched across the whole deployment manifest, so every scoped
            // candidate is logged along with its scope and rank.
            foreach (var packageName in GetPackagesForActionFromVariables(targetManifestScopedToAction.VariableCollection))
                foreach (var variable in DeploymentManifest.Variables.Where(c =>
                             c.Name == SpecialVariables.Action.Packages.OriginalPath(packageName)))
                {
                    logger.Verbose(
                        "Deployment manifest package found: {DeploymentId}, {ActionId}, {PackageName}, {MachineName} ({InContextOf}), {PackagePath}, {Scope}, {ScopeRank}",
                        plan.Execution.Id, Action.ActionId, packageName, machineName, inContextOf?.Name, variable.Value,
                        variable.Scope.ToString(), variable.Scope.Rank());
                }
        }

        public void VerboseLogPathsForPackagesReferencedByActionFromTargetManifest(
            TargetManifest targetManifestScopedToAction,
            ExecutionsDeploymentTarget? inContextOf,
            string machineName,
            ILogger logger)
        {
            // Same package names as the deployment-manifest variant, but it searches only the
            // target manifest's variables, so the two logs can be compared to see which candidates
            // survived scoping.
            foreach (var packageName in GetPackagesForActionFromVariables(targetManifestScopedToAction.VariableCollection))
                foreach (var variable in targetManifestScopedToAction.VariableCollection.Where(c =>
                             c.Name == SpecialVariables.Action.Packages.OriginalPath(packageName)))
                {
                    logger.Verbose(
                        "Target manifest package found: {DeploymentId}, {ActionId}, {PackageName}, {MachineName} ({InContextOf}), {PackagePath}, {Scope}, {ScopeRank}",
                        plan.Execution.Id, Action.ActionId, packageName, machineName, inContextOf?.Name, variable.Value,
                        variable.Scope.ToString(), variable.Scope.Rank());
                }
        }

        /// <summary>
        /// Extracts the distinct package names referenced by the collection's variable names.
        /// </summary>
        static IEnumerable<string> GetPackagesForActionFromVariables(VariableCollection targetManifestScopedToAction)
        {
            var packageStart = $"{SpecialVariables.Action.Packages.PackageCollection}[";
            // The name is cut at the first "]" and the collection prefix is removed, e.g.
            // "<prefix>[web].OriginalPath" becomes "web". Empty names such as "[]" are dropped,
            // and Distinct merges the several variables that share one package.
            return targetManifestScopedToAction.Select(v => v.Name)
                .Where(n => n.StartsWith(packageStart))
                .Select(n => n.Substring(0, n.IndexOf("]", StringComparison.OrdinalIgnoreCase))
                    .Replace(packageStart, string.Empty))
                .Where(n =>
                    !string.IsNullOrWhiteSpace(n)).Distinct();
        }
    }
}
