/*
 * Works out whether a deployment process may run on deployment targets, and reports each such case
 * as an incompatibility with the V2 pipeline. DetectTargetFeatures walks resolved steps that name
 * target roles. For each action it records whether the action runs on the target itself or on a
 * worker on the target's behalf. DetermineCompatibility turns each recorded feature into a reason.
 * The targets rule in this document calls DetectTargetFeatures directly, and a missing process
 * counts as compatible.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules;

public class RunsOnTargetV2PipelineRuleInformation : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

    public RunsOnTargetV2PipelineRuleInformation(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        
        if (process is null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        return DetermineCompatibility(process);
    }

    /// <summary>
    /// Returns true only when the run-on-server property exists and equals "False" ignoring case. A
    /// missing property returns false here, while DetectTargetFeatures treats a missing property as
    /// running on the target.
    /// </summary>
    public static bool ActionMightRunOnTarget(DeploymentAction action)
    {
        if (action.Properties.TryGetValue(SpecialVariables.Action.RunOnServer, out var value)
            && value.Value.Equals("False", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static V2PipelineCompatibilityRuleResult DetermineCompatibility(IProcess deploymentProcess)
    {
        var features = DetectTargetFeatures(deploymentProcess);

        // An empty feature set returns a compatible result at once.
        if (features.Count == 0)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var incompatibilities = new List<RuleInformation>();
        // Each feature appears once in the set, so it yields at most one reason. An action with a
        // worker pool and no run-on-server flag adds both features and so produces two reasons.
        foreach (var feature in features)
        {
            if (feature == EEPSFeatures.ExecutesOnTargets)
            {
                incompatibilities.Add(RuleInformation.Create(feature, "One or more steps might execute on a deployment target"));
            }
            else if (feature == EEPSFeatures.ExecutesOnWorkerOnBehalfOfTarget)
            {
                incompatibilities.Add(RuleInformation.Create(feature, "One or more steps might execute on behalf of a deployment target"));
            }
        }

        return V2PipelineCompatibilityRuleResult.From(incompatibilities, []);
    }

    public static IReadOnlyCollection<EEPSFeature> DetectTargetFeatures(IProcess deploymentProcess)
    {
        // The set keeps each feature once, however many actions add it.
        HashSet<EEPSFeature> features = [];
        foreach (var step in deploymentProcess.GetResolvedSteps())
        {
            // If there are no target roles then the step runs on the server
            if (step.Properties.TryGetValue(SpecialVariables.Action.TargetRoles, out var targetRoles) && !string.IsNullOrWhiteSpace(targetRoles.Value))
            {
                foreach (var action in step.Actions)
                {
                    // A worker pool on the action adds the on-behalf feature even when the same
                    // action also adds ExecutesOnTargets below.
                    if (action.HasWorkerPoolSet)
                    {
                        features.Add(EEPSFeatures.ExecutesOnWorkerOnBehalfOfTarget);
                    }
                        
                    // If the bool is missing or not true then the action treats the agent as a target
                    if (action.Properties.TryGetValue(SpecialVariables.Action.RunOnServer, out var runOnServer) && runOnServer.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        features.Add(EEPSFeatures.ExecutesOnWorkerOnBehalfOfTarget);
                    }
                    else
                    {
                        features.Add(EEPSFeatures.ExecutesOnTargets);
                    }
                }
            }
        }

        return features;
    }

    public string RuleName()
    {
        return "DeploysToTargets";
    }

    public static List<string> VariablesCheckedByThisRule => [SpecialVariables.Action.TargetRoles];
}
