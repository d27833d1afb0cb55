/*
 * Fetches one action template by id through the mediator and serves it in two shapes. The legacy
 * route unwraps the response and returns only the template resource, while the /v1 route returns
 * the whole response object.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplateByIdController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetActionTemplateByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Both routes issue the same request. This one projects the response to its ActionTemplate
    /// property, so no other response fields reach the caller.
    /// </summary>
    [HttpGet("actiontemplates/{id}")]
    public async Task<ActionTemplateResource> GetActionTemplateById_Legacy(GetActionTemplateByIdRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetActionTemplateByIdRequest, GetActionTemplateByIdResponse>(request, cancellationToken)).ActionTemplate;

    [HttpGet("actiontemplates/{id}/v1")]
    public async Task<GetActionTemplateByIdResponse> GetActionTemplateById(GetActionTemplateByIdRequest request, CancellationToken cancellationToken)
        => await mediator.Request(request, cancellationToken);
}
