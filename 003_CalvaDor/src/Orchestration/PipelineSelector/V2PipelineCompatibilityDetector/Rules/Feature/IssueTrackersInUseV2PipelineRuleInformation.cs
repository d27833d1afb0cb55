/*
 * Reports the issue trackers supplied at construction as information, never as an incompatibility,
 * and reads nothing from the server task.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Extensibility.Extensions.WorkItems;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class IssueTrackersInUseV2PipelineRuleInformation : IV2PipelineCompatibilityRule
{
    readonly IIssueTracker[] issueTrackers;

    public IssueTrackersInUseV2PipelineRuleInformation(IIssueTracker[] issueTrackers)
    {
        this.issueTrackers = issueTrackers;
    }

    public string RuleName() => "IssueTrackers";

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // With no trackers, no information is reported at all.
        if (issueTrackers.Length == 0)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        // The enabled names are a subset of the configured names; e.g. trackers A (enabled) and B
        // (disabled) give configured [A, B] and enabled [A].
        var enabled = issueTrackers.Where(x => x.IsEnabled).ToArray().Select(t => t.IssueTrackerName).ToArray();
        
        // Two information entries are always returned here; when no tracker is enabled, the
        // enabled list is empty.
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
            RuleInformation.Create(EEPSFeatures.IssueTrackers, "Configured Issue Trackers: {IssueTrackersConfigured}", issueTrackers.Select(x=> x.IssueTrackerName).ToArray()),
            RuleInformation.Create(EEPSFeatures.IssueTrackers, "Enabled Issue Trackers: {IssueTrackersEnabled}", enabled));
    }
}
