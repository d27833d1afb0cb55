/*
 * Exposes a GET endpoint that returns the GetGitHubUserAuthorizationStatusResponse produced by the
 * mediator handler for GetGitHubUserAuthorizationStatusRequest.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubUserAuthorizationStatusController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubUserAuthorizationStatusController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The last segment, authorization_status, uses an underscore, while the sibling routes use
        /// hyphens, such as exchange-access-code, so callers must match this exact spelling.
        /// </summary>
        [HttpGet("github/user/app/authorization_status")]
        public async Task<GetGitHubUserAuthorizationStatusResponse> GetGitHubUserAuthorizationStatus([IgnoreBindParameter] GetGitHubUserAuthorizationStatusRequest request,
            CancellationToken cancellationToken)
            => await mediator.Request<GetGitHubUserAuthorizationStatusRequest, GetGitHubUserAuthorizationStatusResponse>(request, cancellationToken);
    }
}
