/*
 * Exposes a GET endpoint that forwards GetGitHubAppInstallationsForUserRequest to the mediator's
 * Request call and returns the handler's GetGitHubAppInstallationsForUserResponse unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubAppInstallationsForUserController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubAppInstallationsForUserController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// This controller derives from SpaceScopedApiController, while the github/user/app
        /// endpoints are system scoped, and its route has no user segment.
        /// </summary>
        [HttpGet("github/installations")]
        public async Task<GetGitHubAppInstallationsForUserResponse> GetGitHubAppInstallationsForUser([IgnoreBindParameter] GetGitHubAppInstallationsForUserRequest request,
            CancellationToken cancellationToken) =>
            await mediator.Request<GetGitHubAppInstallationsForUserRequest, GetGitHubAppInstallationsForUserResponse>(request, cancellationToken);
    }
}
