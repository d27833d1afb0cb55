/*
 * Lists platform hub GitHub App connections at system scope under ExperimentalApi, passing the
 * bound request to the mediator's Request and returning its response as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub.PlatformHub
{
    [ExperimentalApi]
    public class GetPlatformHubGitHubAppConnectionsController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetPlatformHubGitHubAppConnectionsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/github/connections")]
        public async Task<GetPlatformHubGitHubAppConnectionsResponse> GetPlatformHubGitHubAppConnections(GetPlatformHubGitHubAppConnectionsRequest request, CancellationToken cancellationToken)
        {
            // The response type is returned whole, with no unwrapping into a collection.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
