/*
 * Checks whether an enabled service desk change request step appears in the task's process, and
 * reports it either as in use or as blocking the v2 pipeline. The process is loaded first. A null
 * process, or no enabled step of this type, returns a bare compatible result without touching the
 * toggle. The toggle is read only when the step is present: on gives a compatible result with rule
 * information, and off gives an incompatibility reason. The step type is a literal string rather
 * than a special-variable constant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;

public class JiraServiceDeskChangeRequestStepCompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Public static list naming the service variable associated with this step. It is fixed when
    /// the type is initialised.
    /// </summary>
    public static readonly IReadOnlyCollection<string> VariablesCheckedByThisRule =
    [
        "Octopus.Action.JiraIntegration.ServiceDesk.ServiceId"
    ];

    readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    readonly EnableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle enableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle;

    // These dependencies are mostly hidden as it's managed by an external service
    readonly string jiraServiceDeskChangeRequestStepType;

    public JiraServiceDeskChangeRequestStepCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        EnableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle enableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.enableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle = enableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle;
        jiraServiceDeskChangeRequestStepType = "Octopus.JiraIntegration.ServiceDeskAction";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // Uses the process's enabled-actions accessor, so disabled steps are excluded before the
        // type filter runs.
        var doesProcessIncludeJiraServiceDeskChangeRequestStep = process.GetAllResolvedEnabledActions().Where(action => action.ActionType == jiraServiceDeskChangeRequestStepType).ToArray();
        if (doesProcessIncludeJiraServiceDeskChangeRequestStep.Length == 0)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // The toggle is awaited only after a step is found, so tasks without this step never query
        // it.
        return await enableEepsSelectionForJiraServiceDeskChangeRequestStepFeatureToggle.IsEnabled(cancellationToken)
            ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(RuleInformation.Create(EEPSFeatures.StepTypes(jiraServiceDeskChangeRequestStepType), "The Jira Service Desk Change Request step is in use"))
            : V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(IncompatibilityReason.Create(EEPSFeatures.StepTypes(jiraServiceDeskChangeRequestStepType), "The Jira Service Desk Change Request step is not configured to be used in the v2 pipeline"));
    }

    public string RuleName() => "UsesJiraServiceDeskChangeRequestStep";
}
