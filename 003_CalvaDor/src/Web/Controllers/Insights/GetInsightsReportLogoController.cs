/*
 * Streams an Insights report's logo. The mediator supplies a stream and a MIME type. When no
 * stream comes back, a built-in default logo is served instead.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Insights;

public class GetInsightsReportLogoController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetInsightsReportLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("insights/reports/{reportId}/logo")]
    public async Task<FileStreamResult> GetInsightsReportLogo(GetInsightsReportLogoRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetInsightsReportLogoRequest, GetInsightsReportLogoResponse>(request, cancellationToken);
        // Falls back to the embedded default logo bytes when the response has no file stream.
        var image = response.FileStream ?? new MemoryStream(LogoResources.DefaultInsightsReportLogo);
        
        // The MIME type always comes from the response, including when the default logo is served.
        return File(image, response.MimeType);
    }
}
