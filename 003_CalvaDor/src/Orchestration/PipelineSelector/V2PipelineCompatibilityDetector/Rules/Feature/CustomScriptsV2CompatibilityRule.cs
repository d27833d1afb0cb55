/*
 * Reports custom deploy scripts found among manifest variable names as information only; no path
 * here returns an incompatibility. The instance method loads the manifest and passes its distinct
 * variable names to the static method. That method filters the names by prefix, matches the regex
 * suffix and collects each script as Stage.extension.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public partial class CustomScriptsV2CompatibilityRule(
    ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider)
    : IV2PipelineCompatibilityRule
{
    static readonly IReadOnlyCollection<string> ScriptExtensions = ["csx", "fsx", "ps1", "py", "sh"];
    static readonly IReadOnlyCollection<string> Scripts = ["PreDeploy", "Deploy", "PostDeploy"];

    /// <summary>
    /// This is built from the two lists above, giving 15 names such as
    /// Octopus.Action.CustomScripts.PreDeploy.ps1. The regex repeats the same stages and
    /// extensions, so a change to one must be made to the other.
    /// </summary>
    public static readonly IReadOnlyCollection<string> VariablesCheckedByThisRule =
        Scripts.SelectMany(s => ScriptExtensions.Select(e => $"Octopus.Action.CustomScripts.{s}.{e}")).ToList();

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var manifest = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
        if (manifest == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return DetectIncompatibilitiesFromVariableNames(manifest.Variables.Select(v => v.Name).ToHashSet());
    }

    public static V2PipelineCompatibilityRuleResult DetectIncompatibilitiesFromVariableNames(IReadOnlyCollection<string> variableNames)
    {
        var regex = CustomScriptSuffix();
        // The prefix check narrows the names before the regex, which then requires the name to end
        // in the suffix. For example, Octopus.Action.CustomScripts.Deploy.sh becomes Deploy.sh,
        // and names with different prefixes but the same stage and extension collapse into one set
        // entry.
        var detected = variableNames.Where(v => v.StartsWith("Octopus.Action"))
            .Select(v => regex.Match(v))
            .Where(m => m.Success)
            .Select(m => $"{m.Groups["name"].Value}.{m.Groups["ext"].Value}")
            .ToHashSet();

        if (detected.Count == 0)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(EEPSFeatures.CustomScriptsVar, "Custom scripts were found in manifest: {CustomScripts}", detected));
    }

    public string RuleName() => "CustomScripts";

    [GeneratedRegex(@"\.CustomScripts\.(?<name>PreDeploy|Deploy|PostDeploy)\.(?<ext>csx|fsx|ps1|py|sh)$")]
    private static partial Regex CustomScriptSuffix();
}
