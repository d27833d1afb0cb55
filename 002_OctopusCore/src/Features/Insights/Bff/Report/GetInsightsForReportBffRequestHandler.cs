/*
 * Serves a report's insights. It checks the license, loads the report and builds time intervals in
 * the report's time zone. It then loads one data pond reaching back to the earlier of the first
 * interval's start and 56 days ago. From that pond it builds the chart series and the deployment
 * frequency, lead time, change failure rate and mean time to recovery summaries.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Features.Insights.Bff.Report.DeploymentFrequency;
using Octopus.Core.Features.Insights.Bff.Report.FailureRate;
using Octopus.Core.Features.Insights.Bff.Report.LeadTime;
using Octopus.Core.Features.Insights.Bff.Report.MeanTimeToRecovery;
using Octopus.Core.Features.Insights.Bff.Report.MessageContracts;
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Bff.Report;

class GetInsightsForReportBffRequestHandler(
    IClock clock,
    ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker,
    IReadOnlyDocumentStore<InsightsReport, InsightsReportId> reportStore,
    InsightsIntervalFactory insightsIntervalFactory,
    InsightsDataPondHydrator deploymentWithMetricLoader,
    InsightsDataSeriesFactory insightsDataSeriesFactory)
    : IHandleRequest<GetInsightsForReportBffRequest, GetInsightsForReportBffResponse>
{
    public async Task<GetInsightsForReportBffResponse> Handle(GetInsightsForReportBffRequest request, CancellationToken cancellationToken)
    {
        // The license check runs before anything is read from the store.
        licenseFeatureChecker.Check();

        var report = await reportStore.GetAsync(request.ReportId, cancellationToken);

        var intervals = insightsIntervalFactory.GetIntervals(request.Granularity, request.TimeRange, report.TimeZone);

        // The first interval is treated as the earliest one in the range.
        var minSinceDate = intervals[0].Start;
        var minSinceDateWithTrend = clock.GetCurrentInstant().Minus(Duration.FromDays(56));
        // Loading from the earlier instant keeps at least 56 days (eight weeks) of data. For
        // example, a range starting 90 days ago loads from 90 days back, while one starting 14
        // days ago still loads from 56 days back.
        var since = Instant.Min(minSinceDate, minSinceDateWithTrend);

        var pond = await deploymentWithMetricLoader.LoadForReport(since, report, cancellationToken);

        // When the request has no split, None is used.
        var series = await insightsDataSeriesFactory.CreateForReport(pond, intervals, report, request.Split ?? MetricsSeries.MessageContracts.InsightsMetricsSplit.None,
            request.TenantTagSetId,
            cancellationToken);

        return new GetInsightsForReportBffResponse(
            series.OrderBy(s => s.Name).Take(GetInsightsForReportBffResponse.MaxNumberOfSeries).ToArray(),
            series.Count > GetInsightsForReportBffResponse.MaxNumberOfSeries,
            GetInsightsForReportBffResponseDeploymentFrequencyFactory.Create(pond),
            GetInsightsForReportBffResponseLeadTimeFactory.Create(pond),
            GetInsightsForReportBffResponseChangeFailureRateFactory.Create(pond),
            GetInsightsForReportBffResponseMeanTimeToRecoveryFactory.Create(pond)
        );
    }
}
