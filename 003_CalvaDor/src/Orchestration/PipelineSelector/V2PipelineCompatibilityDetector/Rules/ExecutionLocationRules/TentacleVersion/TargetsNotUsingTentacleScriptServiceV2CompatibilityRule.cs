/*
 * Reports deployment targets whose Tentacle may not support ScriptServiceV2, but only for
 * processes that RunsOnTargetV2PipelineRuleInformation finds running on targets. When that holds,
 * it loads every deployment target, not only the ones the process deploys to. It passes them to
 * the shared extension with the label "target". Findings are attached as information to a result
 * that reports no incompatibilities, so they never block the V2 pipeline.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules.TentacleVersion;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules.TentacleVersion;

public class TargetsNotUsingTentacleScriptServiceV2CompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

    public TargetsNotUsingTentacleScriptServiceV2CompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider, 
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore) 
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
    }

    public string RuleName()
    {
        return "DeploymentTargetsNotUsingScriptServiceV2";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process is null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // - If the process runs on a target, make sure this process is compatible.
        var processRunsOnTarget = RunsOnTargetV2PipelineRuleInformation.DetectTargetFeatures(process).Any();
        // Any detected feature counts, including the on-behalf feature. A step with target roles
        // whose actions all run on a worker therefore still triggers the target scan.
        if (!processRunsOnTarget)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // Every target is loaded into a list through the full table cache; the version filtering
        // happens afterwards in memory.
        var allTargets = await deploymentTargetDocumentStore
            .WithFullTableCache("FTC used for speed")
            .Query()
            .ToListAsync(cancellationToken);

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
            MachinesNotSupportingScriptServiceV2Extensions
                .SelectInformationWhereMachineMayNotSupportScriptServiceV2(allTargets, "target"));
    }
}
