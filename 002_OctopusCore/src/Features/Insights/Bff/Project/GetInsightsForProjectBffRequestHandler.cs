/*
 * Answers a project insights request by first turning the requested granularity, time range and
 * time zone into intervals, then loading one data pond from the first interval's start for the
 * given project, channel, environment and tenant selection. The intervals must be built before the
 * load because the first interval's start is the pond's lower bound. Every section of the response
 * is then derived from that same pond by static factories, and only the series also uses the
 * intervals. The handler keeps no state between calls beyond its two injected dependencies.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.Bff.Project.FailureRate;
using Octopus.Core.Features.Insights.Bff.Project.DeploymentFrequency;
using Octopus.Core.Features.Insights.Bff.Project.Inventory;
using Octopus.Core.Features.Insights.Bff.Project.LeadTime;
using Octopus.Core.Features.Insights.Bff.Project.MeanTimeToRecovery;
using Octopus.Core.Features.Insights.Bff.Project.MessageContracts;
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Features.Insights.Data;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Bff.Project;

internal class GetInsightsForProjectBffRequestHandler : IHandleRequest<GetInsightsForProjectBffRequest, GetInsightsForProjectBffResponse>
{
    readonly InsightsIntervalFactory insightsIntervalFactory;
    readonly InsightsDataPondHydrator deploymentWithMetricLoader;

    public GetInsightsForProjectBffRequestHandler(InsightsIntervalFactory insightsIntervalFactory, InsightsDataPondHydrator deploymentWithMetricLoader)
    {
        this.insightsIntervalFactory = insightsIntervalFactory;
        this.deploymentWithMetricLoader = deploymentWithMetricLoader;
    }

    public async Task<GetInsightsForProjectBffResponse> Handle(GetInsightsForProjectBffRequest request, CancellationToken cancellationToken)
    {
        // The interval list must hold at least one entry, because the load below indexes its first
        // element and would throw on an empty list.
        var intervals = insightsIntervalFactory.GetIntervals(request.Granularity, request.TimeRange, request.TimeZone);

        var pond = await deploymentWithMetricLoader.LoadForProject(
            intervals[0].Start,
            request.ProjectId,
            request.ChannelId,
            request.EnvironmentId,
            request.TenantFilter,
            request.TenantId,
            cancellationToken);

        // Only the series takes the intervals; the other five sections are computed from the pond
        // alone, so they share the same loaded data and cutoff.
        var series = InsightsDataSeriesFactory.CreateForProject(pond, intervals);
        var trend = GetInsightsForProjectBffResponseDeploymentFrequencyFactory.Create(pond);
        var leadTime = GetInsightsForProjectBffResponseLeadTimeFactory.Create(pond);
        var changeFailureRate = GetInsightsForProjectBffResponseChangeFailureRateFactory.Create(pond);
        var meanTimeToRecovery = GetInsightsForProjectBffResponseMeanTimeToRecoveryFactory.Create(pond);
        var inventory = GetInsightsForProjectBffResponseInventoryFactory.Create(pond);

        // Arguments follow the response constructor's parameter order, and the deployment
        // frequency section is passed from the variable named trend.
        return new GetInsightsForProjectBffResponse(
            series,
            trend,
            leadTime,
            changeFailureRate,
            meanTimeToRecovery,
            inventory);
    }
}
