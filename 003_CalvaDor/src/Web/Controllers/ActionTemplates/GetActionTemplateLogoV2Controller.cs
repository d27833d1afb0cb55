/*
 * Second version of the action template logo endpoint, marked experimental and built on a
 * mixed-scope controller base instead of the space-scoped one. Its route segment accepts either a
 * template id or an action type. The response is built the same way as in the first version: the
 * image and content type from the mediator become a file result.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.Caching.Logo;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ActionTemplates;

[ExperimentalApi]
public class GetActionTemplateLogoV2Controller : MixedScopedApiController
{
    readonly IMediator mediator;

    public GetActionTemplateLogoV2Controller(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// How idOrActionType is told apart as an id or an action type is left entirely to the handler
    /// of GetActionTemplateLogoRequestV2.
    /// </summary>
    [HttpGet("actiontemplates/{idOrActionType}/logo/v2")]
    [LogoCacheEnabled(typeof(ActionTemplate), LogoCachingPermissions.AllPermissions)]
    [OpenApiResponseFile(typeof(FileStreamResult), 200, "Success", "binary", "image/png", "image/jpeg", "image/svg+xml", "application/json")]
    public async Task<FileResult> GetActionTemplateLogo(GetActionTemplateLogoRequestV2 request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return File(response.Image, response.ContentType);
    }
}
