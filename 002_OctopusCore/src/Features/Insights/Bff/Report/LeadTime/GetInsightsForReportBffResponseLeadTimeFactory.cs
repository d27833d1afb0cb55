/*
 * Builds the lead time section of an insights report from one data pond. A trend calculator
 * aggregated by lead time supplies the overall trend and the per-project, per-environment and
 * per-tenant sparklines. Two direct queries over the pond list the longest lead times and the
 * tenants whose last clean deployment is oldest. Each list is capped at DefaultListLength, and
 * names are resolved through the documents the user can see.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Data;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Report.LeadTime;

static class GetInsightsForReportBffResponseLeadTimeFactory
{
    const int DefaultListLength = 10;

    public static GetInsightsForReportBffResponseLeadTime Create(InsightsDataPond pond)
    {
        // One calculator is built once and reused for the overall value and all three breakdowns,
        // so they share the same lead time aggregation.
        var trends = new InsightsTrendCalculatorBuilder(pond).AggregateBy(InsightsAggregator.GetLeadTime);

        return new GetInsightsForReportBffResponseLeadTime(
            trends.Overall(),
            GetLongestLeadTime(pond),
            trends.ForProjects().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            trends.ForEnvironments().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            trends.ForTenants().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            GetTenantsNotRecentlyDeployedTo(pond));
    }

    /// <summary>
    /// Each stream contributes at most its single longest deployment: streams holding lead times
    /// {3h, 5h} and {8h} yield 8h then 5h, and a stream with no lead times is dropped before
    /// sorting.
    /// </summary>
    static GetInsightsForReportBffResponseLeadTime.Deployment[] GetLongestLeadTime(InsightsDataPond pond)
    {
        return pond.AllStreamsTheUserCanSee
            .Select(stream => stream.Deployments
                .Where(d => d.LeadTime != null)
                .MaxBy(d => d.LeadTime!))
            .Where(d => d != null)
            .OrderByDescending(d => d!.LeadTime)
            .Take(DefaultListLength)
            .Select(d => MapToDeployment(pond, d!))
            .ToArray();
    }

    /// <summary>
    /// LeadTime!.Value assumes a lead time exists, which GetLongestLeadTime ensures by filtering
    /// out nulls; the source version stays null when LeadTimeCalculatedFromVersion is null.
    /// </summary>
    static GetInsightsForReportBffResponseLeadTime.Deployment MapToDeployment(InsightsDataPond pond, InsightsDeploymentWithMetrics deployment) =>
        new(deployment.Id,
            deployment.ProjectId,
            pond.DocumentsTheUserCanSee.GetName(deployment.ProjectId),
            deployment.ReleaseId,
            deployment.ReleaseVersion.OriginalString,
            deployment.EnvironmentId,
            pond.DocumentsTheUserCanSee.GetName(deployment.EnvironmentId),
            deployment.TenantId,
            pond.DocumentsTheUserCanSee.GetNameIfNotNull(deployment.TenantId),
            deployment.CompletedTime,
            deployment.LeadTime!.Value,
            deployment.LeadTimeCalculatedFromVersion?.OriginalString);

    /// <summary>
    /// Only tenants with deployments in the time period are considered. A tenant whose deployments
    /// there all failed, hit guided failure or lack a release version is left out. The rest are
    /// sorted oldest success first, so one last deployed 9 days ago comes before one deployed 2
    /// days ago.
    /// </summary>
    static IReadOnlyList<GetInsightsForReportBffResponseLeadTime.TenantDeployedAgo> GetTenantsNotRecentlyDeployedTo(InsightsDataPond pond)
    {
        return pond.AllDeploymentsInTimePeriodTheUserCanSee
            .Where(d => d.TenantId != null)
            .GroupBy(s => s.TenantId)
            .Select(g =>
            {
                var deployments = g.ToArray();

                var mostRecentDeployment = deployments
                    .Where(d => d.WasSuccessWithoutGuidedFailure)
                    .Where(d => d.ReleaseVersion != null)
                    .MaxBy(d => d.CompletedTime);

                if (mostRecentDeployment == null)
                    return null;

                // Both null-forgiving operators rest on the earlier TenantId and ReleaseVersion
                // filters; CompletedAgo is measured from the pond's Now.
                return new GetInsightsForReportBffResponseLeadTime.TenantDeployedAgo(
                    g.Key!,
                    pond.DocumentsTheUserCanSee.GetName(g.Key!),
                    mostRecentDeployment.Id,
                    mostRecentDeployment.ReleaseId,
                    mostRecentDeployment.ReleaseVersion!.OriginalString,
                    mostRecentDeployment.CompletedTime,
                    pond.Now - mostRecentDeployment.CompletedTime);
            })
            .WhereNotNull()
            .OrderByDescending(r => r.CompletedAgo)
            .Take(DefaultListLength)
            .ToArray();
    }
}
