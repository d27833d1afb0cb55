/*
 * Revokes the sessions of the user named in the route by sending the command to the mediator and
 * returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users;

public class RevokeUserSessionsController : SystemScopedApiController
{
    readonly IMediator mediator;

    public RevokeUserSessionsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The userId segment is required, so a PUT without it does not match this action.
    /// </summary>
    [HttpPut("users/{userId}/revoke-sessions")]
    public async Task<RevokeUserSessionsResponse> RevokeUserSessions(RevokeUserSessionsCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
