/*
 * Serves POST platformhub/github/connections/{id}/recover at system scope under ExperimentalApi;
 * the bound recover command is passed to the mediator's Do and its response is returned as the
 * body.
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
    public class RecoverPlatformHubGitHubAppConnectionController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public RecoverPlatformHubGitHubAppConnectionController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("platformhub/github/connections/{id}/recover")]
        public async Task<RecoverPlatformHubGitHubAppConnectionResponse> RecoverPlatformHubGitHubAppConnection(RecoverPlatformHubGitHubAppConnectionCommand command, CancellationToken cancellationToken)
        {
            // POST on the recover path is used rather than PUT on the connection itself.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
