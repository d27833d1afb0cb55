/*
 * Holds the lead-time section of a project insights response: an overall trend, time since the
 * last successful deployment, two deployment lists, per-tenant sparkline trends and tenants not
 * recently deployed to. The constructor assigns each argument to a get-only property, so none can
 * be reassigned after construction, and the properties are marked Required or Optional.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using NodaTime;

namespace Octopus.Core.Features.Insights.Bff.Project.LeadTime;

public class GetInsightsForProjectBffResponseLeadTime
{
    /// <summary>
    /// Arguments are stored as passed, with no null checks and no copying of the lists.
    /// </summary>
    public GetInsightsForProjectBffResponseLeadTime(
        InsightsTrendResource<Duration?> overallTrend,
        Duration? sinceLastSuccessfulDeployment,
        IReadOnlyList<Deployment> longest,
        IReadOnlyList<Deployment> latestSuccessful,
        InsightsSparklinePairResource<TenantId, TenantName, Duration?> tenantTrends,
        IReadOnlyList<TenantDeployedAgo> tenantsNotRecentlyDeployedTo)
    {
        OverallTrend = overallTrend;
        Longest = longest;
        LatestSuccessful = latestSuccessful;
        TenantTrends = tenantTrends;
        TenantsNotRecentlyDeployedTo = tenantsNotRecentlyDeployedTo;
        SinceLastSuccessfulDeployment = sinceLastSuccessfulDeployment;
    }

    /// <summary>
    /// Entry type shared by Longest and LatestSuccessful, pairing a NodaTime Instant for completion
    /// with a Duration for lead time.
    /// </summary>
    public record Deployment(DeploymentId Id, ReleaseId ReleaseId, string ReleaseVersion, TenantId TenantId, TenantName TenantName, Instant CompletedTime, Duration LeadTime, string LeadTimeCalculatedFromVersion);

    /// <summary>
    /// Entry of TenantsNotRecentlyDeployedTo, giving both the absolute CompletedTime and the
    /// relative CompletedAgo.
    /// </summary>
    public record TenantDeployedAgo(
        TenantId TenantId,
        TenantName TenantName,
        DeploymentId Id,
        ReleaseId ReleaseId,
        string ReleaseVersion,
        Instant CompletedTime,
        Duration CompletedAgo
    );

    [Required]
    public InsightsTrendResource<Duration?> OverallTrend { get; }
    [Optional]
    public Duration? SinceLastSuccessfulDeployment { get; }
    [Required]
    public IReadOnlyList<Deployment> Longest { get; }
    [Required]
    public IReadOnlyList<Deployment> LatestSuccessful { get; }
    [Optional]
    public InsightsSparklinePairResource<TenantId, TenantName, Duration?> TenantTrends { get; }
    /// <summary>
    /// Unlike every other property, this one carries neither Required nor Optional.
    /// </summary>
    public IReadOnlyList<TenantDeployedAgo> TenantsNotRecentlyDeployedTo { get; }
}
