/*
 * Answers a metrics-series request for one project. It turns the request's granularity, time range
 * and time zone into a list of intervals, loads deployment data for the project and its optional
 * channel, environment and tenant filters, then builds the series. The same interval list is used
 * twice: its first start bounds the load, and the whole list is passed on to
 * `InsightsDataSeriesFactory.CreateForProject`.
 */
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Insights.MetricsSeries;

class GetInsightsMetricsSeriesForProjectRequestHandler : IHandleRequest<GetInsightsMetricsSeriesForProjectRequest, GetInsightsMetricsSeriesForProjectResponse>
{
    readonly InsightsIntervalFactory insightsIntervalFactory;
    readonly InsightsDataPondHydrator deploymentWithMetricLoader;

    public GetInsightsMetricsSeriesForProjectRequestHandler(InsightsIntervalFactory insightsIntervalFactory, InsightsDataPondHydrator deploymentWithMetricLoader)
    {
        this.insightsIntervalFactory = insightsIntervalFactory;
        this.deploymentWithMetricLoader = deploymentWithMetricLoader;
    }

    public async Task<GetInsightsMetricsSeriesForProjectResponse> Handle(GetInsightsMetricsSeriesForProjectRequest request, CancellationToken cancellationToken)
    {
        IReadOnlyList<InsightsInterval> intervals = insightsIntervalFactory.GetIntervals(request.Granularity, request.TimeRange, request.TimeZone);

        // Only the start of the first interval is passed to the loader, so the code expects
        // `GetIntervals` to return at least one interval, in order.
        var deploymentWithMetric = await deploymentWithMetricLoader.LoadForProject(intervals[0].Start,
            request.ProjectId,
            request.ChannelId,
            request.EnvironmentId,
            request.TenantFilter,
            request.TenantId,
            cancellationToken);

        var metricsSeries = InsightsDataSeriesFactory.CreateForProject(deploymentWithMetric, intervals);

        return new GetInsightsMetricsSeriesForProjectResponse(metricsSeries);
    }
}
