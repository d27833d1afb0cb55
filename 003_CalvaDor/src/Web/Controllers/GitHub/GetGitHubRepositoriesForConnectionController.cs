/*
 * Exposes a GET endpoint that lists the repositories for one connection by routing
 * GetGitHubRepositoriesForConnectionRequest through the mediator and returning its response as it
 * is.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubRepositoriesForConnectionController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubRepositoriesForConnectionController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The route segment here is named connectionId, whereas the other github/connections
        /// routes use id. ASP.NET Core binds the cancellation token to the request abort signal and
        /// passes it to the handler.
        /// </summary>
        [HttpGet("github/connections/{connectionId}/repositories")]
        public async Task<GetGitHubRepositoriesForConnectionResponse> GetGitHubRepositoriesForConnection([IgnoreBindParameter] GetGitHubRepositoriesForConnectionRequest request,
            CancellationToken cancellationToken)
            => await mediator.Request<GetGitHubRepositoriesForConnectionRequest, GetGitHubRepositoriesForConnectionResponse>(request, cancellationToken);
    }
}
