/*
 * Reports configured and enabled issue trackers as rule information. It marks the V2 pipeline
 * incompatible when an enabled tracker's name is exactly "Jira". With no trackers injected, it
 * returns a plain pass with no information.
 */
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Extensibility.Extensions.WorkItems;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class IssueTrackersInUseV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly IIssueTracker[] issueTrackers;

    public IssueTrackersInUseV2PipelineCompatibilityRule(IIssueTracker[] issueTrackers)
    {
        this.issueTrackers = issueTrackers;
    }

    public string RuleName()
    {
        return "IssueTrackers";
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        
        if (issueTrackers.Length == 0)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }
        
        // Keeps only the names of enabled trackers. The first ToArray materialises the filter
        // before the projection runs.
        var issueTrackersEnabled = issueTrackers
            .Where(x => x.IsEnabled)
            .ToArray()
            .Select(t => t.IssueTrackerName)
            .ToArray();
        
        var ruleInformation = new[]
        {
            RuleInformation.Create(EEPSFeatures.IssueTrackers, "Configured Issue Trackers: {IssueTrackersConfigured}",
                issueTrackers.Select(x => x.IssueTrackerName).ToArray()),
            RuleInformation.Create(EEPSFeatures.IssueTrackers, "Enabled Issue Trackers: {IssueTrackersEnabled}", issueTrackersEnabled)
        };
        
        // The array's Contains uses default string equality, which is ordinal and case-sensitive,
        // so "JIRA" or "jira" would not match.
        if (issueTrackersEnabled.Contains("Jira"))
        {
            // Both information entries travel with the incompatibility, showing which trackers
            // were configured and enabled.
            return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(ruleInformation, IncompatibilityReason.Create("The CalvaDor instance has the JIRA issue tracker configured and enabled"));
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
    }
}
