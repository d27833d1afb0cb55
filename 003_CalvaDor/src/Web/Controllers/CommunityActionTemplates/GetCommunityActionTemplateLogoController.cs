/*
 * Serves a community action template's logo: the mediator returns an image stream plus a content
 * type, and these are wrapped as a file response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.CommunityActionTemplates;

public class GetCommunityActionTemplateLogoController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCommunityActionTemplateLogoController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The OpenAPI attribute documents a binary 200 response as PNG, JPEG, SVG or JSON.
    /// </summary>
    [LogoCacheEnabled(typeof(Core.Model.Projects.CommunityActionTemplate), LogoCachingPermissions.Current)]
    [OpenApiResponseFile(typeof(FileStreamResult), 200, "Success", "binary", "image/png", "image/jpeg", "image/svg+xml", "application/json")]
    [HttpGet("communityactiontemplates/{id}/logo")]
    public async Task<FileStreamResult> GetCommunityActionTemplateLogo(GetCommunityActionTemplateLogoRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        // The framework writes ImageStream to the response and then disposes it, so nothing here
        // should close it first.
        return File(response.ImageStream, response.ContentType);
    }
}
