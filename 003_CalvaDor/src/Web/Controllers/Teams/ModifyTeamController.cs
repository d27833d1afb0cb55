/*
 * Updates a team through PUT teams/{id}. The bound command is dispatched through the mediator as a
 * command, and the TeamResource carried in the response is unwrapped and returned as the body.
 */
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Teams;

public class ModifyTeamController : MixedScopedApiController
{
    readonly IMediator mediator;
    public ModifyTeamController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("teams/{id}")]
    public async Task<TeamResource> ModifyTeam_Legacy(ModifyTeamCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyTeamCommand, ModifyTeamResponse>(command, cancellationToken);
        return response.Team;
    }
}
