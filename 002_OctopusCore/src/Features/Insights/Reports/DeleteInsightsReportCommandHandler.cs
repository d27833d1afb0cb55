/*
 * Deletes an Insights report by id once the license check has run. The handler loads the document
 * through the store first and passes that loaded document, not just the id, to Remove. The
 * response carries no data.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports;

public class DeleteInsightsReportCommandHandler(IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore, ILicenseFeatureChecker<InsightsLicenseFeature> licenseFeatureChecker) : IHandleCommand<DeleteInsightsReportCommand, DeleteInsightsReportResponse>
{
    public async Task<DeleteInsightsReportResponse> Handle(DeleteInsightsReportCommand command, CancellationToken cancellationToken)
    {
        licenseFeatureChecker.Check();

        var document = await insightsReportStore.GetAsync(command.Id, cancellationToken);
        await insightsReportStore.Remove(document, cancellationToken, true);
        return new();
    }
}
