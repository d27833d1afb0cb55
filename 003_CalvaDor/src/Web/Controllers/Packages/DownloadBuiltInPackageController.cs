/*
 * Streams a built-in package file. The mediator supplies the stream, file name and size, and the
 * action wraps them in a FileStreamResult with a generic binary content type.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Packages;

public class DownloadBuiltInPackageController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("packages/{id}/raw")]
    public async Task<FileStreamResult> DownloadBuiltInPackage(DownloadBuiltInPackageRequest request, System.Threading.CancellationToken cancellationToken)
    {
        var response = await mediator.Request<DownloadBuiltInPackageRequest, DownloadBuiltInPackageResponse>(request, cancellationToken);
        var fileStreamResult = new FileStreamResult(response.PackageStream, "application/octet-stream");
        // Setting FileDownloadName makes the result send a Content-Disposition attachment header
        // carrying this name.
        fileStreamResult.FileDownloadName = response.FileName;
        // The Content-Length header is taken from the reported size, so that size must equal the
        // stream's byte count.
        Response.ContentLength = response.PackageSize;

        return fileStreamResult;
    }
}
