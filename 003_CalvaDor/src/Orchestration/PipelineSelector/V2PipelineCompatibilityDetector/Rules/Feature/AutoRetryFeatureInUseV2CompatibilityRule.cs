/*
 * Reports, as information only, whether auto retry is in use for a task. The instance method
 * fetches the task's manifest variable set and process, then hands the variables and every
 * resolved action to the static check. The static check finds the maximum-count variables that
 * match those actions, evaluates them, and records information when the largest count is not zero.
 * No path returns an incompatibility.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class AutoRetryFeatureInUseV2CompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider, BaseTagTesterFactory tagTesterFactory)
    : IV2PipelineCompatibilityRule
{
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = new[]
    {
        SpecialVariables.Action.AutoRetry.MaximumCount, SpecialVariables.Action.AutoRetry.CurrentCount, SpecialVariables.Action.AutoRetry.MinimumBackoff
    };

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(Core.Model.ServerTasks.ServerTask serverTask, CancellationToken cancellationToken)
    {
        var variableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);

        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);

        // If either the variable set or the process is missing, nothing can be matched, so an
        // empty result is returned.
        if (variableSet == null || process == null)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return DetectIncompatibilitiesFromVariables(variableSet.Variables, tagTesterFactory, process.GetAllResolvedActions().ToArray());
    }

    public static V2PipelineCompatibilityRuleResult DetectIncompatibilitiesFromVariables(ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory, Core.Model.Projects.DeploymentAction[] actions)
    {
        var autoRetryMaximumCountMatcher = new KnownVariableDetector([SpecialVariables.Action.AutoRetry.MaximumCount]);
        // Keeps only variables that the detector recognises as the maximum-count name for the
        // given actions.
        var variablesRelevantToAutoRetryMaxCount = variables.Where(v => autoRetryMaximumCountMatcher.IsKnownVariable(v.Name, actions)).ToList();

        //No auto retries maximum count declared in the variables. Nothing to check for incompatibilities.
        if (!variablesRelevantToAutoRetryMaxCount.Any())
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        // A value that does not evaluate to an integer counts as int.MaxValue, so it is treated as
        // retries enabled; for example, values 0 and an unparseable one give int.MaxValue.
        var maximumRetryCount = variablesRelevantToAutoRetryMaxCount.Max(v => v.EvaluateInt32(variables, tagTesterFactory) ?? int.MaxValue);

        // Only when every matched value is exactly 0 is nothing reported; a negative maximum such
        // as -1 still falls through and is reported.
        if (maximumRetryCount == 0)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound([
            RuleInformation.Create(EEPSFeatures.AutoRetry, "Auto retry is in use")
        ]);
    }

    public string RuleName() => "AutoRetry";
}
