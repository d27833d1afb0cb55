/*
 * Switches a report from an uploaded logo to a built-in icon. The handler loads the report,
 * deletes any stored logo attachment, records the icon id and colour through `ChangeIconLogo` and
 * saves the report. Once both icon values are set, `GetInsightsReportLogoRequestHandler` returns
 * the icon in preference to any attachment.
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

public class ModifyInsightsReportIconCommandHandler : IHandleCommand<ModifyInsightsReportIconCommand, ModifyInsightsReportIconResponse>
{
    readonly IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
    readonly IAttachmentStore attachmentStore;

    public ModifyInsightsReportIconCommandHandler(IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore, IAttachmentStore attachmentStore)
    {
        this.insightsReportStore = insightsReportStore;
        this.attachmentStore = attachmentStore;
    }

    public async Task<ModifyInsightsReportIconResponse> Handle(ModifyInsightsReportIconCommand command, CancellationToken cancellationToken)
    {
        var report = await insightsReportStore.GetAsync(command.ReportId, cancellationToken);

        // The key is read from the report before `ChangeIconLogo` runs, so the attachment being
        // deleted is the one the report held when it was loaded.
        var logo = report.LogoAttachmentKey;
        if (logo != null)
        {
            attachmentStore.Delete(logo.Value);
        }
        report.ChangeIconLogo(command.IconId, command.IconColor);
        await insightsReportStore.Update(report, cancellationToken);

        return new ModifyInsightsReportIconResponse();
    }
}
