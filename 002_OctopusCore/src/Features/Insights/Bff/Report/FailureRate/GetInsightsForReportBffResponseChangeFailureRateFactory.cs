/*
 * Builds the change failure rate report from an InsightsDataPond. A single trend calculator
 * builder, aggregated by change failure rate, supplies the overall trend and the project,
 * environment and tenant sparkline pairs. GetRecentFailures supplies the list of recent failed
 * deployments.
 */
using System.Linq;
using System.Collections.Generic;
using Octopus.Core.Features.Insights.Bff.MessageContracts;
using Octopus.Core.Features.Insights.Data;


namespace Octopus.Core.Features.Insights.Bff.Report.FailureRate;

static class GetInsightsForReportBffResponseChangeFailureRateFactory
{
    /// <summary>
    /// Caps both the sparkline pairs and the recent failures list.
    /// </summary>
    const int DefaultListLength = 10;
    
    public static GetInsightsForReportBffResponseChangeFailureRate Create(InsightsDataPond pond)
    {
        // The builder is created once and reused for the overall trend and all three groupings.
        var builder = new InsightsTrendCalculatorBuilder(pond).AggregateBy(InsightsAggregator.GetChangeFailureRate);
        return new GetInsightsForReportBffResponseChangeFailureRate(
            builder.Overall(),
            GetRecentFailures(pond),
            builder.ForProjects().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            builder.ForEnvironments().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength),
            builder.ForTenants().GetSparklinePairTheUserCanSeeIfMultiple(DefaultListLength)
        );
    }
    
    /// <summary>
    /// Takes at most one failure per visible stream, its newest preventable failure. MaxBy yields
    /// null for a stream with none, and those nulls are dropped. For example, 15 streams with
    /// failures give 15 candidates, and the 10 newest are kept, newest first, with their names
    /// resolved.
    /// </summary>
    static IReadOnlyList<GetInsightsForReportBffResponseChangeFailureRate.Deployment> GetRecentFailures(InsightsDataPond pond)
    {
        return pond.AllStreamsTheUserCanSee
            .Select(stream => stream.Deployments.Where(d => d.WasPreventableFailure).MaxBy(d => d.CompletedTime))
            .Where(d => d != null)
            .OrderByDescending(d => d.CompletedTime)
            .Take(DefaultListLength)
            .Select(deployment => new GetInsightsForReportBffResponseChangeFailureRate.Deployment(deployment.Id, deployment.ProjectId, pond.DocumentsTheUserCanSee.GetName(deployment.ProjectId), deployment.ReleaseId, deployment.ReleaseVersion.OriginalString, deployment.EnvironmentId,
                pond.DocumentsTheUserCanSee.GetName(deployment.EnvironmentId), deployment.TenantId, pond.DocumentsTheUserCanSee.GetNameIfNotNull(deployment.TenantId), deployment.CompletedTime, deployment.TaskState, deployment.HadGuidedFailure))
            .ToArray();
    }
}
