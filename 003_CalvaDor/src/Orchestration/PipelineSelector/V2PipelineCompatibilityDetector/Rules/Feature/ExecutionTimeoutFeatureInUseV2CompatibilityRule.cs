/*
 * Reports execution timeouts set through environment-scoped manifest variables, as information
 * only; no path returns an incompatibility. The instance method loads both the manifest variables
 * and the process, and does nothing unless both exist. The static method then picks the timeout
 * variables with a detector that is given the resolved actions. It evaluates them and reports how
 * many positive values there are and what they are.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class ExecutionTimeoutFeatureInUseV2CompatibilityRule(
    ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
    BaseTagTesterFactory tagTesterFactory) : IV2PipelineCompatibilityRule
{
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = new[]
    {
        SpecialVariables.Action.ExecutionTimeout.Minutes
    };

    public const string ExecutionTimeoutMessageTemplate = "Execution timeouts are in use. Count: {ExecutionTimeoutCount}, Values: {ExecutionTimeoutValuesM}";

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);

        if (manifestVariableSet == null || process == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return DetectUsageFromVariables(manifestVariableSet.Variables, tagTesterFactory, process.GetAllResolvedActions().ToArray());
    }

    public static V2PipelineCompatibilityRuleResult DetectUsageFromVariables(
        ReadOnlyVariableCollection variables,
        BaseTagTesterFactory tagTesterFactory,
        DeploymentAction[] actions)
    {
        // The detector is given the single timeout variable name and, for each variable, the
        // action list, and it decides which variable names count as that setting.
        var variablesMatcher = new KnownVariableDetector(ImmutableHashSet.Create(SpecialVariables.Action.ExecutionTimeout.Minutes));

        var executionTimeouts = variables.Where(v => variablesMatcher.IsKnownVariable(v.Name, actions.ToList()))
            .Where(v => v.Scope.IsScopedTo(ScopeField.Environment))
            .Select(v => v.EvaluateInt32(variables, tagTesterFactory))
            .Where(t => t > 0)
            .ToList();

        var rules = new List<RuleInformation>();

        if (executionTimeouts.Any())
        {
            rules.Add(new(new[] {EEPSFeatures.ExecutionTimeout}, ExecutionTimeoutMessageTemplate, executionTimeouts.Count, executionTimeouts));
        }

        return V2PipelineCompatibilityRuleResult
            .NoIncompatibilitiesFound(rules);
    }

    public string RuleName() => "ExecutionTimeout";
}
