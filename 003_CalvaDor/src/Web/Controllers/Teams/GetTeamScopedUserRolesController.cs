/*
 * Returns the scoped user roles of a team at GET teams/{id}/scopeduserroles. It queries the
 * mediator and unwraps its ScopedUserRoleResources collection, which becomes the body in the paged
 * ResourceCollection shape.
 */
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Teams;

public class GetTeamScopedUserRolesController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetTeamScopedUserRolesController(IMediator mediator)
    {
        this.mediator = mediator;
    }
        
    [HttpGet("teams/{id}/scopeduserroles")]
    public async Task<ResourceCollection<ScopedUserRoleResource>> GetTeamScopedUserRoles(GetTeamScopedUserRolesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetTeamScopedUserRolesRequest, GetTeamScopedUserRolesResponse>(request, cancellationToken);
        return response.ScopedUserRoleResources;
    }
}
