/*
 * Returns the deployment history behind a saved Insights report, covering about the last thirteen
 * months. Handle checks the Insights license first and then loads the report. It derives the start
 * instant from the current UTC month and the report's time zone. InsightsDataPondHydrator then
 * loads the report's deployment streams the user may see, and each one is mapped into a named
 * response stream returned with the report's name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.GetDeployments.Mapping;
using Octopus.Core.Features.Insights.GetDeployments.MessageContracts;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.GetDeployments
{
    class GetInsightsDeploymentsForReportRequestHandler : IHandleRequest<GetInsightsDeploymentsForReportRequest, GetInsightsDeploymentsForReportResponse>
    {
        readonly IReadOnlyDocumentStore<InsightsReport, InsightsReportId> reportStore;
        readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;
        readonly IClock clock;
        readonly InsightsDataPondHydrator deploymentWithMetricLoader;

        public GetInsightsDeploymentsForReportRequestHandler(IReadOnlyDocumentStore<InsightsReport, InsightsReportId> reportStore,
            ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker,
            IClock clock,
            InsightsDataPondHydrator deploymentWithMetricLoader)
        {
            this.reportStore = reportStore;
            this.licenseFeatureChecker = licenseFeatureChecker;
            this.clock = clock;
            this.deploymentWithMetricLoader = deploymentWithMetricLoader;
        }

        public async Task<GetInsightsDeploymentsForReportResponse> Handle(GetInsightsDeploymentsForReportRequest request,
            CancellationToken cancellationToken)
        {
            // Placed first so the license check happens before the report is read or any
            // deployment data is loaded.
            licenseFeatureChecker.Check();

            var report = await reportStore.GetAsync(request.ReportId, cancellationToken);

            var now = clock.GetCurrentInstant().InUtc();
            // Uses the same window as the project handler: the first of the current UTC month,
            // moved back 13 months.
            var oneYearAgo = now.Date.StartOfMonth().PlusMonths(-13);

            // The calendar date is worked out in UTC, but midnight is taken in the report's zone.
            // For a zone ahead of UTC, the start instant therefore falls some hours before UTC
            // midnight of that date.
            var startDate = oneYearAgo.AtStartOfDayInZone(report.TimeZone).ToInstant();

            var pond = await deploymentWithMetricLoader.LoadForReport(startDate, report, cancellationToken);

            // Uses the same mapping as the project handler: ids are paired with names from the
            // documents the user can see, and GetNameIfNotNull handles a tenant that may be null.
            InsightsDeploymentsForXResponseDeploymentStream[] streams = pond.AllStreamsTheUserCanSee.Select(stream =>
            {
                var deployments = stream.Deployments.Select(d => d.ToInsightsDeploymentsForXResponseDeployment()).ToList();

                return new InsightsDeploymentsForXResponseDeploymentStream(stream.ProjectId,
                    pond.DocumentsTheUserCanSee.GetName(stream.ProjectId),
                    stream.ChannelId,
                    pond.DocumentsTheUserCanSee.GetName(stream.ChannelId),
                    stream.EnvironmentId,
                    pond.DocumentsTheUserCanSee.GetName(stream.EnvironmentId),
                    stream.TenantId,
                    pond.DocumentsTheUserCanSee.GetNameIfNotNull(stream.TenantId),
                    deployments);
            }).ToArray();

            return new GetInsightsDeploymentsForReportResponse(report.Name, streams);
        }
    }
}
