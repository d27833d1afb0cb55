/*
 * Accumulates counts across feed trigger runs: trigger totals passed in by the caller, and release
 * creation outcomes tallied from result lists. Each Add method adds to the running totals rather
 * than replacing them, so one instance can gather figures over many calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

class FeedTriggerExecutionStats
{
    public int AllFeedFilterProjectTriggersCount { get; protected set; }
    public int EnabledFeedFilterProjectTriggersCount { get; protected set; }
    public int CreatedReleasesCount { get; protected set; }
    public int TriggersWithNoPackageReferences { get; protected set; }
    public int ReleaseCreationFailureCount { get; protected set; }

    public void AddProjectTriggerCounts(int allFeedFilterProjectTriggersCount, int enabledFeedFilterProjectTriggersCount)
    {
        AllFeedFilterProjectTriggersCount += allFeedFilterProjectTriggersCount;
        EnabledFeedFilterProjectTriggersCount += enabledFeedFilterProjectTriggersCount;
    }

    public void AddReleaseCreationResults(IList<ReleaseCreationResult> results)
    {
        // First and subsequent releases both count as created; NoAction results are counted in no
        // tally.
        CreatedReleasesCount += results.Count(r => r is ReleaseCreationResult.CreatedFirstRelease or ReleaseCreationResult.CreatedNewRelease);
        TriggersWithNoPackageReferences += results.Count(r => r == ReleaseCreationResult.NoPackagesReferenced);
        ReleaseCreationFailureCount += results.Count(r => r == ReleaseCreationResult.ReleaseCreationFailed);
    }
}
