/*
 * Handles a POST that adds a project to the current user's favourites. The bound command goes to
 * the mediator, and the mediator's response comes back wrapped in a created result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.UserFavouriteProjects.Bff;

/// <summary>
/// IgnoreApi keeps this action out of ASP.NET Core's API explorer, so generated API descriptions
/// leave it out.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class CreateFavouriteProjectForUserBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public CreateFavouriteProjectForUserBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("userFavouriteProjects/create")]
    public async Task<CreatedResult<CreateFavouriteProjectForUserBffResponse>> CreateFavouriteProjectForUserBff(CreateFavouriteProjectForUserBffCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        // An empty string fills the location argument, and the mediator's response becomes the
        // body.
        return new CreatedResult<CreateFavouriteProjectForUserBffResponse>(string.Empty, response);
    }
}
