/*
 * Serves the logo image of an action template. The mediator returns the image data and content
 * type, which are wrapped in a file result. The attributes enable logo response caching for
 * ActionTemplate and list the possible media types for the OpenAPI document.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplateLogoController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetActionTemplateLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("actiontemplates/{id}/logo")]
    [LogoCacheEnabled(typeof(ActionTemplate), LogoCachingPermissions.AllPermissions)]
    [OpenApiResponseFile(typeof(FileStreamResult), 200, "Success", "binary", "image/png", "image/jpeg", "image/svg+xml", "application/json")]
    public async Task<FileResult> GetActionTemplateLogo(GetActionTemplateLogoRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        // The content type comes from the handler, so this one route can return PNG, JPEG, SVG or
        // JSON, as the OpenAPI attribute lists.
        return File(response.Image, response.ContentType);
    }
}
