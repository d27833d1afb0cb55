/*
 * Fetches one community action template by id through the mediator and returns the
 * CommunityActionTemplate resource taken from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CommunityActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CommunityActionTemplates;

public class GetCommunityActionTemplateByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCommunityActionTemplateByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("communityactiontemplates/{id}")]
    public async Task<CommunityActionTemplateResource> GetCommunityActionTemplateById(GetCommunityActionTemplateByIdRequest request, CancellationToken cancellationToken)
    {
        // No validation happens here, so whatever the handler returns or throws for the given id
        // reaches the caller through the framework.
        var response = await mediator.Request(request, cancellationToken);
        return response.CommunityActionTemplate;
    }
}
