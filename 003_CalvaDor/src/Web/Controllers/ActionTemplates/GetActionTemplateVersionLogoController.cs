/*
 * Serves the logo for a given version of an action template, where the first route segment takes
 * either a type or an id. The handler supplies the image and its content type, which become a file
 * result. The caching attribute covers ActionTemplate logos, and the OpenAPI attribute lists the
 * media types a client may receive.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplateVersionLogoController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetActionTemplateVersionLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("actiontemplates/{typeOrId}/versions/{version}/logo")]
    [LogoCacheEnabled(typeof(ActionTemplate), LogoCachingPermissions.AllPermissions)]
    [OpenApiResponseFile(typeof(FileStreamResult), 200, "OK", "binary", "image/png", "image/jpeg", "image/svg+xml", "application/json")]
    public async Task<FileResult> GetActionTemplateVersionLogo(GetActionTemplateVersionLogoRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return File(response.Image, response.ContentType);
    }
}
