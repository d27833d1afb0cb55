/*
 * Returns the full icon list by passing the request to the mediator. Browsers are told they may
 * cache the result privately for a week.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Icons;

public class GetAllIconsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetAllIconsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("icons/all")]
    [ResponseCache(Location = ResponseCacheLocation.Client, Duration = 7 * 24 * 60 * 60 /*7 days*/)]
    public async Task<GetAllIconsResponse> GetAllIcons(GetAllIconsRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetAllIconsRequest, GetAllIconsResponse>(request, cancellationToken);
}
