/*
 * Returns a report's logo as a stream and a MIME type. A built-in icon takes precedence: when the
 * report has both an icon id and an icon colour, `IIconLoader` supplies the icon data, which is
 * returned as SVG. Otherwise the handler streams the uploaded attachment, if there is one, with
 * its stored MIME type.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports.Logo;

public class GetInsightsReportLogoRequestHandler : IHandleRequest<GetInsightsReportLogoRequest, GetInsightsReportLogoResponse>
{
    readonly IReadOnlyDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
    readonly IIconLoader iconLoader;
    readonly IAttachmentStore attachmentStore;

    public GetInsightsReportLogoRequestHandler(
        IReadOnlyDocumentStore<InsightsReport, InsightsReportId> insightsReportStore,
        IIconLoader iconLoader,
        IAttachmentStore attachmentStore)
    {
        this.insightsReportStore = insightsReportStore;
        this.iconLoader = iconLoader;
        this.attachmentStore = attachmentStore;
    }

    public async Task<GetInsightsReportLogoResponse> Handle(GetInsightsReportLogoRequest request, CancellationToken cancellationToken)
    {
        var report = await insightsReportStore.GetAsync(request.ReportId, cancellationToken);

        // Both values must be present; a report with an icon id but no colour falls through to the
        // attachment path.
        if (report.IconId != null && report.IconColor != null)
            return new GetInsightsReportLogoResponse("image/svg+xml") { FileStream = new MemoryStream(iconLoader.GetIconData(new Model.Icons.Icon(report.IconId, report.IconColor))) };

        // With no attachment key, `FileStream` stays null and the MIME type falls back to
        // "image/svg+xml", so the caller gets a response with no content.
        var logoAttachmentStream = report.LogoAttachmentKey is not null ? attachmentStore.Get(report.LogoAttachmentKey.Value) : null;
        return new GetInsightsReportLogoResponse(report.LogoAttachmentMimeType != null ? report.LogoAttachmentMimeType.Value : "image/svg+xml") { FileStream = logoAttachmentStream };
    }
}
