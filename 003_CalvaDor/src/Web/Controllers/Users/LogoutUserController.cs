/*
 * Ends the current user's session. An authenticated principal first gets a LogoutUserCommand
 * through the mediator, and then the session service revokes the session on the HTTP context. The
 * endpoint returns no body either way.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Users
{
    public class LogoutUserController : SystemScopedApiController
    {
        readonly IUserSessionService userSessionService;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IMediator mediator;

        public LogoutUserController(IUserSessionService userSessionService,
            IOctopusPrincipalInternal octopusPrincipal,
            IMediator mediator)
        {
            this.userSessionService = userSessionService;
            this.octopusPrincipal = octopusPrincipal;
            this.mediator = mediator;
        }

        [HttpPost]
        [Route("users/logout")]
        [AllowAnonymous]
        [SwaggerOperation(OperationId = "LogoutUser", Description = "Logs out the current user.")]
        public async Task LogoutUser(CancellationToken cancellationToken)
        {
            // An unauthenticated caller has nothing to revoke, so the request ends here with no
            // mediator call and no cookie change.
            if (octopusPrincipal.IsUnauthenticated())
                return;

            // The logout command runs before the session is revoked. If it throws, the session is
            // left in place.
            await mediator.Do<LogoutUserCommand, LogoutUserResponse>(new LogoutUserCommand(octopusPrincipal), cancellationToken);
            await userSessionService.RevokeUserSession(HttpContext, cancellationToken);
        }
    }
}
