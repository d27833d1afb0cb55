/*
 * Builds the mean-time-to-recovery section of an insights report from a data pond. The overall
 * trend comes from the trend calculator using the mean-time-to-recovery aggregator. Two ranked
 * deployment lists come from the streams the user can see: each stream contributes at most its
 * single worst deployment, and those are sorted and capped. The factory's Create method assembles
 * these parts, and the response class only carries the results.
 */
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Bff.Report.MeanTimeToRecovery;

public class GetInsightsForReportBffResponseMeanTimeToRecovery(
    InsightsTrendResource<NodaTime.Duration?> overallTrend,
    IReadOnlyList<GetInsightsForReportBffResponseMeanTimeToRecovery.Deployment> longestTimeToRecovery,
    IReadOnlyList<GetInsightsForReportBffResponseMeanTimeToRecovery.Deployment> largestNumberOfDeploymentsUntilRecovery)
{
    [Required]
    public InsightsTrendResource<NodaTime.Duration?> OverallTrend { get; } = overallTrend;

    [Required]
    public IReadOnlyList<Deployment> LongestTimeToRecovery { get; } = longestTimeToRecovery;

    [Required]
    public IReadOnlyList<Deployment> LargestNumberOfDeploymentsUntilRecovery { get; } = largestNumberOfDeploymentsUntilRecovery;

    /// <summary>
    /// Each entry pairs ids with display names resolved at mapping time. Either metric field may be
    /// null, since each list filters on only its own metric.
    /// </summary>
    public record Deployment(
        DeploymentId Id,
        ProjectId ProjectId,
        ProjectName ProjectName,
        ReleaseId ReleaseId,
        string ReleaseVersion,
        DeploymentEnvironmentId EnvironmentId,
        DeploymentEnvironmentName EnvironmentName,
        TenantId? TenantId,
        TenantName? TenantName,
        NodaTime.Instant CompletedTime,
        int? DeploymentsUntilRecovery,
        NodaTime.Duration? TimeToRecovery,
        string? RecoveredFromFailedReleaseVersion);
}

internal static class GetInsightsForReportBffResponseMeanTimeToRecoveryFactory
{
    /// <summary>
    /// Caps each ranked list, so 25 contributing streams still yield only 10 entries.
    /// </summary>
    const int DefaultListLength = 10;
    public static GetInsightsForReportBffResponseMeanTimeToRecovery Create(InsightsDataPond pond) => new(
        new InsightsTrendCalculatorBuilder(pond).AggregateBy(InsightsAggregator.GetMeanTimeToRecovery).Overall(),
        GetLongestTimeToRecovery(pond),
        GetLargestNumberOfDeploymentsUntilRecovery(pond));

    /// <summary>
    /// Within a stream, deployments lacking a time to recovery are dropped before MaxBy. A stream
    /// with none gives null, which the next Where removes. On ties, MaxBy keeps the first
    /// deployment with the longest time.
    /// </summary>
    private static IReadOnlyList<GetInsightsForReportBffResponseMeanTimeToRecovery.Deployment> GetLongestTimeToRecovery(InsightsDataPond pond) => pond
        .AllStreamsTheUserCanSee
        .Select(stream => stream.Deployments.Where(d => d.TimeToRecovery.HasValue).MaxBy(d => d.TimeToRecovery))
        .Where(d => d is not null)
        .OrderByDescending(d => d.TimeToRecovery)
        .Take(DefaultListLength)
        .Select(d => MapToDeployment(pond, d))
        .ToArray();

    /// <summary>
    /// Uses the same per-stream maximum pattern, ranked by count instead. For example, streams
    /// whose worst counts are 4, 7 and 2 appear in the order 7, 4, 2.
    /// </summary>
    private static IReadOnlyList<GetInsightsForReportBffResponseMeanTimeToRecovery.Deployment> GetLargestNumberOfDeploymentsUntilRecovery(InsightsDataPond pond) => pond
        .AllStreamsTheUserCanSee
        .Select(stream => stream.Deployments.Where(d => d.DeploymentsUntilRecovery.HasValue).MaxBy(d => d.DeploymentsUntilRecovery))
        .Where(d => d is not null)
        .OrderByDescending(d => d.DeploymentsUntilRecovery)
        .Take(DefaultListLength)
        .Select(d => MapToDeployment(pond, d))
        .ToArray();

    /// <summary>
    /// Project, environment and tenant names are looked up in the documents the user can see. A
    /// null tenant id goes to GetNameIfNotNull, and a missing recovered-from version maps to null
    /// through the null-conditional operator.
    /// </summary>
    private static GetInsightsForReportBffResponseMeanTimeToRecovery.Deployment MapToDeployment(InsightsDataPond pond, InsightsDeploymentWithMetrics deployment) => new(
        deployment.Id,
        deployment.ProjectId,
        pond.DocumentsTheUserCanSee.GetName(deployment.ProjectId),
        deployment.ReleaseId,
        deployment.ReleaseVersion.OriginalString,
        deployment.EnvironmentId,
        pond.DocumentsTheUserCanSee.GetName(deployment.EnvironmentId),
        deployment.TenantId,
        pond.DocumentsTheUserCanSee.GetNameIfNotNull(deployment.TenantId),
        deployment.CompletedTime,
        deployment.DeploymentsUntilRecovery,
        deployment.TimeToRecovery,
        deployment.RecoveredFromFailedReleaseVersion?.OriginalString);
}
