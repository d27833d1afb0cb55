/*
 * Streams a project's logo. The mediator returns image bytes and a content type, which are wrapped
 * in a stream and sent as a file result. The attributes add logo caching keyed to Project and list
 * the possible media types for the OpenAPI document.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Projects
{
    public class GetProjectLogoController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectLogoController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{id}/logo")]
        [LogoCacheEnabled(typeof(Project), LogoCachingPermissions.Current)]
        [OpenApiResponseFile(typeof(FileStreamResult), 200, "Success", "binary", "image/png", "image/jpeg", "image/svg+xml", "application/json")]
        public async Task<FileResult> GetProjectLogo(GetProjectLogoRequest request, CancellationToken cancellationToken)
        {
            var mediatorResponse = await mediator.Request<GetProjectLogoRequest, GetProjectLogoResponse>(request, cancellationToken);
            // MemoryStream over the array uses it without copying; a null Image would make this
            // constructor throw ArgumentNullException.
            var ms = new MemoryStream(mediatorResponse.Image);
            // FileStreamResult disposes the stream after writing it, so no using block is needed
            // here. The handler's ContentType becomes the response Content-Type.
            return File(ms, mediatorResponse.ContentType);
        }
    }
}
