/*
 * Marks a server task as incompatible with the V2 pipeline when its manifest variables enable the
 * bypass-deployment-mutex variable. The async entry point fetches the variable set and passes it
 * to the static DetectIncompatibilitiesFromVariables. That method classifies the variable as
 * unused, used and enabled, or used and disabled. Only the enabled case becomes an
 * incompatibility.
 */
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class BypassMutexV2CompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly BaseTagTesterFactory tagTesterFactory;

    /// <summary>
    /// Lists the single variable name this rule reads.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = [SpecialVariables.BypassDeploymentMutex];

    public BypassMutexV2CompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider, BaseTagTesterFactory tagTesterFactory)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.tagTesterFactory = tagTesterFactory;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var variableSetResource = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);

        // Without a manifest variable set there is nothing to inspect, so the task passes.
        if (variableSetResource == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        return DetectIncompatibilitiesFromVariables(variableSetResource.Variables, tagTesterFactory);
    }

    public static V2PipelineCompatibilityRuleResult DetectIncompatibilitiesFromVariables(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory)
    {
        var bypassMutexUsage = DetectBypassMutexUsage(variables, tagTesterFactory);
        
        return bypassMutexUsage switch
        {
            BypassMutexUsage.UsedAndEnabled =>  V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                IncompatibilityReason.Create(EEPSFeatures.BypassMutexVar, "Bypass deployment mutex is used and enabled: {DeploymentMutexUsage}", bypassMutexUsage)),
            BypassMutexUsage.UsedAndDisabled => V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
                [RuleInformation.Create(EEPSFeatures.BypassMutexVar, "Bypass deployment mutex is used and disabled: {DeploymentMutexUsage}", bypassMutexUsage)]),
            _ => V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound()
        };
    }

    private static BypassMutexUsage DetectBypassMutexUsage(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory)
    {
        // The match is on the exact name, and several entries with that name can exist.
        var bypassDeploymentMutexes = variables.Where(v => v.Name == SpecialVariables.BypassDeploymentMutex).ToList();
        
        if (bypassDeploymentMutexes.Count == 0)
        {
            return BypassMutexUsage.Unused;
        }
        
        // A single entry that evaluates true is enough. An entry that is unset or cannot be parsed
        // also counts as true. For example, one entry set false plus one unparseable entry gives
        // UsedAndEnabled.
        var isEnabled = bypassDeploymentMutexes.Any(v => v.EvaluateFlag(variables, tagTesterFactory, defaultIfUnsetOrCannotParse:true));
        
        return isEnabled ? BypassMutexUsage.UsedAndEnabled : BypassMutexUsage.UsedAndDisabled;
    }
    
    private enum BypassMutexUsage
    {
        Unused,
        UsedAndEnabled,
        UsedAndDisabled
    }

    public string RuleName()
    {
        return "BypassMutex";
    }
}
