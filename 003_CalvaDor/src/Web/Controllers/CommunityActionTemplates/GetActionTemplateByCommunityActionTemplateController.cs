/*
 * Returns the action template that corresponds to a community action template by sending the bound
 * request through the mediator and unwrapping ActionTemplateResource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CommunityActionTemplates;

public class GetActionTemplateByCommunityActionTemplateController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetActionTemplateByCommunityActionTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Two routes map here, and the second adds an actiontemplatespaceId segment, so callers may
    /// name a space or leave it out and still reach the same action.
    /// </summary>
    [HttpGet("communityactiontemplates/{id}/actiontemplate")]
    [HttpGet("communityactiontemplates/{id}/actiontemplate/{actiontemplatespaceId}")]
    public async Task<ActionTemplateResource> GetActionTemplateByCommunityActionTemplate(GetActionTemplateByCommunityActionTemplateRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.ActionTemplateResource;
    }
}
