/*
 * Records whether a deployment process uses the Kubernetes agent, either as a target that steps
 * execute on or as a worker in the default pool resolved for the process. The data provider loads
 * the inputs from the server task, then two helpers each ask a finder: the target finder for the
 * targets executed on, and the worker finder for the default pool and its workers. Each path
 * returns a result with no incompatibilities; only the informational message differs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules
{
    public class KubernetesTargetsCompatibilityRule : IV2PipelineCompatibilityRule
    {
        EEPSTargetsForTaskFinder eepsTargetsForTaskFinder;
        EEPSWorkerFinder eepsWorkerFinder;
        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

        public KubernetesTargetsCompatibilityRule(
            EEPSTargetsForTaskFinder eepsTargetsForTaskFinder,
            EEPSWorkerFinder eepsWorkerFinder,
            ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider)
        {
            this.eepsTargetsForTaskFinder = eepsTargetsForTaskFinder;
            this.eepsWorkerFinder = eepsWorkerFinder;
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        }

        public string RuleName()
        {
            return "KubernetesTargetsCompatibilityRule";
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
            // A missing process or manifest gives an empty result rather than the "does not use"
            // entry.
            if (manifest == null || process == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            // The worker check is awaited before the target check, and both always run; neither
            // result cuts the other short.
            var hasWorkersWithAgent = await IsAnyStepUsingKubernetesAgentWorker(process, manifest, environment, cancellationToken);
            var hasTargetsWithAgent = await IsAnyStepUsingKubernetesAgentTarget(process, manifest, environment, cancellationToken);

            // Either source is enough. A process with an agent worker but only non-agent targets
            // still reports that it uses the agent.
            if (!hasTargetsWithAgent && !hasWorkersWithAgent)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(EEPSFeatures.UsesKubernetesAgent, "Process does not use Kubernetes Agent"));
            }

            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(EEPSFeatures.UsesKubernetesAgent, "Process uses Kubernetes Agent"));
        }

        /// <summary>
        /// True when any target the finder says executes deployment steps has a
        /// KubernetesTentacleEndpoint; an empty target list gives false.
        /// </summary>
        async Task<bool> IsAnyStepUsingKubernetesAgentTarget(IProcess process, VariableSet manifest,
            DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
        {
            if (process == null || manifest == null)
            {
                return false;
            }

            var targetsWhichWillExecuteDeploymentSteps = await eepsTargetsForTaskFinder.TargetsExecutedOnForDeployment(environment, process, manifest, cancellationToken);
            return targetsWhichWillExecuteDeploymentSteps.Any(target => target.Endpoint is KubernetesTentacleEndpoint);
        }

        /// <summary>
        /// Looks only at the default pool the finder resolves for the process. When no pool is
        /// found the answer is false, whereas the unsupported-workers rule reports a missing pool
        /// as an incompatibility.
        /// </summary>
        async Task<bool> IsAnyStepUsingKubernetesAgentWorker(IProcess process, VariableSet manifest,
            DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
        {
            if (process == null || manifest == null)
            {
                return false;
            }

            var defaultPool = await eepsWorkerFinder
                                    .GetDefaultPoolAndWorkersForProcess(
                                        process, manifest, environment, cancellationToken);

            if (defaultPool == null)
            {
                return false;
            }

            // A pool with no workers gives false.
            return defaultPool
                   .Workers
                   .Any(w => w.Endpoint is KubernetesTentacleEndpoint);
        }
    }
}
