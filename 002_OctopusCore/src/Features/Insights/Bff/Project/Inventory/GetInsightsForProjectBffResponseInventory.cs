/*
 * Immutable result describing release inventory: the version of the lowest release newer than
 * anything deployed, the highest release version, and how long that undeployed release has waited
 * since it was assembled.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;

namespace Octopus.Core.Features.Insights.Bff.Project.Inventory;

public class GetInsightsForProjectBffResponseInventory
{
    public GetInsightsForProjectBffResponseInventory(string lowestUndeployedReleaseVersion, string highestReleaseVersion, Duration currentLeadTime)
    {
        LowestUndeployedReleaseVersion = lowestUndeployedReleaseVersion;
        HighestReleaseVersion = highestReleaseVersion;
        CurrentLeadTime = currentLeadTime;
    }

    [Required]
    public string LowestUndeployedReleaseVersion { get; }

    [Required]
    public string HighestReleaseVersion { get; }

    [Required]
    public Duration CurrentLeadTime { get; }
}
