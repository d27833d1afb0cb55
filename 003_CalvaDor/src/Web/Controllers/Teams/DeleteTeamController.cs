/*
 * Handles DELETE on teams/{id}: the bound DeleteTeamCommand goes to the mediator, and the action
 * returns no body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Teams;

namespace CalvaDor.Web.Controllers.Teams
{
    public class DeleteTeamController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public DeleteTeamController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("teams/{id}")]
        public async Task DeleteTeam(DeleteTeamCommand command, CancellationToken cancellationToken)
        {
            // The type arguments are given explicitly. The DeleteTeamResponse is awaited and then
            // dropped, so exceptions from the handler still propagate to the caller.
            await mediator.Do<DeleteTeamCommand, DeleteTeamResponse>(command, cancellationToken);
        }
    }
}
