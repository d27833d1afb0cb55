/*
 * Stores an uploaded image as a report's logo. The handler detects the image format from the
 * file's content and rejects unknown formats. It then writes the file under a newly generated
 * attachment key, points the report at that key and MIME type, saves the report, and deletes the
 * previous attachment last.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.Reports.Logo;

public class SetInsightsReportLogoCommandHandler : IHandleCommand<SetInsightsReportLogoCommand, SetInsightsReportLogoResponse>
{
    readonly IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore;
    readonly IAttachmentStore attachmentStore;

    public SetInsightsReportLogoCommandHandler(
        IDocumentStore<InsightsReport, InsightsReportId> insightsReportStore,
        IAttachmentStore attachmentStore
    )
    {
        this.insightsReportStore = insightsReportStore;
        this.attachmentStore = attachmentStore;
    }

    public async Task<SetInsightsReportLogoResponse> Handle(SetInsightsReportLogoCommand command, CancellationToken cancellationToken)
    {
        var logo = command.Logo;
        // `OpenStream` is called here for detection and again for storing, so the upload must be
        // readable from a fresh stream each time. Detection runs before the report is loaded, so
        // bad images fail early.
        var imageFormat = ImageFormatDetection.GetContentType(logo.OpenStream());

        if (imageFormat == null)
            throw new DomainException("Invalid or unsupported image provided.");

        var report = await insightsReportStore.GetAsync(command.ReportId, cancellationToken);

        var key = new LogoAttachmentKey(AttachmentKeyGenerator.For(report, true));
        // The MIME type is built from the detected format in lower case; for example, a format of
        // "PNG" becomes "image/png".
        var mimeType = new LogoAttachmentMimeType("image/" + imageFormat.ToLowerInvariant());

        // The old key is captured before `ChangeLogo` replaces it on the report.
        var previousLogo = report.LogoAttachmentKey;
        // The new attachment is written before the report refers to it.
        attachmentStore.Put(key.Value, logo.OpenStream());

        report.ChangeLogo(key, mimeType);
        await insightsReportStore.Update(report, cancellationToken);

        // The old attachment is removed only after the report has been saved with the new key.
        // Because the new key is generated fresh, the file written above is not the one deleted
        // here.
        if (previousLogo != null)
            attachmentStore.Delete(previousLogo.Value);

        return new SetInsightsReportLogoResponse();
    }
}
