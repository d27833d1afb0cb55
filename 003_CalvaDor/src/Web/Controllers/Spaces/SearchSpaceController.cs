/*
 * Searches within a space: three GET routes reach this action. Each sends the bound
 * SearchSpaceRequest to the mediator and returns only the response's Results array.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class SearchSpaceController : SystemScopedApiController
{
    readonly IMediator mediator;

    public SearchSpaceController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The first two routes add a leading segment that must match the regex Spaces-\d+, for example
    /// "Spaces-12". They capture it under different route value names, spaceIdentifier and spaceId,
    /// and model binding matches route values to properties by name.
    /// </summary>
    [HttpGet("spaces/{spaceIdentifier:regex(Spaces-\\d+)}/spaces/{id}/search")]
    [HttpGet("{spaceId:regex(Spaces-\\d+)}/spaces/{id}/search")]
    [HttpGet("spaces/{id}/search")]
    public async Task<SpaceSearchResult[]> SearchSpace(SearchSpaceRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.Results;
    }
}
