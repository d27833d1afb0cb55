/*
 * Builds the report's deployment frequency section from a data pond. One trend calculator builder,
 * aggregated by deployment frequency, is reused for the overall figure, a project sparkline list
 * and the per-project, per-environment and per-tenant pair lists. Two deployment lists come
 * straight from the streams the user can see: each stream contributes at most one deployment, and
 * the top ten are kept. Every listed deployment is mapped through a helper that resolves project,
 * environment and tenant names from the documents the user can see.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Insights.Bff.Report.DeploymentFrequency;

internal static class GetInsightsForReportBffResponseDeploymentFrequencyFactory
{
    /// <summary>
    /// Caps every list in this section at 10 entries.
    /// </summary>
    private const int DefaultListLength = 10;

    public static GetInsightsForReportBffResponseDeploymentFrequency Create(InsightsDataPond pond)
    {
        // Configured once so every breakdown below uses the same deployment frequency aggregation.
        var deploymentFrequencyCalculatorBuilder = new InsightsTrendCalculatorBuilder(pond)
            .AggregateBy(InsightsAggregator.GetDeploymentFrequency);

        // Sorts ascending on Current before taking ten, so the lowest values come first: projects
        // at 3, 1 and 7 come out as 1, 3, 7.
        var projectBreakdown = deploymentFrequencyCalculatorBuilder
            .ForProjects()
            .GetSparklines()
            .OrderBy(p => p.Current)
            .Take(DefaultListLength)
            .ToArray();

        // The two deployment lists are passed longest gap first, then most recent, matching the
        // response constructor's order.
        return new GetInsightsForReportBffResponseDeploymentFrequency(
            deploymentFrequencyCalculatorBuilder.Overall(),
            projectBreakdown,
            GetLongestTimeSincePreviouslySuccessfulDeployment(pond),
            GetMostRecentSuccessfulDeployments(pond),
            deploymentFrequencyCalculatorBuilder.ForProjects().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            deploymentFrequencyCalculatorBuilder.ForEnvironments().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            deploymentFrequencyCalculatorBuilder.ForTenants().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength)
        );
    }

    static IReadOnlyList<GetInsightsForReportBffResponseDeploymentFrequency.Deployment> GetMostRecentSuccessfulDeployments(InsightsDataPond pond)
    {
        // Each stream's latest successful deployment without guided failure is chosen; a stream
        // with none gives null and is dropped. For example, stream A finishing successfully at
        // 10:00 and 12:00 contributes the 12:00 deployment, while stream B with only failures
        // contributes nothing. The results are then ordered newest first and limited to ten.
        return pond.AllStreamsTheUserCanSee
            .Select(stream => stream.Deployments
                .Where(d => d.WasSuccessWithoutGuidedFailure)
                .MaxBy(d => d.CompletedTime))
            .Where(d => d != null)
            .OrderByDescending(d => d.CompletedTime)
            .Take(DefaultListLength)
            .Select(d => MapToDeployments(pond, d))
            .ToArray();
    }

    static IReadOnlyList<GetInsightsForReportBffResponseDeploymentFrequency.Deployment> GetLongestTimeSincePreviouslySuccessfulDeployment(InsightsDataPond pond)
    {
        // Unlike the list above, this applies no success filter, so each stream contributes the
        // deployment with its largest gap since the previous successful deployment. Streams are
        // then ranked by that gap, largest first, and limited to ten.
        return pond.AllStreamsTheUserCanSee
            .Select(stream => stream.Deployments
                .MaxBy(d => d.TimeSincePreviouslySuccessfulDeployment))
            .Where(d => d != null)
            .OrderByDescending(d => d.TimeSincePreviouslySuccessfulDeployment)
            .Take(DefaultListLength)
            .Select(d => MapToDeployments(pond, d))
            .ToArray();
    }

    static GetInsightsForReportBffResponseDeploymentFrequency.Deployment MapToDeployments(InsightsDataPond pond, InsightsDeploymentWithMetrics deployment)
    {
        // Names come from the documents the user can see; the tenant goes through the
        // null-tolerant lookup because a deployment may have no tenant. The release version is
        // passed in its original string form.
        return new GetInsightsForReportBffResponseDeploymentFrequency.Deployment(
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
            deployment.TimeSincePreviouslySuccessfulDeployment);
    }
}
