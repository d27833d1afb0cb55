/*
 * Decides whether the targets a deployment process will execute on can be handled by the V2
 * pipeline. Of the execution-location rules here, it is the one that turns target findings into
 * incompatibility reasons. After loading the process, manifest and environment for a server task,
 * it asks the target finder for the targets executed on during the deployment. From those targets
 * it gathers up to two informational entries: one when any endpoint implements IRunsOnAWorker, and
 * one for the first target found using an OIDC account. The incompatibility reasons come from
 * EEPSSupportedMachineTypes, whose verdict takes three injected feature toggles, and both lists
 * are merged into one result at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules
{
    public class MayExecutedOnUnsupportedTargetsV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
    {
        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
        readonly EEPSTargetsForTaskFinder eepsTargetsForTaskFinder;
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        /// <summary>
        /// The three toggles are never read by this class itself; they are only handed to the
        /// machine-type check, which decides how offline drop and SSH targets are judged.
        /// </summary>
        readonly AllowOfflineDropOnResilientPipelineFeatureToggle allowOfflineDropOnResilientPipelineFeatureToggle;
        readonly AllowSshOnResilientPipelineFeatureToggle allowSshOnResilientPipelineFeatureToggle;
        readonly UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle;

        public MayExecutedOnUnsupportedTargetsV2PipelineCompatibilityRule(
            ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            EEPSTargetsForTaskFinder eepsTargetsForTaskFinder,
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            AllowOfflineDropOnResilientPipelineFeatureToggle allowOfflineDropOnResilientPipelineFeatureToggle,
            AllowSshOnResilientPipelineFeatureToggle allowSshOnResilientPipelineFeatureToggle,
            UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.eepsTargetsForTaskFinder = eepsTargetsForTaskFinder;
            this.accountDocumentStore = accountDocumentStore;
            this.allowOfflineDropOnResilientPipelineFeatureToggle = allowOfflineDropOnResilientPipelineFeatureToggle;
            this.allowSshOnResilientPipelineFeatureToggle = allowSshOnResilientPipelineFeatureToggle;
            this.useCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
        }

        public string RuleName()
        {
            return "ExecutesOnUnsupportedTargetTypes";
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            var manifest = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
            var environment = await compatibilityDetectorServerTaskDataProvider.GetEnvironment(serverTask, cancellationToken);

            return await DetectIncompatibilitiesWithV2Pipeline(process, manifest, environment, cancellationToken);
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(IProcess process, VariableSet manifest,
            DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
        {
            // A missing process or manifest means no targets can be resolved, so the result has
            // neither information nor reasons.
            if (process == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            if (manifest == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            var targets = await eepsTargetsForTaskFinder.TargetsExecutedOnForDeployment(environment, process, manifest, cancellationToken);
            var incompatibilityReasons = new List<IncompatibilityReason>();
            var featureInformation = new List<RuleInformation>();

            // Added at most once, however many targets run on a worker.
            if (targets.Any(target => target.Endpoint is IRunsOnAWorker))
            {
                featureInformation.Add(RuleInformation.Create(EEPSFeatures.TargetRunsOnWorker, "Process deploys to targets which always execute on a worker (IRunsOnAWorker)."));
            }

            // Lookups run sequentially and stop at the first OIDC target, so at most one OIDC
            // entry is added. For example, 10 targets whose second one uses OIDC cost two account
            // lookups.
            foreach (var target in targets)
            {
                if (await DoesTargetUseAnOidcAccount(target, cancellationToken))
                {
                    featureInformation.Add(RuleInformation.Create(EEPSFeatures.AccountsOidc, "Process deploys to targets which use an OIDC account."));
                    break;
                }
            }

            // The whole target list is judged here, independently of the informational entries
            // above, with the toggles passed through unchanged.
            var targetIncompatibilityReasons = await EEPSSupportedMachineTypes.CheckTargetCompatibilityWithV2(targets,
                allowOfflineDropOnResilientPipelineFeatureToggle, allowSshOnResilientPipelineFeatureToggle,
                useCommonOfflineDropFeatureToggle, cancellationToken);

            incompatibilityReasons.AddRange(targetIncompatibilityReasons);

            // Information is kept alongside any reasons, so a caller sees worker-hosted and OIDC
            // targets together with whatever the machine-type check flagged.
            return V2PipelineCompatibilityRuleResult.From(featureInformation, incompatibilityReasons);
        }

        /// <summary>
        /// Returns true only when the endpoint carries an account, its id is non-empty and the
        /// stored account's details are OpenID Connect. An endpoint with no account, an empty id,
        /// or an id whose document is missing all give false.
        /// </summary>
        async Task<bool> DoesTargetUseAnOidcAccount(DeploymentTarget target, CancellationToken cancellationToken)
        {
            if (target.Endpoint is not IEndpointWithAccount withAccount || string.IsNullOrEmpty(withAccount.AccountId))
            {
                return false;
            }

            var account = await accountDocumentStore.GetOrNullAsync(withAccount.AccountId, cancellationToken);
            return account?.Details is IOpenIdConnectAccountDetails;
        }
    }
}
