/*
 * Collects information about tenant use in a server task for the V2 pipeline decision, without
 * ever reporting an incompatibility. It looks in three places in turn. The first is tenant special
 * variables present in the manifest under any scope. The second is the tenant on the task's
 * deployment or runbook run document. The third is tenant tags on the process's resolved actions.
 * Each hit adds one information entry, and every path returns a no-incompatibilities result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class TenantsV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// Tenant special variable names, looked up by key in the manifest's variable dictionary.
        /// </summary>
        public static readonly IReadOnlyList<string> VariablesCheckedByThisRule =
        [
            SpecialVariables.Deployment.Tenant.Id,
            SpecialVariables.Deployment.Tenant.Name,
            SpecialVariables.Deployment.Tenant.Slug,
            SpecialVariables.Deployment.Tenant.Tags
        ];

        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
        readonly IReadOnlyDocumentStore<Core.Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<Core.Model.Projects.RunbookRun, string> runbookRunDocumentStore;

        public TenantsV2PipelineCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            IReadOnlyDocumentStore<Core.Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<Core.Model.Projects.RunbookRun, string> runbookRunDocumentStore)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
        }
        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
            // Without a manifest the method returns before the document and process lookups, so no
            // tenant information is gathered at all.
            if (manifestVariableSet == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // Scope is ignored here, so a tenant variable scoped to any context still counts as
            // present.
            var allVariables = manifestVariableSet.AllVariablesRegardlessOfScope();
            var information = new List<RuleInformation>();
            
            information.AddRange(DetectIncompatibilitiesFromVariableNames(allVariables));

            // The deployment check and the runbook run check are independent. Each loads its own
            // document and adds an entry only when that document has a tenant set.
            if (serverTask.IsDeployment())
            {
                var deploymentId = serverTask.GetDeploymentId();
                var deployment = await deploymentDocumentStore.GetOrNullAsync(deploymentId, cancellationToken);
                // The property pattern also handles a missing document, because a null deployment
                // does not match.
                if (deployment is { TenantId: not null })
                {
                    information.Add(RuleInformation.Create(EEPSFeatures.Tenants, "The deployment is tenanted"));
                }
            }

            if (serverTask.IsRunbookRun())
            {
                var runbookRunId = serverTask.GetRunbookRunId();
                var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(runbookRunId, cancellationToken);
                if (runbookRun is { TenantId: not null })
                {
                    information.Add(RuleInformation.Create(EEPSFeatures.Tenants, "The runbook is tenanted"));
                }
            }

            var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            if (process != null)
            {
                // True when any resolved action carries at least one tenant tag.
                var hasActionsWithTags = process.GetAllResolvedActions().Any(action => action.TenantTags.Any());
                if (hasActionsWithTags)
                {
                    information.Add(RuleInformation.Create(EEPSFeatures.Tenants, "The process has actions with tenant tags"));
                }
            }

            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(information);
        }

        /// <summary>
        /// Generic over the value type, so any string-keyed dictionary can be checked. Example: a
        /// manifest holding the tenant Id and Name variables yields one entry that lists both
        /// names. A manifest with none of them yields an empty collection.
        /// </summary>
        public static IReadOnlyCollection<RuleInformation> DetectIncompatibilitiesFromVariableNames<T>(IReadOnlyDictionary<string, T> variables)
        {
            // Key matching follows the dictionary's own comparer.
            var presentVariables = VariablesCheckedByThisRule.Where(variables.ContainsKey).ToList();

            return presentVariables.Count == 0
                ? []
                : [RuleInformation.Create(EEPSFeatures.Tenants, "Tenant variables were found in manifest: {TenantVariables}", presentVariables)];
        }

        public string RuleName()
        {
            return "Tenants";
        }
    }
}
