/*
 * Serves one page of insights reports. It runs the licence check first and reads skip and take
 * from the request. It then queries the report store, ordered by id, for that page plus the total
 * count. Finally it maps each stored report to a resource for the response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Mapping.Mappings.InsightsReportMappings;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Insights.Reports
{
    public class GetInsightsReportsRequestHandler : IHandleRequest<GetInsightsReportsRequest, GetInsightsReportsResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Insights.InsightsReport, InsightsReportId> insightsReportStore;
        readonly ICreateInsightsReportResourceFromInsightsReport resourceCreator;
        readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;

        public GetInsightsReportsRequestHandler(IReadOnlyDocumentStore<Model.Insights.InsightsReport, InsightsReportId> insightsReportStore,
                                                ICreateInsightsReportResourceFromInsightsReport resourceCreator,
                                                ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker)
        {
            this.insightsReportStore = insightsReportStore;
            this.resourceCreator = resourceCreator;
            this.licenseFeatureChecker = licenseFeatureChecker;
        }

        public async Task<GetInsightsReportsResponse> Handle(GetInsightsReportsRequest request, CancellationToken cancellationToken)
        {
            // Runs before any store access, so a request that fails the licence check never
            // reaches the query.
            licenseFeatureChecker.Check();

            // The 0 and 30 passed here are handed to GetPaginationValues along with the request,
            // which works out the skip and take used for the query.
            var (skipValue, takeValue) = request.GetPaginationValues(0, 30);

            var (insightsReports, totalCount) = await insightsReportStore
                                                      .Query()
                                                      .OrderBy(report => report.Id)
                                                      .ToListWithCountAsync(skipValue, takeValue, cancellationToken);

            // totalCount covers all matching reports, not just this page, so a client can work out
            // the page count; for example, 75 reports with a take of 30 give three pages.
            return new GetInsightsReportsResponse(insightsReports.Select(r => resourceCreator.Create(r)).ToArray(), totalCount);
        }
    }
}
