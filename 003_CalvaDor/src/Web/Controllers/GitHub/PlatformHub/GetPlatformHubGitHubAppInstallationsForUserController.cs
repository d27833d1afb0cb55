/*
 * Serves GET platformhub/github/installations at system scope under ExperimentalApi; the bound
 * request goes to the mediator's Request and the installations response comes back unchanged.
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
    public class GetPlatformHubGitHubAppInstallationsForUserController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetPlatformHubGitHubAppInstallationsForUserController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/github/installations")]
        public async Task<GetPlatformHubGitHubAppInstallationsForUserResponse> GetPlatformHubGitHubAppInstallationsForUser(GetPlatformHubGitHubAppInstallationsForUserRequest request, CancellationToken cancellationToken)
        {
            // Nothing in this action reads the caller, so which user's installations are returned
            // rests on the bound request and its handler.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
