/*
 * Handles a DELETE that removes a project from the user's favourites by sending the bound command
 * to the mediator and returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.UserFavouriteProjects.Bff;

[ApiExplorerSettings(IgnoreApi = true)]
public class DeleteFavouriteProjectForUserBffController : SpaceScopedBffController
{
    readonly IMediator mediator;

    public DeleteFavouriteProjectForUserBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The projectId segment is required by this template, so a request without it does not match
    /// this action.
    /// </summary>
    [HttpDelete("userFavouriteProjects/delete/{projectId}")]
    public async Task<DeleteFavouriteProjectForUserBffResponse> DeleteFavouriteProjectForUserBff(DeleteFavouriteProjectForUserBffCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
