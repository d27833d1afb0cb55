/*
 * Looks up one specific version of an action template, identified by the template id and the
 * version in the route. Only the template resource taken from the mediator's response is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplateVersionController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetActionTemplateVersionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Other members of the response wrapper are not sent; only ActionTemplateResource reaches the
    /// caller.
    /// </summary>
    [HttpGet("actiontemplates/{id}/versions/{version}")]
    public async Task<ActionTemplateResource> GetActionTemplateVersion(GetActionTemplateVersionRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetActionTemplateVersionRequest, GetActionTemplateVersionResponse>(request, cancellationToken)).ActionTemplateResource;
}
