/*
 * Exposes an HTTP GET endpoint that downloads the signing keys as a zip archive. The mediator's
 * Request pipeline builds the archive bytes and a file name, and the action wraps both in a file
 * result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Octopus.Core.Features.Signing.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Signing;

[ExperimentalApi]
public class ExportSigningKeysController(
    IMediator mediator) : SystemScopedApiController
{
    // Exports the signing keys to a zip file
    [HttpGet("signingkeys/export")]
    public async Task<FileResult> ExportSigningKeys(
        ExportSigningKeysRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<ExportSigningKeysRequest, ExportSigningKeysResponse>(request, cancellationToken);
        // Declares the body as application/zip, whatever extension the returned file name carries.
        var mediaTypeHeaderValue = new MediaTypeHeaderValue(new StringSegment("application/zip"));

        // Setting FileDownloadName makes ASP.NET Core send a Content-Disposition attachment header
        // with that name, so browsers save the bytes as a file instead of displaying them.
        return new FileContentResult(response.ZipFileContents, mediaTypeHeaderValue) { FileDownloadName = response.FileName };
    }
}
