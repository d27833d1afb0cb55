/*
 * Builds time-bucketed metric series for Insights charts. A project gets one series named "All"
 * over every stream. A report first asks the injected factory for a key selector and a key-to-name
 * mapper, then builds one series per distinct group key. Each series flattens its streams'
 * deployments and produces one entry per interval, in interval order, using InsightsAggregator.
 * Most metrics only see deployments completed inside that interval; lead time instead gets the
 * interval, all of the series' deployments and each stream's lowest undeployed release.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Features.Insights.Reports;
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Insights.Calculators;

internal class InsightsDataSeriesFactory(IInsightsGroupKeyForSplitSelectionFactory insightsGroupKeyForSplitSelectionFactory)
{
    public static IReadOnlyList<InsightsDataSeriesResource> CreateForProject(InsightsDataPond pond, IReadOnlyList<InsightsInterval> intervals)
    {
        var series = GetSeries("All", intervals, pond.Streams);

        return [series];
    }

    public async Task<IReadOnlyList<InsightsDataSeriesResource>> CreateForReport(InsightsDataPond pond,
        IReadOnlyList<InsightsInterval> intervals,
        InsightsReport report,
        InsightsMetricsSplit split,
        TagSetId tenantTagSetId,
        CancellationToken cancellationToken)
    {
        // A selector may return several keys for one stream, and null keys are dropped. A stream
        // with two keys feeds both series, and a stream with no keys feeds none.
        var groupKeysSelector = await insightsGroupKeyForSplitSelectionFactory.GetGroupingKeysSelector(report, split, tenantTagSetId, pond.AllDeployments, cancellationToken);
        var nameMapper = insightsGroupKeyForSplitSelectionFactory.GetGroupKeyToUserVisibleNameMapper(pond, split);
        var series = pond.Streams
            .SelectMany(
                stream => groupKeysSelector(stream).WhereNotNull(),
                (stream, groupKey) => (stream, groupKey))
            .GroupBy(
                x => x.groupKey,
                x => x.stream)
            .Select(
                grp => GetSeries(nameMapper(grp.Key), intervals, [.. grp]))
            .ToArray();

        return series;
    }

    static InsightsDataSeriesResource GetSeries(string seriesName, IReadOnlyList<InsightsInterval> intervals, IReadOnlyCollection<InsightsDeploymentStream> streams)
    {
        // Flattened once here and reused for every interval.
        var deployments = streams.SelectMany(s => s.Deployments).ToArray();
        // Streams without a lowest undeployed release add nothing here.
        var lowestUndeployedReleaseForEachStream = streams.Select(s => s.LowestUndeployedRelease).WhereNotNull().ToArray();

        // Contains is half-open, so a deployment completing exactly on a boundary counts in the
        // later interval. Deployments outside every interval add to no per-interval metric.
        var deploymentSeries = intervals
            .Select(interval => (interval, intervalDeployments: deployments.Where(d => interval.Contains(d.CompletedTime)).ToArray()))
            .Select(a => new InsightsDataSeriesResource.Interval(a.interval.StartDate,
                InsightsAggregator.GetDeploymentFrequency(a.intervalDeployments),
                InsightsAggregator.GetLeadTimeAverages(a.interval, deployments, lowestUndeployedReleaseForEachStream),
                InsightsAggregator.GetChangeFailureRateMetric(a.intervalDeployments),
                InsightsAggregator.GetTimeSincePreviousSuccessfulDeploymentAverages(a.intervalDeployments),
                InsightsAggregator.GetMeanTimeToRecoveryAverages(a.intervalDeployments),
                InsightsAggregator.GetDeploymentsUntilRecoveryAverages(a.intervalDeployments),
                InsightsAggregator.GetDeploymentQueuedDurationAverages(a.intervalDeployments),
                InsightsAggregator.GetSuccessfulDeploymentDurationAverages(a.intervalDeployments)));

        return new InsightsDataSeriesResource(seriesName, deploymentSeries.ToArray());
    }
}
