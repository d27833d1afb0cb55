/*
 * Lists Git tags for the SystemScopedBffController layer at platformhub/tags. The bound
 * GetPlatformHubTagsBffRequest goes to the mediator, and only the paginated GitTagItems from the
 * response is returned.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class GetPlatformHubTagsBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetPlatformHubTagsBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/tags")]
    public async Task<PaginatedCollection<GitTagResource>> GetPlatformHubTagsBff(GetPlatformHubTagsBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetPlatformHubTagsBffRequest, GetPlatformHubTagsBffResponse>(request, cancellationToken);
        // Returning GitTagItems rather than the response makes the body the PaginatedCollection of
        // GitTagResource, in the same shape as the branches endpoint.
        return response.GitTagItems;
    }
}
