/*
 * Lists community action templates by passing the bound request to the mediator and returning the
 * ResourceCollection it produces, without changing it.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.CommunityActionTemplates;

public class GetCommunityActionTemplatesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCommunityActionTemplatesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("communityactiontemplates")]
    public async Task<ResourceCollection<CommunityActionTemplateResource>> GetCommunityActionTemplates(GetCommunityActionTemplatesRequest request, CancellationToken cancellationToken)
    {
        // The controller adds nothing to the collection, so its content and size are decided
        // entirely by the handler for GetCommunityActionTemplatesRequest.
        var response = await mediator.Request(request, cancellationToken);
        return response.CommunityActionTemplates;
    }
}
