/*
 * Exposes a POST endpoint on github/user/app/token/refresh that forwards
 * RefreshGitHubAppUserCommand to the mediator and returns its response as the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class RefreshGitHubAppUserController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public RefreshGitHubAppUserController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// This route sits one segment below github/user/app/token, which serves the GET code
        /// exchange and the DELETE deauthorization, so the refresh segment keeps this POST
        /// distinct.
        /// </summary>
        [HttpPost("github/user/app/token/refresh")]
        public async Task<RefreshGitHubAppUserResponse> RefreshGitHubAppUser([IgnoreBindParameter] RefreshGitHubAppUserCommand command,
            CancellationToken cancellationToken) =>
            await mediator.Do<RefreshGitHubAppUserCommand, RefreshGitHubAppUserResponse>(command, cancellationToken);
    }
}
