/*
 * Lists the platform hub's git tags by passing the bound request to the mediator and returning its
 * answer.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.PlatformHub;

public class GetPlatformHubTagsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubTagsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/git/tags")]
    public async Task<PaginatedCollection<GitTagResource>> GetPlatformHubTags(GetPlatformHubTagsRequest request, CancellationToken cancellationToken)
    {
        // Returns the mediator's PaginatedCollection of tags unchanged; the controller adds no
        // paging logic of its own.
        return await mediator.Request(request, cancellationToken);
    }
}
