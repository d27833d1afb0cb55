/*
 * Removes an uploaded logo from an insights report. The handler loads the report, deletes the
 * stored attachment if the report holds a key, calls `RemoveLogo` and saves the report.
 * `ModifyInsightsReportLogoCommandHandler` dispatches this command when a request carries no
 * files.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports.Logo;

public class ClearInsightsReportLogoCommandHandler : IHandleCommand<ClearInsightsReportLogoCommand, ClearInsightsReportLogoResponse>
{
    readonly IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
    readonly IAttachmentStore attachmentStore;

    public ClearInsightsReportLogoCommandHandler(IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore, IAttachmentStore attachmentStore)
    {
        this.insightsReportStore = insightsReportStore;
        this.attachmentStore = attachmentStore;
    }

    public async Task<ClearInsightsReportLogoResponse> Handle(ClearInsightsReportLogoCommand command, CancellationToken cancellationToken)
    {
        var report = await insightsReportStore.GetAsync(command.ReportId, cancellationToken);

        // With no key, no attachment is touched, but `RemoveLogo` and `Update` still run, so
        // clearing a report that has no logo still saves it.
        if (report.LogoAttachmentKey != null)
            attachmentStore.Delete(report.LogoAttachmentKey.Value);
        report.RemoveLogo();
        await insightsReportStore.Update(report, cancellationToken);

        return new ClearInsightsReportLogoResponse();
    }
}
