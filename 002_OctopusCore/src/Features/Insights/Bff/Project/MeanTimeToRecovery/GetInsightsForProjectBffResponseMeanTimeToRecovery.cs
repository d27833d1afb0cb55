/*
 * Holds the mean-time-to-recovery insights for a project: an overall trend of nullable durations
 * plus two lists of deployments that carry recovery figures. The constructor sets all three values
 * once, and the properties have no setters.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Project.MeanTimeToRecovery;

public class GetInsightsForProjectBffResponseMeanTimeToRecovery
{
    /// <summary>
    /// Arguments are stored as given, with no null or length checks.
    /// </summary>
    public GetInsightsForProjectBffResponseMeanTimeToRecovery(
        InsightsTrendResource<NodaTime.Duration?> overallTrend,
        IReadOnlyList<Deployment> longestTimeToRecovery,
        IReadOnlyList<Deployment> largestNumberOfDeploymentsUntilRecovery)
    {
        OverallTrend = overallTrend;
        LongestTimeToRecovery = longestTimeToRecovery;
        LargestNumberOfDeploymentsUntilRecovery = largestNumberOfDeploymentsUntilRecovery;
    }

    [Required]
    public InsightsTrendResource<NodaTime.Duration?> OverallTrend { get; }
    
    [Required]
    public IReadOnlyList<Deployment> LongestTimeToRecovery { get; }
    
    [Required]
    public IReadOnlyList<Deployment> LargestNumberOfDeploymentsUntilRecovery { get; }

    /// <summary>
    /// Both recovery figures are nullable, so a row can carry either one without the other.
    /// </summary>
    public record Deployment(DeploymentId Id,
        ReleaseId ReleaseId,
        string ReleaseVersion,
        TenantId TenantId,
        TenantName TenantName,
        NodaTime.Instant CompletedTime,
        int? DeploymentsUntilRecovery,
        NodaTime.Duration? TimeToRecovery,
        string RecoveredFromFailedReleaseVersion);
}
