/*
 * Records whether the bypass-deployment-mutex variable is set in a task's manifest variables and
 * whether it is on. The variables are sorted into one of three states, and the two "used" states
 * each map to an information entry. No path reports an incompatibility. A missing variable set
 * gives an empty result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class BypassMutexV2InformationRule(
    ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
    BaseTagTesterFactory tagTesterFactory) : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Name of the special variable this rule inspects; the detection below matches variables by
    /// this same name.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = new[]
    {
        SpecialVariables.BypassDeploymentMutex
    };

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(Core.Model.ServerTasks.ServerTask serverTask, CancellationToken cancellationToken)
    {
        var variableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);

        if (variableSet == null)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return DetectIncompatibilitiesFromVariables(variableSet.Variables, tagTesterFactory);
    }

    public static V2PipelineCompatibilityRuleResult DetectIncompatibilitiesFromVariables(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory)
    {
        // The classification is done first, and the switch below only maps each state to a result.
        var result = DetectBypassMutexUsage(variables, tagTesterFactory);

        switch (result)
        {
            case BypassMutexUsage.UsedAndEnabled:
                // The usage state is passed as the argument for the message placeholder, so the
                // entry carries the enum value.
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound([
                    RuleInformation.Create(EEPSFeatures.BypassMutexVar, "Bypass deployment mutex is used and enabled: {DeploymentMutexUsage}", result)
                ]);
            case BypassMutexUsage.UsedAndDisabled:
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound([
                    RuleInformation.Create(EEPSFeatures.BypassMutexVar, "Bypass deployment mutex is used and disabled: {DeploymentMutexUsage}", result)
                ]);
            // Reached for Unused, giving a result with no information entry.
            default:
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
    }

    static BypassMutexUsage DetectBypassMutexUsage(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory)
    {
        // Exact, case-sensitive match on the name; every scoped value of the variable is kept.
        var bypassMutexVariables = variables.Where(v => v.Name == SpecialVariables.BypassDeploymentMutex).ToList();

        if (bypassMutexVariables.Count == 0)
            return BypassMutexUsage.Unused;

        // One value that evaluates to true is enough for "enabled"; for example, scoped values
        // False and True give UsedAndEnabled, and only all-false gives UsedAndDisabled.
        if (!bypassMutexVariables.Any(v => v.EvaluateFlag(variables, tagTesterFactory, true)))
            return BypassMutexUsage.UsedAndDisabled;

        return BypassMutexUsage.UsedAndEnabled;
    }

    public string RuleName() => "BypassMutex";

    /// <summary>
    /// Three-way outcome of the scan; only the two used states produce information entries.
    /// </summary>
    private enum BypassMutexUsage
    {
        Unused,
        UsedAndEnabled,
        UsedAndDisabled
    }
}
