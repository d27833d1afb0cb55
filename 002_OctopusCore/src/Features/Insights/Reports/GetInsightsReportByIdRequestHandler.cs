/*
 * Returns a single Insights report as a resource. After the license check, the handler reads the
 * report from a read-only document store by the request's id. It then passes the report through
 * the same mapper interface the create handler uses, so both handlers return the same resource
 * shape.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Mapping.Mappings.InsightsReportMappings;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports;

public class GetInsightsReportByIdRequestHandler : IHandleRequest<GetInsightsReportByIdRequest, GetInsightsReportByIdResponse>
{
    private readonly IReadOnlyDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
    private readonly ICreateInsightsReportResourceFromInsightsReport resourceCreator;
    private readonly ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker;

    public GetInsightsReportByIdRequestHandler(IReadOnlyDocumentStore<InsightsReport, InsightsReportId> insightsReportStore,
        ICreateInsightsReportResourceFromInsightsReport resourceCreator,
        ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker)
    {
        this.insightsReportStore = insightsReportStore;
        this.resourceCreator = resourceCreator;
        this.licenseFeatureChecker = licenseFeatureChecker;
    }

    public async Task<GetInsightsReportByIdResponse> Handle(GetInsightsReportByIdRequest request, CancellationToken cancellationToken)
    {
        // The check comes before the store read, so no report is loaded until it returns.
        licenseFeatureChecker.Check();

        var document = await insightsReportStore.GetAsync(request.Id, cancellationToken);

        // The mapper arrives through the interface registered in InsightsModule.
        return new(resourceCreator.Create(document));
    }
}
