/*
 * Checks whether any resolved action in a server task's process uses an execution container. A
 * container can come from an image or feed, an inline Dockerfile or a git URL. The first case
 * found is attached as information to a result that still reports no incompatibilities. A
 * container therefore does not block the V2 pipeline here; it only adds a note tagged with the
 * worker execution container feature. A missing process also gives a result with no
 * incompatibilities.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules;

public class ServerTaskIsNotRunningInAContainerCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

    public ServerTaskIsNotRunningInAContainerCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
    }

    public string RuleName()
    {
        return "DeploymentIsNotRunningInAContainer";
    }

    /// <summary>
    /// Lists the variable names this rule covers; the check below reads the container settings
    /// through each action's Container object.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = 
    [
        KnownVariables.Action.Container.Image,
        KnownVariables.Action.Container.Feed,
        KnownVariables.Action.Container.GitUrl,
        KnownVariables.Action.Container.Dockerfile,
        SpecialVariables.Action.Container.Options
    ];

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process is null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var ruleInfo = CheckForIncompatibilityReasons(process);
        // Both branches report no incompatibilities; the only difference is whether the found
        // information is attached.
        return ruleInfo is null
            ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound()
            : V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInfo);
    }

    /// <summary>
    /// Returns at the first matching action and at the first matching source within it. The sources
    /// are checked in the order image or feed, then Dockerfile, then git URL. An action with both
    /// an image and a Dockerfile is reported only for the image. Null means no action uses a
    /// container.
    /// </summary>
    private static RuleInformation? CheckForIncompatibilityReasons(IProcess process)
    {
        foreach (var step in process.GetAllResolvedActions())
        {
            if(step.Container.Image != null || step.Container.FeedIdOrName != null)
            {
                return new RuleInformation([EEPSFeatures.ExecutionContainerForWorker],
                    "Deployment process uses an execution container '{Image}', provided by the feed {FeedIdOrName}",
                    step.Container.Image, step.Container.FeedIdOrName);
            }
            
            if(step.Container.Dockerfile != null)
            {
                return new RuleInformation([EEPSFeatures.ExecutionContainerForWorker],
                    "Deployment process uses an execution container provided by an inline Dockerfile. Action ID: {ActionId}",
                    step.Id);
            }
            
            if(step.Container.GitUrl != null)
            {
                return new RuleInformation([EEPSFeatures.ExecutionContainerForWorker],
                    "Deployment process uses an execution container provided by a git URL. Action ID: {ActionId}",
                    step.Id);
            }
        }
        
        return null;
    }
}
