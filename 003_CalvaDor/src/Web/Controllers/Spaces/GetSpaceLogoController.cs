/*
 * Serves a space's logo image: the mediator supplies the image bytes and a content type, and the
 * action streams them back as a file result with that content type.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces.MessageContracts;
using Octopus.Core.Model.Spaces;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Spaces;

public class GetSpaceLogoController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetSpaceLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [LogoCacheEnabled(typeof(Space), LogoCachingPermissions.Current)]
    [OpenApiResponseFile(typeof(FileStreamResult), 200, "Success", "binary", "image/png", "image/jpeg", "image/svg+xml", "application/json")]
    [HttpGet("spaces/{id}/logo")]
    public async Task<FileStreamResult?> GetSpaceLogo(GetSpaceLogoRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        // The stream wraps the response.Image array directly instead of copying it, and
        // FileStreamResult disposes the stream after writing the body. A null Image would make
        // this constructor throw ArgumentNullException.
        var memoryStream = new MemoryStream(response.Image);

        return File(memoryStream, response.ContentType);
    }
}
