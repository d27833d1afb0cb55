/*
 * Serves POST platformhub/github/connections/{id}/refresh at system scope under ExperimentalApi,
 * sending the bound refresh command through the mediator's Do and returning the response
 * unchanged.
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
    public class RefreshPlatformHubGitHubAppConnectionByIdController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public RefreshPlatformHubGitHubAppConnectionByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("platformhub/github/connections/{id}/refresh")]
        public async Task<RefreshPlatformHubGitHubAppConnectionByIdResponse> RefreshPlatformHubGitHubAppConnectionById(RefreshPlatformHubGitHubAppConnectionByIdCommand command, CancellationToken cancellationToken)
        {
            // Refresh goes through Do, like the other write actions, not Request.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
