/*
 * Fetches one platform hub GitHub App connection by id at system scope under ExperimentalApi; the
 * bound request goes to the mediator's Request and its response is returned unchanged.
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
    public class GetPlatformHubGitHubAppConnectionByIdController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetPlatformHubGitHubAppConnectionByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("platformhub/github/connections/{id}")]
        public async Task<GetPlatformHubGitHubAppConnectionByIdResponse> GetPlatformHubGitHubAppConnectionById(GetPlatformHubGitHubAppConnectionByIdRequest request, CancellationToken cancellationToken)
        {
            // The mediator's Request is used, as in the other reads here.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
