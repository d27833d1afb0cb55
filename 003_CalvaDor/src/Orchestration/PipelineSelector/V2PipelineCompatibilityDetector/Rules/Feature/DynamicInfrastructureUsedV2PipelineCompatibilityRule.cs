/*
 * Scans the inline bodies of script actions in a deployment process for commands that create or
 * change infrastructure. The instance method loads the process through the data provider. The
 * static method gathers script bodies from the resolved script actions and checks them against two
 * command lists. A match on the allow list adds information and a match on the reject list adds an
 * incompatibility; both can be reported together for one process.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class DynamicInfrastructureUsedV2PipelineCompatibilityRule(
    ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider)
    : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// The presence of any of these commands in any script body makes the task incompatible with
    /// the V2 pipeline.
    /// </summary>
    public static string[] CommandsToReject =
    [
        "New-OctopusAzureCloudServiceTarget",
        "New-OctopusTarget"
    ];

    /// <summary>
    /// The presence of these commands is only reported as information.
    /// </summary>
    public static string[] CommandsToAllow =
    [
        "New-OctopusAzureServiceFabricTarget",
        "New-OctopusAzureWebAppTarget",
        "New-OctopusKubernetesTarget",
        "Remove-OctopusTarget",
        "New-OctopusAwsAccount",
        "New-OctopusAzureServicePrincipalAccount",
        "New-OctopusUserPassAccount",
        "New-OctopusTokenAccount"
    ];

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);

        if (process == null) return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        return DetectIncompatibilities(process);
    }

    public static V2PipelineCompatibilityRuleResult DetectIncompatibilities(Octopus.Core.Model.Projects.IProcess deploymentProcess)
    {
        var scripts = deploymentProcess.GetAllResolvedActions()
            .Where(da => da.IsScriptAction())
            .SelectMany(ds => ds.Properties.Where(p => p.Key.StartsWith("Octopus.Action.Script.ScriptBody")))
            .Select(property => property.Value.Value)
            .ToArray();

        var informationRules = new List<RuleInformation>();
        if (scripts.Where(script => ScriptContainsCommands(script, CommandsToAllow)).Any())
        {
            informationRules.Add(RuleInformation.Create(EEPSFeatures.DynamicInfrastructure, "Dynamic Infrastructure appears to be in use, where inline scripts might be creating targets"));
        }

        var incompatibleRules = new List<IncompatibilityReason>();
        if (scripts.Where(script => ScriptContainsCommands(script, CommandsToReject)).Any())
        {
            incompatibleRules.Add(IncompatibilityReason.Create(EEPSFeatures.DynamicInfrastructure, "Dynamic Infrastructure appears to be in use, where inline scripts might be creating targets"));
        }
        return V2PipelineCompatibilityRuleResult.From(informationRules, incompatibleRules);
    }

    public static bool ScriptContainsCommands(string script, string[] commandsToSearchFor)
    {
        // Lower-casing and turning hyphens into underscores on both sides makes the match
        // case-insensitive and treats - and _ alike; e.g. new_octopustarget in a script matches
        // New-OctopusTarget. It is a plain substring test, so a command that appears in a comment
        // or a string also matches.
        string Collapse(string input) => input.ToLowerInvariant().Replace("-", "_");

        var collapsedScript = Collapse(script);
        
        return commandsToSearchFor
            .Select(Collapse)
            .Where(collapsedScript.Contains)
            .Any();
    }
    
    public string RuleName() => "DynamicInfrastructure";
}
