/*
 * Serves favourite-project summaries for the current user. The bound request goes through the
 * mediator's Request call rather than Do, and the response is returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.UserFavouriteProjects.Bff;

/// <summary>
/// As with the create and delete favourites actions, IgnoreApi hides this endpoint from API
/// explorer output.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class GetFavouriteProjectsForUserBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public GetFavouriteProjectsForUserBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("userFavouriteProjects/summaries")]
    public async Task<GetFavouriteProjectsForUserBffResponse> GetFavouriteProjectsForUserBff(GetFavouriteProjectsForUserBffRequest request,
        CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
