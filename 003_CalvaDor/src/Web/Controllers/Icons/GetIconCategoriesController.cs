/*
 * Returns the icon categories from the mediator's response. Clients may cache the answer for a
 * week, so changes to the categories may not reach a browser until its cached copy expires.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Icons;

public class GetIconCategoriesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetIconCategoriesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("icons/categories")]
    [ResponseCache(Location = ResponseCacheLocation.Client, Duration = 7 * 24 * 60 * 60 /*7 days*/)]
    public async Task<GetIconCategoriesResponse> GetIconCategories(GetIconCategoriesRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetIconCategoriesRequest, GetIconCategoriesResponse>(request, cancellationToken);
}
