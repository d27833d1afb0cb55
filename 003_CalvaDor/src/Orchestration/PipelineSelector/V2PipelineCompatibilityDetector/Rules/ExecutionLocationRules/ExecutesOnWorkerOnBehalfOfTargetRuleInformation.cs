/*
 * Reports, for the V2 pipeline selector, steps that run on a worker on behalf of a deployment
 * target, as information only and never as incompatibilities. The data provider turns a server
 * task into its process, manifest variable set and environment, and the second overload asks the
 * target finder for the affected targets. From those targets it adds at most one entry when any
 * target uses an OIDC account, found through the account store. It adds one more entry that lists
 * the distinct machine types of targets whose endpoints implement IRunsOnAWorker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Model;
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
    public class ExecutesOnWorkerOnBehalfOfTargetRuleInformation : IV2PipelineCompatibilityRule
    {
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
        IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        EEPSTargetsForTaskFinder eepsTargetsForTaskFinder;

        public ExecutesOnWorkerOnBehalfOfTargetRuleInformation(
            ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            EEPSTargetsForTaskFinder eepsTargetsForTaskFinder)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.accountDocumentStore = accountDocumentStore;
            this.eepsTargetsForTaskFinder = eepsTargetsForTaskFinder;
        }

        public string RuleName()
        {
            return "ExecutesOnWorkerOnBehalfOfTargetIsUnsupported";
        }

        /// <summary>
        /// Loads the three inputs for the task one after another and delegates. A null process or
        /// manifest from the provider ends in an empty result in the overload below.
        /// </summary>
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
            // Without a process or manifest there are no steps to resolve targets from, so the
            // result is empty, without even informational entries.
            if (process == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            if (manifest == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            // The environment is passed to the finder without a null check.
            var hasTargetsWhichExecuteOnableWorker =
                await eepsTargetsForTaskFinder.TargetsOfStepsWhichExecuteOnAWorkerOnBehalfOfTheTarget(environment, process, manifest, cancellationToken);

            var info = new List<RuleInformation>();

            // Account lookups run one target at a time and the loop stops at the first OIDC match.
            // With targets A (no account), B (OIDC) and C (OIDC), only A and B are looked up and a
            // single entry is added.
            foreach (var target in hasTargetsWhichExecuteOnableWorker)
            {
                if (await DoesTargetUseAnOidcAccount(target, cancellationToken))
                {
                    var rule = RuleInformation.Create([EEPSFeatures.ExecutesOnWorkerOnBehalfOfTarget, EEPSFeatures.AccountsOidc], "Process executes on a worker on behalf of targets which use an OIDC account.");
                    info.Add(rule);
                    break;
                }
            }

            // This selection is independent of the OIDC check above, so one target can contribute
            // to both entries.
            var incompatibleTargets = hasTargetsWhichExecuteOnableWorker
                .Where(target => target.Endpoint is IRunsOnAWorker)
                .ToList();

            if (incompatibleTargets.Any())
            {
                // Collapses the targets to distinct machine types, so three targets of the same
                // type give one type in the message.
                var incompatibleMachineTypes = V2PipelineSupportedMachineTypes.ToDistinctMachineTypes(incompatibleTargets);

                // The distinct types are passed as the argument for the {MachineTypes} placeholder
                // in the message.
                var rule = RuleInformation.Create(EEPSFeatures.ExecutesOnWorkerOnBehalfOfTarget, "Process has steps which executed on a worker on behalf of targets that implement IRunsOnAWorker: of type: {MachineTypes}", incompatibleMachineTypes);
                info.Add(rule);
            }

            // Even with both entries present, the result carries no incompatibility; the findings
            // travel only as extra information.
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(info);
        }

        /// <summary>
        /// Returns true only when the endpoint carries an account, its id is non-empty and the
        /// stored account's details are OpenID Connect. An endpoint without an account, an empty
        /// id, or an id with no stored document all give false.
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
