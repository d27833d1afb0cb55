/*
 * Logs a user in. The client address is added to the posted LoginUserCommand, and the mediator
 * checks the credentials and yields a token and expiry. The session service turns these into auth
 * cookies on the response. The order matters: the cookies cannot be written until the mediator has
 * produced the token.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Users
{
    public class LoginUserController : SystemScopedApiController
    {
        readonly IMediator mediator;
        readonly IUserSessionService userSessionService;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;

        public LoginUserController(IMediator mediator,
            IUserSessionService userSessionService,
            IOriginalClientIpAddressRetriever originalClientIpAddressRetriever)
        {
            this.mediator = mediator;
            this.userSessionService = userSessionService;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
        }

        [HttpPost]
        [Route("users/login")]
        [AllowAnonymous]
        public async Task<UserResource> LoginUser(LoginUserCommand command, CancellationToken cancellationToken)
        {
            // The address is set before dispatch so the handler can see it. If the retriever
            // returns null, the null-conditional leaves RemoteIpAddress null.
            command.RemoteIpAddress = originalClientIpAddressRetriever.Get(HttpContext)?.ToString();
            var response = await mediator.Do<LoginUserCommand, LoginUserResponse>(command, cancellationToken);
            // Request.IsHttps and the client's own UsingSecureConnection flag are both passed
            // along. The flag is null whenever the command has no State.
            await userSessionService.CreateAndApplyAuthCookies(HttpContext, response.IdentificationToken, response.Expiry, Request.IsHttps, cancellationToken, command.State?.UsingSecureConnection);
            // The response carries the session cookies, so no cache may keep it.
            Response.Headers.CacheControl = "no-cache, no-store";
            // Only the user resource is returned; the token itself reaches the client solely
            // through the cookies.
            return response.User;
        }
    }
}
