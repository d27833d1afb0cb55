/*
 * Decides whether a deployment or runbook run has too much concurrency for the V2 pipeline by
 * merging two checks. The target check, unless a feature toggle allows unlimited targets, asks the
 * data provider for the machines deployed to by a most recent similar successful task and flags
 * more than 100. The parallelism check takes the highest value set for the action and
 * package-acquire max-parallelism variables and flags any value above a threshold from a provider,
 * unless a second toggle turns that check into information only. The results of both checks are
 * combined into a single result with Merge.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

public class HighConcurrencyV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    readonly IMaxConcurrentActionsThresholdProvider maxConcurrentActionsThresholdProvider;
    readonly BaseTagTesterFactory tagTesterFactory;
    /// <summary>
    /// When enabled, this toggle skips the target-count check entirely.
    /// </summary>
    readonly EepsAllowUnlimitedTargetsOnV2PipelineFeatureToggle allowUnlimitedTargetsOnV2PipelineFeatureToggle;
    /// <summary>
    /// When enabled, this toggle turns any set max-parallelism value into information, whatever the
    /// threshold.
    /// </summary>
    readonly EepsDisableMaxParallelismVariablesRuleFeatureToggle eepsDisableMaxParallelismVariablesRuleFeatureToggle;
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

    public HighConcurrencyV2PipelineCompatibilityRule(IMaxConcurrentActionsThresholdProvider maxConcurrentActionsThresholdProvider,
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        BaseTagTesterFactory tagTesterFactory,
        EepsAllowUnlimitedTargetsOnV2PipelineFeatureToggle allowUnlimitedTargetsOnV2PipelineFeatureToggle,
        EepsDisableMaxParallelismVariablesRuleFeatureToggle eepsDisableMaxParallelismVariablesRuleFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.maxConcurrentActionsThresholdProvider = maxConcurrentActionsThresholdProvider;
        this.tagTesterFactory = tagTesterFactory;
        this.allowUnlimitedTargetsOnV2PipelineFeatureToggle = allowUnlimitedTargetsOnV2PipelineFeatureToggle;
        this.eepsDisableMaxParallelismVariablesRuleFeatureToggle = eepsDisableMaxParallelismVariablesRuleFeatureToggle;
    }

    public string RuleName()
    {
        // This fixed name is reported, not the class name.
        return "HighConcurrency";
    }
    
    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // The variable set is loaded before the target check. Both checks always run, so the
        // merged result can hold an incompatibility from either one or from both.
        var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
        var numberOfTargetsRuleResult = await CheckForHighNumberOfTargets(serverTask, cancellationToken);
        var maxParallelismRuleResult = await CheckForHighMaxParallelism(manifestVariableSet, cancellationToken);
        return V2PipelineCompatibilityRuleResult.Merge(numberOfTargetsRuleResult, maxParallelismRuleResult);
    }

    async Task<V2PipelineCompatibilityRuleResult> CheckForHighNumberOfTargets(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // The toggle is checked before the machine lookup, so when it is enabled the provider is
        // not asked for previous machines.
        var unlimitedTargetsOnV2PipelineIsEnabled = await allowUnlimitedTargetsOnV2PipelineFeatureToggle.IsEnabled(cancellationToken);
        if (unlimitedTargetsOnV2PipelineIsEnabled)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // Only the machine collection is used, and its count is compared with the limit.
        var (deploymentTargetsInvolved, _) = await compatibilityDetectorServerTaskDataProvider.DeployedToMachineIdsOfMostRecentSuccessfulSimilarTask(serverTask, cancellationToken);
        var targetCount = deploymentTargetsInvolved.Count;
        // Deployments and runbook runs use the same limit and differ only in wording. Other task
        // kinds get an empty result after the lookup.
        if (serverTask.IsDeployment())
        {
            return CheckForHighNumberOfTargetsForDeployment(targetCount);
        }

        if (serverTask.IsRunbookRun())
        {
            return CheckForHighNumberOfTargetsForRunbookRun(targetCount);
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    V2PipelineCompatibilityRuleResult CheckForHighNumberOfTargetsForDeployment(int targetCount)
    {
        const int maxTargetCount = 100;
        // The limit is strict: 100 targets pass, while 101 targets are an incompatibility.
        if (targetCount > maxTargetCount)
        {
            var incompatibilityReason = IncompatibilityReason.Create(EEPSSafetyNets.SafetyNetsHighTargetCount,
                "Number of targets ({TargetCount}) in previous deployments is greater exceeds threshold ({ThresholdValue})",
                targetCount, maxTargetCount);
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(incompatibilityReason);
        }

        var ruleInformation = RuleInformation.Create(EEPSSafetyNets.SafetyNetsHighTargetCount,
            "Number of targets ({TargetCount}) in previous deployments does not exceed threshold ({ThresholdValue})",
            targetCount, maxTargetCount);
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
    }

    V2PipelineCompatibilityRuleResult CheckForHighNumberOfTargetsForRunbookRun(int targetCount)
    {
        const int maxTargetCount = 100;
        // Same strict limit as for deployments: 100 passes and 101 is flagged.
        if (targetCount > maxTargetCount)
        {
            var incompatibilityReason = IncompatibilityReason.Create(EEPSSafetyNets.SafetyNetsHighTargetCount,
                "Number of targets ({TargetCount}) in previous runbook runs exceeds threshold ({ThresholdValue})",
                targetCount, maxTargetCount);
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(incompatibilityReason);
        }

        var ruleInformation = RuleInformation.Create(EEPSSafetyNets.SafetyNetsHighTargetCount,
            "Number of targets ({TargetCount}) in previous runbook runs does not exceeds threshold ({ThresholdValue})",
            targetCount, maxTargetCount);
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
    }

    async Task<V2PipelineCompatibilityRuleResult> CheckForHighMaxParallelism(VariableSet variableSet, CancellationToken cancellationToken)
    {
        // A missing variable set returns no entries at all, not even the "not set" information for
        // either variable.
        if (variableSet == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var variables = variableSet.Variables;
        var allVariables = variableSet.AllVariablesRegardlessOfScope();
        // Action parallelism is checked before package acquisition, and each check returns its own
        // result for the merge.
        var actionParallelismRuleResult = await CheckMaxParallelismVariable(allVariables, SpecialVariables.Action.MaxParallelism, variables, cancellationToken);
        var acquirePackagesParallelismRuleResult = await CheckMaxParallelismVariable(allVariables, SpecialVariables.Acquire.MaxParallelism, variables, cancellationToken);
        return V2PipelineCompatibilityRuleResult.Merge(actionParallelismRuleResult, acquirePackagesParallelismRuleResult);
    }

    async Task<V2PipelineCompatibilityRuleResult> CheckMaxParallelismVariable(Dictionary<string, List<VariableDeclaration>> variableLookup, string variableName, ReadOnlyVariableCollection variables, CancellationToken cancellationToken)
    {
        // A null result means the variable is not set, which is reported as information.
        var highActionMaxParallelismValue = variableLookup.HighestIntValue(variableName, variables, tagTesterFactory, int.MaxValue);

        if (highActionMaxParallelismValue is null)
        {
            var ruleInformation = RuleInformation.Create(EEPSSafetyNets.SafetyNetsHighMaxParallelism, "{VariableName} variable is not set", variableName);
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
        }
        
        // The threshold is fetched before the toggle is checked, even though the toggle path does
        // not use it.
        var maxParallelismThreshold = await maxConcurrentActionsThresholdProvider.GetMaxConcurrentActionsThreshold(cancellationToken);
        var highActionMaxParallelismToggleIsEnabled = await eepsDisableMaxParallelismVariablesRuleFeatureToggle.IsEnabled(cancellationToken);
        if (highActionMaxParallelismToggleIsEnabled)
        {
            var ruleInformation = RuleInformation.Create(EEPSSafetyNets.SafetyNetsHighMaxParallelism, "{VariableName} variable is set to {VariableValue}", variableName, highActionMaxParallelismValue);
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
        }

        // The comparison is inclusive. Example: with a threshold of 10, a value of 10 passes and
        // 11 is an incompatibility.
        if (highActionMaxParallelismValue <= maxParallelismThreshold)
        {
            var ruleInformation = RuleInformation.Create(EEPSSafetyNets.SafetyNetsHighMaxParallelism, "{VariableName} variable is set to {VariableValue}, which does not exceed threshold ({ThresholdValue})", variableName, highActionMaxParallelismValue, maxParallelismThreshold);
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
        }

        var reason = IncompatibilityReason.Create(EEPSSafetyNets.SafetyNetsHighMaxParallelism, 
            "{VariableName} variable is set to {VariableValue}, which is greater than the threshold ({ThresholdValue})", 
            variableName, highActionMaxParallelismValue, maxParallelismThreshold);
        return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(reason);
    }
}
