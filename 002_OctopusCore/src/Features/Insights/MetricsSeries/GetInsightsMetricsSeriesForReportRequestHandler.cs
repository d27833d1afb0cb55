/*
 * Answers a request for the metric series of a saved insights report. After the license check, it
 * loads the report, splits the requested time range into intervals using the report's time zone,
 * loads deployment data from the start of the first interval, and then builds the named series for
 * the report. Each step uses the output of the one before it, so the steps must run in this order.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.MetricsSeries
{
    class GetInsightsMetricsSeriesForReportRequestHandler : IHandleRequest<GetInsightsMetricsSeriesForReportRequest, GetInsightsMetricsSeriesForReportResponse>
    {
        readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;
        readonly IReadOnlyDocumentStore<InsightsReport, InsightsReportId> reportStore;
        readonly InsightsIntervalFactory insightsIntervalFactory;
        readonly InsightsDataPondHydrator deploymentWithMetricLoader;
        readonly InsightsDataSeriesFactory insightsDataSeriesFactory;

        public GetInsightsMetricsSeriesForReportRequestHandler(
            ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker,
            IReadOnlyDocumentStore<InsightsReport, InsightsReportId> reportStore,
            InsightsIntervalFactory insightsIntervalFactory,
            InsightsDataPondHydrator deploymentWithMetricLoader,
            InsightsDataSeriesFactory insightsDataSeriesFactory)
        {
            this.licenseFeatureChecker = licenseFeatureChecker;
            this.reportStore = reportStore;
            this.insightsIntervalFactory = insightsIntervalFactory;
            this.deploymentWithMetricLoader = deploymentWithMetricLoader;
            this.insightsDataSeriesFactory = insightsDataSeriesFactory;
        }

        public async Task<GetInsightsMetricsSeriesForReportResponse> Handle(GetInsightsMetricsSeriesForReportRequest request, CancellationToken cancellationToken)
        {
            // This runs before any report or deployment data is read.
            licenseFeatureChecker.Check();

            var report = await reportStore.GetAsync(request.ReportId, cancellationToken);
            // The report request carries no time zone, so the interval boundaries follow the
            // stored report's zone and not the caller's.
            var intervals = insightsIntervalFactory.GetIntervals(request.Granularity, request.TimeRange, report.TimeZone);

            // The loader reads data from the first interval's start, so GetIntervals must return
            // at least one interval with the earliest interval first.
            var allData = await deploymentWithMetricLoader.LoadForReport(intervals[0].Start, report, cancellationToken);

            // The split and the optional tenant tag set only shape how the loaded data is grouped
            // into series; they do not change which data was loaded.
            var metrics = await insightsDataSeriesFactory.CreateForReport(allData, intervals, report, request.Split, request.TenantTagSetId, cancellationToken);

            // The series list is passed into the response unchanged.
            return new GetInsightsMetricsSeriesForReportResponse(metrics);
        }
    }
}
