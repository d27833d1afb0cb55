/*
 * Exposes a GET endpoint that lists connections by forwarding GetGitHubAppConnectionsRequest to
 * the mediator and returning GetGitHubAppConnectionsResponse as the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubAppConnectionsController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubAppConnectionsController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// The action only awaits the mediator, and nothing here catches exceptions, so whatever
        /// the handler throws passes straight up to ASP.NET Core.
        /// </summary>
        [HttpGet("github/connections")]
        public async Task<GetGitHubAppConnectionsResponse> GetGitHubAppConnections([IgnoreBindParameter] GetGitHubAppConnectionsRequest request,
            CancellationToken cancellationToken)
            => await mediator.Request<GetGitHubAppConnectionsRequest, GetGitHubAppConnectionsResponse>(request, cancellationToken);
    }
}
