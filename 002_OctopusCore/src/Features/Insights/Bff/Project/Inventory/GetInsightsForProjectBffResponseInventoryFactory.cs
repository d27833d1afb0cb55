/*
 * Computes the inventory section from the data pond, or returns null when nothing visible has been
 * deployed or no release is newer than the highest deployed version.
 */
using System.Linq;
using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Features.Insights.Bff.Project.Inventory;

static class GetInsightsForProjectBffResponseInventoryFactory
{
    public static GetInsightsForProjectBffResponseInventory? Create(InsightsDataPond pond)
    {
        var highestDeployedVersion = pond.AllDeploymentsInTimePeriodTheUserCanSee.Max(d => d.ReleaseVersion);

        if (highestDeployedVersion is null) return null;

        // Ascending order makes the first match the lowest release above the highest deployed
        // version; for example, deployed 1.2 with releases 1.1, 1.3 and 1.4 gives 1.3.
        var lowestUndeployedRelease = pond.Releases
            .OrderBy(r => r.ParsedVersion)
            .FirstOrDefault(r => r.ParsedVersion.CompareTo(highestDeployedVersion) > 0);

        if (lowestUndeployedRelease is null) return null;

        var undeployedReleaseTimeSpan = pond.Now - lowestUndeployedRelease.Assembled;

        var highestRelease = pond.Releases.OrderByDescending(r => r.ParsedVersion).First(); // From the above check we know there is at least one release.

        return new(lowestUndeployedRelease.Version, highestRelease.Version, undeployedReleaseTimeSpan);
    }
}
