/*
 * Lists the spaces available to the user named by the id route segment. The mediator resolves the
 * bound request, and only the UserSpaces array from its response is returned as the body, with the
 * request's cancellation token passed through.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class GetSpacesAvailableToUserController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetSpacesAvailableToUserController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("users/{id}/spaces")]
    public async Task<SpaceResource[]> GetSpacesAvailableToUser(GetSpacesAvailableToUserRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.UserSpaces;
    }
}
